// Stand-in for the NGUI widget kit's UITable; plain: laying out its children is layout, so Reposition moves nothing.
using UnityEngine;

public class UITable : UIWidgetContainer
{
	public void Reposition()
	{
	}
}
