// Stand-in for the NGUI widget kit's UIDragResize; plain: its limits keep their values; resizing is layout and is not done.
using UnityEngine;

public class UIDragResize : MonoBehaviour
{
	public UIWidget.Pivot pivot = UIWidget.Pivot.BottomRight;
	public int minWidth = 100;
	public int minHeight = 100;
	public int maxWidth = 100000;
	public int maxHeight = 100000;
}
