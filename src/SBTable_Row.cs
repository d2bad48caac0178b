using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A table row: holds its cells and reports clicks. A second click within DoubleClickTime of the
/// first also reports a double click.
/// </summary>
public class SBTable_Row : MonoBehaviour
{
	public delegate void SBTable_RowDelegate(SBTable_Row row);

	public const float DoubleClickTime = 0.3f;

	public SBTable_RowDelegate onClick;

	public SBTable_RowDelegate onDoubleClick;

	private List<SBTable_ICell> mCellList = new List<SBTable_ICell>();

	private float mLastClickTime = float.NegativeInfinity;

	public List<SBTable_ICell> CellList
	{
		get
		{
			return mCellList;
		}
	}

	private void OnClick()
	{
		if (onClick != null)
		{
			onClick(this);
		}
		if (Time.time - mLastClickTime < DoubleClickTime)
		{
			// A third quick click starts a new pair rather than making a second double click.
			mLastClickTime = float.NegativeInfinity;
			if (onDoubleClick != null)
			{
				onDoubleClick(this);
			}
		}
		else
		{
			mLastClickTime = Time.time;
		}
	}
}
