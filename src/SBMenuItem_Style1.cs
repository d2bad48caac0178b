using UnityEngine;

/// <summary>
/// A pop-up list entry with a text ("name"), an optional icon and a sub-list indicator.
/// </summary>
[AddComponentMenu("SB/Menu Item Style1 : PopUpList")]
public class SBMenuItem_Style1 : SBMenuItem
{
	private UILabel nameLabel;

	private UISprite iconSprite;

	private UISprite indicatorSprite;

	/// <summary>
	/// Setting the text also shows it, with "..." when the entry opens a dialog.
	/// </summary>
	public override string OriginalText
	{
		get
		{
			// Before init has run the label's text stands in, as a list may name the entry first.
			if (this.originalText == null)
			{
				if (this.nameLabel == null)
					this.getComponents();
				return this.nameLabel.text;
			}
			return this.originalText;
		}
		set
		{
			if (this.nameLabel == null)
				this.getComponents();
			this.originalText = value;
			if (this.isOpenDialog)
				this.nameLabel.text = this.originalText + "...";
			else
				this.nameLabel.text = this.originalText;
		}
	}

	/// <summary>
	/// Shows the icon with the given sprite, which also becomes the entry's SpriteName; hiding it
	/// keeps the sprite name.
	/// </summary>
	public void showIcon(bool flag, string iconSpriteName)
	{
		if (this.iconSprite == null)
			this.getComponents();
		if (flag)
		{
			if (!string.IsNullOrEmpty(iconSpriteName))
			{
				this.iconSprite.spriteName = iconSpriteName;
				this.spriteName = iconSpriteName;
			}
			this.iconSprite.gameObject.SetActive(true);
		}
		else
			this.iconSprite.gameObject.SetActive(false);
	}

	public void showIndicator(bool flag)
	{
		if (this.indicatorSprite == null)
			this.getComponents();
		this.indicatorSprite.gameObject.SetActive(flag);
	}

	public override void enable()
	{
		foreach (UILabel label in this.GetComponentsInChildren<UILabel>())
			label.color = Color.black;
		this.GetComponent<BoxCollider>().enabled = true;
		this.isDisable = false;
	}

	public override void disable()
	{
		foreach (UILabel label in this.GetComponentsInChildren<UILabel>())
			label.color = Color.gray;
		this.GetComponent<BoxCollider>().enabled = false;
		this.isDisable = true;
		this.HideChild();
	}

	public override void init()
	{
		this.getComponents();
		// The text is taken from the label only once, so a later "..." is not captured into it.
		if (this.originalText == null)
			this.originalText = this.nameLabel.text;
		if (this.subPopUpListPreFabName != "")
			this.hasChild = true;
		else if (this.isOpenDialog)
			this.nameLabel.text = this.originalText + "...";
		this.showIndicator(this.hasChild);
		if (this.isDisable)
			this.disable();
	}

	private void getComponents()
	{
		this.nameLabel = this.transform.Find("name").GetComponent<UILabel>();
		this.iconSprite = this.transform.Find("Icon").GetComponent<UISprite>();
		this.indicatorSprite = this.transform.Find("Indicator").GetComponent<UISprite>();
	}
}
