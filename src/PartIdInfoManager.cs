using System;
using System.Collections.Generic;

/// <summary>
/// Part ids from the host's mapping data: which LDraw file, shop item number, item key and host
/// item number name the same part, its description, and the shop and easy-mode categories it is
/// listed under. Read once, from MappingInfoDirectory's PartIdDefinition.txt (tab-separated, one
/// part a row after a header row); with no file every lookup finds nothing.
/// Lookups ignore case. A part may have several rows (one per material); the "first" lookups
/// return the row that came first in the file.
/// </summary>
public class PartIdInfoManager
{
	public const string DefinitionFileName = "PartIdDefinition.txt";

	private const int ColumnStudioItemNo = 0;
	private const int ColumnBaseStudioItemNo = 1;
	private const int ColumnLDrawItemNo = 2;
	private const int ColumnBLItemNo = 3;
	private const int ColumnBLItemKey = 4;
	private const int ColumnDescription = 5;
	private const int ColumnBLCategoryIndex = 6;
	private const int ColumnBLSubCategoryIndex = 7;
	private const int ColumnXPCategoryIndex = 8;
	private const int ColumnXPSubCategoryIndex = 9;

	private static PartIdInfoManager _instance = null;

	private static object syncRoot = new object();

	/// <summary>
	/// Parts listed under each shop category, keyed by GenerateKeyForCategoryItem.
	/// </summary>
	public Dictionary<string, List<PartInfo>> blCategoryIndexToPartInfo;

	/// <summary>
	/// Parts listed under each easy-mode category, keyed by GenerateKeyForCategoryItem.
	/// </summary>
	public Dictionary<string, List<PartInfo>> xpCategoryIndexToPartInfo;

	private Dictionary<string, List<PartInfo>> m_ldrawToPartInfo;
	private Dictionary<string, List<PartInfo>> m_blItemNoToPartInfo;
	private Dictionary<string, List<PartInfo>> m_blItemKeyToPartInfo;
	private Dictionary<string, PartInfo> m_studioItemNoToPartInfo;

	public static PartIdInfoManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new PartIdInfoManager();
				}
			}
			return _instance;
		}
	}

	private PartIdInfoManager()
	{
		blCategoryIndexToPartInfo = new Dictionary<string, List<PartInfo>>();
		xpCategoryIndexToPartInfo = new Dictionary<string, List<PartInfo>>();
		m_ldrawToPartInfo = new Dictionary<string, List<PartInfo>>(StringComparer.OrdinalIgnoreCase);
		m_blItemNoToPartInfo = new Dictionary<string, List<PartInfo>>(StringComparer.OrdinalIgnoreCase);
		m_blItemKeyToPartInfo = new Dictionary<string, List<PartInfo>>(StringComparer.OrdinalIgnoreCase);
		m_studioItemNoToPartInfo = new Dictionary<string, PartInfo>(StringComparer.OrdinalIgnoreCase);

		Load();
	}

	private void Load()
	{
		string path = StudioPathInfoManager.MappingInfoDirectory + DefinitionFileName;
		StudioArchiveManager archiveManager = StudioArchiveManager.Instance;
		if (!archiveManager.Exists(path))
		{
			return;
		}

		string[] lines = archiveManager.ReadAllLines(path);
		// Row 0 is the header.
		for (int i = 1; i < lines.Length; i++)
		{
			string[] columns = lines[i].Split('\t');
			if (columns.Length <= ColumnDescription)
			{
				continue;
			}
			for (int c = 0; c < columns.Length; c++)
			{
				columns[c] = columns[c].Trim();
			}

			string studioItemNo = columns[ColumnStudioItemNo];
			string baseStudioItemNo = columns[ColumnBaseStudioItemNo];
			if (string.IsNullOrEmpty(baseStudioItemNo))
			{
				baseStudioItemNo = studioItemNo;
			}

			PartInfo info = new PartInfo();
			info.ldrawItemNo = columns[ColumnLDrawItemNo];
			info.blItemNo = columns[ColumnBLItemNo];
			info.baseStudioItemNo = baseStudioItemNo;
			info.description = columns[ColumnDescription];

			AddToList(m_ldrawToPartInfo, info.ldrawItemNo, info);
			AddToList(m_blItemNoToPartInfo, info.blItemNo, info);
			AddToList(m_blItemKeyToPartInfo, columns[ColumnBLItemKey], info);
			if (!string.IsNullOrEmpty(studioItemNo) && !m_studioItemNoToPartInfo.ContainsKey(studioItemNo))
			{
				m_studioItemNoToPartInfo.Add(studioItemNo, info);
			}

			string blKey = GetCategoryKey(columns, ColumnBLCategoryIndex, ColumnBLSubCategoryIndex);
			if (blKey != null)
			{
				AddToList(blCategoryIndexToPartInfo, blKey, info);
			}
			string xpKey = GetCategoryKey(columns, ColumnXPCategoryIndex, ColumnXPSubCategoryIndex);
			if (xpKey != null)
			{
				AddToList(xpCategoryIndexToPartInfo, xpKey, info);
			}
		}
	}

	/// <summary>
	/// The category key of a row, or null when the row names no category in those columns.
	/// </summary>
	private string GetCategoryKey(string[] columns, int indexColumn, int subIndexColumn)
	{
		if (columns.Length <= subIndexColumn)
		{
			return null;
		}
		int index;
		int subIndex;
		if (!int.TryParse(columns[indexColumn], out index) || !int.TryParse(columns[subIndexColumn], out subIndex))
		{
			return null;
		}
		return GenerateKeyForCategoryItem(index, subIndex);
	}

	private static void AddToList(Dictionary<string, List<PartInfo>> map, string key, PartInfo info)
	{
		if (string.IsNullOrEmpty(key))
		{
			return;
		}
		List<PartInfo> list;
		if (!map.TryGetValue(key, out list))
		{
			list = new List<PartInfo>();
			map.Add(key, list);
		}
		list.Add(info);
	}

	private static List<PartInfo> GetList(Dictionary<string, List<PartInfo>> map, string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return null;
		}
		List<PartInfo> list;
		if (map.TryGetValue(key, out list))
		{
			return list;
		}
		return null;
	}

	/// <summary>
	/// Key of a category and sub-category, e.g. (12, 3) gives "12_3".
	/// </summary>
	public string GenerateKeyForCategoryItem(int index, int subIndex)
	{
		return index + "_" + subIndex;
	}

	/// <summary>
	/// Every row for an LDraw file name such as "3001.dat", or null.
	/// </summary>
	public List<PartInfo> GetMappingInfoFromLDraw(string ldrawItemNo)
	{
		return GetList(m_ldrawToPartInfo, ldrawItemNo);
	}

	public PartInfo GetFirstMappingInfoFromLDraw(string ldrawItemNo)
	{
		List<PartInfo> list = GetMappingInfoFromLDraw(ldrawItemNo);
		return list == null ? null : list[0];
	}

	/// <summary>
	/// Every row for a shop item number such as "3001", or null.
	/// </summary>
	public List<PartInfo> GetMappingInfoFromBLItemNo(string blItemNo)
	{
		return GetList(m_blItemNoToPartInfo, blItemNo);
	}

	public PartInfo GetFirstMappingInfoFromBLItemNo(string blItemNo)
	{
		List<PartInfo> list = GetMappingInfoFromBLItemNo(blItemNo);
		return list == null ? null : list[0];
	}

	public List<PartInfo> GetMappingInfoFromBLItemKey(string blItemKey)
	{
		return GetList(m_blItemKeyToPartInfo, blItemKey);
	}

	/// <summary>
	/// The row of a host item number, or null.
	/// </summary>
	public PartInfo GetMappingInfoFromStudioItemNo(string studioItemNo)
	{
		if (string.IsNullOrEmpty(studioItemNo))
		{
			return null;
		}
		PartInfo info;
		if (m_studioItemNoToPartInfo.TryGetValue(studioItemNo, out info))
		{
			return info;
		}
		return null;
	}

	/// <summary>
	/// The shop item number of an LDraw file name, e.g. "3001.dat" gives "3001"; null when the
	/// file has no row or its row has no number.
	/// </summary>
	public string GetBLItemNoFromLDraw(string ldrawItemNo)
	{
		PartInfo info = GetFirstMappingInfoFromLDraw(ldrawItemNo);
		if (info == null || string.IsNullOrEmpty(info.blItemNo))
		{
			return null;
		}
		return info.blItemNo;
	}
}
