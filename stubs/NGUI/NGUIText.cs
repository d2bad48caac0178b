// Stand-in for the NGUI widget kit's NGUIText; plain: the settings a label hands on, and a printed size measured from them.
using UnityEngine;

public static class NGUIText
{
	public enum Alignment
	{
		Automatic,
		Left,
		Center,
		Right,
		Justified,
	}

	// Set by UILabel.UpdateNGUIText.
	public static int fontSize = 16;
	public static Alignment alignment = Alignment.Left;

	// No glyphs here: each character is taken as half the font size wide, each line as the font size high.
	public static Vector2 CalculatePrintedSize(string text)
	{
		if (string.IsNullOrEmpty(text))
			return Vector2.zero;
		string[] lines = text.Split('\n');
		int longest = 0;
		foreach (string line in lines)
			longest = Mathf.Max(longest, line.Length);
		return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
	}
}
