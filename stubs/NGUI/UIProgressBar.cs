// Stand-in for the NGUI widget kit's UIProgressBar; plain: the value (0 to 1) is kept and, once the bar has started, a change runs the onChange delegates; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class UIProgressBar : UIWidgetContainer
{
	public List<EventDelegate> onChange = new List<EventDelegate>();

	float mValue = 1f;
	bool mStarted;

	public float value
	{
		get { return mValue; }
		set { Set(value, true); }
	}

	public void Set(float val, bool notify)
	{
		val = Mathf.Clamp(val, 0f, 1f);
		if (mValue == val)
			return;
		mValue = val;
		if (notify && mStarted)
			EventDelegate.Execute(onChange);
	}

	protected void Start()
	{
		mStarted = true;
	}
}
