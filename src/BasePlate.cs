public class BasePlate : KeyValuePreferences
{
    private enum BasePlateTypeT
    {
        DefaultX,
        DefaultZ,
        AutoResizable,
        Cull,
    }
    public delegate void VoidDelegate();
    public VoidDelegate onChangedAutoResize;
    public VoidDelegate onChangedDefaultSize;
    public VoidDelegate onChangedCurrentBasePlateSizebyStud;
    public VoidDelegate onChangedCull;

    /// <summary>
    /// The initialisers are overwritten by the stored preferences in the constructor; the current
    /// size is never loaded or saved.
    /// </summary>
    private int m_defaultStudSizeX = 12;
    private int m_defaultStudSizeZ = 12;

    private int m_currentStudSizeX = 12;
    private int m_currentStudSizeZ = 12;

    private bool m_isAutoResizable = true;
    private bool m_cull = true;

    public int CurrentStudSizeX
    {
        get { return m_currentStudSizeX; }
        set
        {
            if (value == m_currentStudSizeX)
            {
                return;
            }
            m_currentStudSizeX = value;
            if (onChangedCurrentBasePlateSizebyStud != null)
            {
                onChangedCurrentBasePlateSizebyStud();
            }
        }
    }

    public int CurrentStudSizeZ
    {
        get { return m_currentStudSizeZ; }
        set
        {
            if (value == m_currentStudSizeZ)
            {
                return;
            }
            m_currentStudSizeZ = value;
            if (onChangedCurrentBasePlateSizebyStud != null)
            {
                onChangedCurrentBasePlateSizebyStud();
            }
        }
    }

    public bool IsAutoResizable
    {
        get { return m_isAutoResizable; }
        set
        {
            if (value == m_isAutoResizable)
            {
                return;
            }
            m_isAutoResizable = value;
            if (onChangedAutoResize != null)
            {
                onChangedAutoResize();
            }
        }
    }

    public int DefaultStudSizeX
    {
        get { return m_defaultStudSizeX; }
        set
        {
            if (value == m_defaultStudSizeX)
            {
                return;
            }
            // A zero width is stored as 1, but negative values pass through unchanged.
            if (value == 0)
            {
                m_defaultStudSizeX = 1;
            }
            else
            {
                m_defaultStudSizeX = value;
            }
            // The handler also fires when a zero request leaves the value at 1 unchanged.
            if (onChangedDefaultSize != null)
            {
                onChangedDefaultSize();
            }
        }
    }

    public int DefaultStudSizeZ
    {
        get { return m_defaultStudSizeZ; }
        set
        {
            if (value == m_defaultStudSizeZ)
            {
                return;
            }
            if (value == 0)
            {
                m_defaultStudSizeZ = 1;
            }
            else
            {
                m_defaultStudSizeZ = value;
            }
            if (onChangedDefaultSize != null)
            {
                onChangedDefaultSize();
            }
        }
    }

    public bool Cull
    {
        get { return m_cull; }
        set
        {
            if (m_cull == value)
            {
                return;
            }
            this.m_cull = value;
            if (onChangedCull != null)
            {
                onChangedCull();
            }
        }
    }

    public BasePlate()
        : base("BasePlate")
    {
        this.m_isAutoResizable = base.GetPlayerPrefBool(BasePlateTypeT.AutoResizable.ToString(), true);
        this.m_defaultStudSizeX = base.GetPlayerPrefInt(BasePlateTypeT.DefaultX.ToString(), 12);
        this.m_defaultStudSizeZ = base.GetPlayerPrefInt(BasePlateTypeT.DefaultZ.ToString(), 12);
        this.m_cull = base.GetPlayerPrefBool(BasePlateTypeT.Cull.ToString(), true);
    }

    /// <summary>
    /// Only the default size, auto-resize and cull flags are saved; the current stud size resets
    /// each session.
    /// </summary>
    public void Flush()
    {
        base.SetPlayerPrefBool(BasePlateTypeT.AutoResizable.ToString(), this.m_isAutoResizable);
        base.SetPlayerPrefInt(BasePlateTypeT.DefaultX.ToString(), this.m_defaultStudSizeX);
        base.SetPlayerPrefInt(BasePlateTypeT.DefaultZ.ToString(), this.m_defaultStudSizeZ);
        base.SetPlayerPrefBool(BasePlateTypeT.Cull.ToString(), this.m_cull);
    }
}
