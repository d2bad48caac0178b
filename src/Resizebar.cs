/*
 * Shows a vertical resize cursor on hover when isResizeTopBottom is true, otherwise a horizontal
 * one, and restores the tool-derived cursor when the pointer leaves.
 */
using UnityEngine;

public class Resizebar : MonoBehaviour {
	
	public bool isResizeTopBottom = true; // 如果为 true 则识别成上下拖拽，否则为 left right
	
	void OnHover (bool isOver) {
		if (isOver) {
			if (this.isResizeTopBottom) {
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Resize_Vertical);
			}
			else {
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Resize_Horizontal);
			}
		}
		
		else {
			MouseCursorManager.Current.UpdateDesiredCursor();
		}
	}
}
