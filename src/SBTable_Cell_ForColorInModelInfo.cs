using UnityEngine;

/// <summary>
/// A model-information table cell for a colour: the colour's name beside its swatch sprite,
/// named by the data; without a sprite name the swatch is hidden.
/// </summary>
public class SBTable_Cell_ForColorInModelInfo : MonoBehaviour, SBTable_ICell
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
		UISprite swatch = transform.Find("Color").GetComponent<UISprite>();
		swatch.spriteName = mCellData.SpriteName;
		swatch.gameObject.SetActive(!string.IsNullOrEmpty(mCellData.SpriteName));
	}
}
