using UnityEngine;
using System.IO;
using System.Collections.Generic;

/// <summary>
/// Component that lets the user load an image into a fixed frame, move and resize it with mouse
/// drags inside that frame, and report the visible part as UV and frame-space rectangles through
/// onTextureUpdated. The rectangle lives in the four anchor offsets of m_imageWidget, measured from
/// the frame centre. GetComponents must have run before any other member touches the cached
/// references.
/// </summary>
public class WizardMinifig_Item : MonoBehaviour {
  private SBButton m_removeButton;
  private UIWidget m_imageWidget;

  private GameObject m_textureGO;
  private GameObject m_borderGO;

  private UITexture m_imageTexture;
  private UITexture m_imageTexturePreview;
  private UITexture m_sampleTexture;
  private UIWidget m_frameWidget;

  private int m_frameHeight;
  private int m_frameWidth;

  private GameObject m_loadGO;
  private Texture2D m_texture;
  /// <summary>
  /// Untouched copy of the loaded image. Both preview UITextures show this copy, and UpdateTexture
  /// copies it back over m_texture before every notification.
  /// </summary>
  private Texture2D m_texture_ori;
  /// <summary>
  /// Smallest span in pixels that resizing leaves between opposite edges. Padding keeps the outer
  /// limits that many pixels inside the frame.
  /// </summary>
  private int MinSize = 20;
  private int Padding = 2;

  /// <summary>
  /// Raw drag motion summed since InitDrag, so every drag frame is measured from the drag-start
  /// snapshot rather than added step by step.
  /// </summary>
  private Vector2 m_delta;
  /// <summary>
  /// Lowercased name of the resize handle being dragged. Empty or null means no resize is in
  /// progress, so a drag on the image body translates it instead.
  /// </summary>
  private string m_scalingName = "";

  /// <summary>
  /// The three lists are read by index together. The number of callbacks is the smaller count of
  /// the target and png lists, and a missing map entry falls back to (0,0,1,1).
  /// </summary>
  public List<string> m_targetFileList   = new List<string>();
  public List<Vector4> m_inPngXywhList   = new List<Vector4>();
  public List<Vector4> m_inMapXywhList   = new List<Vector4>();

  public bool IsModifyState
  {
    get
    {
      return m_isModifyState;
    }
    // Turning edit mode on is ignored while no texture is loaded, so the border panel with its
    // handles can only show around an image.
    set
    {
      if (m_isModifyState == value)
      {
        return;
      }

      if (m_texture == null)
      {
        return;
      }
      m_isModifyState = value;
      m_borderGO.SetActive(value);
    }
  }
  private bool m_isModifyState = false;

  public List<string> TargetFileList
  {
    get { return m_targetFileList; }
  }



  public Texture2D Texture
  {
    get { return m_texture; }
    // GetComponents runs first so the setter works even before Start has cached the child
    // references. A non-null texture is duplicated into m_texture_ori with CopyTexture, and that
    // copy, not the assigned texture, is what the previews display.
    set
    {
      if (m_texture == value)
      {
        return;
      }
      GetComponents();
      m_texture = value;
      if (m_texture != null) {
        m_texture.wrapMode = TextureWrapMode.Clamp;
        m_texture.Apply();
        m_texture_ori = new Texture2D (m_texture.width, m_texture.height, m_texture.format, true);
        m_texture_ori.wrapMode = TextureWrapMode.Clamp;
        Graphics.CopyTexture(m_texture, m_texture_ori);
        m_texture_ori.Apply();
      } else {
        m_texture = m_texture_ori = null;
      }
      m_imageTexture.mainTexture = m_texture_ori;
      m_imageTexturePreview.mainTexture = m_texture_ori;
      m_textureGO.SetActive(m_texture != null);
      m_borderGO.SetActive(m_texture != null && m_isModifyState);
      m_loadGO.gameObject.SetActive(m_texture == null);
      if (m_texture != null)
      {
        var width = m_texture.width;
        var height = m_texture.height;
        // The ratios are integer divisions. For example, a 300x200 image in a 200x200 frame gives
        // 1 > 1, which is false, so the else branch fits it by width.
        if (width / height > (m_frameWidth / m_frameHeight))
        {
          var reHeight = m_frameHeight;
          // Sizes are rounded to even numbers so the half extents used as anchors stay whole. If
          // half the fitted size would pass the edge limits, the image is refitted along the other
          // axis.
          var reWidth = Mathf.RoundToInt (width*reHeight/height / 2) * 2;
          var half = reWidth / 2;
          if (half > m_rightMax || -half < m_leftMin)
          {
            reWidth = m_frameWidth;
            reHeight = Mathf.RoundToInt (height * reWidth / width / 2) * 2;
          }
          width = reWidth;
          height = reHeight;
        }
        else
        {
          var reWidth = m_frameWidth;
          // Continuing the example, reWidth is 200 and reHeight is 40000/300 = 133, halved to 66
          // and doubled to 132. That gives half = 66, which is checked against m_topMax and
          // m_bottomMin.
          var reHeight = Mathf.RoundToInt (height*reWidth/width / 2) * 2;
          var half = reHeight / 2;
          if (half > m_topMax || -half < m_bottomMin)
          {
            reHeight = m_frameHeight;
            reWidth = Mathf.RoundToInt (width * reHeight / height / 2) * 2;
          }
          width = reWidth;
          height = reHeight;
        }
        // The fitted rectangle is centred on the frame. With no texture, the else branch resets it
        // to the full frame.
        m_imageWidget.topAnchor.absolute = height / 2;
        m_imageWidget.bottomAnchor.absolute = -height / 2;
        m_imageWidget.rightAnchor.absolute = width / 2;
        m_imageWidget.leftAnchor.absolute = -width / 2;

        m_imageWidget.UpdateAnchors();
      }
        else
        {
        m_imageWidget.topAnchor.absolute = m_frameHeight / 2;
        m_imageWidget.bottomAnchor.absolute = -m_frameHeight / 2;
        m_imageWidget.rightAnchor.absolute = m_frameWidth / 2;
        m_imageWidget.leftAnchor.absolute = -m_frameWidth / 2;
        m_imageWidget.UpdateAnchors();
      }
      UpdateTexture();
    }
  }

  void Start()
  {
    // The cached references and event handlers must exist before the panel and visibility are
    // touched. Edge limits are computed here only when no texture was assigned beforehand.
    GetComponents();
    InitEventHandler();

    var panel = m_textureGO.transform.GetComponent<UIPanel>();
    panel.clipTexture.wrapMode = TextureWrapMode.Clamp;
    panel.clipTexture.Apply();

    if (m_texture == null)
    {
      UpdateMinMax();
      m_textureGO.SetActive(false);
      m_borderGO.SetActive(false);
    }
  }

  /// <summary>
  /// Derives the frame size from the anchor target's size plus this widget's anchor offsets, then
  /// the allowed range of each image edge. For example, a 200x100 target with anchors right 10,
  /// left -10, top 5 and bottom -5 gives a 220x110 frame. That yields topMin -35, topMax 48,
  /// bottomMin -48, bottomMax 35, rightMin -90, rightMax 98, leftMin -98 and leftMax 90.
  /// </summary>
  private void UpdateMinMax()
  {
    var widget = m_frameWidget.topAnchor.target.GetComponent<UIWidget>();
    m_frameWidth = widget.width + m_frameWidget.rightAnchor.absolute - m_frameWidget.leftAnchor.absolute;
    m_frameHeight = widget.height + m_frameWidget.topAnchor.absolute - m_frameWidget.bottomAnchor.absolute;

    var halfHeight = Mathf.RoundToInt (m_frameHeight / 2);
    var halfWidth = m_frameWidth / 2;

    m_topMin = -halfHeight+MinSize;
    m_topMax = -m_frameWidget.topAnchor.absolute+halfHeight-Padding;

    m_bottomMin = -m_frameWidget.bottomAnchor.absolute-halfHeight+Padding;
    m_bottomMax = halfHeight-MinSize;

    m_rightMin = -halfWidth+MinSize;
    m_rightMax = -m_frameWidget.rightAnchor.absolute+halfWidth-Padding;

    m_leftMin = -m_frameWidget.leftAnchor.absolute-halfWidth+Padding;
    m_leftMax = halfWidth-MinSize;
  }

  private void GetComponents()
  {
    // Caching is keyed on m_frameWidget, so repeated calls from Start, Texture, SetSize and the
    // other public methods look the children up only once.
    if (m_frameWidget != null)
    {
      return;
    }

    m_frameWidget = transform.GetComponent<UIWidget>();
    m_frameWidth = m_frameWidget.width;
    m_frameHeight = m_frameWidget.height;

    m_loadGO = transform.Find("load").gameObject;
    m_borderGO = transform.Find("BorderPanel").gameObject;

    m_imageTexturePreview = m_borderGO.transform.Find("TexturePreview").GetComponent<UITexture>();
    m_imageWidget = m_borderGO.transform.Find("imageBorder").GetComponent<UIWidget>();

    // The remove button is searched directly under this object first and then under the border
    // panel. Either way it starts hidden.
    var removeTransform = transform.Find("remove");
    if(removeTransform == null)
	{
    	removeTransform = m_borderGO.transform.Find("remove");
	}
    m_removeButton = removeTransform.GetComponent<SBButton>();
    m_removeButton.gameObject.SetActive(false);

    m_textureGO = transform.Find("TexturePanel").gameObject;
    m_imageTexture = m_textureGO.transform.Find("Texture").GetComponent<UITexture>();

    // The sample child is optional. When it is absent, SetSampleImage does nothing.
    var t = transform.Find("sample");
    if (t != null)
    {
      m_sampleTexture = t.GetComponent<UITexture>();
    }
    else
    {
      m_sampleTexture = null;
    }
  }

  private void InitEventHandler()
  {
    // The click on this object's own SBButton drives loading. The image body gets click, drag and
    // hover, while every child of the image widget gets drag and hover only. Each of those
    // children must carry a UIEventListener, because the GetComponent result is used without a
    // check.
    EventDelegate.Add(transform.GetComponent<SBButton>().onClick, OnClickLoad);
    EventDelegate.Add(m_removeButton.onClick, OnRemove);

    var l = m_imageTexture.transform.GetComponent<UIEventListener>();
    l.onClick += OnClickImage;
    l.onDragStart += OnDragStartImage;
    l.onDrag += OnDragImage;
    l.onDragEnd += OnDragEndImage;
    l.onHover += OnHoverImage;

    for (int i = 0; i < m_imageWidget.transform.childCount; i++)
    {
      var l2 = m_imageWidget.transform.GetChild (i).GetComponent<UIEventListener>();
      l2.onDragStart += OnDragStartImage;
      l2.onDrag += OnDragImage;
      l2.onDragEnd += OnDragEndImage;
      l2.onHover += OnHoverImage;
    }
  }

  private void OnClickLoad()
  {
    // With an image loaded, a click only toggles edit mode. Otherwise onClickOther may consume the
    // click before the file browser opens.
    if (Texture != null) {
      IsModifyState = !IsModifyState;
      return;
    }
    if (onClickOther != null && onClickOther()) {
      return;
    }
    FileBrowserHelper.InsertImageAsync(filePath =>
      {
        // LoadImage replaces the 2x2 placeholder with the decoded size. Texture is assigned before
        // IsModifyState because the setter ignores edit mode while m_texture is null.
        byte[] bytes = File.ReadAllBytes(filePath);
        var tex = new Texture2D(2,2);
        tex.LoadImage(bytes);
        tex.wrapMode = TextureWrapMode.Clamp;

        Texture = tex;
        IsModifyState = true;
      }, null);
  }

  private void OnRemove()
  {
    Texture = null;
  }

  /// <summary>
  /// Maps handle object names to resize cursors with case-sensitive names. Any other name,
  /// including the image body, yields None.
  /// </summary>
  private MouseCursorManager.MouseState GetResizeState(string goName)
  {
    if(string.IsNullOrEmpty(goName))
	{
		return MouseCursorManager.MouseState.None;
	}
    if (goName == "top" || goName == "bottom")
    {
      return MouseCursorManager.MouseState.Resize_Vertical;
    }
    else if (goName == "left" || goName == "right")
    {
      return MouseCursorManager.MouseState.Resize_Horizontal;
    }
    else if (goName == "topLeft" || goName == "bottomRight")
    {
      return MouseCursorManager.MouseState.Resize_DiagonalLeftTop;
    }
    else if (goName == "topRight" || goName == "bottomLeft")
    {
      return MouseCursorManager.MouseState.Resize_DiagonalRightTop;
    }
    return MouseCursorManager.MouseState.None;
  }

  private void OnHoverImage(GameObject go, bool isOn)
  {
    // Hover is ignored outside edit mode and during a resize drag, so the resize cursor stays put
    // while a handle is held.
    if (!IsModifyState)
    {
      return;
    }
    if (!string.IsNullOrEmpty(m_scalingName))
    {
      return;
    }

    var state = GetResizeState(go.name);

    if (state != MouseCursorManager.MouseState.None && isOn)
    {
      MouseCursorManager.Current.UpdateDesiredCursor(state);
    }
    else if (go == m_imageTexture.gameObject && isOn)
    {
      MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Camera_Pan);
    }
    else
    {
      MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.None);
    }

  }

  private void OnClickImage(GameObject go)
  {
    // onClickOther gets a say only when the click would enter edit mode. Leaving edit mode always
    // goes through.
    if (!IsModifyState && onClickOther != null && onClickOther ()) {
      return;
    }
    IsModifyState = !IsModifyState;

    if (!IsModifyState)
    {
      MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.None);
      return;
    }

    // Entering edit mode shows the pan cursor at once, as if the pointer had just hovered the
    // image.
    OnHoverImage(m_imageTexture.gameObject,true);
  }

  private void OnDragStartImage(GameObject go)
  {
    if (!IsModifyState)
    {
      return;
    }

    // A drag on the image body snapshots the rectangle for translation. A drag on a named handle
    // also records the handle, so that "topLeft" becomes "topleft", which both IsTopMoving and
    // IsLeftMoving then match. A drag starting on any other child does nothing.
    if (go == m_imageTexture.gameObject)
    {
      InitDrag();
    }
    else
    {
      var state = GetResizeState(go.name);
      if (state != MouseCursorManager.MouseState.None)
      {
        m_scalingName = go.name.ToLower();
        MouseCursorManager.Current.UpdateDesiredCursor(state);
        InitDrag();
      }
    }
  }

  private bool IsTopMoving
  {
		get
		{
			return m_scalingName.StartsWith("top");
		}
  }

  private bool IsBottomMoving
  {
		get
		{
			return m_scalingName.StartsWith("bottom");
		}
  }

  private bool IsRightMoving
  {
		get
		{
			return m_scalingName.EndsWith("right");
		}
  }

  private bool IsLeftMoving
  {
		get
		{
			return m_scalingName.EndsWith("left");
		}
  }

  /// <summary>
  /// Edge positions taken at drag start. Scale, ConstrainRatio and Translate all work from these
  /// plus the accumulated delta.
  /// </summary>
  private int m_top;
  private int m_bottom;
  private int m_right;
  private int m_left;

  /// <summary>
  /// Per-edge limits set by UpdateMinMax, in the same centre-relative units as the anchors.
  /// </summary>
  private int m_topMin;
  private int m_topMax;

  private int m_bottomMin;
  private int m_bottomMax;

  private int m_rightMin;
  private int m_rightMax;

  private int m_leftMin;
  private int m_leftMax;

  private void InitDrag()
  {
    m_top = m_imageWidget.topAnchor.absolute;
    m_bottom = m_imageWidget.bottomAnchor.absolute;
    m_right = m_imageWidget.rightAnchor.absolute;
    m_left = m_imageWidget.leftAnchor.absolute;

    m_delta = Vector2.zero;
  }

  private void OnDragImage(GameObject go, Vector2 delta)
  {
    if (!IsModifyState)
    {
      return;
    }

    // Snapping to the frame edges is off while the Drag_IgnoreGuide key is held. Otherwise the
    // snap distance grows with the coarseness of the move grid.
    var snapDistance = 0;

    if(!KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_IgnoreGuide))
    {
      switch (KeyboardShortCutManager.MoveGrid)
      {
        case GridType.Fine:
          snapDistance = 2;
          break;
        case GridType.Medium:
          snapDistance = 6;
          break;
        case GridType.Coarse:
          snapDistance = 10;
          break;
      }
    }
    m_delta += delta;

    // The accumulated motion is rounded to an even step, so 5.4 gives RoundToInt(2.7) * 2 = 6,
    // which keeps edges on even coordinates.
    var deltaX = Mathf.RoundToInt(m_delta.x / 2) * 2;
    var deltaY = Mathf.RoundToInt(m_delta.y / 2) * 2;

    // A recorded handle name takes precedence. The body only translates when no resize is in
    // progress.
    if (!string.IsNullOrEmpty(m_scalingName))
    {
      Scale(deltaX, deltaY, snapDistance);
    }
    else if(go == m_imageTexture.gameObject)
    {
      Translate (deltaX, deltaY, snapDistance);
    }
    m_imageWidget.UpdateAnchors();
  }

  /// <summary>
  /// Each moving edge is kept at least MinSize from the opposite edge's drag-start position. For
  /// example, with m_left at -50 and m_rightMin at -90, rightMin becomes max(-30, -90) = -30.
  /// </summary>
  private void Scale(int deltaX, int deltaY, int snapDistance)
  {
    var rightMin = Mathf.Max(m_left+MinSize, m_rightMin);
    var rightMax = m_rightMax;
    var leftMin = m_leftMin;
    var leftMax = Mathf.Min(m_right-MinSize, m_leftMax);

    var topMin = Mathf.Max(m_bottom+MinSize, m_topMin);
    var topMax = m_topMax;
    var bottomMin = m_bottomMin;
    var bottomMax = Mathf.Min(m_top-MinSize, m_bottomMax);

    // With aspect locking, the largest and smallest spans reachable along the moving edges are
    // turned through the texture's aspect into limits on the other axis, so both axes can still
    // satisfy the ratio. An axis that is not being dragged uses the full limit span and the
    // minimum span.
    if (KeyboardShortCutManager.IsConstrainAspectRatio)
    {
      var height = m_topMax - m_bottomMin;
      var reHeight = Mathf.Max(m_topMin - m_bottomMax, MinSize);

      var width = m_rightMax - m_leftMin;
      var reWidth = Mathf.Max(m_rightMin - m_leftMax, MinSize);

      if (IsTopMoving)
      {
        height = topMax - m_bottom;
        reHeight = topMin - m_bottom;
      }
      else if(IsBottomMoving)
      {
        height = m_top - bottomMin;
        reHeight = m_top - bottomMax;
      }

      if (IsRightMoving)
      {
        width = rightMax - m_left;
        reWidth = rightMin - m_left;
      }
      else if(IsLeftMoving)
      {
        width = m_right - leftMin;
        reWidth = m_right - leftMax;
      }

      // Spans are halved, converted, rounded outward or inward, then doubled to stay even. For
      // example, a 400x200 texture with reHeight 20 gives ceil(0.5 * 20 * 400 / 200) * 2 = 40 as
      // the least width.
      var leftMin2 = Mathf.CeilToInt(0.5f * reHeight * m_texture.width / m_texture.height) * 2;
      var rightMax2 = Mathf.FloorToInt(0.5f * height * m_texture.width / m_texture.height) * 2;

      rightMin = Mathf.Max(rightMin, leftMin2 + m_left);
      rightMax = Mathf.Min(rightMax, rightMax2 + m_left);
      leftMin = Mathf.Max(leftMin, -rightMax2 + m_right);
      leftMax = Mathf.Min(leftMax, -leftMin2 + m_right);

      var bottomMin2 = Mathf.CeilToInt(0.5f * reWidth * m_texture.height / m_texture.width) * 2;
      var topMax2 = Mathf.FloorToInt(0.5f * width * m_texture.height / m_texture.width) * 2;

      topMin = Mathf.Max(topMin, bottomMin2 + m_bottom);
      topMax = Mathf.Min(topMax, topMax2 + m_bottom);
      bottomMin = Mathf.Max(bottomMin, -topMax2 + m_top);
      bottomMax = Mathf.Min(bottomMax, -bottomMin2 + m_top);
    }

    if (IsRightMoving)
    {
      var right = m_right + deltaX;
      // Limits are checked before snapping, so a clamped edge is not snapped. Within snapDistance
      // of the frame edge the edge jumps onto it, and a snapDistance of 0 never moves it.
      if (right < rightMin)
      {
        right = rightMin;
      }
      else if (m_right + deltaX > rightMax)
      {
        right = rightMax;
      }
      else if (Mathf.Abs(right - m_frameWidth / 2) <= snapDistance)
      {
        right = m_frameWidth / 2;
      }
      m_imageWidget.rightAnchor.absolute = right;
    }

    if (IsLeftMoving)
    {
      var left = m_left + deltaX;
      if (left > leftMax)
      {
        left = leftMax;

      }
      else if (m_left + deltaX < leftMin)
      {
        left = leftMin;
      }
      else if (Mathf.Abs(left + m_frameWidth / 2) <= snapDistance)
      {
        left = -m_frameWidth / 2;
      }
      m_imageWidget.leftAnchor.absolute = left;
    }

    if (IsTopMoving)
    {
      var top = m_top + deltaY;
      if (top < topMin)
      {
        top = topMin;
      }
      else if (top > topMax)
      {
        top = topMax;
      }
      else if (Mathf.Abs(top - m_frameHeight / 2) <= snapDistance)
      {
        top = m_frameHeight / 2;
      }
      m_imageWidget.topAnchor.absolute = top;
    }

    if (IsBottomMoving)
    {
      var bottom = m_bottom + deltaY;
      if (bottom > bottomMax)
      {
        bottom = bottomMax;
      }
      else if (bottom < bottomMin)
      {
        bottom = bottomMin;
      }
      else if (Mathf.Abs(bottom + m_frameHeight / 2) <= snapDistance)
      {
        bottom = -m_frameHeight / 2;
      }
      m_imageWidget.bottomAnchor.absolute = bottom;
    }

    // Edges are placed first, and ConstrainRatio then recomputes the other axis from the result.
    if (KeyboardShortCutManager.IsConstrainAspectRatio)
    {
      ConstrainRatio();
    }
  }

  /// <summary>
  /// A single side handle makes its own axis drive, and a corner handle picks the axis with the
  /// smaller scale relative to the texture, so the box shrinks to fit. The other span is recomputed
  /// as an even number and anchored at the fixed opposite edge. When that axis is not being
  /// dragged, it grows symmetrically about its centre instead.
  /// </summary>
  private
  void ConstrainRatio()
  {
    var width = m_imageWidget.rightAnchor.absolute - m_imageWidget.leftAnchor.absolute;
    var height = m_imageWidget.topAnchor.absolute - m_imageWidget.bottomAnchor.absolute;
    bool setByWidth = true;
    float rateWidth;
    if (m_scalingName == "left" || m_scalingName == "right")
    {
      setByWidth = true;
    }
    else if (m_scalingName == "top" || m_scalingName == "bottom")
    {
      setByWidth = false;
    }
    else
    {
      rateWidth = (float)width / m_texture.width;
      var rateHeight = (float)height / m_texture.height;
      if (rateWidth < rateHeight)
      {
        setByWidth = true;
      }
      else
      {
        setByWidth = false;
      }
    }

    if (setByWidth)
    {
      height = Mathf.RoundToInt(0.5f * width * m_texture.height / m_texture.width) * 2;
      var top = m_top;
      var bottom = m_bottom;
      if (IsTopMoving)
      {
        top = m_bottom + height;
      }
      else if (IsBottomMoving)
      {
        bottom = m_top - height;
      }
      else
      {
        // For example, a height going from 100 to 106 gives delta 3, and the odd shift makes top
        // +4 and bottom -2. The span stays 106 and both edges stay even; a negative odd delta is
        // shifted the same way.
        var delta = (height - (m_top - m_bottom)) / 2;
        top = m_top + delta;
        bottom = m_bottom - delta;
        if (delta % 2 != 0)    // 0, +1/-1, +2/-2,...
        {
          top++;
          bottom++;
        }
      }

      // Clamping moves the whole span and keeps its size. The bottom checks run last, so they win
      // when both ends are out of range.
      if (top > m_topMax)
      {
        top = m_topMax;
        bottom = m_topMax - height;
      }
      else if (top < m_topMin)
      {
        top = m_topMin;
        bottom = m_topMin - height;
      }



      if (bottom > m_bottomMax)
      {
        bottom = m_bottomMax;
        top = m_bottomMax + height;
      }
      else if (bottom < m_bottomMin)
      {
        bottom = m_bottomMin;
        top = m_bottomMin + height;
      }
      m_imageWidget.topAnchor.absolute = top;
      m_imageWidget.bottomAnchor.absolute = bottom;
    }
    else
    {
      width = Mathf.RoundToInt(0.5f * height * m_texture.width / m_texture.height) * 2;
      var right = m_right;
      var left = m_left;
      if (IsRightMoving)
      {
        right = m_left + width;
      }
      else if (IsLeftMoving)
      {
        left = m_right - width;
      }
      else
      {
        var delta = (width - (m_right - m_left)) / 2;
        right = m_right + delta;
        left = m_left - delta;
        if (delta % 2 != 0)    // 0, +1/-1, +2/-2,...
        {
          right++;
          left++;
        }
      }

      // Same shift-and-clamp as the vertical case, with the left checks applied last.
      if (right > m_rightMax)
      {
        right = m_rightMax;
        left = m_rightMax - width;
      }
      else if (right < m_rightMin)
      {
        right = m_rightMin;
        left = m_rightMin - width;
      }

      if (left > m_leftMax)
      {
        left = m_leftMax;
        right = m_leftMax + width;
      }
      else if (left < m_leftMin)
      {
        left = m_leftMin;
        right = m_leftMin + width;
      }
      m_imageWidget.rightAnchor.absolute = right;
      m_imageWidget.leftAnchor.absolute = left;
    }
  }

  private void Translate(int deltaX, int deltaY, int snapDistance)
  {
    // The offset is clamped against each edge's limits. The later checks override the earlier ones
    // when both ends of an axis conflict.
    if (m_right + deltaX < m_rightMin)
    {
      deltaX = m_rightMin - m_right;
    }
    else if (m_right + deltaX > m_rightMax)
    {
      deltaX = m_rightMax - m_right;
    }

    if (m_left + deltaX > m_leftMax)
    {
      deltaX = m_leftMax - m_left;
    }
    else if (m_left + deltaX < m_leftMin)
    {
      deltaX = m_leftMin - m_left;
    }

    if (m_top + deltaY < m_topMin)
    {
      deltaY = m_topMin - m_top;
    }
    else if (m_top + deltaY > m_topMax)
    {
      deltaY = m_topMax - m_top;
    }

    if (m_bottom + deltaY > m_bottomMax)
    {
      deltaY = m_bottomMax - m_bottom;
    }
    else if (m_bottom + deltaY < m_bottomMin)
    {
      deltaY = m_bottomMin - m_bottom;
    }

    // Only the frame edge nearer to the rectangle attracts it. The horizontal test needs a
    // distance strictly below snapDistance, while the vertical test also accepts equality.
    if (snapDistance > 0)
    {
      var rightDis = Mathf.Abs(m_right + deltaX - m_frameWidth / 2);
      var leftDis = Mathf.Abs(m_left + deltaX + m_frameWidth / 2);
      if (rightDis <= leftDis && rightDis < snapDistance)
      {
        deltaX = m_frameWidth / 2 - m_right;
      }
      else if (leftDis < rightDis && leftDis < snapDistance)
      {
        deltaX = -m_frameWidth / 2 - m_left;
      }

      var topDis = Mathf.Abs(m_top + deltaY - m_frameHeight / 2);
      var bottomDis = Mathf.Abs(m_bottom + deltaY + m_frameHeight / 2);
      if (topDis <= bottomDis && topDis <= snapDistance)
      {
        deltaY = m_frameHeight / 2 - m_top;
      }
      else if (bottomDis < topDis && bottomDis <= snapDistance)
      {
        deltaY = -m_frameHeight / 2 - m_bottom;
      }
    }

    m_imageWidget.topAnchor.absolute = m_top + deltaY;
    m_imageWidget.bottomAnchor.absolute = m_bottom + deltaY;
    m_imageWidget.leftAnchor.absolute = m_left + deltaX;
    m_imageWidget.rightAnchor.absolute = m_right + deltaX;
  }

  private void OnDragEndImage(GameObject go)
  {
    if (!IsModifyState)
    {
      return;
    }
    // Clearing the handle name lets hover cursor updates resume. The final rectangle is then
    // reported once.
    m_scalingName = null;
    UpdateTexture();
  }

  public void SetSize(int width, int height)
  {
    GetComponents();
    // The frame anchors grow or shrink by half the difference on each side. For example, a width
    // of 250 against a 200 frame moves right by +25 and left by -25.
    var delWidth = Mathf.RoundToInt(0.5f * (width-m_frameWidth));
    var delHeight = Mathf.RoundToInt(0.5f * (height-m_frameHeight));
    m_frameWidget.topAnchor.absolute = m_frameWidget.topAnchor.absolute+delHeight;
    m_frameWidget.bottomAnchor.absolute = m_frameWidget.bottomAnchor.absolute-delHeight;

    m_frameWidget.rightAnchor.absolute = m_frameWidget.rightAnchor.absolute+delWidth;
    m_frameWidget.leftAnchor.absolute = m_frameWidget.leftAnchor.absolute-delWidth;


    m_frameWidget.UpdateAnchors();
    // The edge limits follow the new frame, and clearing the texture resets the image rectangle to
    // the full frame.
    UpdateMinMax();
    Texture = null;
  }

  /// <summary>
  /// uvMinMax is (minU, minV, maxU, maxV). drawingRange and clearRange are (x, y, width, height) as
  /// fractions of the frame or target image, with y counted from the top.
  /// </summary>
  public delegate void TextureUpdateDelegate(Texture2D texture, Vector4 uvMinMax, string fileName, Vector4 drawingRange, Vector4 clearRange);

  public event TextureUpdateDelegate onTextureUpdated;

  /// <summary>
  /// Returning true consumes the click that would otherwise load an image or enter edit mode.
  /// </summary>
  public delegate bool CheckOnClickOther();

  public event CheckOnClickOther onClickOther;

  private void UpdateTexture()
  {
    if (onTextureUpdated == null)
    {
      // no one cares about your texture update
      return;
    }

    // m_texture is refreshed from the untouched copy before it is handed to listeners.
    if (m_texture_ori != null)
    {
      Graphics.CopyTexture(m_texture_ori, m_texture);
      m_texture.Apply();
    }

    var t = m_imageWidget.topAnchor.absolute;
    var b = m_imageWidget.bottomAnchor.absolute;
    var r = m_imageWidget.rightAnchor.absolute;
    var l = m_imageWidget.leftAnchor.absolute;

    // W holds the vertical span t - b and H the horizontal span r - l. The UV divisions below use
    // them in that way.
    float W = t - b;
    float H = r - l;

    float WidgetHalfWidth = m_frameWidth / 2f;
    float WidgetHalfHeight = m_frameHeight / 2f;

    Vector2 minInFrame = Vector2.zero;
    Vector2 maxInFrame = Vector2.one;
    Vector2 minUV = Vector2.zero;
    Vector2 maxUV = Vector2.one;

    // x
    if(-l < WidgetHalfWidth)
    {
      // For example, a 200-wide frame with l = -150 and r = 50 (H = 200) gives minInFrame.x 0 and
      // minUV.x 0.25, maxInFrame.x 0.75 and maxUV.x 1. The part of the image past the frame is
      // cropped in UV, and the part inside the frame narrows the drawing range.
      minInFrame.x = (WidgetHalfWidth + l) / m_frameWidth;
      minUV.x = 0;
    }
    else
    {
      minInFrame.x = 0;
      minUV.x = (-l - WidgetHalfWidth) / H;
    }

    if(r < WidgetHalfWidth)
    {
      maxInFrame.x = (WidgetHalfWidth + r) / m_frameWidth;
      maxUV.x = 1;
    }
    else
    {
      maxInFrame.x = 1;
      maxUV.x = 1-(r - WidgetHalfWidth) / H;
    }

    // y
    if(-b < WidgetHalfHeight)
    {
      // Frame y is counted down from the top while UV y counts up. So the bottom edge sets
      // maxInFrame.y and minUV.y, and the top edge sets minInFrame.y and maxUV.y.
      maxInFrame.y = 1-(WidgetHalfHeight + b) / m_frameHeight;
      minUV.y = 0;
    }
    else
    {
      maxInFrame.y = 1;
      minUV.y = (-b - WidgetHalfHeight) / W;
    }

    if(t < WidgetHalfHeight)
    {
      minInFrame.y = (WidgetHalfHeight - t) / m_frameHeight;
      maxUV.y = 1;
    }
    else
    {
      minInFrame.y = 0;
      maxUV.y = 1-(t - WidgetHalfHeight) / W;
    }

    // x, y, z, w
    var minMaxUV = new Vector4(minUV.x, minUV.y, maxUV.x, maxUV.y);
    var drawingRange = new Vector4(minInFrame.x, minInFrame.y, maxInFrame.x - minInFrame.x, maxInFrame.y - minInFrame.y);

    var clearRange = new Vector4(0, 0, 1, 1);

    // Without targets, one callback goes out with an empty file name and the full clear range.
    var tNumber = Mathf.Min (m_targetFileList.Count, m_inPngXywhList.Count);
    if (tNumber == 0)
    {
      onTextureUpdated(m_texture, minMaxUV, "", drawingRange, clearRange);
      return;
    }
    else
    {
      for (int i = 0; i < tNumber; ++i) {
        // Each target clears its own png rectangle and gets the drawing window remapped into it.
        clearRange = m_inPngXywhList [i];
        var mapRange = new Vector4 (0, 0, 1, 1);
        if (i < m_inMapXywhList.Count)
        {
          mapRange = m_inMapXywhList [i];
        }

        Vector4 localMinMax, localRange;
        CalculateLocalUVAndRange (minUV, maxUV, minInFrame, maxInFrame, mapRange, m_inPngXywhList [i], out localMinMax, out localRange);
        onTextureUpdated(m_texture, localMinMax, m_targetFileList[i], localRange, clearRange);
      }
    }
  }

  /// <summary>
  /// Intersects the frame-space drawing window with the map rectangle inMapXywh and places the
  /// result inside the png rectangle inPngXywh. Where the window reaches past a map edge, the local
  /// edge sits on the png edge and the UV is cropped proportionally. Otherwise the position is
  /// scaled into the png rectangle and the UV is kept.
  /// </summary>
  static void CalculateLocalUVAndRange(Vector2 minUV, Vector2 maxUV, Vector2 minInFrame, Vector2 maxInFrame, Vector4 inMapXywh, Vector4 inPngXywh, out Vector4 localMinMaxUV, out Vector4 localDrawingRange)
  {
    var inPngWh = new Vector2 (inPngXywh.z, inPngXywh.w);
    var inPngCorner = new Vector2 (inPngXywh.x, inPngXywh.y);
    var inPngDilCorner = inPngCorner + inPngWh;

    var inMapWh = new Vector2 (inMapXywh.z, inMapXywh.w);
    var inMapCorner = new Vector2 (inMapXywh.x, inMapXywh.y);
    var inMapDilCorner = inMapCorner + inMapWh;

    var frameWh = maxInFrame - minInFrame;
    var uvWh = maxUV - minUV;

    var localMinInFrame = minInFrame;
    var localMaxInFrame = maxInFrame;
    var localMinUV = minUV;
    var localMaxUV = maxUV;

    // For example, a window 0..1 with UV 0..1, map x 0.5 and width 0.5, and png x 0.2 and width
    // 0.3 gives png span 0.2..0.5 and UV 0.5..1.
    if (minInFrame.x < inMapCorner.x) {
      localMinInFrame.x = inPngCorner.x;
      localMinUV.x = minUV.x + uvWh.x * (inMapCorner.x - minInFrame.x) / frameWh.x;
    } else {
      localMinInFrame.x = inPngCorner.x + inPngWh.x * (minInFrame.x - inMapCorner.x) / inMapWh.x;
      localMinUV.x = minUV.x;
    }

    if (maxInFrame.x > inMapDilCorner.x) {
      localMaxInFrame.x = inPngDilCorner.x;
      localMaxUV.x = maxUV.x - uvWh.x * (maxInFrame.x - inMapDilCorner.x) / frameWh.x;
    } else {
      localMaxInFrame.x = inPngDilCorner.x - inPngWh.x * (inMapDilCorner.x - maxInFrame.x) / inMapWh.x;
      localMaxUV.x = maxUV.x;
    }


    // Because frame y runs opposite to UV y, cropping the top of the window lowers maxUV.y and
    // cropping the bottom raises minUV.y.
    if (minInFrame.y < inMapCorner.y) {
      localMinInFrame.y = inPngCorner.y;
      localMaxUV.y = maxUV.y - uvWh.y * (inMapCorner.y - minInFrame.y) / frameWh.y;
    } else {
      localMinInFrame.y = inPngCorner.y + inPngWh.y * (minInFrame.y - inMapCorner.y) / inMapWh.y;
      localMaxUV.y = maxUV.y;
    }

    if (maxInFrame.y > inMapDilCorner.y) {
      localMaxInFrame.y = inPngDilCorner.y;
      localMinUV.y = minUV.y + uvWh.y * (maxInFrame.y - inMapDilCorner.y) / frameWh.y;
    } else {
      localMaxInFrame.y = inPngDilCorner.y - inPngWh.y * (inMapDilCorner.y - maxInFrame.y) / inMapWh.y;
      localMinUV.y = minUV.y;
    }

    localMinMaxUV = new Vector4 (localMinUV.x, localMinUV.y, localMaxUV.x, localMaxUV.y);
    localDrawingRange = new Vector4 (localMinInFrame.x, localMinInFrame.y, localMaxInFrame.x - localMinInFrame.x, localMaxInFrame.y - localMinInFrame.y);
  }

  public void SetSampleImage(string fileName) {
    GetComponents ();
    if (m_sampleTexture == null) {
      return;
    }
    // A trailing .dat is stripped and .png appended when missing, so "a.dat" and "a" both load
    // "Sample/a.png" under the app folder. A missing file hides the sample instead.
    if (fileName.EndsWith (".dat")) {
      fileName = fileName.Substring(0, fileName.Length - 4);
    }
    if (!fileName.EndsWith (".png"))
    {
      fileName += ".png";
    }
    var path = StudioPathInfoManager.AppFolderPath + "Sample/"+fileName;

    if (File.Exists (path)) {
      var bytes = File.ReadAllBytes(path);
      var tex = new Texture2D(2,2);
      tex.LoadImage(bytes);
      m_sampleTexture.mainTexture = tex;
      m_sampleTexture.gameObject.SetActive (true);
    } else {
      m_sampleTexture.gameObject.SetActive (false);
    }
  }

  /// <summary>
  /// Cuts the first png rectangle (or the whole atlas) out of the atlas and uses it as the image.
  /// The rectangle's y counts from the top while GetPixels rows start at the bottom, hence the
  /// flip. For example, a 512x512 atlas with (0.25, 0.5, 0.5, 0.25) gives x 128, y 128, width 256
  /// and height 128.
  /// </summary>
  public void CreateAndSetTextureFromAtlasTexture(Texture2D atlasTexture)
  {
    Vector4 rangeInPng = new Vector4 (0, 0, 1, 1);
    if (m_inPngXywhList.Count > 0)
    {
      rangeInPng = m_inPngXywhList [0];
    }
    var x = Mathf.RoundToInt(atlasTexture.width * rangeInPng.x);
    var y = Mathf.RoundToInt(atlasTexture.height * (1-rangeInPng.y-rangeInPng.w));
    var width = Mathf.RoundToInt(atlasTexture.width * rangeInPng.z);
    var height = Mathf.RoundToInt(atlasTexture.height * rangeInPng.w);
    var resultPixels = new Color[width * height];
    var texturePixels = atlasTexture.GetPixels ();
    var index = 0;
	var pos = 0;
	var anyMarks = false;
    for (int lffset = 0; lffset < height; lffset++)
    {
	  // The start index is recomputed for every row because atlas rows are atlasTexture.width
	  // pixels apart.
	  pos = (y + lffset) * atlasTexture.width + x; 
      for (int coffet = 0; coffet < width; coffet++)
      {
		anyMarks = anyMarks || texturePixels [pos].a > 0.01;
        resultPixels[index++] = texturePixels[pos++];
      }
    }

	// If no pixel has alpha above 0.01, the current image is left unchanged.
	if (!anyMarks) {
		return;
	}

    var texture2d = new Texture2D (width, height);
    texture2d.SetPixels (resultPixels);
    texture2d.wrapMode = TextureWrapMode.Clamp;
    texture2d.Apply ();

    GetComponents ();
    // The limits are recomputed before assignment because the Texture setter uses them to fit the
    // new image into the frame.
    UpdateMinMax ();
    Texture = texture2d;
  }
}
