using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// One colour of the colour table: its LDraw code, the ids it maps to, its name, RGB and alpha, and
/// the palette category it is listed under.
/// </summary>
public class StudioColor
{
	public enum ColorFamilyT
	{
		All,
		Neutral,
		Magenta,
		Red,
		Orange,
		Yellow,
		Green,
		Cyan,
		Blue,
		Violet
	}

	/// <summary>
	/// The next code given to a colour that only exists as RGB (an LDraw direct colour); it counts
	/// down so custom codes never meet the table's own non-negative codes.
	/// </summary>
	public static int CustomColor = -1;

	private float[] m_rgbValue = new float[] { 0f, 0f, 0f };
	private float m_alpha = 1f;
	private string m_colorName = "";
	private string m_categoryName = "";

	public int LDrawColorCode { get; set; }
	public int BLColorID { get; set; }
	public int LDDColorCode { get; set; }
	public int ColorGroupIndex { get; set; }
	public bool IsShowOnColorPalette { get; set; }

	public string ColorName
	{
		get { return m_colorName; }
		set { m_colorName = value ?? ""; }
	}

	public string CategoryName
	{
		get { return m_categoryName; }
		set { m_categoryName = value ?? ""; }
	}

	/// <summary>
	/// Palette order of the category (0 solid, 1 transparent, 2 chrome, ...), 100 when unknown.
	/// </summary>
	public int CategoryIndex
	{
		get { return ColorLibrary.IndexOfCategoryName(m_categoryName); }
	}

	/// <summary>
	/// Red, green and blue from 0 to 1.
	/// </summary>
	public float[] RGBValue
	{
		get { return m_rgbValue; }
	}

	public float Alpha
	{
		get { return m_alpha; }
		set { m_alpha = value; }
	}

	/// <summary>
	/// Perceived brightness from 0 to 1 (Rec. 601 weights).
	/// </summary>
	public float Brightness
	{
		get { return 0.299f * m_rgbValue[0] + 0.587f * m_rgbValue[1] + 0.114f * m_rgbValue[2]; }
	}

	public StudioColor()
	{
		IsShowOnColorPalette = true;
	}

	/// <summary>
	/// Reads "RRGGBB", also with a leading "#" or "0x"; throws on anything else.
	/// </summary>
	public void setRGBByHexString(string hex)
	{
		string s = hex.Trim();
		if (s.StartsWith("#"))
		{
			s = s.Substring(1);
		}
		else if (s.StartsWith("0x") || s.StartsWith("0X"))
		{
			s = s.Substring(2);
		}
		if (s.Length != 6)
		{
			throw new FormatException("Not an RGB hex string: " + hex);
		}
		int rgb = int.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		m_rgbValue[0] = ((rgb >> 16) & 0xFF) / 255f;
		m_rgbValue[1] = ((rgb >> 8) & 0xFF) / 255f;
		m_rgbValue[2] = (rgb & 0xFF) / 255f;
	}

	/// <summary>
	/// "RRGGBB" in upper case, without prefix.
	/// </summary>
	public string toRGBHexString()
	{
		int r = Mathf.Clamp(Mathf.RoundToInt(m_rgbValue[0] * 255f), 0, 255);
		int g = Mathf.Clamp(Mathf.RoundToInt(m_rgbValue[1] * 255f), 0, 255);
		int b = Mathf.Clamp(Mathf.RoundToInt(m_rgbValue[2] * 255f), 0, 255);
		return string.Format("{0:X2}{1:X2}{2:X2}", r, g, b);
	}

	/// <summary>
	/// Families split the hue circle; colours with little saturation, or very dark ones, are
	/// Neutral. All holds every colour.
	/// </summary>
	public bool IsInColorFamily(ColorFamilyT family)
	{
		if (family == ColorFamilyT.All)
		{
			return true;
		}
		return Family == family;
	}

	private ColorFamilyT Family
	{
		get
		{
			float r = m_rgbValue[0];
			float g = m_rgbValue[1];
			float b = m_rgbValue[2];
			float max = Mathf.Max(r, Mathf.Max(g, b));
			float min = Mathf.Min(r, Mathf.Min(g, b));
			float delta = max - min;
			if (max < 0.1f || delta / max < 0.2f)
			{
				return ColorFamilyT.Neutral;
			}

			float hue;
			if (max == r)
			{
				hue = 60f * (((g - b) / delta) % 6f);
			}
			else if (max == g)
			{
				hue = 60f * ((b - r) / delta + 2f);
			}
			else
			{
				hue = 60f * ((r - g) / delta + 4f);
			}
			if (hue < 0f)
			{
				hue += 360f;
			}

			if (hue < 15f || hue >= 345f)
			{
				return ColorFamilyT.Red;
			}
			if (hue < 45f)
			{
				return ColorFamilyT.Orange;
			}
			if (hue < 70f)
			{
				return ColorFamilyT.Yellow;
			}
			if (hue < 165f)
			{
				return ColorFamilyT.Green;
			}
			if (hue < 200f)
			{
				return ColorFamilyT.Cyan;
			}
			if (hue < 255f)
			{
				return ColorFamilyT.Blue;
			}
			if (hue < 290f)
			{
				return ColorFamilyT.Violet;
			}
			return ColorFamilyT.Magenta;
		}
	}

	/// <summary>
	/// The colour field of an LDraw line: a decimal code, or a direct colour "0x2RRGGBB", which gets
	/// (or reuses) a custom code from the colour library. Other "0x" values are read as hex numbers.
	/// </summary>
	public static int parseColorCodeFromString(string str)
	{
		string s = str.Trim();
		if (s.Length == 9 && (s.StartsWith("0x2") || s.StartsWith("0X2")))
		{
			return ColorLibrary.Instance.GetLDrawColorCodeForCustomColor(s.Substring(3));
		}
		if (s.StartsWith("0x") || s.StartsWith("0X"))
		{
			return int.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}
		return int.Parse(s, CultureInfo.InvariantCulture);
	}
}
