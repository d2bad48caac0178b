using UnityEngine;

/// <summary>
/// A model-information table cell for a colour: the colour's name beside its swatch sprite,
/// named by the data; without a sprite name the swatch is hidden.
/// </summary>
public class SBTable_Cell_ForColorInModelInfo : SBTable_Cell_Text
{
	protected override void Show()
	{
		base.Show();
		if (mCellData == null)
		{
			return;
		}
		UISprite swatch = transform.Find("Color").GetComponent<UISprite>();
		swatch.spriteName = mCellData.SpriteName;
		swatch.gameObject.SetActive(!string.IsNullOrEmpty(mCellData.SpriteName));
	}
}
