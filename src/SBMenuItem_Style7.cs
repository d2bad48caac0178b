/*
 * A menubar menu item variant whose init override does nothing.
 */
using UnityEngine;

[AddComponentMenu("SB/Menu Item Style7 : Menubar Menu")]
public class SBMenuItem_Style7 : SBMenuItem {
	public override void init()
	{
	}
}
