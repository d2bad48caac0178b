// Stand-in for the NGUI widget kit's UIToggle; plain: a click flips the value, a change runs the onChange delegates.
using System.Collections.Generic;
using UnityEngine;

public class UIToggle : UIWidgetContainer
{
	public List<EventDelegate> onChange = new List<EventDelegate>();

	bool mValue;

	public bool value
	{
		get { return mValue; }
		set { Set(value, true); }
	}

	public void Set(bool state, bool notify)
	{
		if (mValue == state)
			return;
		mValue = state;
		if (notify)
			EventDelegate.Execute(onChange);
	}

	void OnClick()
	{
		if (enabled)
			value = !value;
	}
}
