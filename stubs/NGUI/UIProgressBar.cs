// Stand-in for the NGUI widget kit's UIProgressBar; plain: the value (0 to 1) is kept and, once the bar has started, a change runs the onChange delegates; a drag on the bar moves the value with the pointer; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class UIProgressBar : UIWidgetContainer
{
	public List<EventDelegate> onChange = new List<EventDelegate>();

	float mValue = 1f;
	bool mStarted;
	// Where the pointer went down on the bar, and the value then.
	Vector2 mPressPos;
	float mPressValue;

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

	// As the kit's thumb follows the pointer: the value moves by the pointer's way along the bar (left to right, the
	// kit's default) over the bar's width, both in pixels as under the kit's pixel-perfect root (no layout here to
	// place the bar on the screen).
	void OnPress(bool pressed)
	{
		mPressPos = UICamera.currentTouch.pos;
		mPressValue = value;
	}

	void OnDrag(Vector2 delta)
	{
		value = mPressValue + (UICamera.currentTouch.pos.x - mPressPos.x) / GetComponent<UIWidget>().width;
	}
}
