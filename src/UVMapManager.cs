using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Which parts have a textured (UV-mapped) version: for an original part file, the file of its
/// textured clone, the size of its texture and a display name (e.g. "head"). The texture wizards
/// and the decal projection swap a part for its clone. Read by Load from primitives/uvmap.txt in the
/// editor's data folder: tab-separated rows "original, textured, width, height, name"; blank lines
/// and lines starting with "#" are skipped. File names are matched without regard to case.
/// </summary>
public class UVMapManager
{
	public const string MapFileName = "uvmap.txt";

	private class Entry
	{
		public string OrigFileName;
		public string TexFileName;
		public Vector2 Size;
		public string Name;
	}

	private static UVMapManager _instance = null;

	private static object syncRoot = new object();

	private Dictionary<string, Entry> m_origToEntry;

	private Dictionary<string, Entry> m_texToEntry;

	public static UVMapManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new UVMapManager();
				}
			}
			return _instance;
		}
	}

	private UVMapManager()
	{
		m_origToEntry = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
		m_texToEntry = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Reads the map again, replacing what was read before; with no file the map is empty.
	/// </summary>
	public void Load()
	{
		m_origToEntry.Clear();
		m_texToEntry.Clear();

		string path = StudioPathInfoManager.AppFolderPath + "primitives/" + MapFileName;
		if (!File.Exists(path))
		{
			return;
		}

		foreach (string rawLine in File.ReadAllLines(path))
		{
			string line = rawLine.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
			{
				continue;
			}
			string[] columns = line.Split('\t');
			if (columns.Length < 4)
			{
				continue;
			}
			float width;
			float height;
			if (!float.TryParse(columns[2].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out width)
				|| !float.TryParse(columns[3].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height))
			{
				continue;
			}

			Entry entry = new Entry();
			entry.OrigFileName = columns[0].Trim();
			entry.TexFileName = columns[1].Trim();
			entry.Size = new Vector2(width, height);
			entry.Name = columns.Length > 4 ? columns[4].Trim() : "";

			if (entry.OrigFileName.Length > 0)
			{
				m_origToEntry[entry.OrigFileName] = entry;
			}
			if (entry.TexFileName.Length > 0)
			{
				m_texToEntry[entry.TexFileName] = entry;
			}
		}
	}

	/// <summary>
	/// The entry a part belongs to, as original or as textured clone, or null.
	/// </summary>
	private Entry GetEntry(PEPart part)
	{
		if (part == null || string.IsNullOrEmpty(part.FileName))
		{
			return null;
		}
		Entry entry;
		if (m_texToEntry.TryGetValue(part.FileName, out entry))
		{
			return entry;
		}
		if (m_origToEntry.TryGetValue(part.FileName, out entry))
		{
			return entry;
		}
		return null;
	}

	/// <summary>
	/// The textured file for a part: its clone's file for an original, its own file for a clone,
	/// null for a part without a textured version.
	/// </summary>
	public string GetTexFileName(PEPart part)
	{
		Entry entry = GetEntry(part);
		if (entry == null)
		{
			return null;
		}
		return entry.TexFileName;
	}

	/// <summary>
	/// The original file of a textured clone, null for any other part.
	/// </summary>
	public string GetOrigFileName(PEPart part)
	{
		if (part == null || string.IsNullOrEmpty(part.FileName))
		{
			return null;
		}
		Entry entry;
		if (m_texToEntry.TryGetValue(part.FileName, out entry))
		{
			return entry.OrigFileName;
		}
		return null;
	}

	/// <summary>
	/// The texture size of a part (original or clone); false, with a zero size, when it has none.
	/// </summary>
	public bool TryGetSize(PEPart part, out Vector2 size)
	{
		Entry entry = GetEntry(part);
		if (entry == null)
		{
			size = Vector2.zero;
			return false;
		}
		size = entry.Size;
		return true;
	}

	public Vector2 GetSize(PEPart part)
	{
		Vector2 size;
		TryGetSize(part, out size);
		return size;
	}

	/// <summary>
	/// The display name of a part, e.g. "head"; for a part without one, its file name without the
	/// extension.
	/// </summary>
	public string GetName(PEPart part)
	{
		Entry entry = GetEntry(part);
		if (entry != null && !string.IsNullOrEmpty(entry.Name))
		{
			return entry.Name;
		}
		if (part == null || part.FileName == null)
		{
			return "";
		}
		return Path.GetFileNameWithoutExtension(part.FileName);
	}

	/// <summary>
	/// Places a part swapped in for another (e.g. the textured clone for its original) where the
	/// other one is, in its colour: same parent and local transform, so the same world transform. The clone and
	/// its original share their origin. The parent is only referred to, as PEPart.Copy does; adding
	/// the new part to it is the caller's replace.
	/// </summary>
	public static void AssignTransformToNewPart(PEPart origPart, PEPart newPart)
	{
		newPart.ParentPart = origPart.ParentPart;
		newPart.TransformMatrix = origPart.TransformMatrix;
		newPart.ColorCode = origPart.ColorCode;
	}
}
