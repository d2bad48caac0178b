// Stand-in for the NGUI widget kit's UIDragObject; plain: its settings keep their values; moving the dragged window is layout and is not done.
using UnityEngine;

public class UIDragObject : MonoBehaviour
{
	public bool restrictWithinPanel;

	UIRect mContentRect;
	UIPanel mPanelRegion;

	public UIRect contentRect
	{
		get { return mContentRect; }
		set { mContentRect = value; }
	}

	public UIPanel panelRegion
	{
		get { return mPanelRegion; }
		set { mPanelRegion = value; }
	}
}
