// Stand-in for the NGUI widget kit's UIScrollBar; plain: a progress bar whose thumb size (0 to 1) keeps its value.
using UnityEngine;

public class UIScrollBar : UIProgressBar
{
	float mSize = 1f;

	public float barSize
	{
		get { return mSize; }
		set { mSize = Mathf.Clamp(value, 0f, 1f); }
	}
}
