/// <summary>
/// A table column's header: its title, width, cell type and alignment. The table and its header
/// cell share one instance, so a width changed on the header reaches the column's cells.
/// </summary>
public class SBTable_CellHeaderData
{
	private string mText;
	private int mWidth;
	private SBTable.CellType mCellType = SBTable.CellType.Text;
	private NGUIText.Alignment mAlignment = NGUIText.Alignment.Center;

	public string Text
	{
		get
		{
			return mText;
		}
		set
		{
			mText = value;
		}
	}

	public int Width
	{
		get
		{
			return mWidth;
		}
		set
		{
			mWidth = value;
		}
	}

	public SBTable.CellType CellType
	{
		get
		{
			return mCellType;
		}
		set
		{
			mCellType = value;
		}
	}

	public NGUIText.Alignment Alignment
	{
		get
		{
			return mAlignment;
		}
		set
		{
			mAlignment = value;
		}
	}
}
