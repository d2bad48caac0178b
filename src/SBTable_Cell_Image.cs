using UnityEngine;

/// <summary>
/// A table cell showing its texture.
/// </summary>
public class SBTable_Cell_Image : MonoBehaviour, SBTable_ICell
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
		transform.Find("Texture").GetComponent<UITexture>().mainTexture = mCellData.Texture;
	}
}
