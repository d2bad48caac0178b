/*
 * Chooses a cursor texture for the current editing mode and hover target, and applies it at most
 * once per frame. UpdateDesiredCursor resolves a requested state against the tool managers and
 * viewport hover. The DesiredMouseState setter raises _isNeedUpdateCursor only when the state
 * actually changes. Update consumes that flag and calls UpdateCursorFromDesired, which calls
 * Cursor.SetCursor. Handlers registered in Start for dragging, tool-mode and UI hover changes
 * either recompute the state or raise the flag.
 */
using UnityEngine;

public class MouseCursorManager : MonoBehaviour {
	public enum MouseState {
		None,		// Display default mouse cursor instead of custom cursor
		Normal, 	// A pointer finger
		DraggingBrick,
		RotatingBrick,
		CloneTool,
		Camera_Pan, // Move camera around
		Camera_Rotate, // Rotate camera around target
		DraggingComponent, // Moving/Selecting component
		Resize_Horizontal,
		Resize_Vertical,
		Resize_DiagonalLeftTop,
		Resize_DiagonalRightTop,
		Draw,
		EraseLine,
		EraseTexture,
		Link,
		TextEdit
	}
	
	public static MouseCursorManager Current;
	
	private MouseState _desiredMouseState = MouseState.Normal;
	public Texture2D
		cursorByDefaultCursor,
		cursorByDefaultSelect,
		cursorForDraggingBrick,
		cursorForRotationBrick,
		cursorForCloneTool,
		cursorForCameraPan,
		cursorForCameraRotate,
		cursorForLink,
		cursorForResize_Horizontal,
		cursorForResize_Vertical,
		cursorForResize_DiagonalLeftTop,
		cursorForResize_DiagonalRightTop,
		cursorForDraw,
		cursorForEraseLine,
		cursorForEraseTexture ;
	
	/// <summary>
	/// Also raised directly by hover and dragging events, so the cursor is reapplied even when the
	/// state is unchanged, e.g. when the pointer moves onto or off a link label.
	/// </summary>
	private bool _isNeedUpdateCursor;
	private MouseState DesiredMouseState {
		get {
			return _desiredMouseState;
		}
		set {
			if (_desiredMouseState == value) {
				return;
			}
			
			_desiredMouseState = value;
			this._isNeedUpdateCursor = true;
		}
	}
	
	/// <summary>
	/// A Normal request is refined by the active tool, checked in the order Draw, EraseTexture,
	/// EraseLine, then dragging; any other state passes through as given. Then, outside the
	/// viewport, every state except Camera_Pan and the four resize states becomes None, so a Draw
	/// request over a side panel shows the default cursor.
	/// </summary>
	public void UpdateDesiredCursor(MouseState state = MouseState.Normal) {
		if (state == MouseState.Normal) {
			if (DrawBrickManager.Instance.IsOn) {
				this.DesiredMouseState = MouseState.Draw;
			}
			else if (EraseTextureManager.Instance.IsOn){
				this.DesiredMouseState = MouseState.EraseTexture;
			}
			else if (EraseLineManager.Instance.IsOn){
				this.DesiredMouseState = MouseState.EraseLine;
			}
			else if (SelectionManager.Instance.IsOnDraggingPart && !EraseTextureManager.Instance.IsOn) {
				this.DesiredMouseState = MouseState.DraggingBrick;
			}
			else {
				this.DesiredMouseState = MouseState.Normal;
			}
		}
		else {
			this.DesiredMouseState = state;
		}

		if (!ViewportsManager.Instance.IsHoverViewport && 
		    DesiredMouseState != MouseState.Camera_Pan && 
		    DesiredMouseState != MouseState.Resize_Vertical && 
		    DesiredMouseState != MouseState.Resize_Horizontal && 
		    DesiredMouseState != MouseState.Resize_DiagonalLeftTop && 
		    DesiredMouseState != MouseState.Resize_DiagonalRightTop) {
			DesiredMouseState = MouseState.None;
		}
	}
	
	private void UpdateCursorFromDesired() {
		
		// A hovered link label overrides any state without changing DesiredMouseState, so the mode
		// cursor comes back once a hover event raises the flag again.
		if(UICamera.hoveredObject != null && UICamera.hoveredObject.GetComponent<UILabel>() != null && UICamera.hoveredObject.GetComponent<UILabel>().mIsALink)
		{
			Cursor.SetCursor(this.cursorForLink, new Vector2(11, 6), CursorMode.Auto);
			return;
		}

		switch (DesiredMouseState) {
		case MouseState.None:
			// The Vector2 is the hotspot, the pixel in the texture that marks the click point.
			Cursor.SetCursor(this.cursorByDefaultCursor, new Vector2(4, 1), CursorMode.Auto);
			break;
			
		case MouseState.Link:
			Cursor.SetCursor(this.cursorForLink, new Vector2(11, 6), CursorMode.Auto);
			break;
			
		case MouseState.Normal:
			Cursor.SetCursor(this.cursorByDefaultSelect, new Vector2(4, 1), CursorMode.Auto);
			break;
			
		case MouseState.RotatingBrick:
			Cursor.SetCursor(this.cursorForRotationBrick, new Vector2(4, 1), CursorMode.Auto);
			break;
			
		case MouseState.DraggingBrick:
			Cursor.SetCursor(this.cursorForDraggingBrick, new Vector2(8, 8), CursorMode.Auto);
			break;
			
		case MouseState.CloneTool:
			Cursor.SetCursor(this.cursorForCloneTool, new Vector2(4, 1), CursorMode.Auto);
			break;
		
		case MouseState.Camera_Pan:
		case MouseState.DraggingComponent:
			Cursor.SetCursor(this.cursorForCameraPan, new Vector2(15, 15), CursorMode.Auto);
			break;
		
		case MouseState.Resize_Horizontal:
			Cursor.SetCursor(this.cursorForResize_Horizontal, new Vector2(15, 15), CursorMode.Auto);
			break;

		case MouseState.Resize_Vertical:
			Cursor.SetCursor(this.cursorForResize_Vertical, new Vector2(15, 15), CursorMode.Auto);
			break;

		case MouseState.Resize_DiagonalLeftTop:
			Cursor.SetCursor(this.cursorForResize_DiagonalLeftTop, new Vector2(15, 15), CursorMode.Auto);
			break;
			
		case MouseState.Resize_DiagonalRightTop:
			Cursor.SetCursor(this.cursorForResize_DiagonalRightTop, new Vector2(15, 15), CursorMode.Auto);
			break;

		case MouseState.Draw:
			Cursor.SetCursor(this.cursorForDraw, new Vector2(16, 16), CursorMode.Auto);
			break;
			
		case MouseState.EraseLine:
			Cursor.SetCursor(this.cursorForEraseLine, new Vector2(4,1), CursorMode.Auto);
			break;
			
		case MouseState.EraseTexture:
			Cursor.SetCursor(this.cursorForEraseTexture, new Vector2(4,1), CursorMode.Auto);
			break;
		}
	}
	
	private void HandleSelectionModeOrToolModeChanged() {
		// When Selection Mode change or Tools Mode Change, destroy current ActionPallete
		if (ActionPalette.IsInstantiated) {
			Destroy(ActionPalette.Instance.gameObject);
		}

		this.UpdateDesiredCursor ();
	}

	private void initEventHandler() {
		EventDelegate.Add(SelectionManager.Instance.onChangeDraggingState, new EventDelegate.Callback(delegate() {
			// If currently default cursor and current moudle is not "Dragging the Brick", just ignore
			if (!SelectionManager.Instance.IsOnDraggingPart && this.DesiredMouseState != MouseState.DraggingBrick) {
				return ;
			}

			this.UpdateDesiredCursor();
			this._isNeedUpdateCursor = true;
		}));

		ToolManager.Instance.onModeChanged += this.HandleSelectionModeOrToolModeChanged;
		UICamera.onHover += delegate(GameObject obj, bool isOver) {
			this._isNeedUpdateCursor = true;
		};
	}

	void Start () {
		MouseCursorManager.Current = this;
		this.initEventHandler();
		// If this resolves to Normal, which is the field's initial value, the setter leaves the
		// flag unset, and no custom cursor is set until some event raises it.
		this.UpdateDesiredCursor ();
	}
	
	// Update is called once per frame
	void Update () {

		if (this._isNeedUpdateCursor) {
			this._isNeedUpdateCursor = false;
			UpdateCursorFromDesired();
		}
    }
	

}
