/*
 * Keeps one entry of three parallel lists (tab buttons, content objects, sub-content objects)
 * active at a time. Awake binds each button's click to OnClickTab, which looks up the clicked
 * button's index and passes it to SetActiveTab. SetActiveTab shows the matching content, hides the
 * rest, styles the buttons and reports the index through onActived. The lists may differ in
 * length, so each index is checked against each list before use.
 */
using System.Collections.Generic;
using UnityEngine;

public class SBTabControl : MonoBehaviour
{
  /// <summary>
  /// Matched by index with m_ContentList and m_SubContentList: entry i of each list belongs to the
  /// same tab.
  /// </summary>
  public List<SBButton> m_tabButtonList = new List<SBButton>();
  public List<GameObject> m_ContentList = new List<GameObject>();
  public List<GameObject> m_SubContentList = new List<GameObject>();
  public SBTabControl.IntDelegate onActived;
  /// <summary>
  /// When true, the active tab's button is disabled rather than recolored; otherwise it gets its
  /// pressed color as its default color.
  /// </summary>
  public bool m_disablePressedTab;

  public int ActivedTabIndex { get; set; }

  private void OnClickTab(SBButton _btn)
  {
    // Starts at -1 so a button missing from the list selects no tab; SetActiveTab(-1) then hides
    // every content object and restores every button.
    this.ActivedTabIndex = -1;
    for (int index = 0; index < this.m_tabButtonList.Count; ++index)
    {
      if (_btn == this.m_tabButtonList[index])
        this.ActivedTabIndex = index;
    }
    this.SetActiveTab(this.ActivedTabIndex, true);
  }

  public void ConfigTabControl()
  {
    foreach (SBButton tabButton in this.m_tabButtonList)
    {
      // One delegate per button, with its single parameter bound to that button, so OnClickTab
      // receives the button that was clicked.
      EventDelegate clickDelegate = new EventDelegate(this, "OnClickTab");
      EventDelegate.Parameter parameter = new EventDelegate.Parameter();
      parameter.obj = tabButton;
      parameter.expectedType = tabButton.GetType();
      clickDelegate.parameters[0] = parameter;
      EventDelegate.Add(tabButton.onClick, clickDelegate);
    }
  }

  public void SetActiveTab(int index, bool NotifyEvent = true)
  {
    // Runs to the longer of the button and content lists; sub-content entries beyond both lengths
    // are not touched.
    for (int tabIndex = 0; tabIndex < this.m_tabButtonList.Count || tabIndex < this.m_ContentList.Count; ++tabIndex)
    {
      if (tabIndex == index)
      {
        if (tabIndex < this.m_ContentList.Count)
          this.m_ContentList[tabIndex].SetActive(true);
        if (tabIndex < this.m_SubContentList.Count)
          this.m_SubContentList[tabIndex].SetActive(true);
        if (tabIndex < this.m_tabButtonList.Count)
        {
          if (this.m_disablePressedTab)
            this.m_tabButtonList[tabIndex].isEnabled = false;
          else
            this.m_tabButtonList[tabIndex].defaultColor = this.m_tabButtonList[tabIndex].pressed;
        }
        this.ActivedTabIndex = tabIndex;
      }
      else
      {
        if (tabIndex < this.m_ContentList.Count)
          this.m_ContentList[tabIndex].SetActive(false);
        if (tabIndex < this.m_SubContentList.Count)
          this.m_SubContentList[tabIndex].SetActive(false);
        if (tabIndex < this.m_tabButtonList.Count)
        {
          if (this.m_disablePressedTab)
            this.m_tabButtonList[tabIndex].isEnabled = true;
          else
            this.m_tabButtonList[tabIndex].defaultColor = this.m_tabButtonList[tabIndex].disabledColor;
        }
      }
    }
    // The callback runs only when it is set and NotifyEvent is true.
    if (this.onActived == null | !NotifyEvent)
      return;
    this.onActived(this.ActivedTabIndex);
  }

  private void Awake()
  {
    this.ActivedTabIndex = -1;
    // Click handlers are bound before tab 0 is selected and announced; with empty lists
    // ActivedTabIndex stays -1.
    this.ConfigTabControl();
    this.SetActiveTab(0, true);
  }

  public delegate void IntDelegate(int index);
}
