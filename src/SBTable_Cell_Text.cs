using UnityEngine;

/// <summary>
/// A table cell showing its text, aligned as its column.
/// </summary>
public class SBTable_Cell_Text : MonoBehaviour, SBTable_ICell
{
	protected SBTable_CellData mCellData;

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

	protected virtual void Show()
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
	}
}
