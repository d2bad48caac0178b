/*
 * Turns pointer events on one 3D viewport into part selection, dragging, rubber-band area
 * selection and calls to whichever drawing, erasing or punching tool is active, and draws
 * selection outlines every frame. Two caches keyed by part hold each selectable part's eight
 * world-space bounding-box corners and their screen projections. Event handlers only set dirty
 * flags or queue parts, and LateUpdate rebuilds the caches before drawing. Each pointer handler
 * walks a fixed chain of tool managers and returns at the first one that claims the event; only
 * unclaimed events reach selection and dragging, which move parts through MoveDragPart and commit
 * them in DragEndBrickAction. Start must run first, because it finds the cameras, outline drawers
 * and selection sprite and then subscribes the handlers that OnDestroy later unsubscribes.
 */
using UnityEngine;
using System.Collections.Generic;

// control of bricks (interaction with viewport)
public class Viewport_BrickControl : MonoBehaviour {
	// ---
	#region member variable

	// prevent events from propagating to parent classes and siblings
	public bool IgnoreEvent{ get; set; }
	
	/// <summary>
	/// Written only by the parameterless FindPointingPart with the point of the nearest accepted
	/// hit, then passed to SetDraggingPart in OnPress as the touch point. It keeps its previous
	/// value when the raycast accepts nothing.
	/// </summary>
	Vector3 m_hitPoint = Vector3.zero;

	#region member variable - Bounding Box
	bool m_isOnAreaSelectionMode;
	/// <summary>
	/// The setter also shows or hides the area-selection sprite, so it must not be set before Start
	/// has assigned areaSelectionBox.
	/// </summary>
	public bool IsOnAreaSelectionMode {
		get { return m_isOnAreaSelectionMode;}
		set { 
			m_isOnAreaSelectionMode = value;
			areaSelectionBox.gameObject.SetActive (m_isOnAreaSelectionMode);				
		}
	}
	// latest screen-space edge list of parts
	Dictionary<PEPart, Vector2[]> m_partToScreenVertexListMap = new Dictionary<PEPart, Vector2[]>();
	// latest world-space vertex list of parts
	Dictionary <PEPart, Vector3[]> m_partToWorldVertexListMap = new Dictionary<PEPart, Vector3[]>();
	// need to update the screen information the next frame?
	bool mUpdatePartToScreenVertextListMap = true;
	// need to update the world information the next frame?
	bool mUpdatePartToWorldVertextListMap = true;
	// the set of parts to update the world information the next frame
	HashSet<PEPart> m_updatePartToWorldPartSet = new HashSet<PEPart>();
	/// <summary>
	/// Found in Start under the child named "AreaSelectionBox". SetSelectionArea moves and resizes
	/// it to match the rubber band while an area selection is being dragged.
	/// </summary>
	UISprite areaSelectionBox;
	#endregion member variable - Bounding Box
	
	/// <summary>
	/// Captured from LastHittedPos on a right click in OnClick, just before the popup menu is
	/// shown, so menu actions can read where the click landed through HittedPosForPopUpMenu.
	/// </summary>
	Vector3 mHittedPosForPopUp = Vector3.zero;
	// Viewport of 'this'
	Viewport m_viewport;
	/// <summary>
	/// Finds the sibling Viewport component on first read and reuses it afterwards. Only the
	/// IsFreeView checks in the drag-transform code read it.
	/// </summary>
	private Viewport ThisViewport {
		get {
			if(m_viewport == null){
				m_viewport = GetComponent<Viewport>();
			}
			return m_viewport;
		}
	}
	
	// Viewport Camera
	Camera uiCamera;
	/// <summary>
	/// Every raycast and WorldToScreenPoint in this class goes through viewportCamera, the child
	/// named "ViewportCamera". uiCamera is the first NGUI camera and is used only to place the
	/// selection sprite.
	/// </summary>
	Camera viewportCamera;
	
	/// <summary>
	/// Start points this control's Followed at the action-palette orbit control. OnPress also asks
	/// it for IsShiftOn so that shift-presses are left to camera navigation.
	/// </summary>
	OrbitControl m_orbitControlForViewportCamera; // bind the camera of another viewport
	OrbitControl m_orbitControlForActionPalette;
	/// <summary>
	/// m_boundingBox draws outlines through the viewport camera. m_boundingBoxOver draws the same
	/// outlines faintly through the action-palette camera, and its layer 2 is kept for punch parts.
	/// </summary>
	BoundBoxes_drawLines m_boundingBox;
	BoundBoxes_drawLines m_boundingBoxOver; // draws outlines on top of actionpalette
	SBPopupListRoot popUpMenuForRightClick;
	/// <summary>
	/// Mirrors the value passed to OnHover. Press, drag, mouse-move and paste handling do nothing
	/// in a viewport the pointer is not over.
	/// </summary>
	bool m_isHover;
	/// <summary>
	/// Screen position recorded on a left press. It is one corner of the area-selection rectangle;
	/// the current mouse position is the other.
	/// </summary>
	Vector2 m_dragStartMousePos;
	//used when drawing selection box
	HashSet<PEPart> m_tempConnectivityParentSet = new HashSet<PEPart>();
	/// <summary>
	/// LateUpdate clears this flag and calls UpdateSelectionParts only while it is true.
	/// </summary>
	bool m_isSelectionUpdated = false;
	/// <summary>
	/// The part the dragged selection is resting on or closest to, recorded while dragging.
	/// DragEndBrickAction uses it as the group target and then sets it back to null. The
	/// texture-eraser and DrawEtc handlers also receive it.
	/// </summary>
	PEPart m_lastNeighborPartOfDraggingPart;           // (used at DragEndBrickAction) // saved 13Jun2013 for undo/redo
	/// <summary>
	/// A copy of the selection taken in OnPress when Ctrl or Command is held over empty space.
	/// drawAreaSelectionBox re-adds it every frame so the rectangle extends the earlier selection,
	/// and drops it once neither key is held.
	/// </summary>
	ICollection<PEPart> m_prevSeletingParts = null;

	#endregion member variable
	// ---

	public Vector3 HittedPosForPopUpMenu {
		get { return mHittedPosForPopUp; }
	}

	public bool IsHover {
		get { return m_isHover; }
	}

	// position under the mouse; ground position when nothing is hit
	public Vector3 LastHittedPos {
		// Recomputed on every read. It casts from the mouse through viewportCamera against the
		// default and body layers, and on a miss falls back to getTargetPosition's ground-plane
		// point.
		get {
			Vector3 hittedPos = Vector3.zero;
			RaycastHit hitInfo;
			if(Physics.Raycast(viewportCamera.ScreenPointToRay(Input.mousePosition), out hitInfo, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody)){
				hittedPos = hitInfo.point;
			}
			else{
				hittedPos = getTargetPosition(viewportCamera);
			}
			return hittedPos;
		}
	}

	/// <summary>
	/// lineTo is used as a direction, not as an end point. The ratio is t = -n·(from-origin) /
	/// n·dir and the result is from + t·dir. Example: origin (0,0,0), n (0,-1,0), from (0,10,0),
	/// dir (0,-1,0) gives denominator 1, numerator 10, t 10 and result (0,0,0). When |n·dir| &lt;
	/// 0.0001 or t &lt; 0, lineTo is returned unchanged.
	/// </summary>
	private static Vector3 lineToPlaneIntersection(Vector3 pOrigin, Vector3 pn, Vector3 lineFrom, Vector3 lineTo)
	{
		Vector3 direction = lineTo;
		Vector3 offset = lineFrom - pOrigin;
		float denominator = Vector3.Dot(pn, direction);
		float numerator = -Vector3.Dot(pn, offset);
		if(Mathf.Abs(denominator) < 0.0001f)
			return lineTo;

		float ratio = numerator / denominator;
		if(ratio < 0f)
			return lineTo;

		return lineFrom + ratio * direction;
	}

	/// <summary>
	/// In perspective mode the mouse ray is intersected, from the camera position, with the
	/// horizontal plane through GroundPoint. In orthographic mode the ray starts at its own origin
	/// and the result is then adjusted for the view direction.
	/// </summary>
	private static Vector3 getTargetPosition(Camera camera)
	{
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		if(camera.orthographic){
			Vector3 groundPoint = BLPartEditor.GroundPoint;
			Vector3 lineFrom = ray.origin;
			Vector3 lineTo = ray.direction;
			Vector3 planeNormal = Vector3.down;
			Vector3 result = lineToPlaneIntersection(groundPoint, planeNormal, lineFrom, lineTo);
			// When the orthographic ray is within 0.1 of horizontal, the x or z component is
			// replaced by ±result.y, chosen by whichever axis the ray points along, with the sign
			// following the ray's sign on that axis.
			if(Vertex.FastApproximately(ray.direction.y, 0f, 0.1f)){
				if(Vertex.FastApproximately(ray.direction.x, 1f, 0.1f))
					result.x = result.y;
				else if(Vertex.FastApproximately(ray.direction.x, -1f, 0.1f))
					result.x = -result.y;
				else if(Vertex.FastApproximately(ray.direction.z, 1f, 0.1f))
					result.z = result.y;
				else if(Vertex.FastApproximately(ray.direction.z, -1f, 0.1f))
					result.z = -result.y;
			}
			else{
				// For views that are not side views, y is forced to exactly the ground height so
				// the returned point sits on the ground plane.
				result.y = BLPartEditor.GroundPoint.y;
			}
			return result;
		}

		// The plane normal only fixes the plane's orientation, so Vector3.down describes the same
		// horizontal plane as up would.
		return lineToPlaneIntersection(BLPartEditor.GroundPoint, Vector3.down, camera.transform.position, ray.direction);
	}

	// ---
	// initialize event handler; event order: user event >> actionPalette >> StatusBar >> ...
	private void initEventHandler()
	{
		// handle mouseOver event which is not in NGUI:
		UICamera.onMouseMove += OnMouseMove;

		// Called from Start only after viewportCamera is set, because the camera's UIViewport and
		// the child OrbitControl are hooked below. Events that change what is selectable or how
		// parts are bounded set the world flag; camera changes only change the projection, so they
		// set just the screen flag.
		BLPartEditor.Instance.onCompleteOpenModel += OnCompleteOpenModel;
		BLPartEditor.Instance.onTransformPart += OnTranslatePart;
		GameWorld.Current.onAddedPart += OnAddPart;
		GameWorld.Current.onRemovedPart += OnRemovePart;
		// Two handlers run on a mode change: one marks the world map for rebuilding, and the other
		// cancels any part drag and closes the action palette.
		ToolManager.Instance.onModeChanged += OnUpdatePartToWorldVertextListMap;
		// added 12Jun2013
		ToolManager.Instance.onModeChanged += OnPrepareClearSelectionForDraggingBrick;
		ToolManager.Instance.onSubModeChanged += OnUpdatePartToWorldVertextListMap;

		ToolManager.Instance.onDetailChanged += OnToolDetailChange;


		// SelectionManager's onChanged is an NGUI EventDelegate list, so it is joined with
		// EventDelegate.Add rather than +=.
		EventDelegate.Add(SelectionManager.Instance.onChanged, OnSelectionChanged);

		// gui callback
		viewportCamera.GetComponent<UIViewport>().onViewportUpdated += OnUpdatePartToScreenVertextListMap;
		// Zoom, pan and transform changes of the camera only move the projection, so only the
		// screen-space map is flagged.
		GetComponentInChildren<OrbitControl>().onChangeZoom += OnUpdatePartToScreenVertextListMap;
		GetComponentInChildren<OrbitControl>().onChangePosition += OnUpdatePartToScreenVertextListMap;
		GetComponentInChildren<OrbitControl>().onSetTransform += OnUpdatePartToScreenVertextListMap;

		// Paste runs in two phases. The prepare event fires before pasting and the pasted event
		// after it; both handlers act only in the hovered viewport.
		CopyNPasteManager.Instance.onPasted += OnPasteBricks;
		CopyNPasteManager.Instance.onPreparePasted += OnPreparePasteBricks;

	}

	// called from CopyNPasteManager
	void OnPreparePasteBricks()	{ // caller of CopyNPasteManager.Paste()

		// Only the viewport under the pointer responds. A part drag that is still running is
		// committed through DragEndBrickAction before the paste goes ahead.
		if(!m_isHover){
			return;
		}
		// drag and onpaste
		if (SelectionManager.Instance.IsOnDraggingPart) {
			DragEndBrickAction();
		}
		
	}

	// called from CopyNPasteManager
	void OnPasteBricks()
	{
		// drag and onpaste
		if(m_isHover && SelectionManager.Instance.SelectingCount != 0){
			// The first selected part becomes the drag part, with its centre as the touch point.
			// Once both flags are set, OnMouseMove moves the pasted parts with the mouse until a
			// click in OnClick drops them.
			SelectionManager.Instance.SetDraggingPart(SelectionManager.Instance.SelectingList[0], SelectionManager.Instance.SelectingList[0].Center);
			SelectionManager.Instance.IsOnDraggingPart = true;
			SelectionManager.Instance.IsOnDraggingPartByPaste = true;
		}

	}

	// called once a frame after Update function
	void LateUpdate()
	{
		// Nothing is updated or drawn while there is no world or it is not in its normal state, so
		// queued flags and parts wait until it is.
		if(GameWorld.Current == null || !GameWorld.Current.IsNormal){
			// skip if world is not here or not normal state (transition state)
			return ;
		}
		
		// Order matters: the selection sync adds entries first, then the world rebuild (which also
		// rebuilds screen data), then a screen-only rebuild, then single-part refreshes, then the
		// drag refresh, and finally drawing from the fresh caches.
		if(m_isSelectionUpdated){
			m_isSelectionUpdated = false;
			
			// update part list
			UpdateSelectionParts();
		}

		// need to update world map
		if(mUpdatePartToWorldVertextListMap){

			// Each flag is cleared before its rebuild so that a rebuild that reports unready
			// bounds can set it again and be retried.
			mUpdatePartToWorldVertextListMap = false;
			// recover when not finished
			if (!UpdatePartToWorldVertexListMap()) {
				// not all bounds are ready; attempt again next frame
				mUpdatePartToWorldVertextListMap = true;
			}

			// A world rebuild invalidates every projection, so the screen map is rebuilt straight
			// after it. If that fails, the screen block below retries it in the same frame.
			mUpdatePartToScreenVertextListMap = false;
			// recover when not finished
			if (!updatePartToScreenVertexListMap()) {
				// not all bounds are ready; attempt again next frame
				mUpdatePartToScreenVertextListMap = true;
			}
		}
		// need to update screen map
		if(mUpdatePartToScreenVertextListMap){

			// Also reached on its own when only the camera changed, without a world rebuild.
			mUpdatePartToScreenVertextListMap = false;
			// recover when not finished
			if (!updatePartToScreenVertexListMap()) {
				// not all bounds are ready; attempt again next frame
				mUpdatePartToScreenVertextListMap = true;
			}
		}

		// The loop runs over a snapshot while the live set is cleared first, so any part queued
		// during the loop stays for the next frame instead of changing the collection being
		// enumerated.
		HashSet<PEPart> tempPartSet = new HashSet<PEPart>(m_updatePartToWorldPartSet);
		m_updatePartToWorldPartSet.Clear();
		foreach (PEPart part in tempPartSet)
		{
			updatePartToWorldVertexListMap(part);
		}

		// localHitpoint문제로 drag중 key상태가 변경되면 갱신해준다.
		if (DragPart.DraggingDragPart != null && DragPart.DraggingDragPart.IsAutoMove) {
			if(SelectionManager.Instance.SelectingCount != 0)
			{
				if(
					KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_IgnoreGuide)
					|| KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_SecondaryGuide)
					|| KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_AutoRotate)
					|| KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_GlobalGrid))
				{
					inDragAction();
				}
			}
		}

		// Drawing happens after all cache work so outlines use this frame's bounds.
		DrawBoundingBox();
	}
	
	#region member function - BoudingBox
	
	/// <summary>
	/// Both outline layers are cleared and refilled every frame. Only selected parts that have a
	/// world-cache entry get an outline; a selected part missing from the map is skipped silently.
	/// </summary>
	private void DrawBoundingBox()
	{
		// clear bounding boxes
		m_boundingBox.ClearLines(0);
		m_boundingBox.AddGlobalBoxes();

		// clear bounding boxes on ActionPalette
		m_boundingBoxOver.ClearLines(0);
		m_boundingBoxOver.ClearLines(2);
		m_boundingBoxOver.AddGlobalBoxes();

		// While a brick or bottom is being drawn, only the global boxes are shown, and
		// SnapInEffect.Update is skipped for that frame.
		if(DrawBrickManager.Instance.IsDragging ||
		   DrawBottomManager.Instance.IsDragging)
			return;
		
		Vector3[] v;
		foreach (PEPart part in SelectionManager.Instance.SelectingList)
		{
			if(m_partToWorldVertexListMap.TryGetValue(part, out v) == true)
			{
				Color color;
				// bounding box draw for interacting
				if(SelectionManager.Instance.IsDraggingPartToTransform(part)){
					// Colour priority: green for parts being transformed by the drag, then light
					// cyan when a child is selected, otherwise cyan. SnapInEffect may then tint
					// the colour through the ref argument.
					color = ColorLibrary.Instance.Green;
				}
				else if(part.IsChildSelected){
					color = ColorLibrary.Instance.LightCyan;
				}
				else{
					color = ColorLibrary.Instance.Cyan;
				}

				SnapInEffect.GetColor(ref color);
				m_boundingBox.addOutlinesForVertices(0, v, color);
				m_boundingBoxOver.addOutlinesForVertices(0, v, color);

				// draws punch to 2 
				if(part.IsPunch){
					m_boundingBoxOver.addOutlinesForVertices(2, v, color);
				}
			}
		}
		// connectivity parent outline
		if(ToolManager.Instance.Mode == ToolModeT.Conn)
			DrawBoundingBoxOfConnectivityParent();

		// SnapInEffect advances once per drawn frame; its start is triggered by
		// DragEndBrickAction.
		SnapInEffect.Update();
	}

	// draw bounding box of ConnectivityParent
	private void DrawBoundingBoxOfConnectivityParent()
	{
		// During a drag, the part the moving selection would connect to is outlined in magenta.
		// Otherwise, for each selected connectivity part that has a parent, its top ancestor is
		// outlined in light magenta.
		Color color = ColorLibrary.Instance.LightMagenta;

		// set temp connector parent list
		if (SelectionManager.Instance.IsOnDraggingPart)
		{
			color = Color.magenta;
			// set temp connectivity parent dragging
			PEPart part = BLPartEditor.Instance.GetNeighborPartForConnectivities(SelectionManager.Instance.SelectedPartsToTransform);
			// The set only holds parts between here and the Clear call below, so the same ancestor
			// reached from several selected connectors is drawn once.
			if(part != null)
				m_tempConnectivityParentSet.Add(part);
		}
		else if(SelectionManager.Instance.SelectingCount > 0)
		{
			// set temp connector parent
			foreach (PEPart part in SelectionManager.Instance.SelectingList)
			{
				// select parent when connector is on selecting
				if (part.Model.IsConnectivity || part.Model.IsConnectivityGroup)
				{
					if (part.ParentPart != null)
						m_tempConnectivityParentSet.Add(part.TopAncestor);
				}
			}
		}

		// highlight temp connector parent
		if (m_tempConnectivityParentSet.Count > 0)
		{
			// draw outlines
			foreach (PEPart part in m_tempConnectivityParentSet)
			{
				// These outlines read BoundingBoxVertices directly rather than the cache, so the
				// parent is outlined even if it is not a selectable, cached part.
				m_boundingBox.addOutlinesForVertices(0, part.BoundingBoxVertices, color);
				m_boundingBoxOver.addOutlinesForVertices(0, part.BoundingBoxVertices, color);
			}

			// release list
			m_tempConnectivityParentSet.Clear();
		}
	}


	/// <summary>
	/// Screen corners are converted to UI world space through uiCamera and then divided by the
	/// UIRoot scale to get sprite size in pixels, truncated to int. Example: a world width of 0.5
	/// at root scale 0.0025 gives width 200. The sprite is anchored at the top-left corner (min.x,
	/// max.y).
	/// </summary>
	public void SetSelectionArea(Vector2 min, Vector2 max)
	{
		min = uiCamera.ScreenToWorldPoint(min);
		max = uiCamera.ScreenToWorldPoint(max);
		Vector3 scale = UIRoot.list[0].transform.localScale;
		
		
		float width = (max.x - min.x) / scale.x;
		float height = (max.y - min.y) / scale.y;
		
		areaSelectionBox.transform.position = new Vector2(min.x, max.y);
		areaSelectionBox.width = (int)width;
		areaSelectionBox.height = (int)height;
	}
	/// <summary>
	/// The rectangle is normalised so it works whichever way the mouse moved. Example: start
	/// (300,100) and current (120,250) give left 120, right 300, bottom 100 and top 250.
	/// </summary>
	private void drawAreaSelectionBox()
	{
		Vector2 currentMousePos = Input.mousePosition;
		
		float left = System.Math.Min(m_dragStartMousePos.x, currentMousePos.x);
		float top = System.Math.Max(m_dragStartMousePos.y, currentMousePos.y);
		
		float right = System.Math.Max(m_dragStartMousePos.x, currentMousePos.x);
		float bottom = System.Math.Min(m_dragStartMousePos.y, currentMousePos.y);
		
		SetSelectionArea(new Vector2(left, bottom), new Vector2(right, top));
		
		Rect surroundingRect = new Rect();
		surroundingRect.xMin = left;
		surroundingRect.yMin = bottom;

		surroundingRect.xMax = right;
		surroundingRect.yMax = top;
		
		// The rectangle's edges in order: left, top, right, bottom.
		Edge2d[] edgesOfSurroundingRect = new Edge2d[4];
		
		edgesOfSurroundingRect[0] = new Edge2d(new Vector2(left, bottom), new Vector2(left, top));
		edgesOfSurroundingRect[1] = new Edge2d(new Vector2(left, top), new Vector2(right, top));
		edgesOfSurroundingRect[2] = new Edge2d(new Vector2(right, top), new Vector2(right, bottom));
		edgesOfSurroundingRect[3] = new Edge2d(new Vector2(right, bottom), new Vector2(left, bottom));
		
		bool isIntersecting = false;
		// Every part in the screen cache is re-tested each frame, so a part leaves the selection
		// as soon as the rectangle no longer touches it. Parts with a selected ancestor are
		// skipped and keep their selection state.
		foreach (PEPart part in m_partToScreenVertexListMap.Keys)
		{
			// 하위 parent가 선택되어 있지 않을 때만 선택 처리
			if (part.SelectedAncestor == null)
			{
				isIntersecting = false;

				Vector2[] screenPointList = m_partToScreenVertexListMap[part];									
            	
				foreach (Vector2 screenPoint in screenPointList)
				{
					// The cheap test comes first: any projected corner inside the rectangle counts
					// as touching.
					if (surroundingRect.Contains(screenPoint)) {
						isIntersecting = true;
						break;
					}						
				}
				
				// if there is no edge inside, check if there is any intersection of edges
				if (!isIntersecting && screenPointList.Length == 8) {
					// This edge indexing requires corners 0–3 and 4–7 to be the two opposite
					// faces, each in loop order, with corner i facing corner i+4. It gives 4 + 4 +
					// 4 = 12 box edges.
					Edge2d[] edgesOfScreenPointList = new Edge2d[12];
					
					for (int i = 0; i < 4; i++) {
						if (i == 4-1) 
							edgesOfScreenPointList[i] = new Edge2d(screenPointList[3], screenPointList[0]);
						else
							edgesOfScreenPointList[i] = new Edge2d(screenPointList[i], screenPointList[1+i]);
					}
					
					for (int i = 0; i < 4; i++) {
						if (i == 4-1) 
							edgesOfScreenPointList[4+i] = new Edge2d(screenPointList[7], screenPointList[4]);
						else
							edgesOfScreenPointList[4+i] = new Edge2d(screenPointList[4+i], screenPointList[5+i]);	
					}
					
					// remainder
					for (int i = 0; i < 4; i++) {
						edgesOfScreenPointList[8+i] = new Edge2d(screenPointList[i], screenPointList[4+i]);	
					}
					
					// With no corner inside the rectangle, a part still counts if any of its 12
					// projected edges crosses any of the 4 rectangle edges; the loops stop at the
					// first crossing.
					foreach (Edge2d edge in edgesOfSurroundingRect) {							
						foreach (Edge2d edge2 in edgesOfScreenPointList) {
							if (Edge2d.isIntersecting(edge, edge2)) {
								isIntersecting = true;
								break;
							}
						}
						
						if (isIntersecting) {
							break;
						}
					}
				}
				
				if(isIntersecting){
					SelectionManager.Instance.AddToSelection(part);
				}
				else{
					SelectionManager.Instance.RemoveFromSelection(part);
				}
			}
		}
			
		// The snapshot is dropped once neither left Command nor left Control is held. While it
		// survives, it is re-added after the loop, which may have removed those parts.
		if(Input.GetKey(KeyCode.LeftCommand) == false && Input.GetKey(KeyCode.LeftControl) == false){
			m_prevSeletingParts = null;
		}
		if(m_prevSeletingParts != null){
			SelectionManager.Instance.AddToSelection(m_prevSeletingParts);
		}
	}
	#endregion member function - BoudingBox

	#region update part bound list map
	/// <summary>
	/// Updates the world vertex list.
	/// </summary>
	private void updatePartToWorldVertexListMap(PEPart part)
	{
		// Only parts already in the cache are refreshed. If the new bounds are null, the world
		// entry is removed and not restored, while any screen entry for the part stays as it was.
		if(!m_partToWorldVertexListMap.ContainsKey(part))
			return;

		m_partToWorldVertexListMap.Remove(part);
		Vector3[] vertexList;
		// In Primitive sub-mode, child parts use their mesh bounds; top-level parts always use
		// their part bounds. The same rule appears wherever the world map is filled.
		if(ToolManager.Instance.SubMode == ToolSubModeT.Primitive && part.ParentPart != null)
			vertexList = part.MeshBoundingBoxVertices;
		else
			vertexList = part.BoundingBoxVertices;
		
		if(vertexList == null)
			return;
		m_partToWorldVertexListMap.Add(part, vertexList);
		// Needs the world entry added just above, because the screen update reads
		// m_partToWorldVertexListMap[part] by index.
		UpdatePartToScreenVertexListMap(part);
	}

		// update world vertex list
	private bool UpdatePartToWorldVertexListMap()
	{
		// skip while a model is being opened or loaded
		if (GameWorld.Current.IsOnOpenOrLoadingModel)
		{
			// Returning false keeps the world flag set in LateUpdate, so the rebuild is retried
			// every frame until loading finishes.
			return false;
		}

		// The map is emptied before the model checks, so it stays empty while no fully loaded
		// model exists.
		m_partToWorldVertexListMap.Clear();
		// 모델이 지워진 다음 맵을 접근하여 에러가 나는지 체크
		if(BLPartEditor.Instance.LoadedModel == null)
			return false;
		if(BLPartEditor.Instance.LoadedModel.IsFullyLoaded == false)
			return false;

		// Only selectable parts whose model is not divided are cached. A part with null bounds is
		// left out and makes the method return false; the others are cached now, and the whole map
		// is rebuilt again next frame.
		ICollection<PEPart> parts = SelectionManager.Instance.GetSelectableParts();

		// BoundingBoxVertices이 처음에 준비되지 않은 경우 다음 프레임에 다시 갱신
		bool blUpdatePartToWorldVertextListMap = true;
		foreach (PEPart part in parts)
		{
			if (!part.Model.IsDivided)
			{
				if(part.BoundingBoxVertices != null){
					if(ToolManager.Instance.SubMode == ToolSubModeT.Primitive && part.ParentPart != null)
						m_partToWorldVertexListMap.Add(part, part.MeshBoundingBoxVertices);
					else
						m_partToWorldVertexListMap.Add(part, part.BoundingBoxVertices);
				}
				else{
					blUpdatePartToWorldVertextListMap = false;
				}
			}
		}

		// refresh around the details tool
		SelectionManager.Instance.PointingPart = FindPointingPart();

		return blUpdatePartToWorldVertextListMap;

	}
	
	
	/// <summary>
	/// Refreshes the screen coord map.
	/// </summary>
	private void UpdatePartToScreenVertexListMap(PEPart part){
		// If a part's drawable is positioned but none of its child renderers is visible, the
		// method returns early and leaves any earlier screen entry untouched. Otherwise the part's
		// existing 8-element array is reused or a new one is stored.
		if(part.Drawable != null && part.Drawable.IsOnTheRightPosition){
			// check whether it is visible by camera	 
			bool blIsVisible = false;
			var drawers = part.Drawable.GetComponentsInChildren<Renderer>();
			foreach(var drawer in drawers){
				blIsVisible |= drawer.isVisible;
			}
			if(!blIsVisible)
				return;
		}

		Vector2[] vertexList;
		if(!m_partToScreenVertexListMap.TryGetValue(part, out vertexList))
		{
			vertexList = new Vector2[8];
			m_partToScreenVertexListMap[part] = vertexList;
		}

		Vector3[] worldVertexList = m_partToWorldVertexListMap[part];
		
		for (int i = 0; i < 8; i ++)
		{
			// Casting to Vector2 drops the depth component, so corners behind the camera are still
			// projected onto the screen plane.
			Vector3 v = (Vector2)viewportCamera.WorldToScreenPoint(worldVertexList[i]);
			vertexList[i] = new Vector2(v.x, v.y);
		}
	}

	/// <summary>
	/// Rebuilds every screen entry from the world map without the visibility check used by the
	/// single-part version. It returns false, with the map partly filled, if no model is fully
	/// loaded or a positioned drawable has been destroyed; LateUpdate then retries.
	/// </summary>
	private bool updatePartToScreenVertexListMap()
	{

		m_partToScreenVertexListMap.Clear();
		if(BLPartEditor.Instance.LoadedModel == null)
			return false;
		if(BLPartEditor.Instance.LoadedModel.IsFullyLoaded == false)
			return false;


		foreach (PEPart part in m_partToWorldVertexListMap.Keys)
		{
			if(part.Drawable != null && part.Drawable.IsOnTheRightPosition && part.Drawable.IsDestroyed){
				return false;
			}

			Vector2[] vertexList = new Vector2[8];
			m_partToScreenVertexListMap[part] = vertexList;
			
			Vector3[] worldVertexList = m_partToWorldVertexListMap[part];

			for (int i = 0; i < 8; i ++)
			{
				Vector3 v = (Vector2)viewportCamera.WorldToScreenPoint(worldVertexList[i]);
				vertexList[i] = new Vector2(v.x, v.y);
			}
		}
		return true;
	}

	#endregion update part bound list map

	#region update map event

	/// <summary>
	/// Raises the update world vertex list event.
	/// called when some event does change bountding box actually
	/// </summary>
	private void OnUpdatePartToWorldVertextListMap()
	{
		// Only sets the flag; the rebuild itself runs in the next LateUpdate.
		mUpdatePartToWorldVertextListMap = true; // perform in next frame
	}
	
	/// <summary>
	/// Raises the update screen vertex list event.
	/// </summary>
	private void OnUpdatePartToScreenVertextListMap()
	{
		// Other viewports are notified at once, while this viewport's projections are rebuilt in
		// LateUpdate.
		ViewportsManager.Instance.NotifyViewportChanged();
		mUpdatePartToScreenVertextListMap = true; // perform in next frame
	}

	private void OnToolDetailChange(ToolModeT mode, ToolSubModeT subMode)
	{
		// Only a change to the Element sub-mode changes which parts or bounds are used, so other
		// detail changes are ignored.
		if (subMode == ToolSubModeT.Element) {
			mUpdatePartToWorldVertextListMap = true;
		}
	}

	private void OnAddPart(PEPart part)
	{
		// A selectable part is cached with its current bounds and queued for a refresh in the next
		// LateUpdate; if its bounds are still null by then, that refresh removes it. A
		// non-selectable part instead recurses into those children that are not marked as
		// belonging to their parent, following the model hierarchy.
		bool done = SelectionManager.Instance.IsSelectable(part);
		if(done)
		{
			if(!m_partToWorldVertexListMap.ContainsKey(part))
			{
				if(ToolManager.Instance.SubMode == ToolSubModeT.Primitive && part.ParentPart != null)
					m_partToWorldVertexListMap.Add(part, part.MeshBoundingBoxVertices);
				else
					m_partToWorldVertexListMap.Add(part, part.BoundingBoxVertices);
			}

			if(!m_updatePartToWorldPartSet.Contains(part))
				m_updatePartToWorldPartSet.Add(part);
		}

		// not selectable itself; handle its own children instead
		if (!done)
		{
			foreach (var childPart in part.Model.ChildList)
			{
				if (!childPart.IsBelongToParent)
				{
					OnAddPart(childPart);
				}
			}
		}
	}

	private void OnTranslatePart(PEPart part)
	{
		// Only cached parts are queued, and the HashSet means several moves in one frame cause a
		// single refresh.
		if(m_partToWorldVertexListMap.ContainsKey(part))
			m_updatePartToWorldPartSet.Add(part);
	}
	
	private void OnRemovePart(PEPart part)
	{
		// A part drag is stopped if its drag part is removed, so the drag code does not keep
		// moving a part that no longer exists.
		if(part == SelectionManager.Instance.DraggingPart && SelectionManager.Instance.IsOnDraggingPart){
			SelectionManager.Instance.IsOnDraggingPart = false;
		}
		m_partToWorldVertexListMap.Remove(part);
		m_partToScreenVertexListMap.Remove(part);
	}

	
	private void OnSelectionChanged()
	{
		// Any selection change triggers a full world rebuild in the next frame.
		mUpdatePartToWorldVertextListMap = true;
	}
	
	/// <summary>
	/// Parts that are no longer selectable are first collected into a list and then removed,
	/// because removing keys while enumerating the dictionary's Keys would throw. Each selected
	/// part is then made sure to be cached and queued.
	/// </summary>
	private void UpdateSelectionParts()
	{
		// remove unselected parts
		List<PEPart> removedParts = new List<PEPart>();
		foreach(var part in m_partToWorldVertexListMap.Keys){
			if(!SelectionManager.Instance.IsSelectable(part)){
				removedParts.Add(part);
			}
		}
		foreach(var part in removedParts){
			m_partToWorldVertexListMap.Remove(part);
			m_partToScreenVertexListMap.Remove(part);
		}

		// add new parts
		foreach(var part in SelectionManager.Instance.SelectingList){
			if(!m_partToWorldVertexListMap.ContainsKey(part))
			{
				if(ToolManager.Instance.SubMode == ToolSubModeT.Primitive && part.ParentPart != null)
					m_partToWorldVertexListMap.Add(part, part.MeshBoundingBoxVertices);
				else
					m_partToWorldVertexListMap.Add(part, part.BoundingBoxVertices);
			}
			
			if(!m_updatePartToWorldPartSet.Contains(part))
				m_updatePartToWorldPartSet.Add(part);
		}		
	}
	
	#endregion update map event

	//=======================================================
	
	// realign bricks (interaction with actionPalette)
	public void ActivateActionPalette()
	{
		if(SelectionManager.Instance.SelectingCount == 0)
			return ;			
		if(ActionPalette.Instance == null){
		}
	}
	
	public void DestroyActionPalette(){
		ActionPalette.Destroy();
	}

	// called once when model is loaded
	private void OnCompleteOpenModel()
	{
		// destroy always when new model is loaded
		DestroyActionPalette(); 
		// The caches are rebuilt for the new model; UpdatePartToWorldVertexListMap keeps returning
		// false until the model is fully loaded.
		mUpdatePartToWorldVertextListMap = true;
	}

	// released
	void OnDestroy()
	{
		// release the event handler
		UICamera.onMouseMove -= OnMouseMove;
		// Mirrors the subscriptions made in initEventHandler so singletons do not keep calling
		// into a destroyed component.
		BLPartEditor.Instance.onCompleteOpenModel -= OnCompleteOpenModel;
		BLPartEditor.Instance.onTransformPart -= OnTranslatePart;
		GameWorld.Current.onAddedPart -= OnAddPart;
		GameWorld.Current.onRemovedPart -= OnRemovePart;
		ToolManager.Instance.onModeChanged -= OnUpdatePartToWorldVertextListMap;
		ToolManager.Instance.onModeChanged -= OnPrepareClearSelectionForDraggingBrick;
		ToolManager.Instance.onSubModeChanged -= OnUpdatePartToWorldVertextListMap;
		ToolManager.Instance.onDetailChanged -= OnToolDetailChange;
		
		EventDelegate.Remove(SelectionManager.Instance.onChanged, OnSelectionChanged);

		CopyNPasteManager.Instance.onPasted -= OnPasteBricks;
		CopyNPasteManager.Instance.onPreparePasted -= OnPreparePasteBricks;
	}
	
	// start -> update -> late update
	void Start()
	{
		// access to NGUI Viewport Camera
		uiCamera = UICamera.list[0].GetComponent<Camera>();
		// The children "ViewportCamera", "ViewportCameraForActionPalette" and "AreaSelectionBox"
		// must exist, since transform.Find returns null for a missing child and the GetComponent
		// call that follows would then fail.
		viewportCamera = transform.Find("ViewportCamera").GetComponent<Camera>();
		m_orbitControlForViewportCamera = viewportCamera.GetComponent<OrbitControl>();
		m_orbitControlForActionPalette = transform.Find("ViewportCameraForActionPalette").GetComponent<OrbitControl>();
		// Makes the action-palette camera follow the viewport camera, so outlines drawn on both
		// stay lined up.
		m_orbitControlForViewportCamera.Followed = m_orbitControlForActionPalette;
		popUpMenuForRightClick = GetComponent<SBPopupListRoot>();

		m_boundingBox = viewportCamera.GetComponent<BoundBoxes_drawLines>();
		m_boundingBoxOver = m_orbitControlForActionPalette.GetComponent<BoundBoxes_drawLines>();
		// The overlay outlines are drawn faint so they can be told apart from the main outlines.
		m_boundingBoxOver.IsFaint = true;


		areaSelectionBox = transform.Find("AreaSelectionBox").GetComponent<UISprite>();
		// Depth -1 keeps the selection sprite behind other NGUI widgets of higher depth.
		areaSelectionBox.GetComponent<UISprite>().depth = -1;

		// Handlers are hooked only after every field above is assigned, because they use those
		// fields.
		initEventHandler();
	}
	void PerformClone(){
		// Copies and pastes the selection. If the paste succeeds, the first selected part is made
		// the drag part at its centre, so the clone follows the mouse just as OnPasteBricks sets
		// up.
		if(SelectionManager.Instance.SelectingCount == 0)
			return;
		CopyNPasteManager.Instance.Copy();
		if (CopyNPasteManager.Instance.Paste(false) == false)
			return;
		SelectionManager.Instance.SetDraggingPart(SelectionManager.Instance.SelectingList[0], SelectionManager.Instance.SelectingList[0].Center);
		SelectionManager.Instance.IsOnDraggingPart = true;
		SelectionManager.Instance.IsOnDraggingPartByPaste = true;

	}

	#region events
	
	// clear before get focus
	void OnPrepareClearSelectionForDraggingBrick()
	{
		// Cancelling puts the dragged parts back at their recorded transforms before the selection
		// is cleared or the mode changes.
		DragCancelBrickAction();
		DestroyActionPalette();
	}
	// hover enter/exit
	void OnHover(bool isHover)
	{
		// Removing before adding keeps exactly one subscription even if hover-enter arrives twice,
		// and only the hovered viewport reacts to onPrepareClear.
		ViewportsManager.Instance.IsHoverViewport = isHover;
		m_isHover = isHover;

		if(isHover){
			SelectionManager.Instance.onPrepareClear -= OnPrepareClearSelectionForDraggingBrick;
			SelectionManager.Instance.onPrepareClear += OnPrepareClearSelectionForDraggingBrick;
		}
		else{
			SelectionManager.Instance.onPrepareClear -= OnPrepareClearSelectionForDraggingBrick;
		}
	}

	bool IsMultiSelect()
	{	
		// Either Shift key, left Command or left Control counts as multi-select.
		return Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.LeftControl);
	}
	
	// click and realease (mouse up)
	void OnClick()
	{ 
		// Right clicks are handled first. Left clicks then pass through the palette and tool
		// chain, and only unclaimed clicks change the selection.
		if(IgnoreEvent ){
			return;
		}

		if (ActionPalette.IsInstantiated && ActionPalette.Instance.OnClick())
			return;

		// right-click: Display popup menu
		if(UICamera.currentTouchID == -2){
			mHittedPosForPopUp = LastHittedPos;
			if(!SelectionManager.Instance.IsOnDraggingPart)
			popUpMenuForRightClick.Show();
		}


		// skip non-left event
		if (UICamera.currentTouchID != -1){
			return;
		}

		// guide one click-drak
		if (ImportScaleManager.Instance.IsDragging)
			return;

		// check "Decal_Attach"
		if (DecalManager.Instance.IsOn) {
			DecalManager.Instance.OnClick();
			return;
		}
					
		// draw brick
		if (DrawBrickManager.Instance.IsOn)
			return;
		if(DrawEtcManager.IsAnyOn())
			return;

		if (PunchManager.Instance.IsOn)
			return;
		
		if(EraseBrickManager.Instance.IsOn){ // added 7 Jun 2013
			return;
		}		

		if(DrawBottomManager.Instance.IsOn){
			return;
		}		
	
		if(TriangleSelectManager.Instance.IsOn){
			TriangleSelectManager.Instance.OnClick();
			return;
		}

		if(DragPart.DraggingDragPart != null)
			return;

		if (DragRepeatManager.Instance.IsDragging){
			return;
		}

		// stop dragging and quit
		if (SelectionManager.Instance.IsOnDraggingPart)
		{
			DragEndBrickAction();				
			return;
		}

		// A click on empty space clears the selection, and the palette is then closed by the count
		// check at the end.
		if (SelectionManager.Instance.PointingPart == null)
		{
			SelectionManager.Instance.ClearSelection();
		}
		else
		{
			PEPart clickedPart = SelectionManager.Instance.PointingPart;
			// select 
			if(ToolManager.Instance.IsSelectionMode)
			{
				if (!ActionPalette.IsInstantiated)
				{
					// Clicking a part that is already selected makes it the header part instead of
					// changing the selection.
					if(SelectionManager.Instance.IsAlreadySelecting(clickedPart))
					{
						SelectionManager.Instance.HeaderPart = clickedPart;
						// active for dragging
						ActivateActionPalette();
					}
					else
					{
						// The selected ancestor is read before ClearSelection, so the ancestor can
						// be re-added next to the clicked part if it is still selectable.
						PEPart parentPart = clickedPart.SelectedAncestor;
						// SHIFT disabled multi selection
						if (!IsMultiSelect())
							SelectionManager.Instance.ClearSelection();

						SelectionManager.Instance.AddToSelection(clickedPart);

						if(parentPart != null)
						{
							if(SelectionManager.Instance.IsSelectable(parentPart))
							{
								SelectionManager.Instance.AddToSelection(parentPart);
							}
						}
					}
				}
				else // if action palette is activated
				{
					// With the palette open, a multi-select click toggles the clicked part in or
					// out of the selection.
					if(IsMultiSelect())
					{
						if(SelectionManager.Instance.IsAlreadySelecting(clickedPart))
						{
							SelectionManager.Instance.RemoveFromSelection(clickedPart, true);
						}
						else{
							SelectionManager.Instance.AddToSelection(clickedPart);
						}
					}
					else
					{
						PEPart parentPart = clickedPart.SelectedAncestor;
						SelectionManager.Instance.ClearSelection();
						
						SelectionManager.Instance.AddToSelection(clickedPart);
						
						if(parentPart != null)
						{
							if(SelectionManager.Instance.IsSelectable(parentPart))
							{
								SelectionManager.Instance.AddToSelection(parentPart);
							}
						}
					}
				}
			}

		}

		// reset
		if(SelectionManager.Instance.SelectingCount == 0)
		{
			DestroyActionPalette();
		}
		else if(SelectionManager.Instance.SelectingCount == 1)
		{
			if(!ActionPalette.IsInstantiated)
				ActivateActionPalette();
		}
	}

	/// <summary>
	/// Walks all the way to the root and keeps the highest selectable ancestor. Example: in child →
	/// A (selectable) → B (not) → root (selectable), the root is returned. If no ancestor is
	/// selectable, the part itself is returned.
	/// </summary>
	PEPart GetTopSelectableAncestor(PEPart part){
		var result = part;
		for(var ancesor = result.ParentPart; ancesor != null; ancesor = ancesor.ParentPart){
			if(SelectionManager.Instance.IsSelectable(ancesor))
				result = ancesor;
		}
		return result;
	}

	void OnPress(bool isDown)
	{
		if(IgnoreEvent ){
			return;
		}
		// "Space" is for the middle button for freeview
		if(m_orbitControlForViewportCamera.IsShiftOn() || Input.GetKey(KeyCode.Space) || m_isHover == false){
			return;
		}
		// skip non-left event
		if (UICamera.currentTouchID != -1){
			return;
		}

		// ActionPalette pressing
		if (ActionPalette.IsInstantiated){
			bool pressed = ActionPalette.Instance.OnPress(isDown);
			if (pressed)
				return;
		}

		if(StatusBar_Size.Current != null && StatusBar_Size.Current.PressInViewport(isDown))
			return;

		// guide on click-drag
		if (ImportScaleManager.Instance.IsDragging) {
			ImportScaleManager.Instance.OnPress(isDown, LastHittedPos);
			return;
		}
		
		if (DecalManager.Instance.IsOn) {
			DecalManager.Instance.OnPress(isDown, viewportCamera);
			return;
		}

		// The surface-based tools share a single raycast, and only the first active tool in this
		// order receives the press.
		if(DrawBrickManager.Instance.IsOn || DrawBottomManager.Instance.IsOn || EraseBrickManager.Instance.IsOn || EraseLineManager.Instance.IsOn || PunchManager.Instance.IsOn || TriangleSelectManager.Instance.IsOn){
			PEPart pointingPart;
			Vector3 position, normal;
			FindPointingPart(out pointingPart, out position, out normal);
			if(DrawBrickManager.Instance.IsOn){
				DrawBrickManager.Instance.OnPress(isDown, position, normal);
				return;
			}
			else if(DrawBottomManager.Instance.IsOn){
				DrawBottomManager.Instance.OnPress(isDown, pointingPart, position, normal, this.viewportCamera);
				return;
			}
			else if(EraseBrickManager.Instance.IsOn){
				EraseBrickManager.Instance.OnPress(isDown, position);
				return;
			}
			else if(EraseLineManager.Instance.IsOn){
				EraseLineManager.Instance.OnPress(isDown, position);
				return;
			}
			else if (PunchManager.Instance.IsOn){
				PunchManager.Instance.OnPress(isDown, normal, this.viewportCamera);
				return;
			}
			else if(TriangleSelectManager.Instance.IsOn){
				TriangleSelectManager.Instance.OnPress(isDown, position);
				return;
			}
		}

		// DrawEtcManager(uv draw, primitive, pivot)가 처리하면 관련된 동작은 여기서 끊겨야 한다.
		if (DrawEtcManager.OnPressAny(isDown, m_lastNeighborPartOfDraggingPart, viewportCamera))
			return;


		if(EraseTextureManager.Instance.IsOn)
		{
			EraseTextureManager.Instance.OnPress(isDown, m_lastNeighborPartOfDraggingPart);
			return;
		}

		// disable to select another brick while it is being dragged.
		if (SelectionManager.Instance.IsOnDraggingPart) {
			return;
		}

		// A release that did not start a part drag clears the pending drag part.
		if(!isDown)
		{
			SelectionManager.Instance.ClearDraggingPart();
			return;
		}
		
		// If the pointed part is not itself selected, its top selectable ancestor becomes the drag
		// part, so the whole group is dragged from where the mouse touched it.
		SelectionManager.Instance.PointingPart = FindPointingPart();
		
		if (SelectionManager.Instance.PointingPart != null)
		{
			// 포인팅한 것이 선택되지 않은 것이면 최상위 부모가 드레깅파트가 된다.
			PEPart dragPart = SelectionManager.Instance.PointingPart;
			if(!SelectionManager.Instance.PointingPart.IsSelected){
				dragPart = GetTopSelectableAncestor(SelectionManager.Instance.PointingPart);			
			}
			
			SelectionManager.Instance.SetDraggingPart(dragPart, m_hitPoint);
		}
		
		m_dragStartMousePos.x = Input.mousePosition.x;
		m_dragStartMousePos.y = Input.mousePosition.y;
		
		// nothing is pointing part and click to clear selection 
		if (SelectionManager.Instance.PointingPart == null && ToolManager.Instance.IsSelectionMode) {
			SelectionManager.Instance.ClearDraggingPart();
			// do not clear selection when the multi-select key is pressed
			if(Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.LeftControl)){
				m_prevSeletingParts = SelectionManager.Instance.SelectingList.ToArray();
			}
			else{
				m_prevSeletingParts = null;
				SelectionManager.Instance.ClearSelection();
			}
		}
	}
	
	void OnDragStart()
	{

		if(IgnoreEvent ){
			return;
		}
		if (m_isHover == false ){
			return;
		}
		// skip non-left event
		if (UICamera.currentTouchID != -1){
			return;
		}

		// ActionPalette dragging
		if (ActionPalette.IsInstantiated){
			bool dragStarted = ActionPalette.Instance.OnDragStart();
			if (dragStarted)
				return;
		}

		// second drag to include existing parts or drag bricks
		if (SelectionManager.Instance.IsOnDraggingPart)
		{
			return;
		}

		// initialize start of guide on click-drag
		if (ImportScaleManager.Instance.IsDragging) {
			ImportScaleManager.Instance.OnDragStart(LastHittedPos); 
			return;
		}
		
		if (DecalManager.Instance.IsOn) {
			DecalManager.Instance.OnDragStart();
			return;
		}
		
		// draw brick
		if(DrawBrickManager.Instance.IsOn || EraseBrickManager.Instance.IsOn || EraseLineManager.Instance.IsOn || TriangleSelectManager.Instance.IsOn){
			PEPart pointingPart;
			Vector3 position, normal;
			FindPointingPart(out pointingPart, out position, out normal);
			if(DrawBrickManager.Instance.IsOn){
				DrawBrickManager.Instance.OnDragStart(position, normal);
				return;
			}
			else if(EraseBrickManager.Instance.IsOn){
				EraseBrickManager.Instance.OnDragStart(position);
				return;
			}
			else if(EraseLineManager.Instance.IsOn){
				EraseLineManager.Instance.OnDragStart(position);
				return;
			}
			else if(TriangleSelectManager.Instance.IsOn){
				TriangleSelectManager.Instance.OnDragStart(position);
				return;
			}
		}

		// try to punch
		if (PunchManager.Instance.IsOn){
			return;
		}	
		
		if(DrawBottomManager.Instance.IsOn)
		{
			DrawBottomManager.Instance.OnDragStart();	
			return;
		}

		if(EraseTextureManager.Instance.IsOn)
		{
			EraseTextureManager.Instance.OnDragStart(m_lastNeighborPartOfDraggingPart);
			return;
		}
		
		if(ToolManager.Instance.IsSelectionMode) {

			// When the press picked a part, the selection becomes that part unless it is already
			// selected, Alt clones it, the initial transforms are recorded, and the part drag
			// begins with the palette closed.
			if(SelectionManager.Instance.DraggingPart != null)
			{
				// if the draggin part is not selected, change selection to the part. this is may not be same in CAD however, at least intuitive.
				if(!SelectionManager.Instance.IsAlreadySelecting(SelectionManager.Instance.DraggingPart)){
					SelectionManager.Instance.ClearSelection();
					SelectionManager.Instance.AddToSelection(SelectionManager.Instance.DraggingPart);
				}

				// clone and re-dragging
				if(Input.GetKey(KeyCode.LeftAlt)){
					PerformClone();
				}

				// The initial transforms must be recorded before the flag is set, because
				// DragCancelBrickAction and DragEndBrickAction compare against them.
				SelectionManager.Instance.UpdateInitialTransform();
				SelectionManager.Instance.IsOnDraggingPart = true;
				DestroyActionPalette();
				return;
			}
			else
			{
				SelectionManager.Instance.IsOnDraggingPart = false;		
			}

			// draw area selection	
			{
				// A press on empty space becomes an area selection, which inDragAction draws as
				// the mouse moves.
				IsOnAreaSelectionMode = true;
			}
		}		
		
	}

	// pure tracing without drawing
	PEPart FindPointingPart()
	{
		// Casts through every collider on the click layers and keeps the nearest hit whose part,
		// or an ancestor of it, is in the world cache. The hit point is written to m_hitPoint.
		// Returns null when no hit belongs to a cached part.
		RaycastHit[] hitInfos = Physics.RaycastAll(viewportCamera.ScreenPointToRay(Input.mousePosition), float.PositiveInfinity, BLPartEditor.LayerMaskClick);
		
		PEPart neighborPart;
		PEPart resultNeighborPart = null;
		
		float distanceOfRaycast = float.PositiveInfinity;
		
		foreach(RaycastHit hitInfo in hitInfos)
		{
			neighborPart = FindPartOfHitTransform(hitInfo.collider.transform, false, false);
			
			if(neighborPart != null)
			{
				if(hitInfo.distance < distanceOfRaycast)
				{
					distanceOfRaycast = hitInfo.distance;
					
					resultNeighborPart = neighborPart;
					m_hitPoint = hitInfo.point;
				}
			}
		}

		return resultNeighborPart;
	}

	// check whether it is apppropriate to be a moving reference part
	private bool IsGeneralSelectablePart(PEPart part)
	{
		// Top-level parts qualify. So does a part that is selectable inside a group when its
		// parent's model is not.
		if(part.ParentPart == null)
			return true;

		if(part.Model.IsSelectableInGroup && !part.ParentPart.Model.IsSelectableInGroup)
			return true;

		return false;
	}

	/// <summary>
	/// On a miss, the fallback plane passes through GroundPoint facing up. When the ray is within
	/// about 11.5° of horizontal (|dot| &lt; 0.2), the ray direction becomes the plane normal, so
	/// the plane faces the camera and still yields a point.
	/// </summary>
	private void FindPointingPart(out PEPart pointingPart, out Vector3 position, out Vector3 normal)
	{
		
		pointingPart = null;
		position = Vector3.zero;
		normal = Vector3.zero;

		Ray ray = viewportCamera.ScreenPointToRay(Input.mousePosition);

		RaycastHit hitInfo;
		if(Physics.Raycast(ray, out hitInfo, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody)){
			position = hitInfo.point;
			normal = hitInfo.normal;
			pointingPart = FindPartOfHitTransform(hitInfo.collider.transform, true, false);
		}
		else{ // if nothing is pointed, construct a plane on the ground
			// normal
			normal = Vector3.up;
			position = BLPartEditor.GroundPoint;
			if(Mathf.Abs(Vector3.Dot(normal, ray.direction)) < 0.2)
				normal = ray.direction;

			var plane = new Plane(normal, BLPartEditor.GroundPoint);
			float distance;
			plane.Raycast(ray, out distance);
			position = ray.GetPoint(distance);
		}
	}
	
	/// <summary>
	/// Walks up from the part owning the collider and returns the first cached part, or the first
	/// generally selectable part when that is allowed. With primitiveAllowed set, the first part
	/// found is returned at once. Returns null when the collider has no part.
	/// </summary>
	private PEPart FindPartOfHitTransform(Transform tempTransform, bool includingGeneralSelectablePart, bool primitiveAllowed) 
	{
		for (var part = Drawable.GetPart(tempTransform); part != null; part = part.ParentPart) {
			if (m_partToWorldVertexListMap.ContainsKey(part) || (includingGeneralSelectablePart && IsGeneralSelectablePart(part)) || primitiveAllowed) {
				return part;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Raises the click down screen event.
	/// </summary>
	/// <param name="delta">Delta.</param>
	void OnDrag(Vector2 delta)
	{
		if(IgnoreEvent){ 
			return;
		}
		if (m_isHover == false)
		{
			return;
		}

		// skip non-left event
		if (UICamera.currentTouchID != -1){
			return;
		}

		// ActionPalette dragging
		if (ActionPalette.IsInstantiated) {
			bool dragged = ActionPalette.Instance.OnDrag(delta);
			if (dragged)
				return;
		}

		// guide on click-drag
		if (ImportScaleManager.Instance.IsDragging) {
			ImportScaleManager.Instance.OnDrag(viewportCamera);
			return;
		}
		if (DecalManager.Instance.IsOn) {
			DecalManager.Instance.OnDrag();
			return;
		}
		
		if(DrawBrickManager.Instance.IsOn){ 
			DrawBrickManager.Instance.OnDrag(viewportCamera); 
			return;
		}

		// DrawEtcManager(uv draw, primitive, pivot)가 처리하면 관련된 동작은 여기서 끊겨야 한다.
		if (DrawEtcManager.OnDragAny(viewportCamera))
			return;

		if (PunchManager.Instance.IsOn){
			PunchManager.Instance.OnDrag(viewportCamera);
			return;
		}
		if(EraseBrickManager.Instance.IsOn){ 
			EraseBrickManager.Instance.OnDrag(viewportCamera); 
			return;
		}
		if (EraseLineManager.Instance.IsOn) {
			return;
		}
		if (EraseTextureManager.Instance.IsOn) {
			return;
		}
		if (TriangleSelectManager.Instance.IsOn) {
			return;
		}
		if(DrawBottomManager.Instance.IsOn) {
			DrawBottomManager.Instance.OnDrag(viewportCamera);
			return;
		}

		// When no part is being dragged, this reaches only the area-selection branch of
		// inDragAction; moving a dragged part is driven from OnMouseMove.
		if (!SelectionManager.Instance.IsOnDraggingPart)
			inDragAction();			
	}	

	/// <summary>
	/// 드레깅중에 놓으면 브릭을 원상복구시킨다.
	/// </summary>
	private void DragCancelBrickAction()
	{
		// cancel drag only when the part is being dragged.
		if (SelectionManager.Instance.IsOnDraggingPart)
		{
			// reset positions to initial status
			Matrix4x4 parentGlobalMatrix;
			// Without a recorded initial transform, the part's current matrix is used, so the
			// translate call leaves it where it is.
			if(!SelectionManager.Instance.InitialTransformMap.TryGetValue(SelectionManager.Instance.DraggingPart, out parentGlobalMatrix))
				parentGlobalMatrix = SelectionManager.Instance.DraggingPart.GlobalTransformMatrix;

			// multi drag on primitive cube
			bool blTransformOnlyFocus = ToolManager.Instance.SubMode == ToolSubModeT.Primitive ? true : false;
			BLPartEditor.Instance.TranslateSelectingParts(SelectionManager.Instance.DraggingPart, parentGlobalMatrix, blTransformOnlyFocus);
			
			SelectionManager.Instance.IsOnDraggingPart = false;				

			// The neighbour recorded during the drag is dropped because no regrouping follows a
			// cancel.
			m_lastNeighborPartOfDraggingPart = null; // saved 13Jun2013 for undo/redo
		}		
	}
	
	// drop
	public void DragEndBrickAction()
	{
		// finish drag only when the part is being dragged.
		if (SelectionManager.Instance.IsOnDraggingPart)
		{
			// The move is committed only if an initial transform was recorded and either the
			// matrix changed or, in Conn mode, the connectivity neighbour's top ancestor differs
			// from the dragged part's. The extra true argument separates this committing call from
			// the ones made during dragging and cancelling.
			Matrix4x4 parentGlobalMatrix;
			if(SelectionManager.Instance.InitialTransformMap.TryGetValue(SelectionManager.Instance.DraggingPart, out parentGlobalMatrix))
			{				
				// get previous neighbor part
				PEPart newNeighborPartForConn = null;
				if(ToolManager.Instance.Mode == ToolModeT.Conn){ 
					m_lastNeighborPartOfDraggingPart = BLPartEditor.Instance.GetNeighborPartForConnectivities(SelectionManager.Instance.SelectedPartsToTransform);
					if(m_lastNeighborPartOfDraggingPart != null)
						newNeighborPartForConn = m_lastNeighborPartOfDraggingPart.TopAncestor;
				}
				
				if(parentGlobalMatrix != SelectionManager.Instance.DraggingPart.GlobalTransformMatrix ||
				   (ToolManager.Instance.Mode == ToolModeT.Conn && SelectionManager.Instance.DraggingPart.TopAncestor != newNeighborPartForConn))
				{ // regist only when the tranformation is changed.
					
					// multi drag on primitive cube
					bool blTransformOnlyFocus = ToolManager.Instance.SubMode == ToolSubModeT.Primitive ? true : false;
					BLPartEditor.Instance.TranslateSelectingParts(SelectionManager.Instance.DraggingPart, SelectionManager.Instance.DraggingPart.GlobalTransformMatrix, blTransformOnlyFocus, true);

					// group owner
					bool ifAttachMode = true;
					bool ifConnectivityRelationMode = false;
					if(ToolManager.Instance.Mode == ToolModeT.Attach)
					{
						foreach (PEPart part in SelectionManager.Instance.SelectedPartsToTransform)
						{
							if(part.Model.IsAttachable == false){
								ifAttachMode = false;
								break;
							}
						}
					}
					else
					{
						ifConnectivityRelationMode = true;
						if (m_lastNeighborPartOfDraggingPart == null)
						{ // group out to a base
							foreach (PEPart part in SelectionManager.Instance.SelectedPartsToTransform){
								if(part.ParentPart != null && part.TopAncestor.Model.IsConnectivityGroup){
									ifConnectivityRelationMode = false;
									break;
								}
							}
						}
					}



					if(ifConnectivityRelationMode||
					   (ifAttachMode == true && m_lastNeighborPartOfDraggingPart != null
					    && m_lastNeighborPartOfDraggingPart.IsRemoved == false))
					{
						// The list is copied before ChangeGroup so the moved parts can be re-added
						// to the selection afterwards.
						List<PEPart> selectedPartsToTransform = new List<PEPart>(); 
						selectedPartsToTransform.AddRange(SelectionManager.Instance.SelectedPartsToTransform);
						BLPartEditor.Instance.ChangeGroup(selectedPartsToTransform, m_lastNeighborPartOfDraggingPart, true, true);
						SelectionManager.Instance.AddToSelection(selectedPartsToTransform);
					}
				}
			}
				
			// Cleanup runs whether or not the move was committed. The baseline is refreshed, the
			// drag part is cleared, and SnapInEffect starts. Holding Alt then clones and keeps
			// dragging.
			m_lastNeighborPartOfDraggingPart = null;

			SelectionManager.Instance.UpdateInitialTransform();
			SelectionManager.Instance.ClearDraggingPart();
			SnapInEffect.Start();

			// clone and re-dragging
			if(Input.GetKey(KeyCode.LeftAlt)){
				PerformClone();
				return;
			}
		}		
	}

	/// <summary>
	/// 결과 값으로 position, neightborpart, neighport를 반환
	/// 엉뚱한 곳을 가리키면 neightborpart은 null이다.
	/// </summary>
	private bool GetHitPoint(Ray ray, bool preferBody, bool primitiveAllowed, out Vector3 hitPoint, out Vector3 surfaceNoraml, out PEPart neighborPart)
	{
		// On a miss, the point comes from getTargetPosition, the normal points against the ray's
		// vertical direction, and false is returned. A hit with no accepted part also returns
		// false but keeps the real hit point and normal.
		RaycastHit hitInfo;
		
		if(!Physics.Raycast(ray, out hitInfo, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody)){
			hitPoint = getTargetPosition(viewportCamera);
			if (ray.direction.y > 0f)
				surfaceNoraml = -Vector3.up;
			else 
				surfaceNoraml = Vector3.up;
			neighborPart = null;
			return false;
		}

		hitPoint = hitInfo.point;
		surfaceNoraml = hitInfo.normal;
		
		neighborPart = FindPartOfHitTransform(hitInfo.transform, true, primitiveAllowed);
		if (neighborPart == null )
		{
			return false;
		}

		// get body when primitives are overlapped.
		if (preferBody && neighborPart.Model.IsAttachable && Physics.Raycast(ray, out hitInfo, float.PositiveInfinity, BLPartEditor.LayerMaskBody))
		{
			var interiorPart = FindPartOfHitTransform(hitInfo.collider.transform, true, primitiveAllowed);
			if (interiorPart != null && interiorPart.TopAncestor == neighborPart.TopAncestor)
			{
				neighborPart = interiorPart;
				hitPoint = hitInfo.point;
				surfaceNoraml = hitInfo.normal;
			}
		}

		return true;
	}

	/// <summary>
	/// Works in a frame rotated by the inverse of the target's global rotation and builds the
	/// target's box there. The axis with the largest gap outside the box is chosen, and the ray
	/// starts at the pointer with the other axes clamped 0.1 inside the box. Example: box x[0,4]
	/// y[0,2] z[0,4], point (6,1,5): x gap 2 beats z gap 1, giving origin (6,1,3.9) and direction
	/// (-1,0,0).
	/// </summary>
	private void GetNeighborInfoForPointingPosition(Vector3 pointingPos, PEPart targetPart, out float distance, out Ray ray)
	{
		if (pointingPos.y == 0f) {
			//아직 선택 적용을 하지 않은 상태에서 CG viewport에서 OnPress에 초기화해준
			//다음 프레임에 드레그시 tandem역할을 하는 DrageTargetPosition가 원점으로 잡히면서 큐브가 움직이지 않거나 튀어오르는 경우가 있다.
			bool ifReferToMax = true;
			bool ifReferMatrix = false;
			// A y of exactly zero is replaced by the height of the target's attaching point 0.
			pointingPos.y = targetPart.GetAttachingPoint(0, ifReferToMax, ifReferMatrix).y;
		}
					
		Matrix4x4 rotation = Matrix4x4.TRS(Vector3.zero, targetPart.GlobalRotation, Vector3.one).inverse;

		var globalMatrix = rotation*targetPart.GlobalTransformMatrix;

		var minPoint = globalMatrix.MultiplyPoint3x4(targetPart.Model.MinPoint); 
		var maxPoint = globalMatrix.MultiplyPoint3x4(targetPart.Model.MaxPoint);
		
		var localMinPoint = Vector3.Min (minPoint, maxPoint);
		var localMaxPoint = Vector3.Max (minPoint, maxPoint);
		
		Vector3 localPointingPosition = rotation.MultiplyPoint3x4(pointingPos);
		
		int indexOfResultAxis = -1;
		distance = 0f;
		Vector3 resultDirection = Vector3.zero;
		
		for(int axisIndex = 0; axisIndex < 3; axisIndex++){
			float distanceTemp = 0f;
			float directionTemp = 1f;
			if(localPointingPosition[axisIndex] < localMinPoint[axisIndex])
			{
				distanceTemp = localMinPoint[axisIndex] - localPointingPosition[axisIndex];	
			}
			else if(localPointingPosition[axisIndex] > localMaxPoint[axisIndex])
			{
				distanceTemp = localPointingPosition[axisIndex] - localMaxPoint[axisIndex];	
				directionTemp = -1.0f;
			}
			
			if(distanceTemp > distance){
				indexOfResultAxis = axisIndex;
				distance = distanceTemp;
				resultDirection = Vector3.zero;
				resultDirection[axisIndex] = directionTemp;
			}
		}
		// position is inside of target object
		if(indexOfResultAxis < 0){
			
			// A pointer inside the box on every axis leaves distance at 0 and aims the ray at the
			// part's centre.
			Vector3 direction = targetPart.Center - pointingPos;
			
			ray = new Ray(pointingPos, direction.normalized);
			return;
		}
		
		// local space
		Vector3 localTargetPosition = localPointingPosition;
		
		for(int axisIndex = 0; axisIndex < 3; axisIndex++){
			if(axisIndex == indexOfResultAxis)
				continue;
			if(localPointingPosition[axisIndex] < localMinPoint[axisIndex])
			{
				localTargetPosition[axisIndex] = localMinPoint[axisIndex] + 0.1f;
			}
			else if(localPointingPosition[axisIndex] > localMaxPoint[axisIndex])
			{
				localTargetPosition[axisIndex] = localMaxPoint[axisIndex] - 0.1f;	
			}
		}
		
		
		// to global space
		Vector3 globalTargetPosition = rotation.inverse.MultiplyPoint3x4(localTargetPosition);
		
		resultDirection = rotation.inverse.MultiplyVector(resultDirection);
		
		ray = new Ray(globalTargetPosition, resultDirection);
	}

	// 하나의 connectability를 사용할때 가장 인접한 model을 판별하여 point를 만들어준다.
	// 각도를 구후하여 계산하지 않고 mirroring에 의한 ray기반 계산
	private bool GetNeighborPart(PEPart movingPart, Vector3 pointingPos, bool preferBody, out Vector3 newPosition, out Vector3 newNormal, out PEPart neighborPart)
	{
		// Checks each top-level part of the loaded model except the moving part and attachable
		// parts. Each is probed with the ray from GetNeighborInfoForPointingPosition, and the
		// closest non-attachable hit strictly within 15 units of the pointer wins. If minDistance
		// is still 15, nothing was accepted and false is returned.
		newPosition = Vector3.zero;
		newNormal = Vector3.zero;
		neighborPart = null;
		
		float minDistance = 15f; //# constant for how much aligned.
		
		// align to other objects (order: nearby -> long-distance)
		PEModel loadedModel = BLPartEditor.Instance.LoadedModel;
		foreach(PEPart part in loadedModel.ChildList)
		{
			if(part == movingPart)
				continue;
			
			if(part.Model.IsAttachable)
				continue;
			
			float distance;
			Ray ray;

			// get ray from pointing position to targetting object.
			GetNeighborInfoForPointingPosition(pointingPos, part, out distance, out ray);

			// get hitting point
			Vector3 hitPoint, surfaceNoraml;
			PEPart tempNeighborPart;
			if(GetHitPoint(ray, preferBody, false, out hitPoint, out surfaceNoraml, out tempNeighborPart) && !tempNeighborPart.Model.IsAttachable){
				distance = Vector3.Distance(pointingPos, hitPoint);					
				if(distance < minDistance)
				{
					newPosition = hitPoint;
					newNormal = surfaceNoraml;
					neighborPart = tempNeighborPart;
					minDistance = distance;
				}
			}
		}
		
		if(minDistance == 15f)
		{
			neighborPart = null;
			return false;
		}
		
		return true;
	}		
	

	private void MoveTextureEraser(PEPart movingPart, Vector3 surfacePosition, Vector3 surfaceNormal)
	{
		// Rotates the eraser so its local down axis lines up with the surface normal at the hit
		// point, keeping its scale.
		Vector3 scale = movingPart.Scale;
		Vector3 position = surfacePosition;
		Quaternion rotation = Quaternion.FromToRotation(Vector3.down, surfaceNormal);
		
		var newMatrix = Matrix4x4.TRS(position, rotation, scale);
		
		// multi drag on primitive cube
		bool blTransformOnlyFocus = ToolManager.Instance.SubMode == ToolSubModeT.Primitive ? true : false;
		BLPartEditor.Instance.TranslateSelectingParts(movingPart, newMatrix, blTransformOnlyFocus);
	}
	
	// move the dragging part to the position under the mouse
	public void MoveDragPart()
	{
		// The body is preferred unless the part is a tool or the secondary-guide key is held. The
		// texture eraser follows the surface directly; connectivity parts snap to connectors
		// unless ignore-guide is held; everything else uses grid snapping.
		PEPart movingPart = SelectionManager.Instance.DraggingPart;
		PEModelTexture.CheckAndFlip(movingPart);

		Ray ray = viewportCamera.ScreenPointToRay(Input.mousePosition);
		Vector3 surfacePosition = Vector3.zero;
		Vector3 surfaceNormal = Vector3.zero;
		PEPart neighborPart = null;

		bool preferBody = !movingPart.Model.IsTool && !KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_SecondaryGuide);
		bool primitiveAllowed = EraseTextureManager.Instance.IsOn;
		bool isHitBrick = GetHitPoint(ray, preferBody, primitiveAllowed, out surfacePosition, out surfaceNormal, out neighborPart);
		bool ignoreGuide = KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_IgnoreGuide);

		// reference: invisible guideline is used
		if(EraseTextureManager.Instance.IsOn){
			MoveTextureEraser(movingPart, surfacePosition, surfaceNormal);
			if(isHitBrick)
				m_lastNeighborPartOfDraggingPart = neighborPart;
			else
				m_lastNeighborPartOfDraggingPart = null;
			return;
		}

		Matrix4x4 newTransform;
		if((movingPart.Model.IsConnectivity || movingPart.Model.IsConnectivityGroup) && !ignoreGuide)
			newTransform = GetNewTransformForConnPart(movingPart, surfacePosition, surfaceNormal, ray.direction, isHitBrick);
		else
			newTransform = GetNewTransformForNormalPart(movingPart, neighborPart, surfacePosition, surfaceNormal, ray.direction, preferBody, isHitBrick, ignoreGuide);

		// multi drag on primitive cube
		bool blTransformOnlyFocus = ToolManager.Instance.SubMode == ToolSubModeT.Primitive ? true : false;
		BLPartEditor.Instance.TranslateSelectingParts(movingPart, newTransform, blTransformOnlyFocus);
	}

	/// <summary>
	/// Breadth-first walk: connectivity parts are collected without looking inside them, and every
	/// other part contributes its children. A HashSet target removes duplicates; a List target
	/// keeps them.
	/// </summary>
	void CollectConn(IEnumerable<PEPart> partList, ICollection<PEPart> connList){
		var queue = new Queue<PEPart>(partList);
		while(queue.Count > 0){
			var part = queue.Dequeue();
			
			if(part.Model.IsConnectivity){
				connList.Add(part);
			}
			else{
				foreach(var child in part.Model.ChildList){
					queue.Enqueue(child);
				}
			}
		}
	}

	/// <summary>
	/// Every connector offset of the moving part is compared with every connector of the cached
	/// connectivity parts that are not being moved. The closest pair is kept, and the new position
	/// lines that pair up exactly. A snap is accepted within 1.4 × GridThreshold (threshold 0.5
	/// gives 0.7, so a gap of 0.6 snaps and 0.8 falls back to grid snapping without a neighbour).
	/// Rotation and scale are kept.
	/// </summary>
	private Matrix4x4 GetNewTransformForConnPart(PEPart movingPart, Vector3 surfacePosition, Vector3 surfaceNormal, Vector3 rayDirection, bool isHitBrick)
	{		
		// 더하기로 수정. 곱하기는 회전하더라도 이를 반영하지 못하는 문제가 남.
		Vector3 position = surfacePosition - SelectionManager.Instance.DraggingPartTouchOffset;

		// 어떠한 connectivity에도 연결되지 않았다면 free view에서는 free position으로 이동한다.
		if(!isHitBrick && ThisViewport.IsFreeView)
			position.y = BLPartEditor.GroundPoint.y + (movingPart.GlobalPosition.y - movingPart.MaxPoint.y);
		
		// connecting connectability
		HashSet<PEPart> connPartSet = new HashSet<PEPart>();
		
		CollectConn(SelectionManager.Instance.SelectedPartsToTransform, connPartSet);
		
		int connOffsetCount = movingPart.ConnOffsetCount();
		
		var connPosition = new Vector3[connOffsetCount];
		var connOffset = new Vector3[connOffsetCount];
		
		// precalculation of offset
		for(int index = 0; index < connOffsetCount; index++)
		{
			Vector3 offset = movingPart.GetConnOffset(index);
			connPosition[index] = position + offset;
			connOffset[index] = offset;
		}

		// find proper connection
		float minDistance = float.PositiveInfinity;
		Vector3 newPosition = Vector3.zero;

		var remainingConnList = new List<PEPart>();
		CollectConn(m_partToWorldVertexListMap.Keys, remainingConnList);

		foreach (PEPart remainingPart in remainingConnList)
		{
			// skip connectors which are being moved
			if(connPartSet.Contains(remainingPart))
				continue;
			
			connOffsetCount = remainingPart.ConnOffsetCount();
			
			for(int remainIndex = 0; remainIndex < connOffsetCount; remainIndex++)
			{
				Vector3 remainingConnPosition = remainingPart.GlobalPosition + remainingPart.GetConnOffset(remainIndex);
				
				for(int index = 0; index < connPosition.Length; index++)
				{
					float distance = Vector3.Distance(remainingConnPosition, connPosition[index]);
					// update
					if(distance < minDistance)
					{
						minDistance = distance;
						newPosition = remainingConnPosition - connOffset[index];
					}
				}
			}
		}
		
		GridManager.UpdateGridUnit();
		if(minDistance <= GridManager.GridThreshold * 1.4f)
		{
			return Matrix4x4.TRS(newPosition, movingPart.GlobalRotation, movingPart.GlobalScale);
		}
		return GetNewTransformForNormalPart(movingPart, null, surfacePosition, surfaceNormal, rayDirection, false, isHitBrick, false);
	}

	/// <summary>
	/// When the ray missed and the part is attachable, the nearest neighbour is searched for. On
	/// success, the ray direction becomes the reversed surface normal, as if that face had been hit
	/// head-on. The neighbour is recorded for DragEndBrickAction, and holding the global-grid key
	/// passes a null neighbour so snapping uses the world grid.
	/// </summary>
	private Matrix4x4 GetNewTransformForNormalPart(PEPart movingPart, PEPart neighborPart, Vector3 surfacePosition, Vector3 surfaceNormal, Vector3 rayDirection, bool preferBody, bool isHitBrick, bool ignoreGuide)
	{
		// 가장인접한 파트를 찾아서 점을 잡는다.(facing geometry에서는 각도를 구후하여 계산하지 않고 mirroring에 의한 ray기반 계산)
		if(!isHitBrick && movingPart.Model.IsAttachable)
		{
			Vector3 temp1, temp2;
			isHitBrick = GetNeighborPart(movingPart, surfacePosition, preferBody, out temp1, out temp2, out neighborPart); // 다시 처리

			// Robustness for strange object.
			if(isHitBrick){
				surfacePosition = temp1;
				surfaceNormal = temp2;
				rayDirection = -temp2;
			}
		}
		
		// mark free view
		bool ifShowConnectivity = false;

		// Connectivity is shown when its tool option is on and nothing was hit, or, with the
		// option off, whenever the viewport is in free view.
		if(ToolManager.Instance.ShowConnectivity){
			if(!isHitBrick)
				ifShowConnectivity = true;
		}
		else if(ThisViewport.IsFreeView) {
			ifShowConnectivity = true;
		}
		
		
		bool reATOnoff = KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_AutoRotate);
		
		// saved for undo/redo
		m_lastNeighborPartOfDraggingPart = neighborPart;

		bool reIgnoreGuide = KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_SecondaryGuide);

		var localNeighborForGuide = neighborPart;
		if (KeyboardShortCutManager.Current.GetKey (KeyboardShortcutItemT.Drag_GlobalGrid)) {
			localNeighborForGuide = null;
		}
		
		Matrix4x4 snappedWorldMatrix =
			GridManager.GetAdjustedGlobalMatrix(movingPart, SelectionManager.Instance.DraggingPartTouchOffset, localNeighborForGuide,
			                                    surfacePosition, surfaceNormal, rayDirection,
				ignoreGuide, reATOnoff, ifShowConnectivity, reIgnoreGuide);

		return snappedWorldMatrix;
	}

	#region merged from BrickControl
	/// <summary>
	/// Moves the dragged part when one is being dragged. Otherwise, unless a DragPart drag is
	/// active, it draws the area selection, and holding left Shift, Space or left Control hides the
	/// box instead.
	/// </summary>
	public void inDragAction() 
		{
		// move dragging brick
		if (SelectionManager.Instance.IsOnDraggingPart) { 
			MoveDragPart(); 
			return; 
		}
		
		if (DragPart.DraggingDragPart == null) {
			if (!Input.GetKey (KeyCode.LeftShift) && 
				!Input.GetKey(KeyCode.Space)&&
				!Input.GetKey (KeyCode.LeftControl)) {
					drawAreaSelectionBox ();
			} else {
				IsOnAreaSelectionMode = false;
			}
		}
	}

	// cancel any actions
	private void OnDragEnd()
	{
		// This handler does not end a part drag; that is done by DragEndBrickAction from OnClick
		// or OnPreparePasteBricks.
		if(IgnoreEvent) {
			return;
		}

		if (ActionPalette.IsInstantiated && ActionPalette.Instance.OnDragEnd()){
			return;
		}

		IsOnAreaSelectionMode = false;
	}
	
	/// <summary>
	/// NGUI has no hover-move event, so initEventHandler hooks this to UICamera.onMouseMove. It
	/// runs even without a button pressed, which lets dragged parts follow the mouse after a paste
	/// or clone.
	/// </summary>
	private void OnMouseMove(Vector2 delta)
	{
		if(IgnoreEvent){ 
			return;
		}
		if (m_isHover == false ){
			return;
		}

		// skip non-left event
		if (UICamera.currentTouchID != -1){
			return;
		}

		// ActionPalette
		if (ActionPalette.IsInstantiated){
			bool handled = ActionPalette.Instance.OnMouseMove();
			if (handled)
				return;
		}


		// guide on click-drag
		if (ImportScaleManager.Instance.IsDragging) {
			return;
		}
		
		if (DecalManager.Instance.IsOn) {
			return;
		}

		// These four tools share one raycast, and the first active one in this order receives the
		// move.
		if(DrawBrickManager.Instance.IsOn || DrawBottomManager.Instance.IsOn || EraseBrickManager.Instance.IsOn || EraseLineManager.Instance.IsOn){
			PEPart pointingPart;
			Vector3 position, normal;
			FindPointingPart(out pointingPart, out position, out normal);
			if(DrawBrickManager.Instance.IsOn){
				DrawBrickManager.Instance.OnMouseMove(position, normal);
				return;
			}
			if(DrawBottomManager.Instance.IsOn){
				DrawBottomManager.Instance.OnMouseMove(pointingPart, position, normal, viewportCamera);
				return;
			}
			if(EraseBrickManager.Instance.IsOn){
				EraseBrickManager.Instance.OnMouseMove(pointingPart, position, normal, viewportCamera);
				return;
			}
			if(EraseLineManager.Instance.IsOn){
				EraseLineManager.Instance.OnMouseMove(pointingPart, position, viewportCamera);
				return;
			}
		}
		if(TriangleSelectManager.Instance.IsOn){			
			TriangleSelectManager.Instance.OnMouseMove(viewportCamera);
			return;
		}
		if(PunchManager.Instance.IsOn){
			PunchManager.Instance.OnMouseMove(viewportCamera);
			return;
		}
		if(EraseTextureManager.Instance.IsOn){
			EraseTextureManager.Instance.OnMouseMove(m_lastNeighborPartOfDraggingPart);
			return;
		}

		// drag to move parts
		if(SelectionManager.Instance.IsOnDraggingPart)
		{
			// While a part is being dragged, every mouse move closes the palette and moves the
			// part. Otherwise the hovered part is looked up again so a later click knows what it
			// points at.
			DestroyActionPalette();
			inDragAction(); 
		}else
		{
			SelectionManager.Instance.PointingPart = FindPointingPart();
		}
	}
	
	#endregion merged from BrickControl

	#endregion
}
