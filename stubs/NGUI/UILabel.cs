// Stand-in for the NGUI widget kit's UILabel; plain: text, font and alignment keep their values, nothing is drawn.
using UnityEngine;

public class UILabel : UIWidget
{
	// A label marked as a link (the project's own flag on the kit's label).
	public bool mIsALink;

	// The text is kept with the widget, as the kit serializes it, so a copy shows it too.
	[SerializeField] string mText = "";
	Object mFont;
	int mFontSize = 16;	// no fonts here: the kit's default size
	NGUIText.Alignment mAlignment = NGUIText.Alignment.Automatic;
	int mMaxLineCount;

	public string text
	{
		get { return mText; }
		set { mText = value ?? ""; }
	}

	public Object ambigiousFont
	{
		get { return mFont; }
		set { mFont = value; }
	}

	public NGUIText.Alignment alignment
	{
		get { return mAlignment; }
		set { mAlignment = value; }
	}

	public int maxLineCount
	{
		get { return mMaxLineCount; }
		set { mMaxLineCount = value; }
	}

	// Hands this label's settings to NGUIText, for NGUIText.CalculatePrintedSize.
	public void UpdateNGUIText()
	{
		NGUIText.fontSize = mFontSize;
		NGUIText.alignment = mAlignment;
	}
}
