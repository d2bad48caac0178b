/*
 * Builds a menu entry with a label and an indicator sprite that can open a pop-up submenu. The
 * pop-up comes either from a named prefab or from a default prefab filled with one entry per item
 * in subItems. ShowChild places the new pop-up at a corner of this entry, then moves it under the
 * PanelForOverlay object and subscribes to its click events. init caches the child components and
 * decides whether the entry shows the submenu indicator or a trailing "..." for dialog entries.
 */
using System;
using UnityEngine;

[AddComponentMenu("SB/Menu Item Style4 : PopUpMenu with child")]
public class SBMenuItem_Style4 : SBMenuItem
{
	private UILabel mainTextLabel;

	private UISprite indicatorSprite;

	public Color BackgroundColor
	{
		set
		{
			base.transform.GetComponent<UIButton>().defaultColor = value;
		}
	}

	public string MainText
	{
		get
		{
			// Components are fetched lazily, so this works on a freshly instantiated entry before
			// its init has run, as ShowChild relies on.
			if (this.mainTextLabel == null)
				this.getComponents();
			return this.mainTextLabel.text;
		}
		set
		{
            if (this.mainTextLabel == null)
                this.getComponents();
            this.mainTextLabel.text = value;
        }
	}

	/// <summary>
	/// A non-null mChild means a pop-up already exists, so repeated calls create nothing new.
	/// </summary>
	public override void ShowChild()
	{
		if (this.mChild != null)
			return;
		SBPopUpList popUpList = null;
        // A named prefab takes priority; subItems are only used to build the list when no prefab
        // name is set.
        if (this.subPopUpListPreFabName == "")
        {
            if (this.subItems.Count == 0)
                return;
            this.mChild = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load(this.defaultPrefabName));
            popUpList = this.mChild.GetComponent<SBPopUpList>();
            int width = this.transform.GetComponent<UIWidget>().width;
            // Gives the pop-up the same width as this entry, so the entries built below line up
            // with it.
            popUpList.mWidth = width;
            foreach (SBMenuItemInfo subItem in this.subItems)
            {
                GameObject entryObject = null;
                if (subItem.IsSeparator)
                {
                    entryObject = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/PopUpList/Separator2"));
                    entryObject.GetComponent<UIWidget>().width = width;
                    entryObject.GetComponent<UIWidget>().depth = 101;
                }
                else
                {
                    entryObject = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/PopUpList/MenuItem_Style4"));
                    SBMenuItem_Style4 menuItem = entryObject.GetComponent<SBMenuItem_Style4>();
                    menuItem.OriginalText = subItem.Text;
                    menuItem.MainText = subItem.Text;
                    entryObject.name = subItem.Text;
                    entryObject.GetComponent<UIWidget>().width = width;
                }
                // The FlowLayout container may be the pop-up's first child or that child's first
                // child; an entry matching neither is left unparented.
                if (this.mChild.transform.GetChild(0).name == "FlowLayout")
                    entryObject.transform.SetParent(this.mChild.transform.GetChild(0));
                else if (this.mChild.transform.GetChild(0).GetChild(0) != null && this.mChild.transform.GetChild(0).GetChild(0).name == "FlowLayout")
                    entryObject.transform.SetParent(this.mChild.transform.GetChild(0).GetChild(0));
                entryObject.transform.localScale = Vector3.one;
            }
            // Lays the new entries out once, after all of them are attached.
            this.mChild.GetComponentInChildren<UIFlow>().Reposition();
        }
        else
        {
            this.mChild = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load(this.subPopUpListPreFabName));
            popUpList = this.mChild.GetComponent<SBPopUpList>();
        }
        UIWidget itemWidget = this.transform.GetComponent<UIWidget>();
        // Parenting to this entry first makes the corner offset below a local position. The
        // SetParent to PanelForOverlay keeps the world position, so the pop-up stays at that
        // corner. NGUI orders localCorners as bottom-left, top-left, top-right, bottom-right.
        this.mChild.transform.SetParent(this.transform);
        this.mChild.transform.localScale = Vector3.one;
        if (this.position == SBMenuItem.Position.RightBottom)
            this.mChild.transform.localPosition = itemWidget.localCorners[3];
        else if (this.position == SBMenuItem.Position.LeftTop)
            this.mChild.transform.localPosition = itemWidget.localCorners[2];
        else if (this.position == SBMenuItem.Position.LeftBottom)
            this.mChild.transform.localPosition = itemWidget.localCorners[0];
        this.mChild.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        popUpList.onClickItem += new SBPopUpList.SBMenuItemDelegate(this.OnClickSubItem);
        popUpList.onClickItemWithHistory += new SBPopUpList.SBMenuItemListDelegate(this.OnClickSubItemWithHistory);
    }

	public override void enable()
	{
        foreach (UIWidget uiLabel in this.GetComponentsInChildren<UILabel>())
            uiLabel.color = Color.black;
        // The indicator colour that disable greys out is not restored here.
        this.GetComponent<BoxCollider>().enabled = true;
    }

	public override void disable()
	{
		foreach (UIWidget uiLabel in GetComponentsInChildren<UILabel>())
		{
            uiLabel.color = Color.gray;
        }
        this.GetComponent<BoxCollider>().enabled = false;
        this.transform.Find("Indicator").GetComponent<UISprite>().color = Color.gray;
	}

	public override void init()
	{
		getComponents();
		// The original text is captured only once. If init runs again, the label is rebuilt from
		// it rather than gaining a second "...". For example, "Save" stays "Save...".
		if (this.originalText == null)
			this.originalText = this.mainTextLabel.text;
        if (this.subPopUpListPreFabName != "" || this.subItems.Count != 0)
        {
            this.indicatorSprite.gameObject.SetActive(true);
            this.hasChild = true;
        }
        else if (this.isOpenDialog)
            this.mainTextLabel.text = this.originalText + "...";
	}

	private void getComponents()
	{
		this.mainTextLabel = this.transform.Find("Text").GetComponent<UILabel>();
		this.indicatorSprite = this.transform.Find("Indicator").GetComponent<UISprite>();
	}
}
