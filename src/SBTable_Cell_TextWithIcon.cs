using UnityEngine;

/// <summary>
/// A table cell showing its text beside an icon sprite named by the data; without a sprite
/// name the icon is hidden.
/// </summary>
public class SBTable_Cell_TextWithIcon : SBTable_Cell_Text
{
	protected override void Show()
	{
		base.Show();
		if (mCellData == null)
		{
			return;
		}
		UISprite icon = transform.Find("Icon").GetComponent<UISprite>();
		icon.spriteName = mCellData.SpriteName;
		icon.gameObject.SetActive(!string.IsNullOrEmpty(mCellData.SpriteName));
	}
}
