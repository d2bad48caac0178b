/*
 * Size input in the status bar that shows the sole selected part's size at global scale and lets
 * the user type a new one. Update refreshes the fields from the selection whenever a flag is set
 * by selection, transform, unit or enable events. Typing stores m_newSize and draws a magenta
 * preview box. Enter or a viewport release applies the edit through ConfirmSizeChange and
 * ScalePart, and Escape reverts to m_oldSize. A difference below m_eps between the two sizes means
 * no edit is pending.
 */
using UnityEngine;

public class StatusBar_Size : VectorInput
{
    /// <summary>
    /// Static reference set at the end of Start.
    /// </summary>
    public static StatusBar_Size Current;
    /// <summary>
    /// The part being edited; UpdateLabel keeps this component subscribed to that part's transform
    /// changes.
    /// </summary>
    private PEPart m_part;
    private Vector3 m_oldSize;
    private Vector3 m_newSize;
    /// <summary>
    /// Which axes may be edited, passed to SetLabel. All are true except for tool models.
    /// </summary>
    private bool[] m_enabledByAxis = new bool[]{
        true,true,true
    };
    private bool m_updateNeeded;

	// Use this for initialization
	void Start () {
        Init();
        EventDelegate.Add(SelectionManager.Instance.onChanged, SetUpdateNeeded);
        onInputChanged += OnSizeChanged;
        onEnterKey += OnEnterKey;
        onEscapeKey += OnEscapeKey;
        Preferences.Instance.BLPartEditorConfig.onChangedLengthUnit += OnChangeLengthUnit;
        m_updateNeeded = true;

        Current = this;
	}

    /// <summary>
    /// Clears the preview, drops the part subscription and resets both sizes, so no pending edit
    /// survives a disable; OnEnable then schedules a refresh.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        BoundBoxes_drawLines.ClearGlobalBoxes(0);
        if (m_part != null)
        {
            m_part.onTransformMatrixChanged -= SetUpdateNeeded;
        }
        m_part = null;
        m_oldSize = Vector3.zero;
        m_newSize = Vector3.zero;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        m_updateNeeded = true;
    }

    private void SetUpdateNeeded()
    {
        m_updateNeeded = true;
    }

    private void OnChangeLengthUnit()
    {
        transform.Find("End").GetComponent<UILabel>().text = Preferences.Instance.BLPartEditorConfig.LengthUnit.UnitString();
        m_updateNeeded = true;
    }

    /// <summary>
    /// Converts the requested global size to a local size, clamps it to the model's minimum size
    /// and applies it. No-op or tiny changes return early.
    /// </summary>
    private void ConfirmSizeChange()
    {
        BoundBoxes_drawLines.ClearGlobalBoxes(0);
        if (m_part == null)
        {
            return;
        }
        if (Vector3.Distance(m_oldSize, m_newSize) < 0.001f)
        {
            return;
        }
        
        // Sum of local scale and localToGlobal scale, which is the scale of part's global scale.
        Matrix4x4 originalGlobalScaleMat = Matrix4x4.TRS(
            Vector3.zero, Quaternion.identity, m_part.GlobalScale);
        // Original local scale stored in part file, which is used to calculate the A in A*X=B.
        Matrix4x4 originalLocalScaleMat = Matrix4x4.TRS(
            Vector3.zero, Quaternion.identity, m_part.Scale);
        // The X in A*X=B where B is the scale of part's global scale, X is the new local scale.
        Matrix4x4 newLocalGlobalScaleMat = originalLocalScaleMat.inverse * originalGlobalScaleMat;

        // Calculate the new local size, which is stored in the part file.
        Vector3 newLocalSize = newLocalGlobalScaleMat.inverse.MultiplyVector(m_newSize);
        // Each axis smaller in magnitude than MinSize is raised to it while keeping its sign; for
        // example, -0.5 against a minimum of 2 becomes -2.
        Vector3 minSize = m_part.Model.MinSize;
        for (int i = 0; i < 3; ++i)
        {
            if (Mathf.Abs(newLocalSize[i]) < Mathf.Abs(minSize[i]))
            {
                // At least minimum size
                if (newLocalSize[i] >= 0f)
                {
                    newLocalSize[i] = Mathf.Abs(minSize[i]);
                }
                else
                {
                    newLocalSize[i] = -Mathf.Abs(minSize[i]);
                }
            }
        }

        
        // If the result is within 0.1 of the current local size, the typed value is discarded and
        // the field shows the old size again.
        if (Vector3.Distance(
            originalLocalScaleMat.MultiplyVector(m_part.Model.Size),
            newLocalSize) < 0.1f)
        {
            // Update nothing
            m_newSize = m_oldSize;
            SetLabel(m_oldSize, m_enabledByAxis);
            return;
        }

        // m_oldSize advances only after scaling, so the next comparison starts from the applied
        // size.
        ScalePart(m_part, newLocalSize);
        m_oldSize = m_newSize;
    }

    /// <summary>
    /// Scale on each axis is localSize divided by OriginalModelSize, so 40 / 20 = 2; a zero on
    /// either side gives 1. The part is then moved so that the point at the model's centre x/z and
    /// MaxPoint y stays where it was.
    /// </summary>
    private void ScalePart(PEPart part, Vector3 localSize)
    {
        Vector3 originalSize = part.OriginalModelSize;
        Vector3 newScale = Vector3.one;
        for (int i = 0; i < 3; ++i)
        {
            if (originalSize[i] != 0 && localSize[i] != 0)
            {
                newScale[i] = localSize[i] / originalSize[i];
            }
            else
            {
                newScale[i] = 1f;
            }
            
        }


        Matrix4x4 originalTRS = part.TransformMatrix;
        Matrix4x4 newTRS = Matrix4x4.TRS(part.Position, part.Rotation, newScale);

        Vector3 modelCenter = part.Model.Center;
        modelCenter.y = part.Model.MaxPoint.y;

        Vector3 originalModelDown = originalTRS.MultiplyPoint3x4(modelCenter);
        Vector3 newModelDown = newTRS.MultiplyPoint3x4(modelCenter);

        // Adds the offset between that point under the old and new transform, which cancels the
        // shift caused by scaling.
        Vector3 newPartPosition = part.Position + (originalModelDown - newModelDown);

        newTRS = Matrix4x4Util.SetPosition(newTRS, newPartPosition);
        // Connectivity parts are replaced by a new scaled part using only the y scale, which is
        // then reselected. Other parts get the new transform, turned back into global space with
        // AncestorMatrix, and have their connectivities rescaled.
        if (part.Model.IsConnectivity)
        {
            PEPart newConnPart = DrawConnManager.CreateScaledConnPart(part, newPartPosition, newScale.y);
            BLPartEditor.Instance.ReplacePart(part, newConnPart);
            SelectionManager.Instance.AddToSelection(newConnPart);
            return;
        }
        BLPartEditor.Instance.UpdatePartTransform(part, part.AncestorMatrix * newTRS, true);

        BLPartEditor.Instance.AdjustConnectivityScale(part, true, true);
    }

    /// <summary>
    /// Returns false when there is no part or no pending edit. Otherwise it returns true and
    /// applies the edit on release, when isDown is false.
    /// </summary>
    public bool PressInViewport(bool isDown)
    {
        if (m_part == null
            || Vector3.Distance(m_oldSize, m_newSize) < m_eps)
        {
            return false;
        }

        if (!isDown)
        {
            ConfirmSizeChange();
        }
        return true;
    }

    /// <summary>
    /// Only draws a preview: it moves the model's corner points into the part's rotation-free
    /// frame, grows the box by the difference from the requested size and draws it.
    /// </summary>
    private void OnSizeChanged(Vector3 value)
    {
        if (m_part == null)
        {
            return;
        }
        m_newSize = value;

        if (Vector3.Distance(m_oldSize, m_newSize) < m_eps)
        {
            BoundBoxes_drawLines.ClearGlobalBoxes(0);
            return;
        }
        Vector3 part_max = m_part.GlobalTransformMatrix.MultiplyPoint3x4(m_part.Model.MaxPoint);
        Vector3 part_min = m_part.GlobalTransformMatrix.MultiplyPoint3x4(m_part.Model.MinPoint);
        // Inverse of position and rotation only, so the corners form an axis-aligned box that
        // still carries scale.
        Matrix4x4 rotation_only = Matrix4x4.TRS(m_part.GlobalPosition, m_part.GlobalRotation, Vector3.one);
        part_max = rotation_only.inverse.MultiplyPoint3x4(part_max);
        part_min = rotation_only.inverse.MultiplyPoint3x4(part_min);

        Vector3 diff = value - (part_max - part_min);

        // let its bottom stay at the original position
        Vector3 x = diff * 0.5f;
        // Half of diff goes to each side in x and z, while all of the y change goes to part_min.
        // For example, a diff of (4,6,2) moves part_min by (-2,-6,-1) and part_max by (2,0,1).
        x.y = diff.y;
        part_min -= x;
        
        x = diff * 0.5f;
        x.y = 0;
        part_max += x;
        Vector3[] drawBox = ToolBase.GetDrawBox(rotation_only, part_min, part_max);

        BoundBoxes_drawLines.ClearGlobalBoxes(0);
        BoundBoxes_drawLines.AddGlobalBoxes(0, drawBox, Color.magenta);
    }

    /// <summary>
    /// Runs only in selection mode. When the sole selected part changes, the transform subscription
    /// moves from the old part to the new one.
    /// </summary>
    private void UpdateLabel()
    {
        if (!ToolManager.Instance.IsSelectionMode)
        {
            return;
        }

        PEPart part = SelectionManager.Instance.GetSolePartSelected();
        if (part != m_part)
        {
            if (m_part != null)
            {
                m_part.onTransformMatrixChanged -= SetUpdateNeeded;
            }
            if (part != null)
            {
                part.onTransformMatrixChanged += SetUpdateNeeded;
            }
            m_part = part;
        }
        


        if (m_part == null)
        {
            return;
        }

        // The displayed size is the model size times the global scale on each axis.
        Matrix4x4 localScaleMat = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, m_part.GlobalScale);
        m_oldSize = localScaleMat.MultiplyVector(m_part.Model.Size);

        if (m_part.Model.IsTool)
        {
            m_enabledByAxis[0] = m_part.Model.CanBeScaledInAxis(0, true);
            m_enabledByAxis[1] = m_part.Model.CanBeScaledInAxis(1, true);
            m_enabledByAxis[2] = m_part.Model.CanBeScaledInAxis(2, true);
        }
        else
        {
            m_enabledByAxis[0] = true;
            m_enabledByAxis[1] = true;
            m_enabledByAxis[2] = true;
        }
        
        SetLabel(m_oldSize, m_enabledByAxis);
        // Resets any pending edit to the size now shown.
        m_newSize = m_oldSize;
    }

    private void OnEnterKey()
    {
        ConfirmSizeChange();
    }

    /// <summary>
    /// Reverts a pending edit and its preview; nothing happens when no edit is pending.
    /// </summary>
    private void OnEscapeKey()
    {
        if (m_part == null)
        {
            return;
        }

        if(Vector3.Distance(m_oldSize, m_newSize) < m_eps)
        {
            return;
        }
        BoundBoxes_drawLines.ClearGlobalBoxes(0);
        m_newSize = m_oldSize;

        
        SetLabel(m_oldSize, m_enabledByAxis);
    }
    #region DRAW

	// Update is called once per frame
    private void Update()
    {
        if (m_updateNeeded)
        {
            m_updateNeeded = false;
            UpdateLabel();
        }
    }
	#endregion

    private class DrawBrickInfo
    {
        public string fileName;
        public DrawModeTypeT drawMode;
        public int index;

        public DrawBrickInfo(string fileName, DrawModeTypeT drawMode, int index)
        {
            this.fileName = fileName;
            this.drawMode = drawMode;
            this.index = index;
        }
    }
}
