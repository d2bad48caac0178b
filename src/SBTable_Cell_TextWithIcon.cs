using UnityEngine;

/// <summary>
/// A table cell showing its text beside an icon sprite named by the data; without a sprite
/// name the icon is hidden.
/// </summary>
public class SBTable_Cell_TextWithIcon : MonoBehaviour, SBTable_ICell
{
	private SBTable_CellData mCellData;

	/// <summary>
	/// Setting the data shows it at once, sized to the column.
	/// </summary>
	public SBTable_CellData CellData
	{
		get
		{
			return mCellData;
		}
		set
		{
			mCellData = value;
			Show();
		}
	}

	private void Show()
	{
		if (mCellData == null)
		{
			return;
		}
		UIWidget widget = GetComponent<UIWidget>();
		widget.width = mCellData.Width;
		widget.height = mCellData.Height;
		UILabel label = transform.Find("Label").GetComponent<UILabel>();
		label.text = mCellData.Text;
		label.alignment = mCellData.Alignment;
		UISprite icon = transform.Find("Icon").GetComponent<UISprite>();
		icon.spriteName = mCellData.SpriteName;
		icon.gameObject.SetActive(!string.IsNullOrEmpty(mCellData.SpriteName));
	}
}
