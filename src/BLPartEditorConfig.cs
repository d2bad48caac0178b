using UnityEngine;

public class BLPartEditorConfig : KeyValuePreferences
{
    enum PartEditorConfigTypeT
    {
        StudioAppPath,
        EasyModeCategory,
        HideDecoratedPart,
        OpenCreateNew,
        OpenWelcomeMain,
        ImportScale,
        ExportSelectedOnly,
        ExportInternalLDraw,
        ExportInternalConnectivity,
        ExportInternalCollider,
        LastCustomConnectivityId,
        LengthUnit,
        AlwaysAskConnLoad,
        AutoLoadConn,
        ShowExportSuccess,
    }

    public delegate void VoidDelegate();
    public event VoidDelegate onChangedCategoryType;
    public event VoidDelegate onChangedHideDecoratedPart;
    public event VoidDelegate onChangedLengthUnit;

    private bool m_useEasyModeCategory;
    private bool m_hideDecoratedPart = true;
    private bool m_openCreateNew = true;
    private bool m_openWelcomeMain = true;

    private float m_importScale;
    private int m_lastCustomConnectivityId;

    private bool m_exportSelectedOnly;
    private bool m_exportInternalLDraw;
    private bool m_exportInternalConnectivity;
    private bool m_exportInternalCollider;

    private string m_studioAppPath;

    private LengthUnitT m_lengthUnit;

    private bool m_alwaysAskConnLoad;
    private bool m_autoConnLoad;

    private bool m_showExportSuccess;

    public bool ExportSelectedOnly
    {
        get { return m_exportSelectedOnly; }
        set
        {
            m_exportSelectedOnly = value;
        }
    }

    public bool ExportInternalLDraw
    {
        get { return m_exportInternalLDraw; }
        set
        {
            m_exportInternalLDraw = value;
        }
    }

    public bool ExportInternalConnectivity
    {
        get { return m_exportInternalConnectivity; }
        set
        {
            m_exportInternalConnectivity = value;
        }
    }

    public bool ExportInternalCollider
    {
        get { return m_exportInternalCollider; }
        set
        {
            m_exportInternalCollider = value;
        }
    }

    public float ImportScale
    {
        get { return m_importScale; }
        set
        {
            m_importScale = value;
        }
    }

    /// <summary>
    /// Not loaded or saved, so it lasts only for the current session.
    /// </summary>
    public bool IsCrashed
    {
        get;
        set;
    }

    /// <summary>
    /// Unlike most setters here, this one raises its event even when the value does not change.
    /// </summary>
    public bool IsEasyModeCategory
    {
        get { return m_useEasyModeCategory; }
        set
        {
            m_useEasyModeCategory = value;
            if (onChangedCategoryType != null)
            {
                onChangedCategoryType();
            }
        }
    }

    public bool IsHideDecoratedPart
    {
        // Always returns true regardless of the stored value; the setter still stores, raises its
        // event and the value is saved.
        get
        {
            return true; // 常に true 固定
        }
        set
        {
            if (m_hideDecoratedPart == value)
            {
                return;
            }
            m_hideDecoratedPart = value;
            if (onChangedHideDecoratedPart != null)
            {
                onChangedHideDecoratedPart();
            }
        }
    }

    public bool OpenCreateNew
    {
        get { return m_openCreateNew; }
        set
        {
            m_openCreateNew = value;
        }
    }

    public bool OpenWelcomeMain
    {
        get { return m_openWelcomeMain; }
        set
        {
            m_openWelcomeMain = value;
        }
    }

    public LengthUnitT LengthUnit
    {
        get { return m_lengthUnit; }
        set
        {
            if (m_lengthUnit == value)
            {
                return;
            }
            m_lengthUnit = value;
            if (onChangedLengthUnit != null)
            {
                onChangedLengthUnit();
            }
        }
    }

    public bool AlwaysAskConnLoad
    {
        get { return m_alwaysAskConnLoad; }
        set
        {
            m_alwaysAskConnLoad = value;
        }
    }

    public bool AutoConnLoad
    {
        get { return m_autoConnLoad; }
        set
        {
            m_autoConnLoad = value;
        }
    }

    public bool ShowExportSuccess
    {
        get { return m_showExportSuccess; }
        set
        {
            m_showExportSuccess = value;
        }
    }

    /// <summary>
    /// Custom IDs count down from -100 in steps of 2, so the first three calls return -100, -102
    /// and -104; any positive stored value, including the default 1000, restarts the sequence at
    /// -100.
    /// </summary>
    public int AssignCustomConnectivityID()
    {
        if (m_lastCustomConnectivityId > 0)
        {
            m_lastCustomConnectivityId = -100;
        }
        int ret = m_lastCustomConnectivityId;
        m_lastCustomConnectivityId -= 2;
        return ret;
    }

    public string StudioAppPath
    {
        get { return m_studioAppPath; }
        set
        {
            m_studioAppPath = value;
        }
    }

    public BLPartEditorConfig()
        : base("PartEditorConfig")
    {
        this.m_useEasyModeCategory = base.GetPlayerPrefBool(PartEditorConfigTypeT.EasyModeCategory.ToString(), true);
        this.m_hideDecoratedPart = base.GetPlayerPrefBool(PartEditorConfigTypeT.HideDecoratedPart.ToString(), true);
        this.m_openCreateNew = base.GetPlayerPrefBool(PartEditorConfigTypeT.OpenCreateNew.ToString(), true);
        this.m_openWelcomeMain = base.GetPlayerPrefBool(PartEditorConfigTypeT.OpenWelcomeMain.ToString(), true);
        this.m_importScale = base.GetPlayerPrefFloat(PartEditorConfigTypeT.ImportScale.ToString(), 1f);
        this.m_lastCustomConnectivityId = base.GetPlayerPrefInt(PartEditorConfigTypeT.LastCustomConnectivityId.ToString(), 1000);
        this.m_exportSelectedOnly = base.GetPlayerPrefBool(PartEditorConfigTypeT.ExportSelectedOnly.ToString(), true);
        this.m_exportInternalLDraw = base.GetPlayerPrefBool(PartEditorConfigTypeT.ExportInternalLDraw.ToString(), true);
        this.m_exportInternalConnectivity = base.GetPlayerPrefBool(PartEditorConfigTypeT.ExportInternalConnectivity.ToString(), true);
        this.m_exportInternalCollider = base.GetPlayerPrefBool(PartEditorConfigTypeT.ExportInternalCollider.ToString(), true);
        // The stored integer is cast straight to the enum, so an out-of-range value is kept as is.
        this.m_lengthUnit = (LengthUnitT)base.GetPlayerPrefInt(PartEditorConfigTypeT.LengthUnit.ToString(), 0);
        this.m_studioAppPath = base.GetPlayerPrefString(PartEditorConfigTypeT.StudioAppPath.ToString(), "");
        this.m_alwaysAskConnLoad = base.GetPlayerPrefBool(PartEditorConfigTypeT.AlwaysAskConnLoad.ToString(), true);
        this.m_autoConnLoad = base.GetPlayerPrefBool(PartEditorConfigTypeT.AutoLoadConn.ToString(), true);
        this.m_showExportSuccess = base.GetPlayerPrefBool(PartEditorConfigTypeT.ShowExportSuccess.ToString(), true);
    }

    public void Flush()
    {
        base.SetPlayerPrefBool(PartEditorConfigTypeT.EasyModeCategory.ToString(), this.m_useEasyModeCategory);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.HideDecoratedPart.ToString(), this.m_hideDecoratedPart);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.OpenCreateNew.ToString(), this.m_openCreateNew);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.OpenWelcomeMain.ToString(), this.m_openWelcomeMain);
        base.SetPlayerPrefFloat(PartEditorConfigTypeT.ImportScale.ToString(), this.m_importScale);
        base.SetPlayerPrefInt(PartEditorConfigTypeT.LastCustomConnectivityId.ToString(), this.m_lastCustomConnectivityId);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.ExportSelectedOnly.ToString(), this.m_exportSelectedOnly);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.ExportInternalLDraw.ToString(), this.m_exportInternalLDraw);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.ExportInternalConnectivity.ToString(), this.m_exportInternalConnectivity);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.ExportInternalCollider.ToString(), this.m_exportInternalCollider);
        base.SetPlayerPrefInt(PartEditorConfigTypeT.LengthUnit.ToString(), (int)this.m_lengthUnit);
        base.SetPlayerPrefString(PartEditorConfigTypeT.StudioAppPath.ToString(), this.m_studioAppPath);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.AlwaysAskConnLoad.ToString(), this.m_alwaysAskConnLoad);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.AutoLoadConn.ToString(), this.m_autoConnLoad);
        base.SetPlayerPrefBool(PartEditorConfigTypeT.ShowExportSuccess.ToString(), this.m_showExportSuccess);

        // Saving these settings also flushes the tool manager's state.
        ToolManager.Instance.Flush();
    }
}
