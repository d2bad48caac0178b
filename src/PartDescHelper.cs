using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Builds the description of a part made in the editor from what it was made of: the description
/// it started from, the size it was drawn at, the parts merged into it and the accessories added to
/// it, e.g. "Brick 2 x 4 with Stud".
/// </summary>
public class PartDescHelper
{
	private static readonly Regex s_sizePattern = new Regex(@"\d+(\.\d+)?( x \d+(\.\d+)?)+");

	private string m_baseDescription = "";
	private string m_size = null;
	private bool m_isBaseModified = false;
	private List<string> m_sourceDescriptions = new List<string>();
	private List<string> m_accessories = new List<string>();

	private PartDescHelper()
	{
	}

	public static PartDescHelper Create(string description)
	{
		PartDescHelper helper = new PartDescHelper();
		helper.m_baseDescription = description ?? "";
		return helper;
	}

	/// <summary>
	/// A part drawn at a size ("3 x 5"): the size replaces the first size in the description, or is
	/// added after it.
	/// </summary>
	public static PartDescHelper Create(string description, string size)
	{
		PartDescHelper helper = Create(description);
		helper.m_size = size;
		return helper;
	}

	/// <summary>
	/// A part merged from sourceParts, listed after the description.
	/// </summary>
	public static PartDescHelper Create(string description, List<PEPart> sourceParts)
	{
		PartDescHelper helper = Create(description);
		if (sourceParts != null)
		{
			foreach (PEPart part in sourceParts)
			{
				string name = NameOf(part);
				if (!string.IsNullOrEmpty(name))
				{
					helper.m_sourceDescriptions.Add(name);
				}
			}
		}
		return helper;
	}

	public PartDescHelper Copy()
	{
		PartDescHelper helper = new PartDescHelper();
		helper.m_baseDescription = m_baseDescription;
		helper.m_size = m_size;
		helper.m_isBaseModified = m_isBaseModified;
		helper.m_sourceDescriptions = new List<string>(m_sourceDescriptions);
		helper.m_accessories = new List<string>(m_accessories);
		return helper;
	}

	public void AddAccessory(PEPart part)
	{
		AddAccessory(NameOf(part));
	}

	public void AddAccessory(string name)
	{
		if (!string.IsNullOrEmpty(name))
		{
			m_accessories.Add(name);
		}
	}

	/// <summary>
	/// Takes one accessory of that part's name off the list.
	/// </summary>
	public void RemoveAccessory(PEPart part)
	{
		string name = NameOf(part);
		if (!string.IsNullOrEmpty(name))
		{
			m_accessories.Remove(name);
		}
	}

	/// <summary>
	/// The base shape was cut or changed, so the description says it is modified.
	/// </summary>
	public void SetBaseModified()
	{
		m_isBaseModified = true;
	}

	public string Description()
	{
		string text = m_baseDescription;
		if (!string.IsNullOrEmpty(m_size))
		{
			if (s_sizePattern.IsMatch(text))
			{
				text = s_sizePattern.Replace(text, m_size, 1);
			}
			else
			{
				text = text.Length > 0 ? text + " " + m_size : m_size;
			}
		}
		if (m_isBaseModified)
		{
			text += " (Modified)";
		}
		if (m_sourceDescriptions.Count > 0)
		{
			text += " (" + string.Join(" + ", m_sourceDescriptions.ToArray()) + ")";
		}
		if (m_accessories.Count > 0)
		{
			text += " with " + string.Join(", ", m_accessories.ToArray());
		}
		return text;
	}

	private static string NameOf(PEPart part)
	{
		if (part == null)
		{
			return null;
		}
		if (part.Model != null && !string.IsNullOrEmpty(part.Model.Description))
		{
			return part.Model.Description;
		}
		return part.FileName;
	}
}
