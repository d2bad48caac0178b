/*
 * Switches to the resize cursor matching pivotDirection while the pointer is over this object, and
 * on leaving asks MouseCursorManager for the tool-derived cursor. Resize states survive the
 * manager's outside-viewport fallback to None, so the arrow shows over UI.
 */
using UnityEngine;

public class ResizeCorner : MonoBehaviour {
	public DirectionT pivotDirection;
	
	void OnHover (bool isOver) {
		if (isOver) {
			switch (this.pivotDirection) {
			case DirectionT.Horizontal	:
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Resize_Horizontal);
				break;
			case DirectionT.Vertical	:
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Resize_Vertical);
				break;
			case DirectionT.Diagonal_LeftTop :
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Resize_DiagonalLeftTop);
				break;
			case DirectionT.Diagonal_RightTop :
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Resize_DiagonalRightTop);
				break;
			}
		}
			
		else {
			MouseCursorManager.Current.UpdateDesiredCursor();
		}
	}
}
