/*
 * Drives the editor's status bar. It shows a text label for the current tool, import or selection,
 * plus size, mirror, connectivity ID and create-pair controls that appear only for a single
 * selected part. Events from the selection, model, tool and size managers set a dirty flag or
 * store a size, and Update rebuilds the label at most once per frame through UpdateLabel.
 * UpdateLabel hides every optional control and then lets the import, selection or tool branch set
 * m_desc, m_size and the controls that apply, which WriteToLabel combines. Button handlers mirror
 * the selected part, place a complementary connectivity next to it or change its connectivity
 * subtype.
 */
using UnityEngine;
using System.Collections;

public class StatusBar : MonoBehaviour {

	/// <summary>
	/// Starts true so the first Update fills the label. Handlers set this flag instead of
	/// redrawing, so several events in one frame cost only one rebuild.
	/// </summary>
	private bool m_isUpdateNeeded = true;

	/// <summary>
	/// Description text shown before any size; each Update*Label method rebuilds it.
	/// </summary>
	private string m_desc;
    /// <summary>
    /// Last reported size in LDU. Vector3.zero means no size is shown.
    /// </summary>
    private Vector3 m_size;
    private UILabel m_label;
    private UIWidget m_sizeWidget;
    private SBButton m_createPairButton;
    private UIInput m_connIdInput;
    private GameObject m_mirrorObject;

    /// <summary>
    /// Right anchor offsets for the size widget, chosen in UpdateSelectLabel depending on whether
    /// the mirror buttons are visible.
    /// </summary>
    private int RightPositionOfSizeWithMirror = -94;
    private int RightPositionOfSizeWOMirror = -8;

    /// <summary>
    /// Static reference to the instance whose Start ran last.
    /// </summary>
    public static StatusBar Current;
	// Down below are Unity functions
	//========================================================================
	
	// Use this for initialization
	void Start () {
		GetComponents();
		InitEventHandlers();

        Current = this;
	}

    private void GetComponents()
    {
        Transform container = transform.Find("Container");
        m_label = container.Find("Label").GetComponent<UILabel>();

        m_sizeWidget = container.Find("Size").GetComponent<UIWidget>();
        m_createPairButton = container.Find("CreatePair").GetComponent<SBButton>();
        m_connIdInput = container.Find("ConnId").GetComponent<UIInput>();
        m_mirrorObject = container.Find("Mirror").gameObject;
    }

    private void InitEventHandlers()
    {
        // Selection changes, model opening and part add/remove all just mark the label dirty and
        // clear the size.
        EventDelegate.Add(SelectionManager.Instance.onChanged, OnModeUpdated);
        BLPartEditor.Instance.onCompleteOpenModel += OnModeUpdated;

        BLPartEditor.Instance.onAddPart += (part =>
        {
            OnModeUpdated();
        });
        BLPartEditor.Instance.onRemovePart += (part =>
        {
            OnModeUpdated();
        });

        ToolManager.Instance.onModeChanged += OnModeUpdated;
        ToolManager.Instance.onSubModeChanged += OnModeUpdated;
        // Detail changes only matter when they concern the currently active mode and submode.
        ToolManager.Instance.onDetailChanged += ((toolMode, toolSubMode) =>
        {
            if (toolMode == ToolManager.Instance.Mode
            && toolSubMode == ToolManager.Instance.SubMode)
            {
                OnModeUpdated();
            }
        });

        // Drawing, erasing, punching and import tools all report sizes through the same
        // OnSizeUpdated handler.
        DrawBottomManager.Instance.onSizeChange += OnSizeUpdated;
        DrawBrickManager.Instance.onSizeChange += OnSizeUpdated;
        DrawEtcManager.SetOnSizeChangeEvents(OnSizeUpdated);
        EraseBrickManager.Instance.onSizeChange += OnSizeUpdated;
        PunchManager.Instance.onSizeChange += OnSizeUpdated;

        ImportScaleManager.Instance.onStart += OnModeUpdated;
        ImportScaleManager.Instance.onSizeChange += OnSizeUpdated;

        EventDelegate.Add(m_createPairButton.onClick, OnCreatePairClicked);
        EventDelegate.Add(m_connIdInput.onSubmit, OnConnIdSummit);
        // A length unit change redraws the label directly, because WriteToLabel converts m_size
        // only at write time.
        Preferences.Instance.BLPartEditorConfig.onChangedLengthUnit += WriteToLabel;

        // Both mirror buttons get their tooltip text here and call CreateMirrorPart through the
        // two wrappers below.
        ToolBar_TooltipOnly mirrorVertical = m_mirrorObject.transform.Find("MirrorVertical").GetComponent<ToolBar_TooltipOnly>();
        mirrorVertical.TooltipStr = "Create a vertical mirror part";
        EventDelegate.Add(mirrorVertical.GetComponent<SBButton>().onClick, MirrorVertical);

        ToolBar_TooltipOnly mirrorHorizontal = m_mirrorObject.transform.Find("MirrorHorizontal").GetComponent<ToolBar_TooltipOnly>();
        mirrorHorizontal.TooltipStr = "Create a horizontal mirror part";
        EventDelegate.Add(mirrorHorizontal.GetComponent<SBButton>().onClick, MirrorHorizontal);
    }

    private void MirrorHorizontal()
    {
        CreateMirrorPart(true);
    }

    private void MirrorVertical()
    {
        CreateMirrorPart(false);
    }

    /// <summary>
    /// Works only on a sole selected part and returns null otherwise. The mirror matrix negates z
    /// for horizontal and x for vertical. It is multiplied on the left, so it reflects in the
    /// parent's frame. That also negates the same coordinate of the translation, which is why
    /// Position is set afterwards from the original's position plus an offset.
    /// </summary>
    private PEPart CreateMirrorPart(bool horizontal)
    {
        PEPart part = SelectionManager.Instance.GetSolePartSelected();
        if (part == null)
        {
            return null;
        }

        Matrix4x4 mirrorMat = Matrix4x4.identity;
        if (horizontal)
        {
            mirrorMat[2, 2] *= -1f;
        }
        else
        {
            mirrorMat[0, 0] *= -1f;
        }
        PEPart newPart = part.Copy(null);
        newPart.TransformMatrix = mirrorMat * part.TransformMatrix;
        // The copy is moved past the original by the absolute size plus 10 on the mirrored axis;
        // for example, a size.z of 40 gives a z offset of 50.
        if (horizontal)
        {
            newPart.Position = part.Position + new Vector3(0f, 0f, Mathf.Abs(part.Size.z) + 10f);
        }
        else
        {
            newPart.Position = part.Position + new Vector3(Mathf.Abs(part.Size.x) + 10f, 0f, 0f);
        }
        BLPartEditor.Instance.AddPart(newPart, true);
        return newPart;
    }

    /// <summary>
    /// Expects a non-null part. It does nothing for non-connectivity parts or when the subtype
    /// already matches. Otherwise a copy with the new subtype and the same transform replaces the
    /// part and is added to the selection.
    /// </summary>
    private void ChangeConnId(PEPart origPart, int targetId)
    {
        if (!origPart.Model.IsConnectivity)
        {
            return;
        }

        Connectivity origConn = ((PEModelConnectivity)origPart.Model).Connectivity;
        if(origConn.SubType == targetId)
        {
            return;
        }

        Connectivity copyConn = Connectivity.copy(origConn) as Connectivity;
        copyConn.SubType = targetId;
        PEPart copyPart = PEPart.CreateConnPart(copyConn);
        copyPart.TransformMatrix = origPart.TransformMatrix;

        BLPartEditor.Instance.ReplacePart(origPart, copyPart);
        SelectionManager.Instance.AddToSelection(copyPart);
    }

    /// <summary>
    /// Builds the complementary connectivity of the sole selected connectivity part and places it
    /// at the nearest free spot beside it. When no spot is free, the editor's empty-space placement
    /// is used instead.
    /// </summary>
    private void OnCreatePairClicked()
    {
        PEPart origPart = SelectionManager.Instance.GetSolePartSelected();
        if(origPart == null)
        {
            return;
        }
        if (!origPart.Model.IsConnectivity)
        {
            return;
        }

        Connectivity origConn = ((PEModelConnectivity)origPart.Model).Connectivity;
        Connectivity copyConn = Connectivity.copy(origConn) as Connectivity;
        // The copy's length absorbs the original's y scale, so the visible length carries over
        // while the copy's own transform is reset to identity.
        copyConn.Length = origConn.Length * origPart.Scale.y;
        copyConn.TransformMatrix = Matrix4x4.identity;
        // Axle-type connectivities map subtypes case by case; every other type uses the even/odd
        // pairing in the else branch.
        if (origConn.ConnType == PhysicalT.Axle)
        {
            switch ((AxleT)origConn.SubType)
            {
                case AxleT.Pin:
                    copyConn.SubType = (int)AxleT.PinSocket;
                    break;
                case AxleT.PinSocket:
                    copyConn.SubType = (int)AxleT.Pin;
                    break;
                case AxleT.TechnicPinWOHole:
                    copyConn.SubType = (int)AxleT.TechnicPinSocket;
                    break;
                case AxleT.BarWithPinSocket:
                    copyConn.SubType = (int)AxleT.BarForPinSocket;
                    break;
                case AxleT.TechnicPinSocket:
                case AxleT.TechnicPin:
                case AxleT.AxleSocket:
                case AxleT.Axle:
                case AxleT.RoundHole:
                case AxleT.BarForRoundHole:
                case AxleT.Clip:
                case AxleT.Bar:
                    // Toggles the lowest bit of the subtype, pairing each even value with the next
                    // odd one: 4 gives 5 and 5 gives 4.
                    copyConn.SubType = (origConn.SubType / 2) * 2 + (origConn.SubType % 2 == 0 ? 1 : 0);
                    break;
                case AxleT.AxleWidthGuard:
                    copyConn.SubType = (int)AxleT.RoundHole;
                    break;
                // Subtypes not listed keep the copied value.
                default:
                    break;
            }
        }
        else
        {
            // Same pairing as above: an even n becomes n+1 and an odd n becomes n-1, so 6 gives 7
            // and 7 gives 6.
            copyConn.SubType = (origConn.SubType % 2 == 0) ? (origConn.SubType + 1) : (origConn.SubType - 1);
        }
        PEPart copyPart = PEPart.CreateConnPart(copyConn);

        Vector3 origConnCenter = origPart.Center;
        Vector3 origSizeHalf = origPart.Size * 0.5f;
        // The search step is one medium grid unit in x and z.
        float neighbor = Extenstions.UnitValueXZ(GridType.Medium);
        
        float minDist = Mathf.Infinity;
        Vector3 minDistPos = origConnCenter;

        // Sign patterns for the four x/z quadrants; Vector3.Scale multiplies the offsets by them
        // componentwise.
        Vector3[] normalVector = new Vector3[]
        {
            new Vector3(-1,0,1),
            new Vector3(1,0,1),
            new Vector3(-1,0,-1),
            new Vector3(1,0,-1)
        };
        // Tries offsets of 0 to 9 steps in x and z in each quadrant, 400 candidates in all. It
        // keeps the closest candidate whose box, the original's size centred on that candidate,
        // hits nothing. The 0,0 candidate is the original's own centre.
        for (int i = 0; i < 10; ++i)
        {
            for (int j = 0; j < 10; ++j)
            {
                for (int k = 0; k < 4; ++k)
                {
                    Vector3 curPos = origConnCenter + Vector3.Scale(new Vector3(i * neighbor, 0, j * neighbor), normalVector[k]);
                    float dist = Vector3.Distance(curPos, origConnCenter);
                    // Candidates that are not closer than the best found so far skip the
                    // intersection test.
                    if (dist >= minDist)
                    {
                        continue;
                    }
                    Vector3 curMin = curPos - origSizeHalf;
                    Vector3 curMax = curPos + origSizeHalf;
                    if (IsPositionEmpty(curMin, curMax))
                    {
                        minDist = dist;
                        minDistPos = curPos;
                    }
                }
            }
        }

        // minDist stays infinite only when every candidate was occupied.
        if (!float.IsInfinity(minDist))
        {
            // The height comes from the original's global position rather than its centre.
            minDistPos.y = origPart.GlobalPosition.y;
            copyPart.Position = minDistPos;
            BLPartEditor.Instance.AddPart(copyPart, true);
        }
        else
        {
            BLPartEditor.Instance.AddPartAtEmptySpace(copyPart, true);
        }
    }

    /// <summary>
    /// Rough box test against the loaded model's children and then the selectable parts; any hit
    /// marks the box as occupied.
    /// </summary>
    private bool IsPositionEmpty(Vector3 min, Vector3 max)
    {
        foreach (var part in BLPartEditor.Instance.LoadedModel.ChildList)
        {
            if (part.RoughIntersect(min, max))
            {
                return false;
            }
        }
        foreach (PEPart part in SelectionManager.Instance.GetSelectableParts())
        {
            if (part.RoughIntersect(min, max))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Text that isn't an integer is discarded by rebuilding the label, which writes the current
    /// subtype back into the input.
    /// </summary>
    private void OnConnIdSummit()
    {
        int targetId;
        if (!int.TryParse(m_connIdInput.value, out targetId))
        {
            UpdateLabel();
            return;
        }
        PEPart origPart = SelectionManager.Instance.GetSolePartSelected();
        ChangeConnId(origPart, targetId);
    }
        
    /// <summary>
    /// Clears the stored size so the label shows only the description until a size event arrives.
    /// </summary>
    private void OnModeUpdated()
    {
        m_isUpdateNeeded = true;
        m_size = Vector3.zero;
    }

    /// <summary>
    /// SetSize stores infinite sizes as zero.
    /// </summary>
    private void OnSizeUpdated(Vector3 size)
    {
        SetSize(size);
        m_isUpdateNeeded = true;
    }

	// Update is called once per frame
	void Update () {
		if(m_isUpdateNeeded)
		{
			// The flag is cleared before rebuilding, so events raised during UpdateLabel schedule
			// another rebuild for the next frame.
			m_isUpdateNeeded = false;
            UpdateLabel();
		}
	}

    #region DRAW

    private void WriteToLabel()
    {
        // A zero size, or Conn mode, shows only the description.
        if(m_size == Vector3.zero
            || ToolManager.Instance.Mode == ToolModeT.Conn)
        {
            m_label.text = m_desc;
        }
        else
        {
            LengthUnitT unit = Preferences.Instance.BLPartEditorConfig.LengthUnit;
            Vector3 vec = unit.GetUnitFromLDU(m_size);
            // A y of at most 0.1 is treated as flat and shown as x by z; otherwise the label shows
            // x by z by y. The #0.# format keeps at most one decimal, so 12 prints as 12 and 0.5
            // as 0.5.
            if (m_size.y <= 0.1)
            {
                m_label.text = string.Format("{0}    Size: {1:#0.#} x {2:#0.#} ",m_desc,vec.x, vec.z)
                    +unit.UnitString();
            }
            else
            {
                m_label.text = string.Format("{0}    Size: {1:#0.#} x {2:#0.#} x {3:#0.#} ",m_desc, vec.x, vec.z, vec.y)
                    + unit.UnitString(); 
            }
        }
    }

    /// <summary>
    /// Any infinite component turns the size into zero, which WriteToLabel treats as no size.
    /// </summary>
    private void SetSize(Vector3 size)
    {
        if(float.IsInfinity(size.x)
            || float.IsInfinity(size.y)
            || float.IsInfinity(size.z))
        {
            m_size = Vector3.zero;
            return;
        }
        m_size = size;
    }

    /// <summary>
    /// Hides all optional controls first so each branch shows only its own. Import takes priority
    /// over selection mode, which takes priority over tools.
    /// </summary>
    private void UpdateLabel()
    {
        m_sizeWidget.gameObject.SetActive(false);
        m_mirrorObject.SetActive(false);
        m_createPairButton.gameObject.SetActive(false);
        m_connIdInput.gameObject.SetActive(false);

        if (ImportScaleManager.Instance.IsOn)
        {
            UpdateImportLabel();
        }
        else if (ToolManager.Instance.IsSelectionMode)
        {
            UpdateSelectLabel();
        }
        else
        {
            UpdateToolLabel();
        }
    }

    /// <summary>
    /// Leaves m_size untouched, so sizes reported by drawing tools stay in the label.
    /// </summary>
    private void UpdateToolLabel()
    {

        if (ToolManager.Instance.SubMode == ToolSubModeT.Eraser)
        {
            m_desc = "Erase ";
        }
        else
        {
            m_desc = "Draw ";
        }
        m_desc += ToolManager.Instance.GetToolBase().GetCurrentName();
        WriteToLabel();
    }

    private void UpdateImportLabel()
    {
        m_desc = "Importing " + ImportScaleManager.Instance.FileName;
        // While dragging, the size from onSizeChange is kept; otherwise it is cleared.
        if (!ImportScaleManager.Instance.IsDragging)
        {
            SetSize(Vector3.zero);
        }
        WriteToLabel();
    }

    /// <summary>
    /// Switches the input's button look, its collider and the input component together, so a
    /// disabled ID field neither reacts to clicks nor accepts text.
    /// </summary>
    private void SetConnIdEnable(bool value)
    {
        SBButton sbButton = m_connIdInput.transform.GetComponent<SBButton>();
        Collider col = m_connIdInput.transform.GetComponent<Collider>();
        SBButtonColor.State state = value ? SBButtonColor.State.normal : SBButtonColor.State.normalDisable;
        sbButton.SetState(state);
        col.enabled = value;
        m_connIdInput.enabled = value;
    }


    private void UpdateSelectLabel()
    {
        
        PEPart solePart = SelectionManager.Instance.GetSolePartSelected();
        if (solePart != null)
        {
            // The description prefers the item number looked up from the part's file name, then
            // the connectivity description, then the model description.
            string blItemNo = PartIdInfoManager.Instance.GetBLItemNoFromLDraw(solePart.FileName);
            if (blItemNo != null)
            {
                m_desc = blItemNo + " " + solePart.Model.Description;
            }
            else if (solePart.Model.IsConnectivity)
            {
                m_desc = PEModelConnectivity.GetConnDesc(((PEModelConnectivity)solePart.Model).Connectivity, true);
            }
            else
            {
                m_desc = solePart.Model.Description;
            }
            
            Vector3 size = solePart.Model.Size;
            size.x *= solePart.GlobalScale.x;
            size.y *= solePart.GlobalScale.y;
            size.z *= solePart.GlobalScale.z;
            
            m_sizeWidget.gameObject.SetActive(true);
            // Tool models hide the mirror buttons and move the size widget's right anchor to
            // match. The widget and each direct child then recompute anchors so the new offset
            // applies at once; each child must carry a UIWidget.
            if(solePart.Model.IsTool)
            {
                m_mirrorObject.SetActive(false);
                m_sizeWidget.rightAnchor.absolute = RightPositionOfSizeWOMirror;
            }
            else
            {
                m_mirrorObject.SetActive(true);
                m_sizeWidget.rightAnchor.absolute = RightPositionOfSizeWithMirror;
            }
            m_sizeWidget.UpdateAnchors();
            for(int i = 0; i < m_sizeWidget.transform.childCount; ++i)
            {
                m_sizeWidget.transform.GetChild(i).GetComponent<UIWidget>().UpdateAnchors();
            }

            if (solePart.Model.IsConnectivity)
            {
                Connectivity conn = ((PEModelConnectivity)solePart.Model).Connectivity;
                // Stud and hole connectivities hide the ID field and the pair button, but the
                // subtype is still written into the field.
                if (conn.ConnType == PhysicalT.Stud || conn.ConnType == PhysicalT.Hole)
                {
                    m_connIdInput.gameObject.SetActive(false);
                    m_createPairButton.gameObject.SetActive(false);
                }
                else
                {
                    m_connIdInput.gameObject.SetActive(true);
                    m_createPairButton.gameObject.SetActive(true);
                }
                m_connIdInput.value = conn.SubType.ToString();
                // Only ball, slider, fixed and hinge types can edit the ID; other types show it
                // disabled.
                if (conn.ConnType == PhysicalT.Ball || conn.ConnType == PhysicalT.Slider
                    || conn.ConnType == PhysicalT.Fixed || conn.ConnType == PhysicalT.Hinge)
                {
                    SetConnIdEnable(true);
                }
                else
                {
                    SetConnIdEnable(false);
                }
            }
        }
        else
        {
            // With several parts or none selected, the text counts the selected items. When
            // nothing is selected and a model is loaded, it counts all selectable parts instead.
            IEnumerable selectedParts = null;
            if (SelectionManager.Instance.SelectingCount > 0)
            {
                selectedParts = SelectionManager.Instance.SelectingList;

                m_desc = SelectionManager.Instance.SelectingCount.ToString();
                if(ToolManager.Instance.Mode == ToolModeT.Part)
                {
                    m_desc += " components";
                }
                else
                {
                    m_desc += " connectivities";
                }
                m_desc += " selected";
            }
            else if (BLPartEditor.Instance.LoadedModel != null)
            {
                selectedParts = SelectionManager.Instance.GetSelectableParts();

                if (SelectionManager.Instance.SelectablePartsCount == 1)
                {
                    m_desc = "1 total component";
                }
                else
                {
                    m_desc = SelectionManager.Instance.SelectablePartsCount.ToString() + " total components";
                }
            }
            else
            {
                m_desc = "0 total components";
            }

            // A combined size is shown only in Part mode and only when there is a list to measure.
            if (selectedParts != null && ToolManager.Instance.Mode == ToolModeT.Part)
            {
                // Here max collects the smallest MinPoint and min the largest MaxPoint, so min -
                // max is the overall extent. With an empty list the result is -Infinity minus
                // Infinity, which is infinite, so SetSize turns it into zero.
                Vector3 max = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity);
                Vector3 min = new Vector3(-Mathf.Infinity, -Mathf.Infinity, -Mathf.Infinity);
                foreach (PEPart part in selectedParts)
                {
                    max = Vector3.Min(max, part.MinPoint);
                    min = Vector3.Max(min, part.MaxPoint);
                }
                SetSize(min - max);
            }
            else
            {
                SetSize(Vector3.zero);
            }
        }

        WriteToLabel();
    }
    #endregion
}
