using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An entry of a menu or pop-up list. A click on an enabled entry raises onClickItem and, for an
/// entry without children, onClickItemWithHistory with the path of entries down to it; a hover
/// raises onHoverItem, which the list uses to open the entry's child list. Clicks on the child
/// list's entries are passed on through this entry's own events.
/// </summary>
[AddComponentMenu("SB/Menu Item")]
public class SBMenuItem : MonoBehaviour
{
	/// <summary>
	/// Where the child list opens against this entry's corners.
	/// </summary>
	public enum Position
	{
		// At the top-right corner, beside the entry.
		LeftTop,
		// At the bottom-left corner, under the entry.
		LeftBottom,
		// At the bottom-right corner.
		RightBottom,
	}

	public delegate void SBMenuItemDelegate(SBMenuItem item);

	public delegate void SBMenuItemListDelegate(List<SBMenuItem> itemHistory);

	public delegate void SBMenuItemHoverDelegate(SBMenuItem item, bool isOver);

	public SBMenuItemDelegate onClickItem;

	public SBMenuItemListDelegate onClickItemWithHistory;

	public SBMenuItemHoverDelegate onHoverItem;

	public Position position = Position.LeftTop;

	/// <summary>
	/// The entry opens a dialog, so its text is shown with "...".
	/// </summary>
	public bool isOpenDialog;

	/// <summary>
	/// The child list's prefab; when empty the child list is built from subItems.
	/// </summary>
	public string subPopUpListPreFabName = "";

	public string defaultPrefabName = "Prefabs/PopUpList/PopUpList";

	public List<SBMenuItemInfo> subItems = new List<SBMenuItemInfo>();

	public string shortCutKey = "";

	public string spriteName = "";

	/// <summary>
	/// The value the entry carries, e.g. the path of a recent file.
	/// </summary>
	public string mValue;

	/// <summary>
	/// The entry's text without the "..." a dialog entry shows; null until read from the label.
	/// </summary>
	protected string originalText;

	protected bool isDisable;

	protected bool hasChild;

	protected GameObject mChild;

	public virtual string OriginalText
	{
		get
		{
			return originalText;
		}
		set
		{
			originalText = value;
		}
	}

	public bool HasChild
	{
		get
		{
			return hasChild;
		}
	}

	public bool isExpandingChild
	{
		get
		{
			return mChild != null;
		}
	}

	public string SpriteName
	{
		get
		{
			return spriteName;
		}
	}

	/// <summary>
	/// Setting it enables or disables the entry. Read back, it is whether the entry is disabled now:
	/// its collider, which enable and disable switch, is off.
	/// </summary>
	public bool IsDisable
	{
		get
		{
			Collider col;
			if (TryGetComponent<Collider>(out col))
			{
				return !col.enabled;
			}
			return isDisable;
		}
		set
		{
			isDisable = value;
			if (value)
			{
				disable();
			}
			else
			{
				enable();
			}
		}
	}

	/// <summary>
	/// Sets the entry up from its children; the entry styles read their own labels.
	/// </summary>
	public virtual void init()
	{
		if (originalText == null)
		{
			UILabel label = GetComponentInChildren<UILabel>();
			if (label != null)
			{
				originalText = label.text;
			}
		}
		if (subPopUpListPreFabName != "")
		{
			hasChild = true;
		}
		if (isDisable)
		{
			disable();
		}
	}

	/// <summary>
	/// Turning the collider back on is what makes the entry clickable again.
	/// </summary>
	public virtual void enable()
	{
		isDisable = false;
		SetColliderEnabled(true);
	}

	public virtual void disable()
	{
		isDisable = true;
		SetColliderEnabled(false);
		HideChild();
	}

	private void SetColliderEnabled(bool value)
	{
		BoxCollider col = GetComponent<BoxCollider>();
		if (col != null)
		{
			col.enabled = value;
		}
	}

	/// <summary>
	/// Opens the child list from subPopUpListPreFabName; the entry styles with sub-lists also build
	/// it from subItems.
	/// </summary>
	public virtual void ShowChild()
	{
		if (mChild != null || string.IsNullOrEmpty(subPopUpListPreFabName))
		{
			return;
		}
		mChild = Object.Instantiate(Resources.Load(subPopUpListPreFabName)) as GameObject;
		if (mChild == null)
		{
			return;
		}
		UIWidget widget = GetComponent<UIWidget>();
		mChild.transform.SetParent(transform);
		mChild.transform.localScale = Vector3.one;
		if (position == Position.RightBottom)
		{
			mChild.transform.localPosition = widget.localCorners[3];
		}
		else if (position == Position.LeftTop)
		{
			mChild.transform.localPosition = widget.localCorners[2];
		}
		else if (position == Position.LeftBottom)
		{
			mChild.transform.localPosition = widget.localCorners[0];
		}
		GameObject overlay = GameObject.Find("PanelForOverlay");
		if (overlay != null)
		{
			mChild.transform.SetParent(overlay.transform);
		}
		SBPopUpList list = mChild.GetComponent<SBPopUpList>();
		if (list != null)
		{
			list.onClickItem += OnClickSubItem;
			list.onClickItemWithHistory += OnClickSubItemWithHistory;
		}
	}

	/// <summary>
	/// Closes the child list; the entries in it close their own child lists as they go.
	/// </summary>
	public void HideChild()
	{
		if (mChild != null)
		{
			Object.Destroy(mChild);
		}
		mChild = null;
	}

	protected void OnClickSubItem(SBMenuItem item)
	{
		if (onClickItem != null)
		{
			onClickItem(item);
		}
	}

	/// <summary>
	/// The path grows by this entry at its front, so it runs from the top entry down to the one
	/// clicked.
	/// </summary>
	protected void OnClickSubItemWithHistory(List<SBMenuItem> itemHistory)
	{
		List<SBMenuItem> history = new List<SBMenuItem>();
		history.Add(this);
		if (itemHistory != null)
		{
			history.AddRange(itemHistory);
		}
		if (onClickItemWithHistory != null)
		{
			onClickItemWithHistory(history);
		}
	}

	/// <summary>
	/// A click on an entry with children opens them; it still raises onClickItem, which the lists
	/// ignore for such entries, but no history, since nothing was chosen.
	/// </summary>
	protected virtual void OnClick()
	{
		if (IsDisable)
		{
			return;
		}
		if (hasChild && !isExpandingChild)
		{
			ShowChild();
		}
		if (onClickItem != null)
		{
			onClickItem(this);
		}
		if (!hasChild && onClickItemWithHistory != null)
		{
			onClickItemWithHistory(new List<SBMenuItem> { this });
		}
	}

	protected virtual void OnHover(bool isOver)
	{
		if (isOver && IsDisable)
		{
			return;
		}
		if (onHoverItem != null)
		{
			onHoverItem(this, isOver);
		}
	}

	protected virtual void Start()
	{
		init();
	}

	protected virtual void OnDestroy()
	{
		HideChild();
	}
}
