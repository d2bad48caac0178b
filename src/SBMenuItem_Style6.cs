/*
 * Builds a menu-bar entry with an icon, a text label, a shortcut label and a submenu indicator,
 * and can open a pop-up submenu. The pop-up comes from a named prefab or is built from subItems as
 * Style6 entries, then positioned and hooked up the same way as in the Style4 item. init decides
 * whether the entry has children and shows the indicator and the shortcut text accordingly. enable
 * and disable recolour the labels and toggle the collider, and they remember whether the indicator
 * should reappear.
 */
using System;
using UnityEngine;

[AddComponentMenu("SB/Menu Item Style6 : Menubar MenuItem")]
public class SBMenuItem_Style6 : SBMenuItem
{
	private UISprite iconSprite;

	private UILabel textLabel;

	private UILabel shortCutTextLabel;

	private UISprite submenuIndicatorSprite;

	/// <summary>
	/// Records the last flag passed to showSubMenuIndicator, so that enable only brings the
	/// indicator back on entries that have a submenu.
	/// </summary>
	private bool isShowSubMenuIndicator;

	public string value;

    /// <summary>
    /// Text passed to UITooltip by OnTooltip; a null or empty value shows no tooltip.
    /// </summary>
    public string m_tooltipStr;
    /// <summary>
    /// The setter writes the label immediately, so isOpenDialog must already be set for the "..."
    /// suffix to appear. ShowChild sets it before assigning this property.
    /// </summary>
    public override string OriginalText
	{
		get
		{
			return this.originalText;
		}
		set
		{
			if (this.textLabel == null)
				this.getChildComponents();
			this.originalText = value;
            if (this.isOpenDialog)
                this.textLabel.text = this.originalText + "...";
            else
                this.textLabel.text = this.originalText;
        }
	}

	public void showIcon(bool flag)
	{
        if (this.iconSprite == null)
            this.getChildComponents();
        if (flag)
            this.iconSprite.gameObject.SetActive(true);
        else
            this.iconSprite.gameObject.SetActive(false);
	}

	public void showSubMenuIndicator(bool flag)
	{
        // Checking iconSprite stands for all four cached components, since getChildComponents
        // fills them together.
        if (this.iconSprite == null)
            this.getChildComponents();
        if (flag)
            this.submenuIndicatorSprite.gameObject.SetActive(true);
        else
            this.submenuIndicatorSprite.gameObject.SetActive(false);
        this.isShowSubMenuIndicator = flag;
	}

	public void showShortCutKey(bool flag)
	{
        if (this.iconSprite == null)
            this.getChildComponents();

        // The flag is not read; the label always receives shortCutKey, so an empty key leaves the
        // shortcut label empty.
        this.shortCutTextLabel.text = this.shortCutKey;
	}

	public override void enable()
	{
        foreach (UIWidget componentsInChild in this.GetComponentsInChildren<UILabel>())
        componentsInChild.color = Color.white;
        this.GetComponent<BoxCollider>().enabled = true;
        // Entries without a submenu keep their indicator hidden when re-enabled.
        if (!this.isShowSubMenuIndicator)
            return;
        this.submenuIndicatorSprite.gameObject.SetActive(true);
    }

	public override void disable()
	{
        foreach (UIWidget componentsInChild in this.GetComponentsInChildren<UILabel>())
            componentsInChild.color = Color.gray;
        this.GetComponent<BoxCollider>().enabled = false;
        if (!this.isShowSubMenuIndicator)
            return;
        this.submenuIndicatorSprite.gameObject.SetActive(false);
    }

    public void setShortCutkey(string key)
    {
    }

	public override void ShowChild()
	{
		if (this.mChild != null)
			return;
		// The prefab name wins over subItems. With neither set, no pop-up is created and the
		// method returns before any positioning.
		if (this.subPopUpListPreFabName != "")
			this.mChild = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load(this.subPopUpListPreFabName));
		else if (this.subItems.Count != 0)
		{
			this.mChild = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load(this.defaultPrefabName));
			int width = this.transform.GetComponent<UIWidget>().width;

			foreach (SBMenuItemInfo subItem in this.subItems)
			{
				GameObject itemGo = null;
				if (subItem.IsSeparator)
				{
					itemGo = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/PopUpList/Separator"));
                    itemGo.GetComponent<UIWidget>().width = width;               
                    itemGo.GetComponent<UIWidget>().depth = 101;
				}
				else
				{
					itemGo = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/PopUpList/MenuItem_Style6"));
					itemGo.transform.Find("Text").GetComponent<UILabel>().text = subItem.Text;
					itemGo.name = subItem.Text;
					itemGo.GetComponent<UIWidget>().width = width;
					if (subItem.IsOpenWindow)
					{
						itemGo.GetComponent<SBMenuItem_Style6>().isOpenDialog = true;
						// Both branches assign OriginalText after the label text set above, so the
						// final label includes "..." for dialog entries.
						itemGo.GetComponent<SBMenuItem_Style6>().OriginalText = subItem.Text;
					}
					else
						itemGo.GetComponent<SBMenuItem_Style6>().OriginalText = subItem.Text;
					if (subItem.IsDisabled)
						itemGo.GetComponent<SBMenuItem_Style6>().IsDisable = true;
					itemGo.GetComponent<SBMenuItem_Style6>().mValue = subItem.Value;
				}
				// Same lookup as in the Style4 item: the FlowLayout is the pop-up's first child or
				// its first grandchild.
				if (this.mChild.transform.GetChild(0).name == "FlowLayout")
					itemGo.transform.SetParent(this.mChild.transform.GetChild(0));
				else if (this.mChild.transform.GetChild(0).GetChild(0) != null && this.mChild.transform.GetChild(0).GetChild(0).name == "FlowLayout")
					itemGo.transform.SetParent(this.mChild.transform.GetChild(0).GetChild(0));
				itemGo.transform.localScale = Vector3.one;
			}
			this.mChild.GetComponentInChildren<UIFlow>().Reposition();
		}
		else
			return;
		UIWidget widget = this.transform.GetComponent<UIWidget>();
		// Temporary parenting to this entry turns the chosen corner into a local position. Moving
		// the pop-up under PanelForOverlay then keeps that world position.
		this.mChild.transform.SetParent(this.transform);
		this.mChild.transform.localScale = Vector3.one;
		if (this.position == SBMenuItem.Position.RightBottom)
			this.mChild.transform.localPosition = widget.localCorners[3];
        else if (this.position == SBMenuItem.Position.LeftTop)
            this.mChild.transform.localPosition = widget.localCorners[2];
        else if (this.position == SBMenuItem.Position.LeftBottom)
            this.mChild.transform.localPosition = widget.localCorners[0];
        this.mChild.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        // The SBPopUpList is read here so it is found for both the prefab path and the built list.
        SBPopUpList popUpList = this.mChild.GetComponent<SBPopUpList>();
        popUpList.onClickItem += new SBPopUpList.SBMenuItemDelegate(this.OnClickSubItem);
        popUpList.onClickItemWithHistory += new SBPopUpList.SBMenuItemListDelegate(this.OnClickSubItemWithHistory);
	}

	private void getChildComponents()
	{
		this.iconSprite = this.transform.Find("Icon").GetComponent<UISprite>();
		this.textLabel = this.transform.Find("Text").GetComponent<UILabel>();
		this.shortCutTextLabel = this.transform.Find("ShortCutText").GetComponent<UILabel>();
		this.submenuIndicatorSprite = this.transform.Find("SubMenuIndicator").GetComponent<UISprite>();
	}

	public override void init()
	{
		this.getChildComponents();

        if (this.originalText == null)
            this.originalText = this.textLabel.text;

        // A dialog entry with children gets no "..." suffix, because the submenu branch is taken
        // first.
        if (this.subPopUpListPreFabName != "" || this.subItems.Count != 0)
            this.hasChild = true;
        else if (this.isOpenDialog)
            this.textLabel.text = this.originalText + "...";

        this.showSubMenuIndicator(this.hasChild);
        if (this.shortCutKey != null && !this.shortCutKey.Equals(""))
            this.showShortCutKey(true);
        else
            this.showShortCutKey(false);
        // disable runs after showSubMenuIndicator, so a disabled entry with a submenu ends up with
        // its indicator hidden and its labels grey.
        if (isDisable)
            disable();
	}

    /// <summary>
    /// Only showing is handled. A call with isShow false, or with no tooltip text, returns without
    /// doing anything.
    /// </summary>
    void OnTooltip(bool isShow)
    {
        if (!isShow || string.IsNullOrEmpty(this.m_tooltipStr))
            return;
        UITooltip.Show(this.m_tooltipStr);
    }
}
