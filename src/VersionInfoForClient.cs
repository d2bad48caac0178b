using System;
using System.Collections.Generic;

/// <summary>
/// A version text: the host app's version.txt, this app's own version, or the update list of
/// released versions. One version a line, as Version_Date writes it ("2.1.5_22"), optionally
/// followed by the word "mandatory" for a release every older version must update to; blank lines
/// and lines starting with "#" are skipped. patchVersionList holds the versions from the oldest to
/// the newest, and version is the newest, so a one-line text gives that line's version.
/// </summary>
public class VersionInfoForClient
{
	public Version_Date version;

	public List<Version_Date> patchVersionList = new List<Version_Date>();

	private List<Version_Date> m_mandatoryList = new List<Version_Date>();

	public void parseString(string text)
	{
		version = null;
		patchVersionList.Clear();
		m_mandatoryList.Clear();
		if (text == null)
		{
			return;
		}

		foreach (string rawLine in text.Split('\n'))
		{
			string line = rawLine.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
			{
				continue;
			}
			string[] tokens = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			Version_Date entry = new Version_Date(tokens[0]);
			if (!patchVersionList.Contains(entry))
			{
				patchVersionList.Add(entry);
			}
			for (int i = 1; i < tokens.Length; i++)
			{
				if (string.Equals(tokens[i], "mandatory", StringComparison.OrdinalIgnoreCase))
				{
					m_mandatoryList.Add(entry);
				}
			}
		}

		patchVersionList.Sort();
		if (patchVersionList.Count > 0)
		{
			version = patchVersionList[patchVersionList.Count - 1];
		}
	}

	/// <summary>
	/// Whether this list still accepts myVersion: it is one of the listed versions, or newer than all
	/// of them. A list with no versions accepts any version.
	/// </summary>
	public bool isMyVersionIsValid(Version_Date myVersion)
	{
		if (myVersion == null)
		{
			return false;
		}
		if (patchVersionList.Count == 0)
		{
			return true;
		}
		return patchVersionList.Contains(myVersion) || myVersion.CompareTo(version) > 0;
	}

	/// <summary>
	/// The listed versions newer than myVersion, oldest first; empty when myVersion is up to date.
	/// </summary>
	public List<Version_Date> getNewVersionDates(Version_Date myVersion)
	{
		List<Version_Date> result = new List<Version_Date>();
		foreach (Version_Date entry in patchVersionList)
		{
			if (entry.CompareTo(myVersion) > 0)
			{
				result.Add(entry);
			}
		}
		return result;
	}

	/// <summary>
	/// Whether any version newer than myVersion is marked mandatory.
	/// </summary>
	public bool isHaveMandatory(Version_Date myVersion)
	{
		foreach (Version_Date entry in getNewVersionDates(myVersion))
		{
			if (m_mandatoryList.Contains(entry))
			{
				return true;
			}
		}
		return false;
	}
}
