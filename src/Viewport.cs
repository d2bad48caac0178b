/*
 * Drives one pane of a split-viewport editor layout. It places the pane by NGUI anchors from split
 * positions kept in Preferences.Instance.ViewportsLayoutInfo, switches its cameras between
 * perspective and orthographic by chosen orientation, and routes selection, dropdown and
 * context-menu commands. Start caches child objects by name, subscribes to parent-anchor, toggle,
 * dropdown, orbit-control and editor file events, then calls reConfigure. Layout slot, split
 * positions and per-pane camera orientation are read from and written back to the shared layout
 * info by localIndex, so that index must be valid whenever reConfigure or SetCameraOrientation
 * runs. Camera state is saved per model before a file opens; when a model has no saved state,
 * zoomToFit is deferred until Update sees it fully loaded.
 */
using System;
using System.Collections.Generic;
using MEC;
using UnityEngine;
using UnityEngine.Serialization;

public class Viewport : MonoBehaviour {

	/// <summary>
	/// Written only through IsOrthogonalViewMode, whose setter immediately pushes the mode to both
	/// cameras.
	/// </summary>
	private bool isOrthogonalViewMode;
	/// <summary>
	/// Index into the layout info's Positions and CameraOrientations arrays; set to -1 when the
	/// pane is closed or destroyed.
	/// </summary>
	private int localIndex;
	private ViewportsLayoutInfo.ViewportLayoutT position;
	/// <summary>
	/// Pixel split positions of the layout, copied from preferences in reConfigure and recomputed
	/// from the pane's own size in UpdateAnchors.
	/// </summary>
	private int splitPosX;
	private int splitPosY;

	/// <summary>
	/// These child references stay null until getChildComponents runs, either in Start or lazily
	/// from a caller that needs them earlier.
	/// </summary>
	private GameObject viewportCamera_go;
	private GameObject viewportCameraForActionPalette_go;
	private UIWidget mHorizontalResizeBar_UIWidget;
	private UIWidget mVerticalResizeBar_UIWidget;
	private UISprite mBorder_Sprite;
	private UIWidget viewport_Widget;
	/// <summary>
	/// Found on the viewport camera; its ZoomDistance drives both the zoom commands and the
	/// orthographic view size.
	/// </summary>
	private OrbitControl orbitControl;

	private DropDownList dropdownListForCamera;

	/// <summary>
	/// True for the Free and Orthogonal orientations, false after any of the six fixed views is
	/// chosen.
	/// </summary>
	private bool m_isFreeView = true;
	private Transform mCameraForActionPaletteTrs = null;

	/// <summary>
	/// Default vertical offsets of the camera dropdown; SetViewPortMenuDown moves both 30 pixels
	/// lower.
	/// </summary>
	private int m_viewPortMenuTopAnchor = -20;
	private int m_viewPortMenuBottomAnchor = -44;

	/// <summary>
	/// Set when an opened model has no saved camera state; Update clears it and runs zoomToFit once
	/// the model is fully loaded.
	/// </summary>
	private bool isNeedZoomToFit = false;

	/// <summary>
	/// Saved camera state keyed by model instance, so returning to a previously shown model
	/// restores its view.
	/// </summary>
	private Dictionary<PEModel, CameraControlInfo> m_modelToCameraControlInfoDic = new Dictionary<PEModel, CameraControlInfo>();

	/// <summary>
	/// Border colours for the selected and unselected pane.
	/// </summary>
	public Color selectingColor;
	public Color defaultcolor;

	private Viewport_BrickControl m_viewportBrickControl;
	/// <summary>
	/// Looked up on first access and cached.
	/// </summary>
	public Viewport_BrickControl ViewportBrickControl {
		get {
			if( m_viewportBrickControl == null) {
				m_viewportBrickControl = GetComponent<Viewport_BrickControl>();
			}
			return m_viewportBrickControl;
		}
	}

	public OrbitControl OrbitControl {
		get {
			return orbitControl;
		}
	}



	/// <summary>
	/// Reading is plain; assigning also reapplies projection to both cameras through
	/// updateViewportCamera.
	/// </summary>
	public bool IsOrthogonalViewMode {
		get {
			return isOrthogonalViewMode;
		}
		set {
			isOrthogonalViewMode = value;
			updateViewportCamera();
		}
	}

	public bool IsFreeView {
		get {
			return m_isFreeView;
		}
	}

	/// <summary>
	/// Lazy lookup by child name, cached separately from viewportCameraForActionPalette_go.
	/// </summary>
	public Transform CameraForActionPaletteTrs {
		get {
			if(mCameraForActionPaletteTrs == null) {
				mCameraForActionPaletteTrs = transform.Find("ViewportCameraForActionPalette");
			}
			return mCameraForActionPaletteTrs;
		}
	}

	public GameObject ViewportCamera_go {
		get {
			return viewportCamera_go;
		}
	}

	public Vector3 CameraForward {
		get {
			return viewportCamera_go.transform.forward;
		}
	}

	public int LocalIndex {
		set {
			localIndex = value;
		}
		get {
			return localIndex;
		}
	}

	public ViewportsLayoutInfo.ViewportLayoutT Position {
		get {
			return position;
		}
		set {
			position = value;
		}
	}

	/// <summary>
	/// In orthographic mode both cameras' UIViewport fullSize is ZoomDistance * 180, so a distance
	/// of 2 gives 360; Start hooks this to onChangeZoom so zooming also rescales the orthographic
	/// view.
	/// </summary>
	private void updateViewportCamera() {
		if( isOrthogonalViewMode ) {
			// Covers the setter being used before Start has cached the children.
			if( viewportCamera_go == null ) {
				getChildComponents();
			}
			viewportCamera_go.GetComponent<Camera>().orthographic = true;
			viewportCamera_go.GetComponent<UIViewport>().fullSize = orbitControl.ZoomDistance * 180f;
			viewportCameraForActionPalette_go.GetComponent<Camera>().orthographic = true;
			viewportCameraForActionPalette_go.GetComponent<UIViewport>().fullSize = orbitControl.ZoomDistance * 180f;
		} else {
			viewportCamera_go.GetComponent<Camera>().orthographic = false;
			viewportCameraForActionPalette_go.GetComponent<Camera>().orthographic = false;
		}
	}

	/// <summary>
	/// Multiplies by 0.8, so 10 becomes 8; zoomOut multiplies by 1.2, and one step in then out
	/// leaves 10 * 0.96 = 9.6, not the original.
	/// </summary>
	public void zoomIn() {
		orbitControl.ZoomDistance *= 0.8f;
	}
	
	public void zoomOut() {
		orbitControl.ZoomDistance *= 1.2f;
	}

	/// <summary>
	/// Measures this pane's screen rectangle through the main UI camera, projects the model's bound
	/// vertices through this pane's camera, and scales ZoomDistance so the farthest vertex reaches
	/// 90% of the half-width or half-height; up to five passes refine the result because the
	/// projection does not scale exactly with distance.
	/// </summary>
	public void zoomToFit() {
		Camera mainCamera = UICamera.list[0].GetComponent<Camera>();
		Camera camera = viewportCamera_go.GetComponent<Camera>();
		UIViewport uiViewport = viewportCamera_go.GetComponent<UIViewport>();

		// Screen y grows upward, so the height below is top minus bottom while the width is right
		// minus left.
		Vector3 viewportTopLeft = mainCamera.WorldToScreenPoint(uiViewport.topLeft.position);
		Vector3 viewportBottomRight = mainCamera.WorldToScreenPoint(uiViewport.bottomRight.position);
		Vector3 viewportCenter = new Vector3((viewportTopLeft.x + viewportBottomRight.x)/2f, (viewportTopLeft.y + viewportBottomRight.y)/2f, 0);
		Vector3 viewportSize = new Vector3(viewportBottomRight.x - viewportTopLeft.x, viewportTopLeft.y - viewportBottomRight.y, 0);
		PEModel m = BLPartEditor.Instance.LoadedModel;

		Vector3[] ws = m.BoundsVertices;

		// The orbit target is moved to the ground point before measuring, so the fit is taken
		// around that point.
		orbitControl.TargetPos = BLPartEditor.GroundPoint;

		// With no bounds or no child parts there is nothing to frame, and the distance falls back
		// to 1.
		if(ws == null || m.ChildCount == 0 || ws.Length == 0) {
			orbitControl.ZoomDistance = 1f;
		} else {
			for(int it = 0; it < 5; it ++) {
				float xmax = 0, ymax = 0;
				foreach (Vector3 w in ws) {
					Vector3 sPos = camera.WorldToScreenPoint(w);

					// Pixel offsets of each projected vertex from the pane centre; the largest in
					// each axis is kept.
					float xd = Mathf.Abs(sPos.x - viewportCenter.x);
					float yd = Mathf.Abs(sPos.y - viewportCenter.y);

					xmax = Mathf.Max(xmax, xd);
					ymax = Mathf.Max(ymax, yd);
				}

				// Ratio of the needed half-extent to 90% of the half-size: xmax 270 on a
				// 600-pixel-wide pane gives 540 / 540 = 1.0, a fit; xmax 540 gives 2.0, doubling
				// the distance.
				float xratio = 2 * xmax / (viewportSize.x * 0.9f);
				float yratio = 2 * ymax / (viewportSize.y * 0.9f);

				float maxRatio = Mathf.Max(xratio, yratio);

				// Stops when every vertex sits at the centre (a near-zero ratio would collapse the
				// distance) or when the fit is already within 1%.
				if( maxRatio < 0.001f || Mathf.Abs(maxRatio - 1f) < 0.01f) {
					break;
				}

				float lastDistance = orbitControl.ZoomDistance;
				orbitControl.ZoomDistance *= maxRatio;

				// Stops early when the scaled distance came out practically unchanged.
				if( Mathf.Abs(lastDistance - orbitControl.ZoomDistance) < 0.001f) {
					break;
				}
			}
		}
	}

	public Color GetBackgroundColor() {
		return viewportCamera_go.GetComponent<Camera>().backgroundColor;
	}

	/// <summary>
	/// Takes the colour from the appearance preferences; the overload below sets an explicit colour
	/// instead.
	/// </summary>
	public void reConfigureBackgroundColor() {
		// Use preferences
		viewportCamera_go.GetComponent<Camera>().backgroundColor = Preferences.Instance.Appearance.BackGroundColor;
	}

	public void reConfigureBackgroundColor(Color color) {
		viewportCamera_go.GetComponent<Camera>().backgroundColor = color;
	}

	/// <summary>
	/// Rebuilds this pane's layout from preferences: colour, slot, split positions and orientation,
	/// then anchors and resize-bar limits per slot. It runs at Start and on every
	/// onUpdateParentAnchors of the parent.
	/// </summary>
	public void reConfigure() {
		viewportCamera_go.GetComponent<Camera>().backgroundColor = Preferences.Instance.Appearance.BackGroundColor;
		transform.localScale = Vector3.one;

		// Update position with ViewportsLayoutInfo
		ViewportsLayoutInfo viewportsLayoutInfo = Preferences.Instance.ViewportsLayoutInfo;
		position = viewportsLayoutInfo.Positions[localIndex];
		splitPosX = viewportsLayoutInfo.SplitPosX;
		splitPosY = viewportsLayoutInfo.SplitPosY;
		CameraOrientationT cameraOrientation = viewportsLayoutInfo.CameraOrientations[localIndex];
		// Also re-aims the orbit control and sets projection, so orientation is reapplied on every
		// reconfigure.
		SetCameraOrientation(cameraOrientation);

		// Anchors to the parent, so the absolute offsets set below are measured from the parent's
		// edges.
		viewport_Widget.SetAnchor(transform.parent);
		viewport_Widget.updateAnchors = UIRect.AnchorUpdate.OnUpdateParentAnchors;

		UIDragResize horizontalResizeBarDragResize = mHorizontalResizeBar_UIWidget.GetComponent<UIDragResize>();
		UIDragResize verticalResizeBarDragResize = mVerticalResizeBar_UIWidget.GetComponent<UIDragResize>();
		UIWidget viewportRoot_Widget = transform.parent.GetComponent<UIWidget>();

		// Each slot decides which resize bars and border are visible and where the pane's edges
		// sit; unknown slots change nothing here.
		switch (position) {
		case ViewportsLayoutInfo.ViewportLayoutT.Single:
			mHorizontalResizeBar_UIWidget.gameObject.SetActive(false);
			mVerticalResizeBar_UIWidget.gameObject.SetActive(false);
			mBorder_Sprite.gameObject.SetActive(false);

			viewport_Widget.leftAnchor.absolute = 0;
			viewport_Widget.rightAnchor.absolute = 0;
			viewport_Widget.topAnchor.absolute = 0;
			viewport_Widget.bottomAnchor.absolute = 0;
			viewport_Widget.UpdateAnchors();

			break;
		case ViewportsLayoutInfo.ViewportLayoutT.Left:
			mVerticalResizeBar_UIWidget.gameObject.SetActive(true);
			mHorizontalResizeBar_UIWidget.gameObject.SetActive(false);
			mBorder_Sprite.gameObject.SetActive(true);

			viewport_Widget.leftAnchor.absolute = 0;
			// A right offset of splitPosX minus the root width leaves the pane splitPosX wide:
			// root 1000, split 400 gives -600, so the pane spans 0 to 400.
			viewport_Widget.rightAnchor.absolute = splitPosX - viewportRoot_Widget.width;
			viewport_Widget.topAnchor.absolute = 0;
			viewport_Widget.bottomAnchor.absolute = 0;
			viewport_Widget.UpdateAnchors();
			mBorder_Sprite.leftAnchor.absolute = 2;
			mBorder_Sprite.UpdateAnchors();

			// The vertical bar can be dragged between 100 pixels from either side, while its
			// height is pinned to splitPosY.
			verticalResizeBarDragResize.minWidth = 100; verticalResizeBarDragResize.maxWidth = viewportRoot_Widget.width - 100;
			verticalResizeBarDragResize.minHeight = splitPosY; verticalResizeBarDragResize.maxHeight = splitPosY;

			break;
		case ViewportsLayoutInfo.ViewportLayoutT.LeftTop:
			mHorizontalResizeBar_UIWidget.gameObject.SetActive(true);
			mVerticalResizeBar_UIWidget.gameObject.SetActive(true);
			mBorder_Sprite.gameObject.SetActive(true);

			viewport_Widget.leftAnchor.absolute = 0;
			viewport_Widget.rightAnchor.absolute = splitPosX - viewportRoot_Widget.width;
			viewport_Widget.topAnchor.absolute = 0;
			// A bottom offset of root height minus splitPosY keeps the top part splitPosY high:
			// height 800, split 300 gives 500.
			viewport_Widget.bottomAnchor.absolute = (viewportRoot_Widget.height - splitPosY);
			viewport_Widget.UpdateAnchors();

			mBorder_Sprite.leftAnchor.absolute = 2;
			mBorder_Sprite.UpdateAnchors();

			verticalResizeBarDragResize.minWidth = 100; verticalResizeBarDragResize.maxWidth = viewportRoot_Widget.width - 100;
			verticalResizeBarDragResize.minHeight = splitPosY; verticalResizeBarDragResize.maxHeight = splitPosY;
			horizontalResizeBarDragResize.minWidth = splitPosX; horizontalResizeBarDragResize.maxWidth = splitPosX;
			horizontalResizeBarDragResize.minHeight = 100; horizontalResizeBarDragResize.maxHeight = viewportRoot_Widget.height - 100;

			break;
		case ViewportsLayoutInfo.ViewportLayoutT.LeftBottom:
			mVerticalResizeBar_UIWidget.gameObject.SetActive(true);
			mHorizontalResizeBar_UIWidget.gameObject.SetActive(false);
			mBorder_Sprite.gameObject.SetActive(true);

			viewport_Widget.leftAnchor.absolute = 0;
			viewport_Widget.rightAnchor.absolute = splitPosX - viewportRoot_Widget.width;
			// The bottom pane starts splitPosY below the parent's top edge.
			viewport_Widget.topAnchor.absolute = -splitPosY;
			viewport_Widget.bottomAnchor.absolute = 0;
			viewport_Widget.UpdateAnchors();

			mBorder_Sprite.leftAnchor.absolute = 2;
			mBorder_Sprite.UpdateAnchors();

			verticalResizeBarDragResize.minWidth = 100; verticalResizeBarDragResize.maxWidth = viewportRoot_Widget.width - 100;
			verticalResizeBarDragResize.minHeight = viewportRoot_Widget.height - splitPosY; verticalResizeBarDragResize.maxHeight = viewportRoot_Widget.height - splitPosY;

			break;
		case ViewportsLayoutInfo.ViewportLayoutT.Right:
			mVerticalResizeBar_UIWidget.gameObject.SetActive(false);
			mHorizontalResizeBar_UIWidget.gameObject.SetActive(false);
			mBorder_Sprite.gameObject.SetActive(true);

			// Right-hand panes start splitPosX from the left edge; the plain Right slot shows no
			// resize bars.
			viewport_Widget.leftAnchor.absolute = splitPosX;
			viewport_Widget.rightAnchor.absolute = 0;
			viewport_Widget.topAnchor.absolute = 0;
			viewport_Widget.bottomAnchor.absolute = 0;
			mBorder_Sprite.UpdateAnchors();
			viewport_Widget.UpdateAnchors();

			break;
		case ViewportsLayoutInfo.ViewportLayoutT.RightTop:
			mVerticalResizeBar_UIWidget.gameObject.SetActive(false);
			mHorizontalResizeBar_UIWidget.gameObject.SetActive(true);
			mBorder_Sprite.gameObject.SetActive(true);

			viewport_Widget.leftAnchor.absolute = splitPosX;
			viewport_Widget.rightAnchor.absolute = 0;
			viewport_Widget.topAnchor.absolute = 0;
			viewport_Widget.bottomAnchor.absolute = (viewportRoot_Widget.height - splitPosY);
			viewport_Widget.UpdateAnchors();
			mBorder_Sprite.UpdateAnchors();

			// The horizontal bar of the top-right pane resizes from its bottom-right corner, with
			// width pinned to the remaining root width.
			horizontalResizeBarDragResize.pivot = UIWidget.Pivot.BottomRight;
			horizontalResizeBarDragResize.minWidth = viewportRoot_Widget.width - splitPosX; horizontalResizeBarDragResize.maxWidth = viewportRoot_Widget.width - splitPosX;
			horizontalResizeBarDragResize.minHeight = 100; horizontalResizeBarDragResize.maxHeight = viewportRoot_Widget.height - 100;

			break;

		case ViewportsLayoutInfo.ViewportLayoutT.RightBottom:
			mHorizontalResizeBar_UIWidget.gameObject.SetActive(false);
			mVerticalResizeBar_UIWidget.gameObject.SetActive(true);
			mBorder_Sprite.gameObject.SetActive(true);

			viewport_Widget.leftAnchor.absolute = splitPosX;
			viewport_Widget.rightAnchor.absolute = 0;
			viewport_Widget.topAnchor.absolute = -splitPosY;
			viewport_Widget.bottomAnchor.absolute = 0;
			mBorder_Sprite.UpdateAnchors();
			viewport_Widget.UpdateAnchors();

			break;

		default:
			break;
		}

		// Refreshes every child widget so controls inside the pane follow its new rectangle.
		UIWidget[] widgets = GetComponentsInChildren<UIWidget>();

		foreach( UIWidget w in widgets ) {

			w.UpdateAnchors();
		}

	}

	/// <summary>
	/// Inverse of reConfigure: derives split positions from the pane's current size and writes them
	/// to preferences. Only the Left, LeftTop, LeftBottom and RightTop slots write; for example
	/// LeftBottom with height 300 in an 800-high root gives splitPosY 500.
	/// </summary>
	void UpdateAnchors() {
		ViewportsLayoutInfo viewportsLayoutInfo = Preferences.Instance.ViewportsLayoutInfo;

		UIWidget widget = GetComponent<UIWidget>();
		UIWidget viewportRoot_Widget = transform.parent.GetComponent<UIWidget>();
		
		switch (Position) {
		case ViewportsLayoutInfo.ViewportLayoutT.Left:
			splitPosX = widget.width;
			splitPosY = viewportsLayoutInfo.SplitPosY;
			break;
		case ViewportsLayoutInfo.ViewportLayoutT.LeftTop:
			splitPosX = widget.width;
			splitPosY = widget.height;
			break;
		case ViewportsLayoutInfo.ViewportLayoutT.LeftBottom:
			splitPosX = widget.width;
			splitPosY = viewportRoot_Widget.height - widget.height;
			break;
		case ViewportsLayoutInfo.ViewportLayoutT.RightTop:
			splitPosX = viewportRoot_Widget.width - widget.width;
			splitPosY = widget.height;
			break;
		default:
			break;
		}

		if (Position == ViewportsLayoutInfo.ViewportLayoutT.Left ||
		    Position == ViewportsLayoutInfo.ViewportLayoutT.LeftTop ||
		    Position == ViewportsLayoutInfo.ViewportLayoutT.LeftBottom ||
		    Position == ViewportsLayoutInfo.ViewportLayoutT.RightTop ) {
			viewportsLayoutInfo.SplitPosX = splitPosX;
			viewportsLayoutInfo.SplitPosY = splitPosY;
			viewportsLayoutInfo.applyChanges();
		}
	}

	/// <summary>
	/// Selecting shows the camera dropdown, colours the border and makes this the current viewport,
	/// assigning only when it is not already current; deselecting hides the dropdown.
	/// </summary>
	public void setSelected(bool isSelected) {
		GetComponent<UIToggle>().Set(isSelected, true);

		if (mBorder_Sprite == null) {
			getChildComponents();
		}

		if (isSelected) {
			dropdownListForCamera.gameObject.SetActive(true);
			mBorder_Sprite.color = selectingColor;
			if (ViewportsManager.Instance.CurrentViewport != this) {
				ViewportsManager.Instance.CurrentViewport = this;
			}
		} else {
			dropdownListForCamera.gameObject.SetActive(false);
			mBorder_Sprite.color = defaultcolor;
		}

	}

	/// <summary>
	/// Does nothing when the pane's top is more than 30 pixels below the parent's top, as in the
	/// bottom slots; otherwise down shifts the menu to -50 and -74.
	/// </summary>
	public void SetViewPortMenuDown(bool down) {

		if (viewport_Widget.topAnchor.absolute < -30) 
			return;

		if (down) {
			dropdownListForCamera.transform.GetComponent<UIWidget>().topAnchor.absolute = m_viewPortMenuTopAnchor-30;
			dropdownListForCamera.transform.GetComponent<UIWidget>().bottomAnchor.absolute = m_viewPortMenuBottomAnchor-30;
		}else {
			dropdownListForCamera.transform.GetComponent<UIWidget>().topAnchor.absolute = m_viewPortMenuTopAnchor;
			dropdownListForCamera.transform.GetComponent<UIWidget>().bottomAnchor.absolute = m_viewPortMenuBottomAnchor;
		}

		dropdownListForCamera.transform.GetComponent<UIWidget>().UpdateAnchors();
	}

	/// <summary>
	/// Registered on the UIToggle's onChange; unlike setSelected it only recolours the border and
	/// sets the current viewport, leaving the dropdown as it is.
	/// </summary>
	void OnToggleChange() {
		if (mBorder_Sprite == null) {
			getChildComponents();
		}

		if (GetComponent<UIToggle>().value) {
			mBorder_Sprite.color = selectingColor;
			ViewportsManager.Instance.CurrentViewport = this;
		} else {
			mBorder_Sprite.color = defaultcolor;
		}
	}

	/// <summary>
	/// Removes the pane from the manager while localIndex still holds its slot, clears the current
	/// viewport if it was this one, then destroys the object.
	/// </summary>
	void OnClickCloseButton(GameObject obj) {
		ViewportsManager.Instance.removeViewport(localIndex);

		if (ViewportsManager.Instance.CurrentViewport == this) {
			ViewportsManager.Instance.CurrentViewport = null;
		}

		localIndex = -1;

		GameObject.Destroy(gameObject);
	}

	/// <summary>
	/// Aims the orbit control, stores the orientation in preferences only when it differs, updates
	/// the dropdown icon and free-view flag, and sets projection: every orientation except Free,
	/// including Orthogonal, becomes orthographic.
	/// </summary>
	public void SetCameraOrientation(CameraOrientationT orientationT) {
		orbitControl.setFromPosByCameraOrientation(orientationT);
		ViewportsLayoutInfo viewportsLayoutInfo = Preferences.Instance.ViewportsLayoutInfo;

		if (viewportsLayoutInfo.CameraOrientations[localIndex] != orientationT) {
			viewportsLayoutInfo.CameraOrientations[localIndex] = orientationT;

			Preferences.Instance.ViewportsLayoutInfo = viewportsLayoutInfo;
		}

		m_isFreeView = false;

		string spriteName = null;

		switch (orientationT) {
		case CameraOrientationT.Front:
			spriteName = "viewport-front";
			break;
		case CameraOrientationT.Back:
			spriteName = "viewport-back";
			break;
		case CameraOrientationT.Left:
			spriteName = "viewport-left";
			break;
		case CameraOrientationT.Right:
			spriteName = "viewport-right";
			break;
		case CameraOrientationT.Top:
			spriteName = "viewport-top";
			break;
		case CameraOrientationT.Bottom:
			spriteName = "viewport-bottom";
			break;
		case CameraOrientationT.Free:
			spriteName = "viewport-camera";
			m_isFreeView = true;
			break;
		case CameraOrientationT.Orthogonal:
			spriteName = "viewport-orthogonal";
			m_isFreeView = true;
			break;
		default:
			break;
		}

		if (spriteName != null) {
			dropdownListForCamera.SetSpriteByName(spriteName);
		}

		//Orthogonal

		if (orientationT == CameraOrientationT.Free) {
			IsOrthogonalViewMode = false;
		} else {
			IsOrthogonalViewMode = true;
		}
	}

	/// <summary>
	/// Handles the camera dropdown, matching on item.name; choosing Free also resets the orbit
	/// control, and the toggle is released after any choice.
	/// </summary>
	void OnCameraOrientationSelected(SBMenuItem item) {
		switch (item.name) {
		case "Free":
			SetCameraOrientation(CameraOrientationT.Free);
			orbitControl.reset();
			break;
		case "Front":
			SetCameraOrientation(CameraOrientationT.Front);
			break;
		case "Back":
			SetCameraOrientation(CameraOrientationT.Back);
			break;
		case "Left":
			SetCameraOrientation(CameraOrientationT.Left);
			break;
		case "Right":
			SetCameraOrientation(CameraOrientationT.Right);
			break;
		case "Top":
			SetCameraOrientation(CameraOrientationT.Top);
			break;
		case "Bottom":
			SetCameraOrientation(CameraOrientationT.Bottom);
			break;
		case "Orthogonal":
			SetCameraOrientation(CameraOrientationT.Orthogonal);
			break;
		default:
			break;
		}

		OnPopUpMenuCanceled();
	}

	/// <summary>
	/// A manual rotation turns a fixed view back into a perspective Free view, except when the
	/// stored orientation is Orthogonal.
	/// </summary>
	void OnChangeCameraRotation() {
		if (Preferences.Instance.ViewportsLayoutInfo.CameraOrientations[LocalIndex] != CameraOrientationT.Orthogonal) {
			SetCameraOrientation(CameraOrientationT.Free);
		}
	}

	/// <summary>
	/// Matches on the item's OriginalText; unknown entries are ignored here.
	/// </summary>
	void OnPopUpMenuItemSelected(SBMenuItem menuItem) {
		string text = menuItem.OriginalText;
		switch (text) { //Edit the PopUpMenus names here

			case "Front":
				SetCameraOrientation(CameraOrientationT.Front);
				break;
			case "Back":
				SetCameraOrientation(CameraOrientationT.Back);
				break;
			case "Left":
				SetCameraOrientation(CameraOrientationT.Left);
				break;
			case "Right":
				SetCameraOrientation(CameraOrientationT.Right);
				break;
			case "Top":
				SetCameraOrientation(CameraOrientationT.Top);
				break;
			case "Bottom":
				SetCameraOrientation(CameraOrientationT.Bottom);
				break;
			case "Add Viewport":
				ViewportsManager.Instance.AddNewViewport(LocalIndex);
				break;
			case "Delete Viewport":
				OnClickCloseButton(gameObject);
				break;
			case "Copy":
				CopyNPasteManager.Instance.Copy();
				break;
			case "Cut":
				CopyNPasteManager.Instance.Cut();
				break;
			case "Paste":
				// Pastes offset by the right-click hit point minus the clipboard centre; on
				// success the first selected part starts being dragged as a paste.
				if(CopyNPasteManager.Instance.Paste(GetComponent<Viewport_BrickControl>().HittedPosForPopUpMenu - CopyNPasteManager.Instance.CenterPos, true)) {
					SelectionManager.Instance.SetDraggingPart(SelectionManager.Instance.SelectingList[0], SelectionManager.Instance.SelectingList[0].Center);
					SelectionManager.Instance.IsOnDraggingPart = true;
					SelectionManager.Instance.IsOnDraggingPartByPaste = true;
				}
				break;
			case "Delete":
				BLPartEditor.Instance.RemoveSelectingParts();
				break;
			case "Reset origin":
				zoomToFit();
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// The last entry of the history is the chosen leaf item; entries not handled here are passed
	/// on to MenuHandler.Current.
	/// </summary>
	void OnPopUpMenuItemWithHistorySelected(List<SBMenuItem> menuItemList) {
		if (menuItemList == null || menuItemList.Count == 0) {
			return;
		}

		SBMenuItem menuItem = menuItemList[menuItemList.Count - 1];

		switch (menuItem.OriginalText) { //Edit the PopUpMenus names here

			case "Front":
				SetCameraOrientation(CameraOrientationT.Front);
				break;
			case "Back":
				SetCameraOrientation(CameraOrientationT.Back);
				break;
			case "Left":
				SetCameraOrientation(CameraOrientationT.Left);
				break;
			case "Right":
				SetCameraOrientation(CameraOrientationT.Right);
				break;
			case "Top":
				SetCameraOrientation(CameraOrientationT.Top);
				break;
			case "Bottom":
				SetCameraOrientation(CameraOrientationT.Bottom);
				break;
			case "Add Viewport":
				ViewportsManager.Instance.AddNewViewport(LocalIndex);
				break;
			case "Delete Viewport":
				OnClickCloseButton(gameObject);
				break;
			case "Copy":
				CopyNPasteManager.Instance.Copy();
				break;
			case "Cut":
				CopyNPasteManager.Instance.Cut();
				break;
			case "Paste":
				if(CopyNPasteManager.Instance.Paste(GetComponent<Viewport_BrickControl>().HittedPosForPopUpMenu - CopyNPasteManager.Instance.CenterPos, true)) {
					SelectionManager.Instance.SetDraggingPart(SelectionManager.Instance.SelectingList[0], SelectionManager.Instance.SelectingList[0].Center);
					SelectionManager.Instance.IsOnDraggingPart = true;
					SelectionManager.Instance.IsOnDraggingPartByPaste = true;
				}
				break;
			case "Delete":
				BLPartEditor.Instance.RemoveSelectingParts();
				break;
			case "Reset origin":
				zoomToFit();
				break;
			default:
				MenuHandler.Current.handleMenuSelection(menuItem.OriginalText, null, true);
				break;
		}
	}

    /// <summary>
    /// Both buttons hide the camera popup first, then add or remove a pane at this index.
    /// </summary>
    void OnClickAddViewport() {
		dropdownListForCamera.GetComponent<SBPopupListRoot>().Hide();
		ViewportsManager.Instance.AddNewViewport(LocalIndex);
	}
	
	void OnClickRemoveViewport() {
		dropdownListForCamera.GetComponent<SBPopupListRoot>().Hide();
		OnClickCloseButton(gameObject);
	}

	/// <summary>
	/// Releases the dropdown toggle so it no longer shows as pressed.
	/// </summary>
	void OnPopUpMenuCanceled() {
		// reset pressed state after PopUpList canceled
		if (dropdownListForCamera != null) {
			dropdownListForCamera.GetComponent<UIToggle>().value = false;
		}
	}

	#region Event Handlers
	/// <summary>
	/// Before a new file opens, saves the current camera under the outgoing model, creating its
	/// entry the first time.
	/// </summary>
	void OnHandlePrepareOpenFile() {
		if (BLPartEditor.Instance.LoadedModel != null) {
			CameraControlInfo info;
			if (!m_modelToCameraControlInfoDic.TryGetValue(BLPartEditor.Instance.LoadedModel, out info)) {
				info = new CameraControlInfo();
				m_modelToCameraControlInfoDic.Add(BLPartEditor.Instance.LoadedModel, info);
			}

			orbitControl.exportTo(info);
		}
	}

	/// <summary>
	/// Restores the saved camera for the newly loaded model; a model seen for the first time gets a
	/// reset view and a deferred zoomToFit.
	/// </summary>
	void OnHandleCompleteOpenModel() {
		CameraControlInfo info;
		if (!m_modelToCameraControlInfoDic.TryGetValue(BLPartEditor.Instance.LoadedModel, out info)) {
			isNeedZoomToFit = true;
			orbitControl.reset();
		} else {
			orbitControl.apply(info, false);
		}
	}

	void OnHandleOpenFile() {
		orbitControl.reset();
	}
	#endregion

	/// <summary>
	/// Caches children by fixed names; Transform.Find returns null for a missing name, so a missing
	/// child throws here.
	/// </summary>
	void getChildComponents() {
		viewportCamera_go = transform.Find("ViewportCamera").gameObject;
		viewportCameraForActionPalette_go = transform.Find("ViewportCameraForActionPalette").gameObject;
		orbitControl = viewportCamera_go.GetComponent<OrbitControl>();

		dropdownListForCamera = transform.Find("DropDownMenuForCamera").GetComponent<DropDownList>();

		// The action-palette camera's UIViewport takes the main UI camera as its source camera.
		viewportCameraForActionPalette_go.GetComponent<UIViewport>().sourceCamera = UICamera.mainCamera;

		mHorizontalResizeBar_UIWidget = transform.Find("ResizeBar_Horizontal").GetComponent<UIWidget>();
		mVerticalResizeBar_UIWidget = transform.Find("ResizeBar_Vertical").GetComponent<UIWidget>();
		mBorder_Sprite = transform.Find("Border").GetComponent<UISprite>();
		viewport_Widget = GetComponent<UIWidget>();
	}

	/// <summary>
	/// Children are cached before any handler is wired, and reConfigure runs after wiring so layout
	/// and orientation are applied once at startup.
	/// </summary>
	void Start() {
		getChildComponents();
		transform.parent.GetComponent<UIWidget>().onUpdateParentAnchors += reConfigure;
		EventDelegate.Add(GetComponent<UIToggle>().onChange, OnToggleChange);

		dropdownListForCamera.onItemSelect = OnCameraOrientationSelected;
		orbitControl.onChangeRotation += OnChangeCameraRotation;
		orbitControl.onChangeZoom += delegate() { updateViewportCamera(); };

		GetComponent<SBPopupListRoot>().onSelectMenuItemWithHistory += OnPopUpMenuItemWithHistorySelected; //change the listener for the popupmenu-selction

		dropdownListForCamera.onCancel += OnPopUpMenuCanceled;

		ViewportControl viewportControl = dropdownListForCamera.transform.Find("ViewportControl").GetComponent<ViewportControl>();
		viewportControl.onClickAdd += OnClickAddViewport;
		viewportControl.onClickDelete += OnClickRemoveViewport;

		BLPartEditor.Instance.onPrepareOpenFile += OnHandlePrepareOpenFile;
		BLPartEditor.Instance.onOpenFile += OnHandleOpenFile;
		BLPartEditor.Instance.onCompleteOpenModel += OnHandleCompleteOpenModel;
        reConfigure();

		// Delete is disabled when only one pane exists, and Add is disabled for the four quadrant
		// slots.
		if (Preferences.Instance.ViewportsLayoutInfo.NumOfViewport == 1) {
			viewportControl.IsEnableDelete = false;
		}

		if(position ==  ViewportsLayoutInfo.ViewportLayoutT.LeftBottom || position ==  ViewportsLayoutInfo.ViewportLayoutT.LeftTop ||
			position == ViewportsLayoutInfo.ViewportLayoutT.RightTop || position ==  ViewportsLayoutInfo.ViewportLayoutT.RightBottom) {
			viewportControl.IsEnableAdd = false;
		}
	}


	/// <summary>
	/// Runs the deferred zoomToFit once, only after the loaded model reports it is fully loaded.
	/// </summary>
	void Update() {
		if (BLPartEditor.Instance.LoadedModel == null)
			return;
		if (isNeedZoomToFit && BLPartEditor.Instance.LoadedModel.IsFullyLoaded) {
			isNeedZoomToFit = false;
			zoomToFit();
		}
	}

	/// <summary>
	/// Unhooks the parent-anchor and editor file handlers added in Start.
	/// </summary>
	void OnDestroy() {
		localIndex = -1;
		transform.parent.GetComponent<UIWidget>().onUpdateParentAnchors -= reConfigure;

		BLPartEditor.Instance.onPrepareOpenFile -= OnHandlePrepareOpenFile;
		BLPartEditor.Instance.onOpenFile -= OnHandleOpenFile;
		BLPartEditor.Instance.onCompleteOpenModel -= OnHandleCompleteOpenModel;
	}
}
