/*
 * Drives an on-screen gizmo for moving, rotating and resizing the selected part. A lazily built
 * singleton puts a UI panel in the current viewport and a separate 3D control object in the scene.
 * A state enum decides which handles are visible: translation sliders, rotation arrows and discs,
 * degree fields, or scale handles. Each frame Update places the UI and 3D handles from
 * m_targetPosition and m_targetRotation, sized by the square root of camera depth. Pointer events
 * from outside come in through OnMouseMove, OnPress, OnClick and the drag methods, which raycast
 * the ActionPalette layer and send the change to BLPartEditor before confirming it.
 */
using UnityEngine;
using System.Collections.Generic;
using Lost.CameraControl;

public class ActionPalette : MonoBehaviour
{
    /// <summary>
    /// Raised only by the Instance getter, after a new palette has been built and stored in
    /// s_current; a palette that becomes current through Start alone does not raise it.
    /// </summary>
    public static VoidDelegate onAppear;
    /// <summary>
    /// updateChildGameObjectState maps each value to visible handles: None shows the manual-mode
    /// button, Translation the center cube and sliders, Rotation the center cube and arrows,
    /// RotationX/Y/Z one disc with its degree field, and ReadyScale/OnScale the scale handles.
    /// </summary>
    public enum ActionPaletteStateT
    {
        None,
        Translation,
        Rotation,
        // Below will be a sub state of Rotation
        RotationX,
        RotationY,
        RotationZ,
        // for Scale Function handled by ActionPalette 2014.1
        OnScale,
        ReadyScale
    }

    public delegate void VoidDelegate();

    #region singletone
    /// <summary>
    /// The one live palette. Instance and Start assign it, and the static Destroy clears it, so the
    /// next Instance read builds a fresh panel.
    /// </summary>
    private static ActionPalette s_current = null;
    public static bool IsInstantiated { get { return s_current != null; } }
    /// <summary>
    /// True only while a palette exists and is in any state other than None, so a palette showing
    /// just the manual-mode button does not count as controlling.
    /// </summary>
    public static bool IsOnControlling
    {
        get
        {
            if(s_current == null)
                return false;
            if(s_current.m_state == ActionPaletteStateT.None)
                return false;
            return true;
        }
    }
    public bool IsScaleState
    {
	    get
	    {
		    return m_state == ActionPaletteStateT.OnScale;
	    }
    }
	
    /// <summary>
    /// On first read this builds the palette. It instantiates the panel prefab, parents and anchors
    /// it to the current viewport, and takes the ActionPalette from the panel's first child. It
    /// also instantiates the 3D control prefab. parentViewport and mActionPaletteControlTr are set
    /// here before Start runs, and getChildComponents needs both.
    /// </summary>
    public static ActionPalette Instance
    {
        get
        {
            if(s_current == null)
            {
                GameObject panelGO = UnityEngine.GameObject.Instantiate(Resources.Load("Prefabs/ActionPalette/Action Palette Panel")) as GameObject;
                UIPanel uiPanel = panelGO.GetComponent<UIPanel>();
                uiPanel.transform.SetParent(ViewportsManager.Instance.CurrentViewport.transform);
                uiPanel.SetAnchor(ViewportsManager.Instance.CurrentViewport.transform);
                panelGO.transform.localScale = Vector3.one;
                panelGO.transform.position = ViewportsManager.Instance.CurrentViewport.transform.position * 1.0f;
                // The component sits on the panel's first child, so transform.parent is the panel;
                // Update and the static Destroy destroy that parent to remove the whole UI.
                ActionPalette actionPalette = panelGO.transform.GetChild(0).GetComponent<ActionPalette>();
                actionPalette.parentViewport = ViewportsManager.Instance.CurrentViewport;

                GameObject go = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/ActionPalette/Action Palette Control"));
                // The control object is left at the scene root, outside the UI hierarchy, so its
                // handles live in world space next to the parts; OnDestroy has to destroy it
                // separately.
                go.transform.SetParent(null);
                go.transform.position = Vector3.one;
                actionPalette.mActionPaletteControlTr = go.transform;

                uiPanel.UpdateAnchors();
                // s_current is stored before onAppear fires, so handlers that read Instance get
                // this palette rather than starting a second build.
                s_current = actionPalette;
                if(ActionPalette.onAppear != null)
                    ActionPalette.onAppear();
            }
            return s_current;
        }
    }
    #endregion

    #region member variables
    private ActionPaletteStateT m_state = ActionPaletteStateT.None;
    /// <summary>
    /// The setter only stores the value and does not refresh the handles, so every caller that
    /// changes what should be visible follows it with updateChildGameObjectState.
    /// </summary>
    public ActionPaletteStateT State
    {
        get
        {
            return m_state;
        }
        set
        {
            if(m_state != value)
            {
                m_state = value;
            }
        }
    }

    public bool IsOnDrag
    {
        get
        {
            return mIsOnDrag;
        }
    }

    public bool IsScaling
    {
        get
        {
            return m_state == ActionPaletteStateT.OnScale;
        }
    }

    /// <summary>
    /// Set by the static Destroy so that updateLayout stops moving transforms during the rest of
    /// the frame, before the deferred destroy takes effect.
    /// </summary>
    private bool IsDestroyed { get; set; }
    /// <summary>
    /// Toggled by clicking the center cube in Translation. While true, setTargetTransform uses the
    /// identity rotation, so the sliders follow world axes instead of the part's axes.
    /// </summary>
    private bool IsUsingGlobalTranslation { get; set; }
    #endregion
    /// <summary>
    /// Sizes grow with the square root of zoomDistance. The slider offset is 1/zoomDistance plus
    /// the slider's linearly scaled height. Example: zoomDistance 4 gives sizes doubled (sqrt 4 =
    /// 2), sliderScale (4,4,4) and translateDist 0.25 + 4 = 4.25.
    /// </summary>
    public void RepositionTranslationGuide(float zoomDistance)
    {
		float multiply_s_zoomDistance_ = Mathf.Sqrt(zoomDistance) ;
        Vector3 sliderScale = DefaultSliderScale * zoomDistance;
        m_centerCube_Tr.localScale = DefaultCenterCubeScale * multiply_s_zoomDistance_;
        m_centerCube_Tr.position = m_targetPosition;
        m_centerCube_Tr.localRotation = m_targetRotation;
        float translateDist = 1.0f / zoomDistance + sliderScale.y;

        m_sliderX_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.forward * 90.0f);
		m_sliderX_Tr.position = m_targetPosition + m_targetRotation * Vector3.left * translateDist;
		m_sliderX_Tr.localScale = DefaultSliderScale * multiply_s_zoomDistance_;
		
		m_sliderY_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.left * 180.0f);
        m_sliderY_Tr.position = m_targetPosition + m_targetRotation * Vector3.down * translateDist;
		m_sliderY_Tr.localScale = DefaultSliderScale * multiply_s_zoomDistance_;
		
		m_sliderZ_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.right * 90.0f);
		m_sliderZ_Tr.position = m_targetPosition + m_targetRotation * Vector3.forward * translateDist;
		m_sliderZ_Tr.localScale = DefaultSliderScale * multiply_s_zoomDistance_;
		
		m_draggingRegionForRotation_Tr.position = m_targetPosition;
		m_draggingRegionForRotation_Tr.localScale = DefaultCircleScale * multiply_s_zoomDistance_;

        // Example: with zoomDistance 4 the confirm widgets sit 24/4 + 4*2 = 14 units from the
        // target along each local axis.
        float moveConfirmDistance = DefaultConfirmDistance / zoomDistance + sliderScale.y * 2.0f;

        // The confirm widgets belong to the UI panel, so each 3D point is turned into a
        // target-camera screen point and then back into UI-camera world space.
        m_confirmX_Tr.position = m_uiCamera.ScreenToWorldPoint(m_targetCamera.WorldToScreenPoint(m_targetPosition + m_targetRotation * Vector3.left * moveConfirmDistance));
        m_confirmY_Tr.position = m_uiCamera.ScreenToWorldPoint(m_targetCamera.WorldToScreenPoint(m_targetPosition + m_targetRotation * Vector3.down * moveConfirmDistance));
        m_confirmZ_Tr.position = m_uiCamera.ScreenToWorldPoint(m_targetCamera.WorldToScreenPoint(m_targetPosition + m_targetRotation * Vector3.forward * moveConfirmDistance));


        // The arrows are repositioned even in Translation, where updateChildGameObjectState keeps
        // them hidden, so they are already in place when Rotation is chosen.
        RepositionRotateArrow(zoomDistance);
    }
    
    /// <summary>
    /// All three arrows share one size, scaled by the square root of zoomDistance, but they sit a
    /// fixed 25 units from the target. The -90 degree turn about forward leaves Vector3.forward
    /// unchanged, so the X arrow lies along the target's local forward and the Y arrow along local
    /// left. The Z arrow's 90 degree turn about x maps forward onto down.
    /// </summary>
    private void RepositionRotateArrow(float zoomDistance)
    {
		Transform rotateArrow = m_rotateX_Tr ;
		m_rotateY_Tr.localScale = m_rotateZ_Tr.localScale = rotateArrow.localScale = DefaultRotateArrowScale * Mathf.Sqrt(zoomDistance);
		int rad = 25;
        m_rotateX_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.forward * (-90.0f)) * Quaternion.Euler(Vector3.up * 180.0f);
        m_rotateX_Tr.position = m_targetPosition + (m_targetRotation * Quaternion.Euler(Vector3.forward * (-90.0f)) * Vector3.forward * rad);

        m_rotateY_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.up * (90.0f));
        m_rotateY_Tr.position = m_targetPosition + m_targetRotation * Vector3.left * rad;

        m_rotateZ_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.left * (-90.0f)) * Quaternion.Euler(Vector3.up * 180.0f);
        m_rotateZ_Tr.position = m_targetPosition + (m_targetRotation * Quaternion.Euler(Vector3.left * (-90.0f)) * Vector3.forward * rad);
    }

    /// <summary>
    /// Centers the cube, disc and dragging region on the target and scales them by the square root
    /// of zoomDistance. The disc and the degree bar are then turned into the plane of the active
    /// axis sub-state. In Rotation, which has no axis, they keep their previous orientation.
    /// </summary>
    public void RepositionRotationGuide(float zoomDistance)
    {
	    float multiply_s_zoomDistance_ = Mathf.Sqrt(zoomDistance) ;
        m_centerCube_Tr.localScale = DefaultCenterCubeScale * multiply_s_zoomDistance_;
        m_centerCube_Tr.position = m_targetPosition;
        m_centerCube_Tr.localRotation = m_targetRotation;
        m_circle_Tr.position = m_targetPosition;
        m_circle_Tr.localScale = DefaultCircleScale * multiply_s_zoomDistance_;

        m_draggingRegionForRotation_Tr.position = m_targetPosition;
        m_draggingRegionForRotation_Tr.localScale = DefaultCircleScale * multiply_s_zoomDistance_;		

        Quaternion circleRotation;
        // While a drag is in progress the disc keeps the rotation taken at press time
        // (m_initialRotation), so it stays still while the part turns. The degree bar follows
        // m_targetRotation and so shows the angle reached.
        if(IsOnDrag)
        {
            circleRotation = m_initialRotation;
        }
        else
        {
            circleRotation = m_targetRotation;
        }
        m_currentDegreeBar_Tr.localScale = DefaultCurrentDegreeBarScale * multiply_s_zoomDistance_;
        if(m_state == ActionPaletteStateT.RotationX)
        {
            m_circle_Tr.localRotation = circleRotation * Quaternion.Euler(Vector3.forward * -90f);
            m_currentDegreeBar_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.forward * -90.0f) ;
            // The bar is pushed out along its own forward by five times its z scale. Example: the
            // default z of 3.75 at zoomDistance 1 puts it 18.75 units from the center; at
            // zoomDistance 4 it is 7.5 * 5 = 37.5.
            m_currentDegreeBar_Tr.position = m_targetPosition + m_currentDegreeBar_Tr.localRotation * Vector3.forward * m_currentDegreeBar_Tr.localScale.z * 5f;
        }
        else if(m_state == ActionPaletteStateT.RotationY)
        {
            m_circle_Tr.localRotation = circleRotation * Quaternion.Euler(Vector3.up * -90.0f);
            m_currentDegreeBar_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.up * (-90.0f));
            m_currentDegreeBar_Tr.position = m_targetPosition + m_currentDegreeBar_Tr.localRotation * Vector3.forward * m_currentDegreeBar_Tr.localScale.z * 5f;
        }
        else if (m_state == ActionPaletteStateT.RotationZ)
        {
            m_circle_Tr.localRotation = circleRotation * Quaternion.Euler(Vector3.left * -90.0f);
            m_currentDegreeBar_Tr.localRotation = m_targetRotation * Quaternion.Euler(Vector3.left * (-90.0f)) ;
            m_currentDegreeBar_Tr.position = m_targetPosition + m_currentDegreeBar_Tr.localRotation * Vector3.forward * m_currentDegreeBar_Tr.localScale.z * 5f;
        }
        // The dragging region copies the disc's rotation so the mouse hits it in the disc's plane.
        // calculateDegreePointPosition later measures angles in that plane through m_circle_Tr.up.
        m_draggingRegionForRotation_Tr.localRotation = m_circle_Tr.localRotation;
        RepositionRotateArrow(zoomDistance);
    }

    /// <summary>
    /// Zeroes all four absolute anchor offsets so the panel fills its parent viewport exactly. It
    /// does nothing when Instance has not assigned a viewport.
    /// </summary>
    private void UpdateAnchors()
    {
        if(parentViewport == null)
            return;
        m_uiPanel.bottomAnchor.absolute = m_uiPanel.topAnchor.absolute = 0;
        m_uiPanel.leftAnchor.absolute = m_uiPanel.rightAnchor.absolute = 0;
        m_uiPanel.UpdateAnchors();
    }
	
    [HideInInspector]
    public Viewport parentViewport;
	
    [HideInInspector]
    public Transform mActionPaletteControlTr;
    public string mActionPaletteControlPrefabName;

    // CenterCube : on/off Translation / Rotation guide.
    private UIPanel		m_uiPanel;

    // Less often changed transforms
    private Transform	m_manualMode_Tr;
    private Transform	m_textureConfirm_Tr;
    // Translation Guide
    private Transform	m_centerCube_Tr;
    private Transform	m_sliderX_Tr;
    private Transform	m_sliderY_Tr;
    private Transform	m_sliderZ_Tr;
    // Roataion Guide
    private Transform 	m_circle_Tr;
    private Transform	m_innerCircle_Tr;
    // Scale Guide
    private List<Transform>	m_scaleTrList = null; 
    
    // Send Every Brick buttons
    private Transform	m_confirmX_Tr;
    private Transform	m_confirmY_Tr;
    private Transform	m_confirmZ_Tr;

    // Rotation dynamic guide
    private Transform	m_currentDegreeBar_Tr;
    private Transform	m_draggingRegionForRotation_Tr;
    private Transform	m_draggingRegionForRotation5_Tr;
    private Transform	m_draggingRegionForRotation45_Tr;

    // Rotation arrow button group
    private Transform	m_rotateX_Tr;
    private Transform	m_rotateY_Tr;
    private Transform	m_rotateZ_Tr;

    /// <summary>
    /// updateChildGameObjectState also uses this field being null as the sign that
    /// getChildComponents has not run yet.
    /// </summary>
    private Transform	m_subMeuButtons_Tr;

    // getChildComponents should compile these variables
    private Transform	m_degreeInputFieldX_Tr;
    private Transform	m_degreeInputFieldY_Tr;
    private Transform	m_degreeInputFieldZ_Tr;
    private UILabel		m_rotationDegreeLabelX;
    private UILabel		m_rotationDegreeLabelY;
    private UILabel		m_rotationDegreeLabelZ;
    private UIInput		m_rotationDegreeInputX;
    private UIInput		m_rotationDegreeInputY;
    private UIInput		m_rotationDegreeInputZ;
    #region fields
    /// <summary>
    /// Set by OnPress when a press lands on a handle and cleared on release or by OnDragEnd.
    /// OnDragStart, OnDrag and OnDragEnd do nothing while it is false.
    /// </summary>
    private bool mIsOnDrag;
    /// <summary>
    /// The handle hit by the latest OnPress, whether press or release. OnClick and every drag
    /// callback pick their branch by comparing it with the cached handle transforms.
    /// </summary>
    private Transform mHittedTransform = null;
    /// <summary>
    /// World point of that hit; calculateDegreePointPosition uses it as the reference direction
    /// that the current mouse angle is measured against.
    /// </summary>
    private Vector3 mHitPoint;

    /// <summary>
    /// Snapshot of m_targetRotation taken on press, so RepositionRotationGuide can keep the disc
    /// still for the length of the drag.
    /// </summary>
    private Quaternion m_initialRotation;
    /// <summary>
    /// Pivot pose of the gizmo. It is taken from the header part in Start and setTargetTransform.
    /// OnDragSlider moves it directly, and moveTargetBricks then makes the part follow.
    /// </summary>
    private Quaternion m_targetRotation;
    private Vector3    m_targetPosition;

    // m_targetCamera is same with Camera.main
    private Camera	m_targetCamera;
    /// <summary>
    /// First NGUI camera registered. It turns target-camera screen points into world positions for
    /// the UI children.
    /// </summary>
    private Camera	m_uiCamera;

    private const int DefaultSliderDistance = 1;
    /// <summary>
    /// Divided by zoomDistance in RepositionTranslationGuide, so the confirm widgets move inward as
    /// the camera moves away.
    /// </summary>
    private const int DefaultConfirmDistance = 24;

    /// <summary>
    /// Snap step in degrees for disc drags, set on every OnMouseMove from the region under the
    /// cursor: 1 for the outer region, 5 and 90 for its two children, and 0.1 when none is hit.
    /// </summary>
    private float	rotationUnitByDragging = 1f;
    #endregion

    #region materials
    /// <summary>
    /// Each material below is loaded from Resources on first read and cached in its backing field.
    /// Because the cache check is a null test, a failed load returns null and is tried again on the
    /// next read.
    /// </summary>
    private Material mCircleDefaultMaterial;
    private Material CircleDefaultMaterial
    {
        get
        {
            if(mCircleDefaultMaterial == null)
                mCircleDefaultMaterial = Resources.Load("Materials/ActionPalette/CircleMaterial") as Material;
            return mCircleDefaultMaterial;
        }
    }

    private Material mCircleHoverMaterial;
    private Material CircleHoverMaterial
    {
        get
        {
            if(mCircleHoverMaterial == null)
                mCircleHoverMaterial = Resources.Load("Materials/ActionPalette/CircleMaterial_Hover") as Material;
            return mCircleHoverMaterial;
        }
    }

    private Material mInnerCircleDefaultMaterial;
    private Material InnerCircleDefaultMaterial
    {
        get
        {
            if(mInnerCircleDefaultMaterial == null)
                mInnerCircleDefaultMaterial = Resources.Load("Materials/ActionPalette/InnerCircleMaterial") as Material;
            return mInnerCircleDefaultMaterial;
        }
    }

    private Material mInnerCircleHoverMaterial;
    private Material InnerCircleHoverMaterial
    {
        get
        {
            if(mInnerCircleHoverMaterial == null)
                mInnerCircleHoverMaterial = Resources.Load("Materials/ActionPalette/InnerCircleMaterial_Hover") as Material;
            return mInnerCircleHoverMaterial;
        }
    }



    private Material mRotateArrowDefaultMaterial;
    private Material RotateArrowDefaultMaterial
    {
        get
        {
            if(mRotateArrowDefaultMaterial == null)
                mRotateArrowDefaultMaterial = Resources.Load("Materials/ActionPalette/RotateArrowMaterial") as Material;
            return mRotateArrowDefaultMaterial;
        }
    }

    private Material mRotateArrowHoverMaterial;
    private Material RotateArrowHoverMaterial
    {
        get
        {
            if(mRotateArrowHoverMaterial == null)
                mRotateArrowHoverMaterial = Resources.Load("Materials/ActionPalette/RotateArrowMaterial_Hover") as Material;
            return mRotateArrowHoverMaterial;
        }
    }



    private Material mRotateArrowBorderDefaultMaterial;
    private Material RotateArrowBorderDefaultMaterial
    {
        get
        {
            if(mRotateArrowBorderDefaultMaterial == null)
                mRotateArrowBorderDefaultMaterial = Resources.Load("Materials/ActionPalette/RotateArrowBorderMaterial") as Material;
            return mRotateArrowBorderDefaultMaterial;
        }
    }

    private Material mRotateArrowBorderHoverMaterial;
    private Material RotateArrowBorderHoverMaterial
    {
        get
        {
            if(mRotateArrowBorderHoverMaterial == null)
                mRotateArrowBorderHoverMaterial = Resources.Load("Materials/ActionPalette/RotateArrowBorderMaterial_Hover") as Material;
            return mRotateArrowBorderHoverMaterial;
        }
    }



    private Material mSliderDefaultMaterial;
    private Material SliderDefaultMaterial
    {
        get
        {
            if(mSliderDefaultMaterial == null)
                mSliderDefaultMaterial = Resources.Load("Materials/ActionPalette/SliderMaterial") as Material;
            return mSliderDefaultMaterial;
        }
    }

    private Material mSliderHoverMaterial;
    private Material SliderHoverMaterial
    {
        get
        {
            if(mSliderHoverMaterial == null)
                mSliderHoverMaterial = Resources.Load("Materials/ActionPalette/SliderHoverMaterial") as Material;
            return mSliderHoverMaterial;
        }
    }


    private Material m_scaleDefaultMaterial;
    private Material ScaleDefaultMaterial
    {
        get
        {
            if(m_scaleDefaultMaterial == null)
                m_scaleDefaultMaterial = Resources.Load("Materials/ActionPalette/ScaleMaterial") as Material;
            return m_scaleDefaultMaterial;
        }
    }
    private Material m_scaleHoverMaterial;
    private Material ScaleHoverMaterial
    {
        get
        {
            if(m_scaleHoverMaterial == null)
                m_scaleHoverMaterial = Resources.Load("Materials/ActionPalette/ScaleMaterial_Hover") as Material;
            return m_scaleHoverMaterial;
        }
    }
    private Material mCenterCubeDefaultMaterial;
    private Material CenterCubeDefaultMaterial
    {
        get
        {
            if(mCenterCubeDefaultMaterial == null)
                mCenterCubeDefaultMaterial = Resources.Load("Materials/ActionPalette/CenterCubeMaterial") as Material;
            return mCenterCubeDefaultMaterial;
        }
    }

    private Material mCenterCubeHoverMaterial;
    private Material CenterCubeHoverMaterial
    {
        get
        {
            if(mCenterCubeHoverMaterial == null)
                mCenterCubeHoverMaterial = Resources.Load("Materials/ActionPalette/CenterCubeMaterial_Hover") as Material;
            return mCenterCubeHoverMaterial;
        }
    }

    /// <summary>
    /// Handle highlighted on the last OnMouseMove. Its default material is restored once the cursor
    /// leaves it, and IsCursorOnScaleButton reads it.
    /// </summary>
    private Transform prevHoveredTransform = null;
    #endregion

    /// <summary>
    /// Returns true when the cursor is over a palette handle or a drag is in progress, telling the
    /// caller the move belongs to the palette. Along the way it sets the disc snap step, the cursor
    /// shape and the hover materials.
    /// </summary>
    public bool OnMouseMove()
    {
        Vector3 dummy;
        Transform hittedTransform = hittest(out dummy);

        // Easter Egg...
        rotationUnitByDragging = 0.1f;
        // The region checks run in order, so the outer region wins only when the ray hits its own
        // collider rather than one of its children.
        if(hittedTransform == m_draggingRegionForRotation_Tr) rotationUnitByDragging = 1f;
        else if(hittedTransform == m_draggingRegionForRotation5_Tr) rotationUnitByDragging = 5f;
        else if(hittedTransform == m_draggingRegionForRotation45_Tr) rotationUnitByDragging = 90f;

        // During a drag only the disc and inner-disc materials react, showing which snap region is
        // under the cursor. The method returns before the cursor or hover highlight can change, so
        // prevHoveredTransform keeps the handle from before the drag.
        if(mIsOnDrag == true)
        {
            if(hittedTransform == m_draggingRegionForRotation5_Tr)
            {
                m_circle_Tr.GetComponent<MeshRenderer>().material = CircleHoverMaterial;
                m_innerCircle_Tr.GetComponent<MeshRenderer>().material = InnerCircleDefaultMaterial;
            }
            else if(hittedTransform == m_draggingRegionForRotation45_Tr)
            {
                m_circle_Tr.GetComponent<MeshRenderer>().material = CircleDefaultMaterial;
                m_innerCircle_Tr.GetComponent<MeshRenderer>().material = InnerCircleHoverMaterial;
            }
            else
            {
                m_circle_Tr.GetComponent<MeshRenderer>().material = CircleDefaultMaterial;
                m_innerCircle_Tr.GetComponent<MeshRenderer>().material = InnerCircleDefaultMaterial;
            }
            return true;
        }

        // Easter Egg...
        if(hittedTransform == m_draggingRegionForRotation_Tr
            || hittedTransform == m_draggingRegionForRotation5_Tr
            || hittedTransform == m_draggingRegionForRotation45_Tr)
        {
            if(MouseCursorManager.Current != null)
                MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.RotatingBrick);
        }
        else if(IsTransformForScale(hittedTransform))
        {
            // The cursor direction comes from the screen vector from the part center (or the
            // center cube) to the handle. Single-axis handles choose horizontal or vertical by the
            // larger component. Two-axis corners choose a diagonal by the sign of x*y. Example: a
            // handle 30 px right and 10 px up gives 300 > 0, so Resize_DiagonalLeftTop.
            Vector3 basePosition = m_centerCube_Tr.position;
            if(SelectionManager.Instance.HeaderPart != null)
                basePosition = SelectionManager.Instance.HeaderPart.Center;
            Vector3 vecT = m_targetCamera.WorldToScreenPoint(hittedTransform.position) - m_targetCamera.WorldToScreenPoint(basePosition);
            // IsTransformForScale has just confirmed the transform is in m_scaleTrList, so the
            // index here is never -1.
            int scaleIndex = GetScaleTypeIndex(hittedTransform);
            if(s_ScaleAxes[scaleIndex].Length == 1)
            {
                if(MouseCursorManager.Current != null)
                    MouseCursorManager.Current.UpdateDesiredCursor(Mathf.Abs(vecT.x) > Mathf.Abs(vecT.y) ? MouseCursorManager.MouseState.Resize_Horizontal : MouseCursorManager.MouseState.Resize_Vertical);
            }
            else
            {
                if(MouseCursorManager.Current != null)
                    MouseCursorManager.Current.UpdateDesiredCursor(vecT.x * vecT.y < 0 ? MouseCursorManager.MouseState.Resize_DiagonalRightTop : MouseCursorManager.MouseState.Resize_DiagonalLeftTop);
            }
            
        } else
        {
            if(MouseCursorManager.Current != null)
                MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Normal);
        }
        // Still over the same handle: its hover material is already applied, so nothing needs
        // restyling.
        if(hittedTransform != null && hittedTransform == prevHoveredTransform)
        {
            return true;
        }
        // Restores the default material according to the kind of handle that was hovered. Disc
        // regions are not in this list, because their materials are only changed while dragging.
        if(prevHoveredTransform != null)
        {
            if(prevHoveredTransform == m_sliderX_Tr || prevHoveredTransform == m_sliderY_Tr || prevHoveredTransform == m_sliderZ_Tr)
                prevHoveredTransform.GetComponent<MeshRenderer>().material = SliderDefaultMaterial;
            else if(IsTransformForScale(prevHoveredTransform))
                prevHoveredTransform.GetComponent<MeshRenderer>().material = ScaleDefaultMaterial;
            else if(prevHoveredTransform == m_rotateX_Tr || prevHoveredTransform == m_rotateY_Tr || prevHoveredTransform == m_rotateZ_Tr)
                prevHoveredTransform.GetComponent<MeshRenderer>().material = RotateArrowDefaultMaterial;
            else if(prevHoveredTransform == m_centerCube_Tr)
                prevHoveredTransform.GetComponent<MeshRenderer>().material = CenterCubeDefaultMaterial;
        }
        prevHoveredTransform = hittedTransform;

        // prevHoveredTransform is already null at this point, so the next hit on any handle will
        // highlight it again.
        if(hittedTransform == null)
            return false;
        if(hittedTransform == m_sliderX_Tr || hittedTransform == m_sliderY_Tr || hittedTransform == m_sliderZ_Tr)
            hittedTransform.GetComponent<MeshRenderer>().material = SliderHoverMaterial;
        else if(IsTransformForScale(hittedTransform))
            hittedTransform.GetComponent<MeshRenderer>().material = ScaleHoverMaterial;
        else if(hittedTransform == m_rotateX_Tr || hittedTransform == m_rotateY_Tr || hittedTransform == m_rotateZ_Tr)
            hittedTransform.GetComponent<MeshRenderer>().material = RotateArrowHoverMaterial;
        else if(hittedTransform == m_centerCube_Tr)
            hittedTransform.GetComponent<MeshRenderer>().material = CenterCubeHoverMaterial;

        return true;
    }
    #region scale calculation
    #region constdefinition
    /// <summary>
    /// For each scale handle, the per-axis fractions passed to Model.GetPoint for the point that
    /// stays fixed. The handle itself is placed at one minus these fractions. Example: index 0
    /// fixes (0.5,1,0.5), so its handle sits at (0.5,0,0.5). Indices 1 to 4 are x/z corners and 5
    /// to 8 are edge midpoints.
    /// </summary>
    static readonly Vector3[] s_ScaleFixedVectors = {new Vector3(0.5f, 1, 0.5f), new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f), new Vector3(1, 0, 0.5f), new Vector3(0.5f, 0, 1) };
    /// <summary>
    /// Model axes each handle resizes (0 = x, 1 = y, 2 = z): index 0 only y, indices 1 to 4 x and
    /// z, indices 5 and 8 z, and indices 6 and 7 x. The single-axis or two-axis length also chooses
    /// the cursor in OnMouseMove and the drag plane in OnScaleStart.
    /// </summary>
    static readonly int[][] s_ScaleAxes = { new int[] { 1 }, new int[] { 0, 2 }, new int[] { 0, 2 }, new int[] { 0, 2 }, new int[] { 0, 2 }, new int[] { 2 }, new int[] { 0 }, new int[] { 0 }, new int[] { 2 } };
    /// <summary>
    /// Handles 5 to 8 are enabled only when the part's model is a PEModelTexture; the others follow
    /// CanBeScaledInAxis alone.
    /// </summary>
    static readonly bool[] s_ScaleForModelTexture = { false, false, false, false, false, true, true, true, true };
    #endregion

    /// <summary>
    /// World point held still during a scale drag; OnScaleStart sets it with the y fraction forced
    /// to 1.
    /// </summary>
    private Vector3 m_scaleFixedPoint = Vector3.zero;
    /// <summary>
    /// Part being resized. It is set in OnScaleStart and cleared in OnScaleEnd, and GetScaleMatrix
    /// and SetScalePosition test it for null.
    /// </summary>
    private PEPart m_scalePart;
    /// <summary>
    /// Plane that the mouse ray is cast onto while scaling; OnScaleStart sets its normal and
    /// position.
    /// </summary>
    private Plane m_scalePlane = new Plane();
    /// <summary>
    /// Current world position of the dragged handle; OnScale compares against it to skip repeated
    /// updates.
    /// </summary>
    private Vector3 m_scaleMovingPoint = Vector3.zero;
    /// <summary>
    /// World size at drag start, the part's GlobalScale times its model size. Axes the handle does
    /// not resize keep this value.
    /// </summary>
    private Vector3 m_scaleStartSize = Vector3.zero;
    /// <summary>
    /// World unit direction per model axis, pointing from the fixed point toward the handle. An
    /// axis that is not being scaled stays Vector3.zero, and OnScale skips it by that test.
    /// </summary>
    private Vector3[] m_scaleDirForAxis = new Vector3[3];
    /// <summary>
    /// Index into the three static tables and m_scaleTrList for the handle being dragged.
    /// </summary>
    private int m_scaleTypeIndex = 0;
    #endregion
    /// <summary>
    /// Needs getChildComponents to have built the list first. A null transform is simply not found.
    /// </summary>
    private bool IsTransformForScale(Transform tr)
    {
        return m_scaleTrList.Contains(tr);
    }

    public bool IsCursorOnScaleButton()
    {
        if(prevHoveredTransform == null)
            return false;
        return IsTransformForScale(prevHoveredTransform);
    }

    /// <summary>
    /// Wires the UI buttons and global events. The four subscriptions on BLPartEditor, ToolManager
    /// and SelectionManager are removed in OnDestroy. The rest attach to the palette's own child
    /// objects.
    /// </summary>
    private void initEventListener()
    {
        EventDelegate.Add(m_degreeInputFieldX_Tr.GetComponent<UIInput>().onChange, OnChangeDegree);
        EventDelegate.Add(m_degreeInputFieldY_Tr.GetComponent<UIInput>().onChange, OnChangeDegree);
        EventDelegate.Add(m_degreeInputFieldZ_Tr.GetComponent<UIInput>().onChange, OnChangeDegree);

        m_manualMode_Tr.GetComponent<UIEventListener>().onHover += (GameObject obj, bool isOver) => OnHoverManualMode(isOver);
        m_manualMode_Tr.GetComponent<UIEventListener>().onClick += (GameObject obj) => ChangeToNormalState();
        // Saves the header part's matrix and swaps in the projection matrix from PEModelTexture.
        // It then projects onto the loaded model's children and passes a callback that restores
        // the saved matrix and cancels the decal manager.
        m_textureConfirm_Tr.GetComponent<UIEventListener>().onClick += (GameObject obj) =>
        {
            PEPart texturePart = SelectionManager.Instance.HeaderPart;
            if (texturePart != null && texturePart.Model is PEModelTexture)
            {
                Matrix4x4 oldMatrix = texturePart.GlobalTransformMatrix;
                texturePart.GlobalTransformMatrix = PEModelTexture.GetMatrixForProjectTexture(texturePart);
                BLPartEditor.Instance.ProjectTexture(texturePart, BLPartEditor.Instance.LoadedModel.ChildList, true, () =>
                {
                    texturePart.GlobalTransformMatrix = oldMatrix;
                    DecalManager.Instance.Cancel();
                });
            }
        };


        // All three submenu buttons report hover through OnHoverManualMode, so moving from the
        // manual-mode button onto them keeps the submenu shown.
        m_subMeuButtons_Tr.Find("RotateModeButton").GetComponent<UIEventListener>().onHover += (GameObject obj, bool isOver) => OnHoverManualMode(isOver);
        m_subMeuButtons_Tr.Find("RotateModeButton").GetComponent<UIEventListener>().onClick += (GameObject obj) => OnClickRotationMode();
        m_subMeuButtons_Tr.Find("SlideModeButton").GetComponent<UIEventListener>().onHover += (GameObject obj, bool isOver) => OnHoverManualMode(isOver);
        m_subMeuButtons_Tr.Find("SlideModeButton").GetComponent<UIEventListener>().onClick += (GameObject obj) => OnClickSlidingMode();

        m_subMeuButtons_Tr.Find("TextureEditButton").GetComponent<UIEventListener>().onHover += (GameObject obj, bool isOver) => OnHoverManualMode(isOver);
        m_subMeuButtons_Tr.Find("TextureEditButton").GetComponent<UIEventListener>().onClick += (GameObject obj) => OnClickTextureEditingMode();

        
        // Any transform applied through BLPartEditor pulls the gizmo pivot and the scale handles
        // along with the part.
        BLPartEditor.Instance.onTransformPart += OnUpdatePartTransform;

        ToolManager.Instance.onModeChanged += CancelScale;
        ToolManager.Instance.onSubModeChanged += CancelScale;
        SelectionManager.Instance.onChangeHeaderPart += UpdateTargetPosition;
    }
    /// <summary>
    /// Runs on every mode or sub-mode change, but closes the palette only when a sub-mode other
    /// than None is active and the palette is in ReadyScale. It hides the tooltip, flags the
    /// submenu tween through OnHoverManualMode, then calls the static Destroy.
    /// </summary>
    private void CancelScale()
    {
        if(ToolManager.Instance.SubMode == ToolSubModeT.None)
            return;
        if(State != ActionPalette.ActionPaletteStateT.ReadyScale)
            return;
        UITooltip.Hide();
        OnHoverManualMode(true);
        ActionPalette.Destroy();
    }
    /// <summary>
    /// Finds child transforms by name on the panel and on the control object. It needs
    /// parentViewport and mActionPaletteControlTr already set, as Instance does.
    /// updateChildGameObjectState and updateRotationDegreeText can call it before Start runs.
    /// </summary>
    private void getChildComponents()
    {
		m_uiPanel		= transform.parent.GetComponent<UIPanel>();
		m_manualMode_Tr	= transform.Find("ManualModeButton");
		m_subMeuButtons_Tr	= transform.Find("SubmenuButtons");
        m_textureConfirm_Tr = transform.Find("TextureConfirmButton");
        m_confirmX_Tr = transform.Find("Rotation_X");
        m_confirmY_Tr = transform.Find("Rotation_Y");
        m_confirmZ_Tr = transform.Find("Rotation_Z");
        m_degreeInputFieldX_Tr = m_confirmX_Tr.Find("InputTextField_X");
        m_degreeInputFieldY_Tr = m_confirmY_Tr.Find("InputTextField_Y");
        m_degreeInputFieldZ_Tr = m_confirmZ_Tr.Find("InputTextField_Z");

        // Takes the first NGUI camera; the viewport's own camera, found as a child named
        // ViewportCamera, is the one the gizmo is projected through.
        m_uiCamera = UICamera.list[0].GetComponent<Camera>();
        m_targetCamera = parentViewport.transform.Find("ViewportCamera").GetComponent<Camera>();

        m_rotationDegreeInputX = m_degreeInputFieldX_Tr.GetComponent<UIInput>();
        m_rotationDegreeInputY = m_degreeInputFieldY_Tr.GetComponent<UIInput>();
        m_rotationDegreeInputZ = m_degreeInputFieldZ_Tr.GetComponent<UIInput>();
        m_rotationDegreeLabelX = m_degreeInputFieldX_Tr.Find("Label").GetComponent<UILabel>();
        m_rotationDegreeLabelY = m_degreeInputFieldY_Tr.Find("Label").GetComponent<UILabel>();
        m_rotationDegreeLabelZ = m_degreeInputFieldZ_Tr.Find("Label").GetComponent<UILabel>();

        m_centerCube_Tr = mActionPaletteControlTr.Find("CenterCube");

        m_sliderX_Tr	= mActionPaletteControlTr.Find("Slider_X");
        m_sliderY_Tr	= mActionPaletteControlTr.Find("Slider_Y");
        m_sliderZ_Tr	= mActionPaletteControlTr.Find("Slider_Z");

        // Scale handles are found by consecutive names Scale0, Scale1 and so on, stopping at the
        // first gap. Any beyond the table length are deactivated and left out, so list indices
        // always match the static tables. Example: ten children Scale0 to Scale9 against nine
        // entries leaves Scale9 hidden.
        m_scaleTrList = new List<Transform>();
        int idx = 0;
        string name = "Scale" + idx.ToString();
        Transform scaleSlider = mActionPaletteControlTr.Find(name);
        while(scaleSlider != null)
        {
            if(idx < s_ScaleFixedVectors.Length)
                m_scaleTrList.Add(scaleSlider);
            else
                scaleSlider.gameObject.SetActive(false);
            ++idx;
            name = "Scale" + idx.ToString();
            scaleSlider = mActionPaletteControlTr.Find(name);
        }

        m_circle_Tr		= mActionPaletteControlTr.Find("Circle");
        m_innerCircle_Tr = m_circle_Tr.Find("InnerCircle");
        m_currentDegreeBar_Tr = mActionPaletteControlTr.Find("CurrentDegree_Bar");
        m_draggingRegionForRotation_Tr	= mActionPaletteControlTr.Find("DraggingRegionForRotation");
        m_draggingRegionForRotation5_Tr = m_draggingRegionForRotation_Tr.Find("DraggingRegionForRotation 5");
        m_draggingRegionForRotation45_Tr = m_draggingRegionForRotation_Tr.Find("DraggingRegionForRotation 22.5");

        m_rotateX_Tr = mActionPaletteControlTr.Find("Rotate_X");
        m_rotateY_Tr = mActionPaletteControlTr.Find("Rotate_Y");
        m_rotateZ_Tr = mActionPaletteControlTr.Find("Rotate_Z");

    }

    #region instance methods
    /// <summary>
    /// Read in Update. Rotation or Translation switches to that mode once with force set, skipping
    /// the touch check, then resets to None; any other value is ignored.
    /// </summary>
    public ActionPaletteStateT ForceManualModeOnStart { get; set; }

    // Use this for initialization
    void Start()
    {
        // Components must be found before listeners attach and before visibility is set. The
        // target pose is then read from the header part before the first layout. Assigning
        // s_current at the end makes a palette created without Instance the current one.
        getChildComponents();
        initEventListener();

        updateChildGameObjectState();
        UpdateAnchors();
        if(SelectionManager.Instance.HeaderPart != null)
        {
            // In the Primitive sub-mode a part that has a parent pivots on its MeshCenter instead
            // of its Center. UpdateTargetPosition and moveTargetBricks apply the same rule.
            if(ToolManager.Instance.SubMode == ToolSubModeT.Primitive && SelectionManager.Instance.HeaderPart.ParentPart != null)
            {
                m_targetPosition = SelectionManager.Instance.HeaderPart.MeshCenter;
            }
            else
            {
                m_targetPosition = SelectionManager.Instance.HeaderPart.Center;
            }
            m_targetRotation = SelectionManager.Instance.HeaderPart.GlobalRotation;
        }

        updateLayout();
        updateRotationDegreeText();
        UpdateScalePosition();
        s_current = this;
    }
    /// <summary>
    /// Acts only in ReadyScale or None. It prefers a sole selected part and falls back to the
    /// header part, then resizes the handles and calls SetScalePosition. The handle size is 3 for
    /// parts whose largest dimension is at least 5 and 0.5 below that, times the square root of
    /// camera depth over DistanceUnit. Example: depth ratio 4 gives 2, so 6 or 1.
    /// </summary>
    private void UpdateScalePosition()
    {
        PEPart part = SelectionManager.Instance.GetSolePartSelected();
        if (part == null)
            part = SelectionManager.Instance.HeaderPart;

        if (part != null)
        {
            if (m_state == ActionPaletteStateT.ReadyScale || m_state == ActionPaletteStateT.None)
            {
                // Unlike updateLayout, this depth ratio is not clamped to 1, so handles keep
                // shrinking as the camera comes closer.
                float vz = Mathf.Sqrt(this.m_targetCamera.WorldToScreenPoint(m_targetPosition).z / CameraOrbit.DistanceUnit);
                float maxSize = float.NegativeInfinity;
                for (int i = 0; i < 3; ++i)
                    if (part.Size[i] > maxSize)
                        maxSize = part.Size[i];
                Vector3 scaleScale = DefaultBigScaleScale * vz;
                if (maxSize < 5f)
                    scaleScale = DefaultSmallScaleScale * vz;
                foreach (Transform scaleTransform in m_scaleTrList)
                    scaleTransform.localScale = scaleScale;
                SetScalePosition(part);
            }
        }
    }
    // Update is called once per frame
    void Update()
    {
        // The forced mode is applied first. With nothing selected the whole panel is destroyed and
        // OnDestroy does the cleanup; otherwise the layout is refreshed every frame.
        if(ForceManualModeOnStart == ActionPaletteStateT.Rotation)
        {
            OnClickRotationMode(true);
            ForceManualModeOnStart = ActionPaletteStateT.None;
        }
        else if(ForceManualModeOnStart == ActionPaletteStateT.Translation)
        {
            OnClickSlidingMode(true);
            ForceManualModeOnStart = ActionPaletteStateT.None;
        }
        if(SelectionManager.Instance.SelectingCount == 0)
        {
            // GameObject.Destroy only takes effect at the end of the frame, so the return keeps
            // updateLayout from running on a panel that is going away.
            GameObject.Destroy(this.gameObject.transform.parent.gameObject);
            return;
        }

        updateLayout();
    }
    /// <summary>
    /// Shows a tooltip with the new size in studs and, when scaling is uniform, a percentage. The
    /// percentage appears only if the x and z ratios agree within 0.001, and y too unless it is a
    /// texture model. Example: orig (8,4,8) and new (16,8,16) give "200.00%" first; new (16,4,8)
    /// gives no percentage.
    /// </summary>
    private void ShowSize(Vector3 origSize, Vector3 newSize, bool isTextureModel)
    {
        float scaleRate = newSize.x / origSize.x;
        if(Mathf.Abs(scaleRate - newSize.z / origSize.z) > 0.001)
            scaleRate = -1f;
        else if(!isTextureModel && Mathf.Abs(scaleRate - newSize.y / origSize.y) > 0.001)
            scaleRate = -1f;
        
        string tooltipString = "";
        if(scaleRate > 0f)
            tooltipString = string.Format("{0:f2}%    ", scaleRate * 100f);
        // Sizes are divided by the coarse XZ grid unit so they read as stud counts; texture models
        // show only x by z.
        float blockUnit = Extenstions.UnitValueXZ(GridType.Coarse);
        if(isTextureModel)
            tooltipString += string.Format("{0:#0.#} x {1:#0.#} in Stud", newSize.x / blockUnit, newSize.z / blockUnit);
        else
            tooltipString += string.Format("{0:#0.#} x {1:#0.#} x {2:#0.#} in Stud", newSize.x / blockUnit, newSize.z / blockUnit, newSize.y / blockUnit);
        UITooltip.Show(tooltipString);
    }

    /// <summary>
    /// Puts each handle at the model point opposite its fixed fractions, moved into world space by
    /// the part's matrix and turned with the part's rotation.
    /// </summary>
    private void SetScalePosition(PEPart part)
    {
        for(int i = 0; i < m_scaleTrList.Count; ++i)
        {
            Vector3 point = part.Model.GetPoint(Vector3.one - s_ScaleFixedVectors[i]);
            m_scaleTrList[i].position = part.GlobalTransformMatrix.MultiplyPoint3x4(point);
            m_scaleTrList[i].localRotation = part.GlobalRotation;
        }

        // The inner if belongs to this outer one. In ReadyScale, with the y handle active, box set
        // 2 is replaced by a cyan reference through the bottom-center and top-center points.
        if(State == ActionPaletteStateT.ReadyScale)
            if(m_scaleTrList[0].gameObject.activeSelf == true)
            {
                Vector3[] referencePoints = new Vector3[2];
                Vector3 point = part.Model.GetPoint(new Vector3(0.5f, 0, 0.5f));
                referencePoints[0] = part.GlobalTransformMatrix.MultiplyPoint3x4(point);
                point = part.Model.GetPoint(new Vector3(0.5f, 1, 0.5f));
                referencePoints[1] = part.GlobalTransformMatrix.MultiplyPoint3x4(point);
                BoundBoxes_drawLines.ClearGlobalBoxes(2);
                BoundBoxes_drawLines.AddGlobalBoxes(2, referencePoints, Color.cyan);
            }
    }
    /// <summary>
    /// Works out the local bounds the part would have after the move. The model's MinPoint and
    /// MaxPoint are the starting bounds. The moving point and new size are taken into model space,
    /// and each resized axis takes the moving point on whichever side is not fixed.
    /// </summary>
    private void GetScaleModelMinMax(Vector3 movingPoint, Vector3 newSize, out Vector3 modelMin, out Vector3 modelMax)
    {
        modelMax = m_scalePart.Model.MaxPoint;
        modelMin = m_scalePart.Model.MinPoint;

        Vector3 localMovingPoint;
        {
            Matrix4x4 inverseMatrix = m_scalePart.GlobalTransformMatrix;
            inverseMatrix = inverseMatrix.inverse;
            localMovingPoint = inverseMatrix.MultiplyPoint3x4(movingPoint);
        }
        Vector3 localNewSize;
        {
            Matrix4x4 inverseMatrix = m_scalePart.GlobalTransformMatrix;
            inverseMatrix = inverseMatrix.inverse;
            localNewSize = inverseMatrix.MultiplyVector(newSize);
        }
        Vector3 resizePoint = s_ScaleFixedVectors[m_scaleTypeIndex];
        foreach(int axis in s_ScaleAxes[m_scaleTypeIndex])
        {
            // A fixed fraction of 0 means the fixed side is the minimum, so the handle moves the
            // maximum; otherwise it moves the minimum. Example: index 3 fixes x at 1 and z at 0,
            // so the moving point becomes min.x and max.z.
            if(resizePoint[axis] == 0)
                modelMax[axis] = localMovingPoint[axis];
            else
                modelMin[axis] = localMovingPoint[axis];
        }

        // Any axis whose local extent still differs from the requested size is corrected. On y the
        // whole difference goes to the minimum. On x and z it is split evenly. Example: extent
        // 0..10 and size 14 on x gives -2..12.
        for(int axis = 0; axis < 3; ++axis)
            if(localNewSize[axis] != (modelMax[axis] - modelMin[axis]))
            {
                var diff = localNewSize[axis] - (modelMax[axis] - modelMin[axis]);
                if(axis == 1)
                    modelMin[axis] -= diff;
                else
                {
                    modelMax[axis] += 0.5f * diff;
                    modelMin[axis] -= 0.5f * diff;
                }
            }
    }
    /// <summary>
    /// Builds the part's new matrix with a per-axis ratio of requested size to model size. Axes
    /// with zero model size keep 1, and texture models keep y at 1. The translation is then shifted
    /// so the fixed point stays where it was. Example: model x size 10 and requested 15 give ratio
    /// 1.5. With no part being scaled it returns the identity.
    /// </summary>
    private Matrix4x4 GetScaleMatrix(Vector3 newSize)
    {
        if(m_scalePart == null)
            return Matrix4x4.identity;
        Vector3 ratioScale = Vector3.one;
        for(int axis = 0; axis < 3; ++axis)
            if(m_scalePart.Model.Size[axis] != 0)
                ratioScale[axis] = newSize[axis] / m_scalePart.Model.Size[axis];
        if(m_scalePart.Model is PEModelTexture)
            ratioScale.y = 1f;
        Matrix4x4 newMatrix = Matrix4x4.TRS(m_scalePart.GlobalPosition, m_scalePart.GlobalRotation, ratioScale);
        // The y fraction is forced to 1 here, as in OnScaleStart, so the top of the model is the
        // anchored face for every handle.
        Vector3 fixedPoint = s_ScaleFixedVectors[m_scaleTypeIndex];
        fixedPoint.y = 1;
        Vector3 oldPoint = m_scalePart.Model.GetPoint(fixedPoint);
        Vector3 curOldPoint = m_scalePart.GlobalTransformMatrix.MultiplyPoint3x4(oldPoint);
        Vector3 newOldPoint = newMatrix.MultiplyPoint3x4(oldPoint);
        // New position = old position + (fixed point under the old matrix - fixed point under the
        // new matrix), so the fixed point lands in the same world spot.
        return Matrix4x4Util.SetPosition(newMatrix, m_scalePart.GlobalPosition + curOldPoint - newOldPoint);
    }
    /// <summary>
    /// Moves the dragged handle, applies the matrix through BLPartEditor with its last flag false,
    /// and shows the tooltip. The percentage is measured against the unscaled model size.
    /// </summary>
    private void SetScalePosition(Vector3 movingPoint, Vector3 newSize)
    {
        m_scaleTrList[m_scaleTypeIndex].position = movingPoint;
        if(m_scalePart == null)
            return;
        Matrix4x4 newMatrix = GetScaleMatrix(newSize);
        BLPartEditor.Instance.UpdatePartTransform(m_scalePart, newMatrix, false);
        ShowSize(m_scalePart.Model.Size, newSize, m_scalePart.Model is PEModelTexture);
    }
    /// <summary>
    /// Returns the state to None and the cursor to Normal, removes the four global subscriptions
    /// made in initEventListener, and clears box set 2. The 3D control object is not under the
    /// panel, so it is destroyed explicitly here.
    /// </summary>
    private void OnDestroy()
    {	
        State = ActionPaletteStateT.None;
        MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Normal);
        BLPartEditor.Instance.onTransformPart -= OnUpdatePartTransform;
        ToolManager.Instance.onModeChanged -= CancelScale;
        ToolManager.Instance.onSubModeChanged -= CancelScale;
        BoundBoxes_drawLines.ClearGlobalBoxes(2);
        SelectionManager.Instance.onChangeHeaderPart -= UpdateTargetPosition;	

        if(mActionPaletteControlTr != null)
        {
            GameObject.Destroy(mActionPaletteControlTr.gameObject);
        }
    }

    /// <summary>
    /// Marks the current palette destroyed so updateLayout stops at once, then destroys its panel,
    /// which in turn runs OnDestroy. s_current is cleared right away, so the next Instance read
    /// builds a new palette. With no palette it only clears s_current.
    /// </summary>
    public static void Destroy()
    {
        if(IsInstantiated)
        {
            s_current.IsDestroyed = true;
            GameObject.Destroy(s_current.transform.parent.gameObject);
        }
        s_current = null;
    }

    void OnHoverSubMenuButtons(bool isHover)
    {
        if(isHover == false)
        {
            m_subMeuButtons_Tr.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Hovering while in None shows the submenu with IsSetToTween false. Hovering in any other
    /// state, or leaving, sets IsSetToTween true. Every call also shows the texture-edit button
    /// only when MenuHandler finds a part it can edit.
    /// </summary>
    void OnHoverManualMode(bool isHover)
    {
        if(isHover == true)
        {
            if(m_state == ActionPaletteStateT.None)
            {
                m_subMeuButtons_Tr.gameObject.SetActive(true);
                m_subMeuButtons_Tr.GetComponent<SBActiveTween>().IsSetToTween = false;
            }
            else
            {
                m_subMeuButtons_Tr.GetComponent<SBActiveTween>().IsSetToTween = true;
            }
        }
        else
        {
            m_subMeuButtons_Tr.GetComponent<SBActiveTween>().IsSetToTween = true;
        }
        m_subMeuButtons_Tr.Find("TextureEditButton").gameObject.SetActive(MenuHandler.GetTexEditPossiblePart() != null);
    }

    /// <summary>
    /// Does nothing when already in None; otherwise switches and refreshes the handles so only the
    /// manual-mode button remains.
    /// </summary>
    public void ChangeToNormalState()
    {
        if(State != ActionPaletteStateT.None)
        {
            State = ActionPaletteStateT.None;
            updateChildGameObjectState();
        }
    }

    /// <summary>
    /// NGUI reports the left mouse button as touch ID -1, so other buttons and touches are ignored
    /// unless force is set, as Update does for ForceManualModeOnStart.
    /// </summary>
    public void OnClickRotationMode(bool force = false)
    {
        if(!force && UICamera.currentTouchID != -1)
            return;
        State = ActionPaletteStateT.Rotation;
        m_manualMode_Tr.gameObject.SetActive(false);
        updateChildGameObjectState();
    }

    public void OnClickSlidingMode(bool force = false)
    {
        if(!force && UICamera.currentTouchID != -1)
            return;
        State = ActionPaletteStateT.Translation;
        m_manualMode_Tr.gameObject.SetActive(false);
        updateChildGameObjectState();
    }

    /// <summary>
    /// Returns to None with the manual-mode button hidden. If MenuHandler finds an editable part,
    /// the texture window opens and the palette is destroyed. Otherwise the palette stays in None
    /// with that button hidden.
    /// </summary>
    public void OnClickTextureEditingMode(bool force = false)
    {
        if(!force && UICamera.currentTouchID != -1)
            return;
        State = ActionPaletteStateT.None;
        m_manualMode_Tr.gameObject.SetActive(false);
        updateChildGameObjectState();

        PEPart texPart = MenuHandler.GetTexEditPossiblePart();
        if(texPart != null)
        {
            EditTexWindow.Instantiate(texPart);
        }
        else
        {
            return;
        }
        Destroy();
    }

    /// <summary>
    /// Public entry to scale mode. The state is set first, then updateChildGameObjectState enables
    /// the handles that apply to the part, then they are positioned.
    /// </summary>
    public void ReadyScale()
    {
        State = ActionPaletteStateT.ReadyScale;
        updateChildGameObjectState();
        UpdateScalePosition();
    }
    /// <summary>
    /// The single place that maps the state to what is visible. The three UI buttons are switched
    /// off first and then re-enabled only by the None case, so every other state hides them.
    /// </summary>
    private void updateChildGameObjectState()
    {
        // Can run before Start, for example from ReadyScale right after Instance, so the
        // components are fetched on demand.
        if(m_subMeuButtons_Tr == null)
            getChildComponents();

        m_manualMode_Tr.gameObject.SetActive(false);
        m_subMeuButtons_Tr.gameObject.SetActive(false);
        m_textureConfirm_Tr.gameObject.SetActive(false);

        bool isActiveCenterCube = false;
        bool isActiveSlider = false;
        bool isActiveRotateArrow = false;
        bool isConfirmForX = false;
        bool isConfirmForY = false;
        bool isConfirmForZ = false;
        bool isScaleReady = false;
        bool isOnScale = false;

        switch(m_state)
        {
        case ActionPaletteStateT.None:
            // In None, a header part with a texture model also shows the scale handles. The
            // texture confirm button appears only if CanPartMakeTexture accepts the part.
            if(SelectionManager.Instance.HeaderPart != null 
                && SelectionManager.Instance.HeaderPart.Model is PEModelTexture)
            {
                float u;
                if(PEModelTexture.CanPartMakeTexture(SelectionManager.Instance.HeaderPart, out u))
                    m_textureConfirm_Tr.gameObject.SetActive(true);
                isScaleReady = true;
            }
            m_manualMode_Tr.gameObject.SetActive(true);
            break;
        case ActionPaletteStateT.Rotation:
            isActiveRotateArrow = true;
            isActiveCenterCube = true;
            break;
        case ActionPaletteStateT.Translation:
            isActiveCenterCube = true;
            isActiveSlider = true;
            break;
        case ActionPaletteStateT.RotationX:
            isConfirmForX = true;
            break;
        case ActionPaletteStateT.RotationY:
            isConfirmForY = true;
            break;
        case ActionPaletteStateT.RotationZ:
            isConfirmForZ = true;
            break;
        case ActionPaletteStateT.ReadyScale:
            isScaleReady = true;
            break;
        case ActionPaletteStateT.OnScale:
            isOnScale = true;
            break;
        default:
            break;
        }
        m_centerCube_Tr.gameObject.SetActive(isActiveCenterCube);

        // The disc, its dragging region and the degree bar appear only in the three axis
        // sub-states, never in plain Rotation.
        bool isActiveRotateDiscs = isConfirmForX | isConfirmForY | isConfirmForZ;
        m_circle_Tr.gameObject.SetActive(isActiveRotateDiscs);
        m_draggingRegionForRotation_Tr.gameObject.SetActive(isActiveRotateDiscs);
        m_currentDegreeBar_Tr.gameObject.SetActive(isActiveRotateDiscs);

        m_sliderX_Tr.gameObject.SetActive(isActiveSlider);
        m_sliderY_Tr.gameObject.SetActive(isActiveSlider);
        m_sliderZ_Tr.gameObject.SetActive(isActiveSlider);

        m_rotateX_Tr.gameObject.SetActive(isActiveRotateArrow);
        m_rotateY_Tr.gameObject.SetActive(isActiveRotateArrow);
        m_rotateZ_Tr.gameObject.SetActive(isActiveRotateArrow);

        m_degreeInputFieldX_Tr.gameObject.SetActive(isConfirmForX);
        m_degreeInputFieldY_Tr.gameObject.SetActive(isConfirmForY);
        m_degreeInputFieldZ_Tr.gameObject.SetActive(isConfirmForZ);

        m_confirmX_Tr.gameObject.SetActive(isConfirmForX);
        m_confirmY_Tr.gameObject.SetActive(isConfirmForY);
        m_confirmZ_Tr.gameObject.SetActive(isConfirmForZ);

        // A part must be selected or set as header here, because it is dereferenced. A handle is
        // enabled when it suits the model kind and at least one of its axes passes
        // CanBeScaledInAxis. Example: handle 5 on a non-texture part stays hidden whatever its
        // axes allow.
        if(isScaleReady)	//Zoom
        {
            PEPart part = SelectionManager.Instance.GetSolePartSelected();
            if (part == null)
                part = SelectionManager.Instance.HeaderPart;

            bool isTextureModel = part.Model is PEModelTexture;

            for (int i = 0; i < m_scaleTrList.Count; ++i)
            {
                bool isEnabled = false;
                if (!s_ScaleForModelTexture[i] || isTextureModel)
		{
                    foreach (int axis in s_ScaleAxes[i])
                        if (part.Model.CanBeScaledInAxis(axis, true))
                        {
                            isEnabled = true;
                            break;
                        }
                }
                m_scaleTrList[i].gameObject.SetActive(isEnabled);
            }
        }
        else if(isOnScale)
        {
            // While dragging, only the handle being dragged stays visible.
            for (int i = 0; i < m_scaleTrList.Count; ++i)
                if (i == m_scaleTypeIndex)
                    m_scaleTrList[i].gameObject.SetActive(true);
                else
                    m_scaleTrList[i].gameObject.SetActive(false);
        }
        else
        {
            foreach (Transform scale in m_scaleTrList)
                scale.gameObject.SetActive(false);
        }

        // The degree labels are refreshed on every visibility change, so newly shown fields start
        // with the current angle.
        updateRotationDegreeText();
    }

    /// <summary>
    /// Base sizes at zoomDistance 1; the layout methods multiply them by the square root of
    /// zoomDistance.
    /// </summary>
    private Vector3 DefaultCenterCubeScale      = new Vector3(4.0f, 4.0f, 4.0f);
    private Vector3 DefaultRotateArrowScale		= new Vector3(1, 1, 1);
    private Vector3 DefaultSliderScale          = new Vector3(1, 1, 1);
    private Vector3 DefaultCircleScale			= new Vector3(8.0f, 8.0f, 8.0f);
    private Vector3 DefaultCurrentDegreeBarScale = new Vector3(0.1f, 0.5f, 3.75f);
	private Vector3 DefaultBigScaleScale = new Vector3(3f, 3f, 3f);
	private Vector3 DefaultSmallScaleScale = new Vector3(0.5f, 0.5f, 0.5f);

    //	Helper function
    //

    //	Plane projection
    Vector3 lineToPlaneIntersection(Vector3 pOrigin, Vector3 pn, Vector3 lineFrom, Vector3 lineTo)
    {
        // Intersects the line from lineFrom toward lineTo with the plane through pOrigin with
        // normal pn, using s = -pn·w / pn·u. Example: plane at the origin facing up, line from
        // (0,10,0) to (0,5,0): u = (0,-5,0), D = -5, N = -10, s = 2, giving (0,0,0).
        Vector3 u = lineTo - lineFrom;
        Vector3 w = lineFrom - pOrigin;
        float D = Vector3.Dot(pn, u);
        float N = -Vector3.Dot(pn, w);
        // Lines nearly parallel to the plane, and planes behind lineFrom (s < 0), fall back to
        // returning lineTo unchanged.
        if(Mathf.Abs(D) < 0.0001f)
            return lineTo;
        float sI = N / D;
        if(sI < 0)
        {
            return lineTo;
        }
        return lineFrom + sI * u;
    }
    /// <summary>
    /// Translates the selection so the header's pivot lands on m_targetPosition. The new global
    /// position is target - pivot + GlobalPosition, which keeps the pivot's offset from the origin.
    /// The final false argument leaves confirmation to confirmUpdateTargetBricks.
    /// </summary>
    private void moveTargetBricks()
    {
        PEPart headerPart = SelectionManager.Instance.HeaderPart;

        bool isUsingAnchorMode = ToolManager.Instance.SubMode == ToolSubModeT.Primitive;
        Vector3 headerCenter = headerPart.Center;
        if(ToolManager.Instance.SubMode == ToolSubModeT.Primitive && headerPart.ParentPart != null)
            headerCenter = headerPart.MeshCenter;
        BLPartEditor.Instance.TranslateSelectingParts(headerPart, m_targetPosition - headerCenter + headerPart.GlobalPosition, isUsingAnchorMode, false);
    }
    /// <summary>
    /// Public variant that moves the header, and the selection with it, by a plain world offset
    /// instead of toward the gizmo target.
    /// </summary>
    public void moveTargetBricks(Vector3 diff)
    {
        PEPart headerPart = SelectionManager.Instance.HeaderPart;

        bool isUsingAnchorMode = ToolManager.Instance.SubMode == ToolSubModeT.Primitive;
        BLPartEditor.Instance.TranslateSelectingParts(headerPart, headerPart.GlobalPosition + diff, isUsingAnchorMode, false);
    }
    /// <summary>
    /// Rotates by the change from draggingDegree to angle, wrapped into [0,360); example: from 30
    /// to 10 gives -20 + 360 = 340. recoverOffset is accumulated and wrapped into (-180,180] for
    /// calculateDegreePointPosition.
    /// </summary>
    private void recoverTargetBricksToAngle(float angle, float recoverOffsetToAdd)
    {
        float degreeToRotate = angle - draggingDegree;
        if(degreeToRotate < 0) degreeToRotate += 360;
        recoverOffset += recoverOffsetToAdd;
        while(recoverOffset > 180) recoverOffset -= 360;
        while(recoverOffset <= -180) recoverOffset += 360;
        draggingDegree = angle;
        rotateTargetBricks(degreeToRotate);
    }
    /// <summary>
    /// Picks the world axis from the sub-state through the target rotation (left, down or back). It
    /// rotates the selection about the header's Center, unconfirmed, and refreshes the labels.
    /// Outside the axis sub-states the axis stays zero.
    /// </summary>
    private void rotateTargetBricks(float degree)
    {
        PEPart headerPart = SelectionManager.Instance.HeaderPart;
        Vector3 axis = Vector3.zero;
        if(m_state == ActionPaletteStateT.RotationX)
            axis = m_targetRotation * Vector3.left;
        else if(m_state == ActionPaletteStateT.RotationY)
            axis = m_targetRotation * Vector3.down;	// Change direction of rotate
        else if(m_state == ActionPaletteStateT.RotationZ)
            axis = m_targetRotation * Vector3.back;
        bool isUsingAnchorMode = ToolManager.Instance.SubMode == ToolSubModeT.Primitive;

        BLPartEditor.Instance.RotateSelectingParts(axis, degree, headerPart.Center, isUsingAnchorMode, false);
        updateRotationDegreeText();
    }
    /// <summary>
    /// Casts from the mouse through the viewport camera against the ActionPalette layer only, with
    /// no distance limit. It returns the collider's transform, so a handle is hit only if its
    /// collider is on that layer. On a miss it returns null and zero.
    /// </summary>
    private Transform hittest(out Vector3 hitPoint)
    {
        RaycastHit ray;
        if(Physics.Raycast(m_targetCamera.ScreenPointToRay(Input.mousePosition), out ray, float.PositiveInfinity, 1 << LayerMask.NameToLayer("ActionPalette")))
        {
            Transform tr = ray.collider.transform;
            hitPoint = ray.point;
            return tr;
        }
        hitPoint = Vector3.zero;
        return null;
    }

    /// <summary>
    /// Commits the current transforms. With decals on, the header's current matrix is reapplied
    /// with anchor mode off and last flag false, then CheckAndFlip runs. Otherwise it is applied
    /// with the last flag true, plus an optional connectivity-scale adjustment. Finally the
    /// selection's initial transform is updated, so the next drag starts from here.
    /// </summary>
    private void confirmUpdateTargetBricks(bool adjustConnScale)
    {
        m_startDragPos.Set(0, 0, 0);
        PEPart headerPart = SelectionManager.Instance.HeaderPart;
        if (DecalManager.Instance.IsOn)
        {
            bool isUsingAnchorMode = false;
            BLPartEditor.Instance.TranslateSelectingParts(headerPart, headerPart.GlobalTransformMatrix, isUsingAnchorMode, false);
            PEModelTexture.CheckAndFlip(headerPart);
        }
        else
        {
            bool isUsingAnchorMode = ToolManager.Instance.SubMode == ToolSubModeT.Primitive;
            BLPartEditor.Instance.TranslateSelectingParts(headerPart, headerPart.GlobalTransformMatrix, isUsingAnchorMode, true);
            if (adjustConnScale)
                BLPartEditor.Instance.AdjustConnectivityScale(headerPart, true, true);
        }
        SelectionManager.Instance.UpdateInitialTransform();
    }

    private Vector3 m_startDragPos;

    /// <summary>
    /// Projects a screen point onto the plane that faces along the camera's forward and passes
    /// through the target.
    /// </summary>
    private Vector3 getWorldPositionOnPlane(Vector3 screenPosition)
    {
        Ray ray = m_targetCamera.ScreenPointToRay(screenPosition);

        Plane xy = new Plane(m_targetCamera.transform.forward, m_targetPosition);
        float distance;
        xy.Raycast(ray, out distance);
        return ray.GetPoint(distance);
    }
    
	/// <summary>
	/// Uses the medium XZ grid unit, except 0.25 when the move grid is Fine. Slider moves, scale
	/// snapping and the minimum scale size all use it.
	/// </summary>
	private float GridUnit()
    {
        GridType gridType = KeyboardShortCutManager.MoveGrid;
        float gridUnit = Extenstions.UnitValueXZ(GridType.Medium);
        if(gridType == GridType.Fine)
            gridUnit = 0.25f;
        return gridUnit;
    }

    /// <summary>
    /// Projects the mouse onto the slider's direction. Both the mouse and the slider are placed on
    /// the camera-facing plane through the target. The mouse offset's component along the slider
    /// offset, minus the slider's own distance, is rounded to the grid and applied along the
    /// slider.
    /// </summary>
    private Vector3 getTargetPositionByDrag(Transform sliderTr)
    {
        Vector3 modelPosition = m_targetPosition;
        Vector3 mousePoint = getWorldPositionOnPlane(Input.mousePosition);
        Vector3 cameraPosition = (m_targetCamera.ScreenPointToRay(mousePoint)).origin;
        Vector3 w0 = lineToPlaneIntersection(modelPosition, m_targetCamera.transform.forward, cameraPosition, mousePoint);		// Intersection point of mouse plane.
        Vector3 v1 = lineToPlaneIntersection(modelPosition, m_targetCamera.transform.forward, cameraPosition, sliderTr.position);// Slider pointing Point.
        Vector3 v0 = w0 - modelPosition;
        Vector3 v1m = v1 - modelPosition;
        Vector3 diff = sliderTr.position - modelPosition;
        float angle = Mathf.Acos(Vector3.Dot(v0, v1m) / v0.magnitude / v1m.magnitude);
        // Example: a mouse offset of 12 along the slider with the slider 5 away gives vm = 7; with
        // a grid unit of 4 it rounds to 8, so the point is target + direction * 8.
        float vm = v0.magnitude * Mathf.Cos(angle) - v1m.magnitude;
        Vector3 direction = diff.normalized;
        float gridUnit = GridUnit();
        vm = Mathf.Round(vm / gridUnit) * gridUnit;

        Vector3 newPoint = modelPosition + direction * vm;
        // A zero-length offset makes the Acos produce NaN; in that case the slider's own position
        // is returned, so the caller sees the same point as before.
        if(float.IsNaN(newPoint.x) || float.IsNaN(newPoint.y) || float.IsNaN(newPoint.z))
            newPoint = sliderTr.position;

        return newPoint;

    }

    /// <summary>
    /// Called on Path Dragging
    /// </summary>
    private void OnDragSlider(Transform targetSlider)
    {
        // Only the change since the last event is applied. m_startDragPos holds the previous
        // snapped point, seeded in OnDragStart. Example: previous 8 and now 12 along the slider
        // moves the target, and then the part, by 4.
        Vector3 newPoint = getTargetPositionByDrag(targetSlider);
        Vector3 newModelPoint = m_targetPosition + (newPoint - m_startDragPos);
        m_startDragPos = newPoint;
        m_targetPosition = newModelPoint;
        moveTargetBricks();
    }
    /// <summary>
    /// Parses the typed angle from the active axis label and rotates by the difference from the
    /// current extracted angle, then confirms. Example for X: current 30 and typed 45 rotate 15
    /// about left. Y uses the opposite sign because its axis is down.
    /// </summary>
    private void OnChangeDegree()
    {
        float derivative = 0f;
        try
        {
            if (m_state == ActionPaletteStateT.RotationX)
            {
                derivative = string.IsNullOrEmpty(m_rotationDegreeLabelX.text) ? 0f : float.Parse(m_rotationDegreeLabelX.text);
                this.rotateTargetBricks(-this.extractDegree() + derivative);
            }
            else if (m_state == ActionPaletteStateT.RotationY)
            {
                derivative = string.IsNullOrEmpty(m_rotationDegreeLabelY.text) ? 0f : float.Parse(m_rotationDegreeLabelY.text);
                this.rotateTargetBricks(this.extractDegree() - derivative);
            }
            else if (m_state == ActionPaletteStateT.RotationZ)
            {
                derivative = string.IsNullOrEmpty(m_rotationDegreeLabelZ.text) ? 0f : float.Parse(m_rotationDegreeLabelZ.text);
                this.rotateTargetBricks(-this.extractDegree() + derivative);
            }
            this.confirmUpdateTargetBricks(false);
        }
        catch
        {
            // When parsing throws, the typed value counts as 0, so the part is rotated by the
            // current angle with that axis's sign, then confirmed.
            derivative = 0f;
            this.rotateTargetBricks(m_state == ActionPaletteStateT.RotationY ? this.extractDegree() - derivative : -this.extractDegree() + derivative);
            this.confirmUpdateTargetBricks(false);
        }
    }

    /// <summary>
    /// Snapped angle already applied during the current disc drag, measured from the press point;
    /// OnDragStartCurrentDegreePoint and OnDragEndCurrentDegreePoint reset it.
    /// </summary>
    private float draggingDegree = 0.0f;
    /// <summary>
    /// Added to every measured angle in calculateDegreePointPosition. It is reset at drag start and
    /// otherwise changed only by recoverTargetBricksToAngle.
    /// </summary>
    private float recoverOffset = 0f;
    private void OnDragStartCurrentDegreePoint()
    {
        draggingDegree = 0.0f;
        recoverOffset = 0f;
    }

    /// <summary>
    /// Resets the dragged angle, refreshes the labels and commits the rotation, in that order.
    /// </summary>
    private void OnDragEndCurrentDegreePoint()
    {
        draggingDegree = 0.0f;
        updateRotationDegreeText();
        confirmUpdateTargetBricks(false);
    }

    /// <summary>
    /// The delta is not used; calculateDegreePointPosition reads the mouse position itself.
    /// </summary>
    private void OnDragCurrentDegreePoint(Vector2 delta)
    {
        calculateDegreePointPosition();
    }
    /// <summary>
    /// Measures the signed angle on the disc plane between the press point and the mouse. It adds
    /// recoverOffset, wraps the result into (-180,180] and snaps it to rotationUnitByDragging. It
    /// then rotates by the snapped angle minus the one already applied.
    /// </summary>
    private bool calculateDegreePointPosition()
    {
        Vector3 circlePosition = m_targetPosition;
        Vector3 circleDirection = m_circle_Tr.up;
        Vector3 mousePoint = getWorldPositionOnPlane(Input.mousePosition);
        Vector3 cameraPosition = (m_targetCamera.ScreenPointToRay(mousePoint)).origin;
        Vector3 o = lineToPlaneIntersection(circlePosition, circleDirection, cameraPosition, mousePoint);// Intersection point of mouse plane.
        Vector3 w = lineToPlaneIntersection(circlePosition, circleDirection, m_targetCamera.ScreenPointToRay(mHitPoint).origin, mHitPoint);// Slider pointing Point.
        Vector3 o0 = o - circlePosition;
        Vector3 w0 = w - circlePosition;
        o0.Normalize();
        w0.Normalize();
        float angleInRad = Mathf.Acos(Vector3.Dot(o0, w0));

        float angle = 180.0f * angleInRad / Mathf.PI;
        // The sign of the cross product against the disc normal tells clockwise from
        // counter-clockwise; Acos alone only gives 0 to 180.
        if(Vector3.Dot(Vector3.Cross(o0, w0), circleDirection) < 0)
            angle *= -1;

        angle += recoverOffset;
        for(; angle > 180; angle -= 360) ;
        for(; angle <= -180; angle += 360) ;
        // NaN, for example when the mouse is exactly over the center, leaves the part and
        // draggingDegree untouched and returns false.
        if(float.IsNaN(angle)) return false;
        // Example with a 5 degree step: raw 17.3 snaps to 15, so the offset is -2.3. With 10
        // already applied it rotates 17.3 - 10 - 2.3 = 5. Moving back to raw 7 snaps to 5 and
        // gives -5, which the next line turns into 355.
        float recoverOffsetToAdd = Mathf.Round(angle / rotationUnitByDragging) * rotationUnitByDragging - angle;
        float newDraggingDegree = angle + recoverOffsetToAdd;
        float degreeToRotate = angle - draggingDegree + recoverOffsetToAdd;
        if(degreeToRotate < 0) degreeToRotate += 360;

        rotateTargetBricks(degreeToRotate);

        draggingDegree = newDraggingDegree;
        updateRotationDegreeText();
        return true;
    }
    /// <summary>
    /// Returns the target rotation's twist about the active local axis, in [0,360). The swing that
    /// carries the world axis onto the target's axis is applied to a perpendicular world vector,
    /// and the remaining turn to the target's own perpendicular is measured. Example for Y: a 30
    /// degree yaw gives 30 about up, so 30. Outside the axis sub-states it returns 0.
    /// </summary>
    private float extractDegree()
    {
        Quaternion relativeRotation = Quaternion.identity;
        Vector3 axis;
        float degree = 0f;
        switch(m_state)
        {
        case ActionPaletteStateT.RotationX:
            relativeRotation = Quaternion.FromToRotation(Quaternion.FromToRotation(Vector3.left, m_targetRotation * Vector3.left) * Vector3.up, m_targetRotation * Vector3.up);
            relativeRotation.ToAngleAxis(out degree, out axis);
            // ToAngleAxis reports angles up to 180 with the axis flipped for the rest, so an axis
            // opposite to the local axis is converted to 360 minus the angle.
            if(Vector3.Dot(axis, m_targetRotation * Vector3.left) < 0) degree = 360f - degree;
            break;
        case ActionPaletteStateT.RotationY:
            relativeRotation = Quaternion.FromToRotation(Quaternion.FromToRotation(Vector3.up, m_targetRotation * Vector3.up) * Vector3.forward, m_targetRotation * Vector3.forward);
            relativeRotation.ToAngleAxis(out degree, out axis);
            if(Vector3.Dot(axis, m_targetRotation * Vector3.up) < 0) degree = 360f - degree;
            break;
        case ActionPaletteStateT.RotationZ:
            relativeRotation = Quaternion.FromToRotation(Quaternion.FromToRotation(Vector3.back, m_targetRotation * Vector3.back) * Vector3.left, m_targetRotation * Vector3.left);
            relativeRotation.ToAngleAxis(out degree, out axis);
            if(Vector3.Dot(axis, m_targetRotation * Vector3.back) < 0) degree = 360f - degree;
            break;
        }
        return degree;
    }

    /// <summary>
    /// Linear search of m_scaleTrList; returns -1 when the transform is not a scale handle.
    /// </summary>
    private int GetScaleTypeIndex(Transform scaleTransform)
    {
        int index = -1;
        for(int i = 0; i < m_scaleTrList.Count; ++i)
            if(scaleTransform == m_scaleTrList[i])
            {
                index = i;
                break;
            }
        return index;
    }
    /// <summary>
    /// Sets up a scale drag. It picks the handle and switches to OnScale, which leaves only that
    /// handle visible. It chooses the part and records the start size, the moving and fixed points,
    /// a world direction per scalable axis, and the plane to drag on.
    /// </summary>
    private void OnScaleStart()
    {
        m_scaleTypeIndex = GetScaleTypeIndex(mHittedTransform);
        // A press that was not on a scale handle leaves everything as it was.
        if(m_scaleTypeIndex < 0) return;
        BoundBoxes_drawLines.ClearGlobalBoxes(2);
        State = ActionPaletteStateT.OnScale;
        updateChildGameObjectState();

        m_scalePart = SelectionManager.Instance.GetSolePartSelected();
        if (m_scalePart == null)
            m_scalePart = SelectionManager.Instance.HeaderPart;

        m_scaleStartSize = Vector3.Scale(m_scalePart.GlobalScale, m_scalePart.Model.Size);			// Scaled by grid-lay

        // The handle starts at the point opposite the fixed fractions, as in
        // SetScalePosition(PEPart), so the drag begins exactly where the handle is drawn.
        Vector3 oppositeRatio = Vector3.one - s_ScaleFixedVectors[m_scaleTypeIndex];
        m_scaleMovingPoint = m_scalePart.GlobalTransformMatrix.MultiplyPoint3x4(m_scalePart.Model.GetPoint(oppositeRatio));
        
        Vector3 fixedPoint = s_ScaleFixedVectors[m_scaleTypeIndex];
        fixedPoint.y = 1;
        
        m_scaleFixedPoint = m_scalePart.GlobalTransformMatrix.MultiplyPoint3x4(m_scalePart.Model.GetPoint(fixedPoint));

        m_scaleDirForAxis[0] = Vector3.zero;
        m_scaleDirForAxis[1] = Vector3.zero;
        m_scaleDirForAxis[2] = Vector3.zero;

        Vector3[] dirs = new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero };
        int index = 0;
        Vector3 dirWanted = m_scaleMovingPoint - m_scaleFixedPoint;
        foreach(int axis in s_ScaleAxes[m_scaleTypeIndex])
            if(m_scalePart.Model.CanBeScaledInAxis(axis, true))
            {
                Vector3 dir = Vector3.zero;
                dir[axis] = 1;
                dir = m_scalePart.GlobalTransformMatrix.MultiplyVector(dir);
                dir = dir.normalized;
                // Each axis direction is flipped, if needed, to point from the fixed point toward
                // the handle, so a positive projected length in OnScale always means growth.
                if(Vector3.Dot(dir, dirWanted) < 0)
                    dir *= -1;

                m_scaleDirForAxis[axis] = dir;
                dirs[index++] = dir;
            }
        m_startDragPos = m_scaleMovingPoint;

        Vector3 normalVec = Vector3.one;
        // With two scalable axes the plane contains both. With one, the cross products give a
        // normal equal to the camera's forward with its along-axis part removed (negated), so the
        // plane holds the axis and faces the camera as much as it can.
        if(index == 2)
            normalVec = Vector3.Cross(dirs[0], dirs[1]);
        else
        {
            Vector3 wnorm = dirs[0];
            Vector3 viewPoint = Vector3.Cross(wnorm, m_targetCamera.transform.forward);
            normalVec = Vector3.Cross(wnorm, viewPoint.normalized);
        }
        normalVec = normalVec.normalized;
        m_scalePlane.SetNormalAndPosition(normalVec, m_scaleFixedPoint);
    }
    /// <summary>
    /// Takes the largest size ratio among the handle's own axes and scales the whole model size by
    /// it. Example: model (10,5,10), size (15,5,12) with axes x and z gives 1.5, so (15,7.5,15).
    /// </summary>
    private Vector3 GetConstrainAspectRatioSize(Vector3 size)
    {
        float constRatio = float.NegativeInfinity;
        for(int i = 0; i < 3; ++i)
        {
            bool isCons = true;
            foreach(var axis in s_ScaleAxes[m_scaleTypeIndex])
                if(i == axis)
                {
                    isCons = false;
                    break;
                }
            if(isCons == false)
            {
                float newRatio = size[i] / m_scalePart.Model.Size[i];
                if(newRatio > constRatio)
                    constRatio = newRatio;
            }
        }
        return m_scalePart.Model.Size * constRatio;
    }
    /// <summary>
    /// Casts the mouse ray onto the drag plane and measures the hit's distance from the fixed point
    /// along each scalable direction. It applies the aspect-ratio and grid rules, rebuilds the
    /// handle position from those sizes, and hands the result on only if it moved.
    /// </summary>
    private void OnScale()
    {
        float distance;
        Ray ray = m_targetCamera.ScreenPointToRay(Input.mousePosition);
        m_scalePlane.Raycast(ray, out distance);
        Vector3 newPosition = ray.GetPoint(distance);

        // Axes the handle does not resize keep their start size; only axes with a direction are
        // replaced.
        Vector3 newSize = m_scaleStartSize;
        
        // Get newSize with dragging method
        for(int i = 0; i < 3; ++i)
            if(m_scaleDirForAxis[i] != Vector3.zero)
            {
                float sizeOnAxis = Vector3.Dot(m_scaleDirForAxis[i], (newPosition - m_scaleFixedPoint));
                // A drag past the fixed point would give a negative size; it is replaced by one
                // grid unit instead.
                if(sizeOnAxis < 0)
                    sizeOnAxis = GridUnit();
                newSize[i] = sizeOnAxis;
            }

        // Change Aspect ratio with shift key
        bool isConstrainAspectRatio = KeyboardShortCutManager.IsConstrainAspectRatio;
        // With the aspect-ratio key, all three axes follow the largest ratio among the handle's
        // axes.
        if(isConstrainAspectRatio == true)
        {
            newSize = GetConstrainAspectRatioSize(newSize);
        }

        // Snap to the grid unless the guide is ignored or the model is external
        if(!KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_IgnoreGuide) && m_scalePart.Model.SourceType != PEModel.SourceTypeT.External)
        {
            Vector3 minSize = m_scalePart.Model.MinSize;
            Vector3 maxSize = Vector3.zero;

            Vector3 localnewSize = GridManager.GetAdjustedSize(m_scalePart, s_ScaleFixedVectors[m_scaleTypeIndex], newSize, minSize, maxSize, true);
            if(isConstrainAspectRatio == true)
            {
                newSize = GetConstrainAspectRatioSize(localnewSize);
            }
            else
            {
                // Without the aspect constraint only the handle's axes take the snapped values,
                // and the others return to the start size.
                newSize = m_scaleStartSize;
                foreach(int axis in s_ScaleAxes[m_scaleTypeIndex])
                    newSize[axis] = localnewSize[axis];
            }
        }

        // The handle goes to the fixed point plus each scalable direction times its size. Example:
        // fixed at the origin, x direction (1,0,0) and size 12 give (12,0,0).
        newPosition = m_scaleFixedPoint;
        for(int axis = 0; axis < 3; ++axis)
            if(m_scaleDirForAxis[axis] != Vector3.zero)
                newPosition += m_scaleDirForAxis[axis] * newSize[axis];

        // The comparison is exact, so a drag that snaps to the same size skips the part update and
        // tooltip.
        if(m_scaleMovingPoint == newPosition)
            return;
        m_scaleMovingPoint = newPosition;
        SetScalePosition(m_scaleMovingPoint, newSize);
    }
    /// <summary>
    /// Returns to ReadyScale and clears m_scalePart before refreshing the handles. Then it commits
    /// with a connectivity-scale adjustment. A connectivity part is then replaced by a newly
    /// generated scaled part, which joins the selection.
    /// </summary>
    private void OnScaleEnd()
    {
        UITooltip.Hide();
        State = ActionPaletteStateT.ReadyScale;

        PEPart scalePart = m_scalePart;
        // The local copy keeps the part for the connectivity step below after the field is
        // cleared.
        m_scalePart = null;
        updateChildGameObjectState();
        UpdateScalePosition();
        confirmUpdateTargetBricks(true);

        // Re-Generate shape of new connectivity brick.
        if(scalePart.Model.IsConnectivity)
        {
            PEPart newPart = DrawConnManager.CreateScaledConnPart(scalePart, scalePart.Position, scalePart.Scale.y);
            BLPartEditor.Instance.ReplacePart(scalePart, newPart, true, true);
            SelectionManager.Instance.AddToSelection(newPart);
            SelectionManager.Instance.UpdateInitialTransform();
        }
    }

    /// <summary>
    /// Any transformed part triggers the refresh; the gizmo always follows the header part, not the
    /// part passed in.
    /// </summary>
    private void OnUpdatePartTransform(PEPart part)
    {
        UpdateTargetPosition();
    }
    /// <summary>
    /// Re-derives the pivot from the header part with the same Primitive rule as Start. Rotation
    /// goes through setTargetTransform so the global-axes toggle still applies. The scale handles
    /// are refreshed even when there is no header part.
    /// </summary>
    private void UpdateTargetPosition()
    {
        if(SelectionManager.Instance.HeaderPart != null)
        {
            Vector3 pos;
            if(ToolManager.Instance.SubMode == ToolSubModeT.Primitive && SelectionManager.Instance.HeaderPart.ParentPart != null)
                pos = SelectionManager.Instance.HeaderPart.MeshCenter;
            else
                pos = SelectionManager.Instance.HeaderPart.Center;
            Quaternion rot = SelectionManager.Instance.HeaderPart.GlobalRotation;
            setTargetTransform(pos, rot);
        }
        UpdateScalePosition();
    }

    /// <summary>
    /// Returns true when the latest press hit a handle, so the caller treats the click as consumed.
    /// Sliders and disc regions only consume it. Arrows pick the axis sub-state, and the center
    /// cube toggles global axes in Translation.
    /// </summary>
    public bool OnClick()
    {
        if(mHittedTransform == null)
            return false;
        if(mHittedTransform == m_sliderX_Tr || mHittedTransform == m_sliderY_Tr || mHittedTransform == m_sliderZ_Tr
            || mHittedTransform == m_draggingRegionForRotation_Tr
            || mHittedTransform == m_draggingRegionForRotation5_Tr
            || mHittedTransform == m_draggingRegionForRotation45_Tr)
            return true;

        if(mHittedTransform == m_rotateX_Tr || mHittedTransform == m_rotateY_Tr || mHittedTransform == m_rotateZ_Tr)
        {
            if(mHittedTransform == m_rotateX_Tr)
                State = ActionPaletteStateT.RotationX;
            else if(mHittedTransform == m_rotateY_Tr)
                State = ActionPaletteStateT.RotationY;
            else if(mHittedTransform == m_rotateZ_Tr)
                State = ActionPaletteStateT.RotationZ;
            updateChildGameObjectState();
        }
        else if(mHittedTransform == m_centerCube_Tr && State == ActionPaletteStateT.Translation)
        {
            // Switching between global and local axes re-reads the header pose at once, so the
            // sliders swing to the new axes.
            IsUsingGlobalTranslation = !IsUsingGlobalTranslation;
            UpdateTargetPosition();
        }
        return true;
    }

    /// <summary>
    /// Runs on both press and release and overwrites mHittedTransform each time. A press on a
    /// handle starts a drag and snapshots the rotation for the disc. A release clears the drag
    /// whether or not a handle is hit, and the return value says whether one was.
    /// </summary>
    public bool OnPress(bool isDown)
    {
        mHittedTransform = hittest(out mHitPoint);
        if(mHittedTransform != null)
        {
            if(isDown)
            {
                mIsOnDrag = true;
                m_initialRotation = m_targetRotation;
            }
            else
            {
                mIsOnDrag = false;
            }
            return true;
        }
        if(!isDown)
            mIsOnDrag = false;
        return false;
    }

    /// <summary>
    /// Sends the drag start on by handle kind. Sliders seed m_startDragPos with the snapped point
    /// under the mouse, so the first OnDragSlider moves by zero. Dragging an arrow enters its axis
    /// sub-state at once, so the same gesture starts rotating.
    /// </summary>
    public bool OnDragStart()
    {
        if(mIsOnDrag == false)
            return false;

        if(mHittedTransform == m_sliderX_Tr || mHittedTransform == m_sliderY_Tr || mHittedTransform == m_sliderZ_Tr)
        {
            m_startDragPos = getTargetPositionByDrag(mHittedTransform);
        }
        else if(IsTransformForScale(mHittedTransform))
        {
            OnScaleStart();
        }
        else if(mHittedTransform == m_draggingRegionForRotation_Tr
            || mHittedTransform == m_draggingRegionForRotation5_Tr
            || mHittedTransform == m_draggingRegionForRotation45_Tr)
        {
            OnDragStartCurrentDegreePoint();
        }
        else if(mHittedTransform == m_rotateX_Tr || mHittedTransform == m_rotateY_Tr || mHittedTransform == m_rotateZ_Tr)
        {
            if(mHittedTransform == m_rotateX_Tr)
                State = ActionPaletteStateT.RotationX;
            else if(mHittedTransform == m_rotateY_Tr)
                State = ActionPaletteStateT.RotationY;
            else if(mHittedTransform == m_rotateZ_Tr)
                State = ActionPaletteStateT.RotationZ;
            updateChildGameObjectState();
            OnDragStartCurrentDegreePoint();
        }
        return true;
    }

    public bool OnDrag(Vector2 delta)
    {
        if(mIsOnDrag == false)
            return false;

        // The scale state is checked first, because m_state is OnScale for the whole of a scale
        // drag.
        if(IsScaling)
        {
            OnScale();
        }
        else if(mHittedTransform == m_sliderX_Tr || mHittedTransform == m_sliderY_Tr || mHittedTransform == m_sliderZ_Tr)
        {
            OnDragSlider(mHittedTransform);
        }
        else if(mHittedTransform == m_rotateX_Tr || mHittedTransform == m_rotateY_Tr || mHittedTransform == m_rotateZ_Tr)
        {
            // An arrow drag rotates the same way as a disc drag, since OnDragStart has already
            // moved to that axis's sub-state.
            OnDragCurrentDegreePoint(delta);
        }
        else if(mHittedTransform == m_draggingRegionForRotation_Tr
            || mHittedTransform == m_draggingRegionForRotation5_Tr
            || mHittedTransform == m_draggingRegionForRotation45_Tr)
        {
            OnDragCurrentDegreePoint(delta);
        }
        return true;
    }

    /// <summary>
    /// Ends scaling, commits a slider move, or closes a rotation. Rotation goes back to plain
    /// Rotation, showing the arrows again, before the dragged angle is reset and committed.
    /// </summary>
    public bool OnDragEnd()
    {
        if(mIsOnDrag == false)
            return false;

        if(IsScaling)
        {
            OnScaleEnd();
        }
        else if(mHittedTransform == m_sliderX_Tr || mHittedTransform == m_sliderY_Tr || mHittedTransform == m_sliderZ_Tr)
        {
            confirmUpdateTargetBricks(false);
        }
        else if(mHittedTransform == m_rotateX_Tr || mHittedTransform == m_rotateY_Tr || mHittedTransform == m_rotateZ_Tr
            || mHittedTransform == m_draggingRegionForRotation_Tr
            || mHittedTransform == m_draggingRegionForRotation5_Tr
            || mHittedTransform == m_draggingRegionForRotation45_Tr)
        {
            State = ActionPaletteStateT.Rotation;
            updateChildGameObjectState();
            OnDragEndCurrentDegreePoint();
        }
        // Cleared here as well as on release in OnPress, so a late drag event after the end is
        // ignored.
        mIsOnDrag = false;
        return true;
    }

    /// <summary>
    /// Public setter for the pivot; the rotation passed in is replaced by the identity while global
    /// translation is on.
    /// </summary>
    public void setTargetTransform(Vector3 pos, Quaternion rotation)
    {
        m_targetPosition = pos;
        if(IsUsingGlobalTranslation)
        {
            m_targetRotation = Quaternion.identity;
        }
        else
        {
            m_targetRotation = rotation;
        }
    }

    //	Current Rotation degree text

    private void updateRotationDegreeText()
    {
        // Every label receives the same value, the angle about the active sub-state's axis. A
        // field the user is typing in is left unchanged. Example: 45 degrees shows as "45.0`".
        if(m_rotationDegreeLabelX == null)
            getChildComponents();
        float degree = extractDegree();
        if(m_rotationDegreeInputX.isSelected == false)
            m_rotationDegreeLabelX.text = string.Format(@"{0:f1}`", degree);
        if(m_rotationDegreeInputY.isSelected == false)
            m_rotationDegreeLabelY.text = string.Format(@"{0:f1}`", degree);
        if(m_rotationDegreeInputZ.isSelected == false)
            m_rotationDegreeLabelZ.text = string.Format(@"{0:f1}`", degree);
    }
    /// <summary>
    /// Places the UI at the target's screen point and the manual-mode button at a diagonal offset.
    /// The submenu and texture confirm are then placed in UI local space relative to that button.
    /// The active guide is repositioned and the scale handles are refreshed every frame.
    /// </summary>
    private void updateLayout()
    {
        // Set by the static Destroy, so no transforms are touched after destruction has been
        // requested.
        if(IsDestroyed)
            return;

        // Depth of the target in front of the camera, in DistanceUnit steps; all handle sizes and
        // offsets derive from it.
        float zoomDistance = this.m_targetCamera.WorldToScreenPoint(m_targetPosition).z / CameraOrbit.DistanceUnit;
		float multiply_cameraZoom_ = Mathf.Sqrt(zoomDistance);

        Vector3 screenPosition = m_targetCamera.WorldToScreenPoint(m_targetPosition); 
        transform.position = m_uiCamera.ScreenToWorldPoint(screenPosition);

		// The manual-mode button is offset in world space by (13,-13,0) times the square root of
		// zoomDistance before projection, so it keeps its place beside the part as the camera
		// zooms.
		screenPosition = m_targetCamera.WorldToScreenPoint(m_targetPosition + new Vector3(13f, -13f, 0f) * multiply_cameraZoom_);
		m_manualMode_Tr.position = m_uiCamera.ScreenToWorldPoint(screenPosition);
        m_subMeuButtons_Tr.localPosition = m_manualMode_Tr.localPosition + new Vector3(13f, 0f, 0f);
        m_textureConfirm_Tr.localPosition = m_manualMode_Tr.localPosition + new Vector3(0f, -26f, 0f);

		if(m_targetCamera == null) return;

		// Clamped to 1 for the guides only, so at close range they never shrink below their
		// default sizes; UpdateScalePosition uses its own, unclamped value.
		if(zoomDistance < 1)
			zoomDistance = 1;
        // None, ReadyScale and OnScale have no guide to reposition here; only the Translation and
        // rotation states do.
        if(m_state != ActionPaletteStateT.None)
        {
            if(m_state == ActionPaletteStateT.Translation)
                RepositionTranslationGuide(zoomDistance);
            else if(m_state == ActionPaletteStateT.Rotation
                || m_state == ActionPaletteStateT.RotationX
                || m_state == ActionPaletteStateT.RotationY
                || m_state == ActionPaletteStateT.RotationZ)
                RepositionRotationGuide(zoomDistance);
        }
        UpdateScalePosition();
    }
    #endregion
}
