using System;
using System.Collections.Generic;

/// <summary>
/// A release's version as written in the version texts: dot-separated numbers, then "_" and the
/// release's date number, e.g. "2.1.5_22". Versions order by their numbers from the left (a
/// missing number counts as 0, so "2.1" equals "2.1.0"), then by the date number; text that is not
/// a number counts as 0.
/// </summary>
public class Version_Date : IComparable<Version_Date>
{
	private int[] m_numbers;

	private int m_date;

	private bool m_hasDate;

	public Version_Date(string text)
	{
		text = (text ?? "").Trim();
		string numbersText = text;
		int separator = text.IndexOf('_');
		if (separator >= 0)
		{
			numbersText = text.Substring(0, separator);
			m_hasDate = true;
			int.TryParse(text.Substring(separator + 1), out m_date);
		}

		string[] parts = numbersText.Split('.');
		m_numbers = new int[parts.Length];
		for (int i = 0; i < parts.Length; i++)
		{
			int.TryParse(parts[i], out m_numbers[i]);
		}
	}

	public int CompareTo(Version_Date other)
	{
		if (other == null)
		{
			return 1;
		}
		int count = Math.Max(m_numbers.Length, other.m_numbers.Length);
		for (int i = 0; i < count; i++)
		{
			int a = i < m_numbers.Length ? m_numbers[i] : 0;
			int b = i < other.m_numbers.Length ? other.m_numbers[i] : 0;
			if (a != b)
			{
				return a < b ? -1 : 1;
			}
		}
		return m_date.CompareTo(other.m_date);
	}

	public override bool Equals(object obj)
	{
		return CompareTo(obj as Version_Date) == 0;
	}

	public override int GetHashCode()
	{
		// Trailing zeros are left out, so versions that compare equal hash alike.
		int last = m_numbers.Length - 1;
		while (last >= 0 && m_numbers[last] == 0)
		{
			last--;
		}
		int hash = m_date;
		for (int i = 0; i <= last; i++)
		{
			hash = hash * 31 + m_numbers[i];
		}
		return hash;
	}

	/// <summary>
	/// The version text in its written form, e.g. "2.1.5_22".
	/// </summary>
	public override string ToString()
	{
		string text = NumbersText();
		if (m_hasDate)
		{
			text += "_" + m_date;
		}
		return text;
	}

	/// <summary>
	/// The version for people to read, e.g. "2.1.5 (22)".
	/// </summary>
	public string ToStringForDisplay()
	{
		string text = NumbersText();
		if (m_hasDate)
		{
			text += " (" + m_date + ")";
		}
		return text;
	}

	private string NumbersText()
	{
		List<string> parts = new List<string>();
		foreach (int number in m_numbers)
		{
			parts.Add(number.ToString());
		}
		return string.Join(".", parts.ToArray());
	}
}
