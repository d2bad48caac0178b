/*
 * Drags a part from the UI into the 3D viewports. StartMove creates a single overlay icon from a
 * prefab, stores it in DraggingDragPart and hooks mouse-move and viewport-hover events to
 * OnDragDropMove. While the cursor is over a viewport, OnDragDropMove adds the real part to the
 * editor at the last hit position, selects it and reports it to SelectionManager as the dragging
 * part; leaving the viewport removes the part again. LeavePart keeps the part in the model, while
 * StopDragging removes a part that is still added and destroys the icon.
 */
using MEC;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

public class DragPart : MonoBehaviour
{
    const int TextureSize = 40;

    public delegate void VoidDelegate();

    [NonSerialized]
    protected Transform mParent;
    [NonSerialized]
    protected Collider mCollider;
    [NonSerialized]
    protected Collider2D mCollider2D;
    [NonSerialized]
    protected UIRoot mRoot;
    private VoidDelegate m_onMouseOut;

    private GameObject m_partGO;
    public PEPart Part { get { return m_part; } }
    private PEPart m_part;
    /// <summary>
    /// True while m_part is in the editor, so the part is removed at most once per entry into a
    /// viewport.
    /// </summary>
    private bool m_isPartAdded = false;
    public ToolSubModeT ToolSubMode { get { return m_toolSubMode; } }
    private ToolModeT m_toolMode;
    public ToolModeT ToolMode { get { return m_toolMode; } }
    private ToolSubModeT m_toolSubMode;
    public bool IsAutoMove { get { return m_isAutoMove; } }
    private bool m_isAutoMove = true;

    private UITexture m_texture;

    /// <summary>
    /// When set, m_part is swapped for a converted studio part the first time it enters a viewport.
    /// </summary>
    private bool m_convertToStudioPart;

    public static DragPart DraggingDragPart = null;
    private static GameObject s_texturePrefab = null;
    /// <summary>
    /// Input.mousePosition has y growing upward, so the icon sits 48 pixels above the cursor.
    /// </summary>
    private static Vector3 s_mouseOffset = new Vector3(0, 48, 0);
    private static GameObject TexturePrefab
    {
        get
        {
            // Loaded from Resources on first use and reused for every later drag.
            if (s_texturePrefab == null)
            {
                s_texturePrefab = Resources.Load("Prefabs/PartTexture") as GameObject;
            }
            return s_texturePrefab;
        }
    }

    protected virtual void Awake()
    {
        mCollider = gameObject.GetComponent<Collider>();
        mCollider2D = gameObject.GetComponent<Collider2D>();
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
        // StopDragging destroys this object, so disabling the icon ends the drag.
        StopDragging();
    }

    void HandleCancel()
    {
        StopDragging();
        Destroy(gameObject);

        // Returns the tool to shape/brick after the cancelled drag.
        ToolManager.Instance.Mode = ToolModeT.Shape;
        ToolManager.Instance.SubMode = ToolSubModeT.Brick;
    }

    // Use this for initialization
    protected virtual void Start()
    {
    }

    void OnDestroy()
    {
        // Removes the handlers that StartMove subscribed, so no stale icon receives events.
        UICamera.onMouseMove -= OnMouseMove;
        ViewportsManager.Instance.onIsHoverViewportChanged -= OnDragDropMove;
    }

    private void OnMouseMove(Vector2 delta)
    {
        OnDragDropMove();
    }

    public void InstantiatePartGO()
    {
        if (m_partGO == null)
        {
            if (!m_isPartAdded)
            {
                if (m_convertToStudioPart)//texture_part is module_part, should convert to studio part
                {
                    // Not loaded yet: return without adding anything; a later OnDragDropMove
                    // retries.
                    if (!PEModelLibrary.Instance.IsPartLoaded(m_part))
                    {
                        return;
                    }
                    m_part.Instantiate();
                    // IsForTool is read before the conversion and copied onto the new part.
                    bool isForTool = m_part.IsForTool;
                    m_part = StudioPartConverter.CreateConvertedStudioPart(m_part);
                    m_part.IsForTool = isForTool;
                }
            
                // The part appears where the current viewport last hit the scene.
                Vector3 pos = ViewportsManager.Instance.CurrentViewport.GetComponent<Viewport_BrickControl>().LastHittedPos;
                m_part.GlobalPosition = pos;
                BLPartEditor.Instance.AddPart(m_part, false);
                m_isPartAdded = true;

                if (m_toolSubMode == ToolSubModeT.Brick)
                    DrawBrickManager.Instance.OnMouseMove(pos, -Vector3.up);
            }

            // The drawable can appear later than AddPart; the coroutine waits for it and finishes
            // the same registration.
            if (m_part.Drawable == null)
            {
                StartCoroutine(RegisterPartGOCo());
                return;
            }
            m_partGO = m_part.Drawable.gameObject;
            // Turned back off in LeavePart when the part is placed.
            m_part.Drawable.SetIgnoreRayCast(true, true);
            SelectionManager.Instance.ClearSelection();
            SelectionManager.Instance.AddToSelection(m_part);
        }
    }

    IEnumerator RegisterPartGOCo()
    {
        if(m_partGO!=null)
        {
            yield break;
        }
        if (m_part == null)
        {
            yield break;
        }
        // Polls once per frame; it never ends if the part gets no drawable.
        while(m_part.Drawable == null)
        {
            yield return null;
        }
        m_partGO = m_part.Drawable.gameObject;
        m_part.Drawable.SetIgnoreRayCast(true, true);
        SelectionManager.Instance.ClearSelection();
        SelectionManager.Instance.AddToSelection(m_part);
    }
    public static void StartMove(PEPart texturePart, PEPart draggingPart, bool withGameObject, ToolModeT toolMode, ToolSubModeT toolSubMode, bool isAutoMove, bool convertToStudioPart = false, VoidDelegate onMouseOut = null)
    {
        // Ends any previous drag first, so only one DragPart exists at a time.
        Clear();

        var go = Instantiate(TexturePrefab) as GameObject;
        go.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.transform.position = UICamera.currentCamera.ScreenToWorldPoint(Input.mousePosition + s_mouseOffset);

        var dragPart = go.GetComponent<DragPart>();
        DraggingDragPart = dragPart;
        dragPart.m_part = draggingPart;
        dragPart.m_isPartAdded = false;
        dragPart.m_toolMode = toolMode;
        dragPart.m_toolSubMode = toolSubMode;
        dragPart.m_isAutoMove = isAutoMove;
        dragPart.m_texture = go.GetComponent<UITexture>();
        dragPart.m_convertToStudioPart = convertToStudioPart;

        // Without a texture part the icon stays hidden and only the 3D part shows the drag.
        if (texturePart != null)
            dragPart.StartCoroutine(RenderTextureWorld.LoadTextureOfPartCo(dragPart.transform.GetComponent<UITexture>(), texturePart, TextureSize, TextureSize));
        else
            dragPart.m_texture.enabled = false;

        // Called directly so the icon is positioned, and the part placed if the cursor is already
        // over a viewport, before the first mouse event.
        dragPart.Start();
        dragPart.OnDragDropStart();
        dragPart.OnDragDropMove();

        dragPart.m_onMouseOut = onMouseOut;
        UICamera.onMouseMove += dragPart.OnMouseMove;
        ViewportsManager.Instance.onIsHoverViewportChanged += dragPart.OnDragDropMove;
    }

    public static void Clear()
    {
        if (DraggingDragPart != null)
        {
            DraggingDragPart.StopDragging();
        }
    }

    public void StopDragging(bool isCancel = true)
    {
        // Removes the part only while it is both shown and added; after LeavePart has cleared
        // m_partGO the part stays in the model.
        if (m_partGO != null && m_isPartAdded)
        {
            BLPartEditor.Instance.RemovePart(m_part, false, false);
            m_isPartAdded = false;
        }
        m_partGO = null;

        if (isCancel)
        {
            SelectionManager.Instance.ClearDraggingPart();
            if (m_partGO != null)
            {
                SelectionManager.Instance.ClearSelection();
            }
        }
        DraggingDragPart = null;
        NGUITools.Destroy(gameObject);
    }

    protected virtual void OnDragDropStart()
    {
        // Disable the collider so that it doesn't eat up all drop events
        if (mCollider != null)
            mCollider.enabled = false;
        else if (mCollider2D != null)
            mCollider2D.enabled = false;

        mParent = transform.parent;
        mRoot = NGUITools.FindInParents<UIRoot>(mParent);

        // Re-parent the item
        if (UIDragDropRoot.root != null)
            transform.parent = NGUITools.FindInParents<UIDragDropRoot>(mParent).transform;

        // Don't let tweens interfere with the dragging process
        Vector3 pos = transform.localPosition;
        pos.z = 0f;
        transform.localPosition = pos;

        TweenPosition tp = GetComponent<TweenPosition>();
        if (tp != null) tp.enabled = false;

        SpringPosition sp = GetComponent<SpringPosition>();
        if (sp != null) sp.enabled = false;

        NGUITools.MarkParentAsChanged(gameObject);
    }

    /// <summary>
    /// Runs on each mouse move and each viewport hover change, and moves the icon with the cursor.
    /// </summary>
    public void OnDragDropMove()
    {
        // Ignored while an ActionPalette exists.
        if (ActionPalette.IsInstantiated)
            return;

        transform.position = UICamera.currentCamera.ScreenToWorldPoint(Input.mousePosition + s_mouseOffset);

        if (m_part != null)
        {
            // With a real part the icon is always hidden; the 3D part stands in for it over a
            // viewport.
            m_texture.enabled = false;
            if (ViewportsManager.Instance.IsHoverViewport && !MenuHandler.Current.IsSaving)
            {
                if (m_partGO == null)
                    InstantiatePartGO();

                // Still null when the model is not loaded or the drawable is pending; this move is
                // skipped.
                if (m_partGO == null) return;

                Vector3 globalCenterPoint = m_part.Center;
                // Connectivity models are anchored at the bottom centre of their local bounds,
                // mapped to world space: centre (0,5,0) with MinPoint.y 0 gives local (0,0,0)
                // before the transform.
                if (m_part.Model.IsConnectivity || m_part.Model.IsConnectivityContainerForRepeat)
                {
                    globalCenterPoint = m_part.Model.Center;
                    globalCenterPoint.y = m_part.Model.MinPoint.y;
                    globalCenterPoint = m_part.GlobalTransformMatrix.MultiplyPoint(globalCenterPoint);
                }
                
                SelectionManager.Instance.SetDraggingPart(m_part, globalCenterPoint);
                SelectionManager.Instance.IsOnDraggingPart = true;

                if (m_isAutoMove)
                {
                    // The viewport handles the snapping; DontRequireReceiver avoids an error when
                    // no component handles it.
                    ViewportsManager.Instance.CurrentViewport.SendMessage("inDragAction", SendMessageOptions.DontRequireReceiver);
                }
            }
            else
            {
                if (m_partGO != null)
                {
                    if (m_isPartAdded)
                    {
                        BLPartEditor.Instance.RemovePart(m_part, false, false);
                        m_isPartAdded = false;
                    }

                    // onMouseOut runs only when a placed part actually left the viewport.
                    if (m_onMouseOut != null)
                        m_onMouseOut();
                }

                m_partGO = null;
            }
        }
        else
        {
            if (ViewportsManager.Instance.IsHoverViewport)
                m_texture.enabled = true;
            else if (m_texture.enabled)
            {
                m_texture.enabled = false;
                if (m_onMouseOut != null)
                    m_onMouseOut();
            }
        }
    }

    public void Update()
    {
        if (!m_isAutoMove)
            return;

        // Pressing or releasing any of these four drag modifiers redoes the drag step, so
        // placement updates without moving the mouse.
        if (KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_IgnoreGuide) ||
            KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_SecondaryGuide) ||
            KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_AutoRotate) ||
            KeyboardShortCutManager.Current.GetKeyUpOrDown(KeyboardShortcutItemT.Drag_GlobalGrid))
        {
            ViewportsManager.Instance.CurrentViewport.ViewportBrickControl.inDragAction();
        }
    }

    public void LeavePart(bool registerUndo)
    {
        // Records the add in the undo history before the drag state is torn down.
        if (registerUndo)
            BLPartEditor.Instance.RegisterAddPartAction(null, m_part);

        if (m_part == null || m_part.Drawable == null)
        {
            StopDragging();
            return;
        }

        // register the part
        m_part.Drawable.SetIgnoreRayCast(false, true);

        // Cleared first so StopDragging leaves the placed part in the editor.
        m_partGO = null;
        StopDragging();
    }

    protected virtual void OnDragDropEnd()
    {
    }
}
