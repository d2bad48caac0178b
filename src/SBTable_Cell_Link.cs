using UnityEngine;

/// <summary>
/// A table cell showing its text as a link: a click opens the data's LinkUrl.
/// </summary>
public class SBTable_Cell_Link : SBTable_Cell_Text
{
	private void OnClick()
	{
		if (mCellData != null && !string.IsNullOrEmpty(mCellData.LinkUrl))
		{
			Application.OpenURL(mCellData.LinkUrl);
		}
	}
}
