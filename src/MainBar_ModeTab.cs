/*
 * Keeps a two-tab control and the tool manager's edit mode in step in both directions. Tab 0 means
 * shape mode and any other index means connectivity mode. Picking a tab sets the mode, and a mode
 * change from elsewhere selects the matching tab. The early returns in OnTabActivated stop the two
 * handlers from feeding each other once the mode already matches.
 */
using UnityEngine;

public class MainBar_ModeTab : MonoBehaviour
{
    public static MainBar_ModeTab Current;

    private SBTabControl m_tab;

    void Start()
    {
        GetComponents();
        InitEventListener();

        // Called directly so the mode is forced to shape, matching tab 0, before any tab event
        // fires.
        OnTabActivated(0);

        Current = this;
    }

    private void GetComponents()
    {
        m_tab = transform.GetComponent<SBTabControl>();

        transform.Find("Shape").GetComponent<ToolBar_TooltipOnly>().TooltipStr = "Shape edit mode";
        transform.Find("Connectivity").GetComponent<ToolBar_TooltipOnly>().TooltipStr = "Connectivity edit mode";
    }

    public void ResetTab()
    {
        m_tab.SetActiveTab(0, true);
    }

    private void InitEventListener()
    {
        m_tab.onActived += OnTabActivated;

        ToolManager.Instance.onModeChanged += OnModeChange;
    }

    void OnModeChange()
    {
        if (ToolManager.Instance.Mode == ToolModeT.Shape)
            m_tab.SetActiveTab(0, true);
        else
            m_tab.SetActiveTab(1, true);
    }

    private void OnTabActivated(int index)
    {
        // Example: the mode is Conn and SetActiveTab(1) fires from OnModeChange, so the second
        // check returns without setting Mode again.
        if ((index == 0) && (ToolManager.Instance.Mode == ToolModeT.Shape))
            return;

        if ((index != 0) && (ToolManager.Instance.Mode == ToolModeT.Conn))
            return;

        if (index == 0)
        {
            ToolManager.Instance.Mode = ToolModeT.Shape;
        }
        else
        {
            ToolManager.Instance.Mode = ToolModeT.Conn;
        }
    }
}
