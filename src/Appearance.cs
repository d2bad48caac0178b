using UnityEngine;

public class Appearance : KeyValuePreferences
{
    private enum AppearanceTypeT
    {
        BackGroundColor,
        RenderingQuality
    }

    public delegate void VoidDelegate();
    public VoidDelegate onBackGroundColorChanged;
    public VoidDelegate onBrickRenderingQualityChanged;

    private Color m_backGroundColor;
    private int m_brickRenderingQuality;

    public Color BackGroundColor
    {
        get { return m_backGroundColor; }
        set
        {
            if (value == m_backGroundColor)
            {
                return;
            }
            m_backGroundColor = value;
            if (onBackGroundColorChanged != null)
            {
                onBackGroundColorChanged();
            }
        }
    }

    public int RenderingQuality
    {
        get { return m_brickRenderingQuality; }
        set
        {
            if (m_brickRenderingQuality == value)
            {
                return;
            }
            m_brickRenderingQuality = value;
            if (onBrickRenderingQualityChanged != null)
            {
                onBrickRenderingQualityChanged();
            }
        }
    }

    public Appearance()
        : base("Appearance")
    {
        // The default colour is RGB 42, 45, 52 on a 0 to 255 scale.
        this.m_backGroundColor = base.GetPlayerPrefColor(AppearanceTypeT.BackGroundColor.ToString(), new Color(42f / 255f, 45f / 255f, 52f / 255f));
        this.m_brickRenderingQuality = base.GetPlayerPrefInt(AppearanceTypeT.RenderingQuality.ToString(), 4);
    }

    /// <summary>
    /// Property setters only change memory; values persist only when Flush is called.
    /// </summary>
    public void Flush()
    {
        base.SetPlayerPrefColor(AppearanceTypeT.BackGroundColor.ToString(), this.m_backGroundColor);
        base.SetPlayerPrefInt(AppearanceTypeT.RenderingQuality.ToString(), this.m_brickRenderingQuality);
    }
}
