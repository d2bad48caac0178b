/*
 * Keeps the single current tool mode and sub-mode, along with a detail string for each mode and
 * sub-mode pair, and maps each pair to the ToolBase that handles it. A mode change clears the
 * selection, cancels every tool, resets the sub-mode to Select and raises onModeChanged. A
 * sub-mode change cancels the tools, starts the pair's tool for any sub-mode other than Select or
 * Element, clears the selection outside selection sub-modes and raises onSubModeChanged. Details
 * are stored in lowercase; changing the detail of the current pair restarts its tool. In the
 * Element sub-mode the detail also decides which connectivity models can be selected.
 */
using System.Collections.Generic;
using UnityEngine;

public class ToolManager
{
    private static ToolManager s_instance = null;
    private static object s_syncRoot = new object();
    /// <summary>
    /// Created on first access under a lock; the constructor calls Load, so the instance starts
    /// with no details.
    /// </summary>
    public static ToolManager Instance
    {
        get
        {
            lock (s_syncRoot)
            {
                if (s_instance == null)
                {
                    s_instance = new ToolManager();
                }
            }
            return s_instance;
        }
    }

    private ToolModeT m_mode;
    private ToolSubModeT m_subMode;

    /// <summary>
    /// Maps mode to sub-mode to a lowercased detail; entries are added or replaced only through
    /// SetDetail.
    /// </summary>
    private Dictionary<ToolModeT, Dictionary<ToolSubModeT, string>> m_detailDic = new Dictionary<ToolModeT, Dictionary<ToolSubModeT, string>>();

    public delegate void VoidDelegate();
    public event VoidDelegate onModeChanged;
    public event VoidDelegate onSubModeChanged;
    public delegate void ToolChangeDelegate(ToolModeT toolMode, ToolSubModeT toolSubMode);
    public event ToolChangeDelegate onDetailChanged;

    private ToolManager()
    {
        Load();
    }

    public ToolModeT Mode
    {
        get { return m_mode; }
        set
        {
            if (m_mode == value) return;

            // The selection is cleared while the old mode is still current.
            SelectionManager.Instance.ClearSelection();

            m_mode = value;
            ClearTools();

            // Routed through SetSubMode; if the sub-mode is already Select it returns at once, so
            // onSubModeChanged is not raised, but the tools were still cancelled above.
            SubMode = ToolSubModeT.Select;

            if (onModeChanged != null)
                onModeChanged();
        }
    }

    public ToolSubModeT SubMode
    {
        get { return m_subMode; }
        set
        {
            SetSubMode(value);
        }
    }

    public string Detail
    {
        get { return GetDetail(m_mode, SubMode); }
    }

    public bool IsBasicSelectionMode
    {
        get
        {
            if (m_mode == ToolModeT.Build && SubMode == ToolSubModeT.Select)
            {
                return true;
            }
            return false;
        }
    }

    public bool ShowConnectivity { get { return m_mode == ToolModeT.Conn; } }

    /// <summary>
    /// Tools are cancelled before the new one starts, so the previous tool never stays active
    /// alongside the new one.
    /// </summary>
    private void SetSubMode(ToolSubModeT subMode)
    {
        if (m_subMode == subMode) return;
        m_subMode = subMode;
        ClearTools();
        if (IsSubModeHavingOwnManager(subMode))
        {
            StartOwnTool();
        }
        if (!IsSelectionMode)
        {
            SelectionManager.Instance.ClearSelection();
        }

        if (onSubModeChanged != null)
        {
            onSubModeChanged();
        }
    }

    /// <summary>
    /// Returns null when either the mode or the sub-mode has no entry.
    /// </summary>
    public string GetDetail(ToolModeT mode, ToolSubModeT subMode)
    {
        Dictionary<ToolSubModeT, string> subModeDic;
        string detail;
        if (m_detailDic.TryGetValue(mode, out subModeDic)
        && subModeDic.TryGetValue(subMode, out detail))
        {
            return detail;
        }
        return null;
    }

    /// <summary>
    /// The detail must not be null because it is lowercased first. Setting a value equal to the
    /// stored one returns before any event or restart. Otherwise the change is announced, all tools
    /// are cancelled, and the tool is restarted only when the pair is current and has its own
    /// manager.
    /// </summary>
    public void SetDetail(ToolModeT mode, ToolSubModeT subMode, string detail)
    {
        detail = detail.ToLower();

        Dictionary<ToolSubModeT, string> subModeDic;
        if (!m_detailDic.TryGetValue(mode, out subModeDic))
        {
            subModeDic = new Dictionary<ToolSubModeT, string>();
            m_detailDic.Add(mode, subModeDic);
        }

        string oldDetail;
        if (subModeDic.TryGetValue(subMode, out oldDetail))
        {
            if (oldDetail == detail) return;

            subModeDic[subMode] = detail;
        }
        else
        {
            subModeDic.Add(subMode, detail);
        }

        if (onDetailChanged != null)
        {
            onDetailChanged(mode, subMode);
        }

        ClearTools();
        if ((Mode == mode) && (SubMode == subMode) && IsSubModeHavingOwnManager(subMode))
        {
            StartOwnTool();
        }
    }

    /// <summary>
    /// Drops every stored detail, so GetDetail returns null for all pairs afterwards.
    /// </summary>
    public void Load()
    {
        m_detailDic.Clear();
    }

    public void Flush()
    {
    }

    /// <summary>
    /// Every tool manager is cancelled. A dragged part is cleared only when it belongs to a
    /// different mode or sub-mode, so a drag started by the current tool survives, and the repeat
    /// drag is cancelled only while it is active.
    /// </summary>
    public void ClearTools()
    {
        DrawBrickManager.Instance.Cancel();
        DrawBottomManager.Instance.Cancel();
        DrawEtcManager.CancelAll();
        EraseBrickManager.Instance.Cancel();
        EraseTextureManager.Instance.Cancel();
        EraseLineManager.Instance.Cancel();
        PunchManager.Instance.Cancel();
        ImportScaleManager.Instance.Cancel();
        DecalManager.Instance.Cancel();
        TriangleSelectManager.Instance.Cancel();
        if (DragPart.DraggingDragPart != null)
        {
            if (Mode != DragPart.DraggingDragPart.ToolMode || SubMode != DragPart.DraggingDragPart.ToolSubMode)
            {
                DragPart.Clear();
            }
        }
        if (DragRepeatManager.Instance.IsDragging)
        {
            DragRepeatManager.Instance.Cancel();
        }
    }

    public bool IsBaseState()
    {
        ToolBase toolBase = GetToolBase();
        // Having no tool for the pair also counts as the base state.
        return toolBase == null || toolBase.IsBaseState;
    }

    public void StartOwnTool()
    {
        ToolBase toolBase = GetToolBase();
        if (toolBase != null)
        {
            toolBase.StartTool();
        }
    }

    /// <summary>
    /// Triangle counts as a selection sub-mode even though it also has its own manager, so entering
    /// it keeps the selection.
    /// </summary>
    public bool IsSelectionMode
    {
        get
        {
            if (SubMode == ToolSubModeT.Select
                || SubMode == ToolSubModeT.Element
                || SubMode == ToolSubModeT.Primitive
                || SubMode == ToolSubModeT.Triangle)
            {
                return true;
            }
            return false;
        }
    }

    public bool IsHavingOwnManager
    {
        get { return IsSubModeHavingOwnManager(SubMode); }
    }

    /// <summary>
    /// Every sub-mode except Select and Element is handled by its own ToolBase.
    /// </summary>
    public bool IsSubModeHavingOwnManager(ToolSubModeT subMode)
    {
        return (subMode != ToolSubModeT.Select && subMode != ToolSubModeT.Element);
    }

    /// <summary>
    /// Connectivity models are checked directly. In the Element sub-mode other models must be
    /// groups whose whole subtree passes; otherwise any connectivity group qualifies.
    /// </summary>
    public bool IsSelectableInConnMode(PEModel model)
    {
        if (model.IsConnectivity)
        {
            return IsSelectable(model as PEModelConnectivity);
        }
        if (SubMode == ToolSubModeT.Element)
            return IsSelectableConnectivityGroup(model);

        return model.IsConnectivityGroup;
    }

    /// <summary>
    /// Recursive: a model with a mesh fails, every child must pass, and a model with no children
    /// passes.
    /// </summary>
    public bool IsSelectableConnectivityGroup(PEModel model)
    {
        if (model.HasMesh)
        {
            return false;
        }
        foreach (PEPart child in model.ChildList)
        {
            if (child.Model.IsConnectivity)
            {
                if (!IsSelectable(child.Model as PEModelConnectivity))
                    return false;
            }
            else
            {
                if (!IsSelectableConnectivityGroup(child.Model))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only the Element sub-mode filters by type: an empty detail or "stud" allows Stud,
    /// "bottomtube" allows Hole, and any other detail allows every type except Stud and Hole.
    /// </summary>
    public bool IsSelectable(PEModelConnectivity connModel)
    {
        if (connModel == null)
        {
            return false;
        }
        if (SubMode != ToolSubModeT.Element)
        {
            return true;
        }
        PhysicalT connType = connModel.Connectivity.ConnType;
        string detail = Detail;
        if (string.IsNullOrEmpty(detail))
        {
            return connType == PhysicalT.Stud;
        }
        else if (detail == PEModel.ModelTypeT.Stud.ToString().ToLower())
        {
            return connType == PhysicalT.Stud;
        }
        else if (detail == PEModel.ModelTypeT.BottomTube.ToString().ToLower())
        {
            return connType == PhysicalT.Hole;
        }
        else
        {
            return (connType != PhysicalT.Stud && connType != PhysicalT.Hole);
        }
    }

    /// <summary>
    /// Compares the lowercased enum name with the detail, for example Stud against "stud" gives
    /// true; an empty detail allows only Stud.
    /// </summary>
    public bool IsSelectable(PEModel.ModelTypeT modelType)
    {
        if (SubMode != ToolSubModeT.Element)
        {
            return true;
        }
        string detail = Detail;
        if (string.IsNullOrEmpty(detail))
        {
            return modelType == PEModel.ModelTypeT.Stud;
        }
        if (modelType.ToString().ToLower() == detail)
        {
            return true;
        }
        return false;
    }

    public ToolBase GetToolBase()
    {
        return GetToolBase(Mode, SubMode);
    }

    /// <summary>
    /// Build sub-modes with dedicated tools map to their singletons; every other pair, including
    /// all modes other than Build, goes to DrawEtcManager.
    /// </summary>
    public ToolBase GetToolBase(ToolModeT mainMode, ToolSubModeT subMode)
    {
        if (mainMode == ToolModeT.Build)
        {
            switch (subMode)
            {
                case ToolSubModeT.Brick: return DrawBrickManager.Instance;
                case ToolSubModeT.Bottom: return DrawBottomManager.Instance;
                case ToolSubModeT.Hole: return PunchManager.Instance;
                case ToolSubModeT.Eraser: return EraseBrickManager.Instance;
                case ToolSubModeT.LineEraser: return EraseLineManager.Instance;
                case ToolSubModeT.TextureEraser: return EraseTextureManager.Instance;
                case ToolSubModeT.Triangle: return TriangleSelectManager.Instance;
                default: return DrawEtcManager.Instance(mainMode, subMode);
            }
        }
        return DrawEtcManager.Instance(mainMode, subMode);
    }
}
