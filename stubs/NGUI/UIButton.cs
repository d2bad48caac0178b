// Stand-in for the NGUI widget kit's UIButton; plain: a click runs its onClick delegates while it is enabled; colours keep their values.
using System.Collections.Generic;
using UnityEngine;

public class UIButton : UIWidgetContainer
{
	public List<EventDelegate> onClick = new List<EventDelegate>();

	Color mDefaultColor = Color.white;

	public Color defaultColor
	{
		get { return mDefaultColor; }
		set { mDefaultColor = value; }
	}

	void OnClick()
	{
		if (enabled)
			EventDelegate.Execute(onClick);
	}
}
