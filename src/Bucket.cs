using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// A named list of palette items: a category of the parts list, a gallery of accessories or
/// connectors, or the user's recent items. Items are kept once each (same file and colour) and,
/// unless IsSorted is off, in order of description. The list filtered by the last search is cached.
/// </summary>
public class Bucket
{
	public delegate void VoidDelegate();

	/// <summary>
	/// Raised when an item is added or removed with notification, and when the bucket is loaded
	/// from the user's folder.
	/// </summary>
	public VoidDelegate onChange;

	private string m_bucketName = "";
	private string m_iconName = "";
	private bool m_isSorted = true;
	private bool m_isSortDirty = false;

	private readonly List<BucketItem> m_items = new List<BucketItem>();
	private readonly HashSet<BucketItem> m_itemSet = new HashSet<BucketItem>();

	private List<BucketItem> m_cachedItems;
	private string m_cachedKeyword = "";

	public string BucketName
	{
		get { return m_bucketName; }
		set { m_bucketName = value ?? ""; }
	}

	/// <summary>
	/// The sprite shown for the bucket; empty when the first item's picture is used instead.
	/// </summary>
	public string IconName
	{
		get { return m_iconName; }
		set { m_iconName = value ?? ""; }
	}

	/// <summary>
	/// Category index (BL or XP numbering) and sub-category index; 0 as sub-index is the category
	/// itself.
	/// </summary>
	public int Index { get; set; }
	public int SubIndex { get; set; }
	public int SortingIndex { get; set; }

	public bool IsCategory { get; set; }
	public bool IsMetaCategory { get; set; }
	public bool IsFavoriteBucket { get; set; }
	public bool IsLoaded { get; set; }

	/// <summary>
	/// When off the items keep the order they were added in (newest first for addItemToFirst).
	/// </summary>
	public bool IsSorted
	{
		get { return m_isSorted; }
		set
		{
			m_isSorted = value;
			m_isSortDirty = value;
			m_cachedItems = null;
		}
	}

	/// <summary>
	/// Every item of the bucket.
	/// </summary>
	public List<BucketItem> DefaultBucketItemList
	{
		get
		{
			SortIfNeeded();
			return m_items;
		}
	}

	/// <summary>
	/// The items matching the keyword of the last getBucketItemList (all of them before any search).
	/// </summary>
	public List<BucketItem> CachedBucketItemList
	{
		get
		{
			if (m_cachedItems == null)
			{
				return getBucketItemList(m_cachedKeyword);
			}
			return m_cachedItems;
		}
	}

	/// <summary>
	/// The bucket's items are the ones added by code (the built-in lists); it counts as loaded.
	/// </summary>
	public void loadFromCode()
	{
		IsLoaded = true;
	}

	/// <summary>
	/// Reads the items from a file written by write(); a missing file gives an empty bucket.
	/// </summary>
	public void loadFromLocal(string path)
	{
		m_items.Clear();
		m_itemSet.Clear();
		m_cachedItems = null;

		if (!string.IsNullOrEmpty(path) && File.Exists(path))
		{
			foreach (string line in File.ReadAllLines(path))
			{
				BucketItem item = ParseItemLine(line);
				if (item != null)
				{
					AddIfNew(item, m_items.Count);
				}
			}
		}
		m_isSortDirty = m_isSorted;
		IsLoaded = true;
		NotifyChange();
	}

	/// <summary>
	/// One item a line: model file name, colour code, model name and description, tab-separated.
	/// </summary>
	public string write()
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (BucketItem item in DefaultBucketItemList)
		{
			stringBuilder.Append(Clean(item.ModelFileName)).Append('\t');
			stringBuilder.Append(item.ColorCode).Append('\t');
			stringBuilder.Append(Clean(item.ModelName)).Append('\t');
			stringBuilder.Append(Clean(item.Description)).Append("\r\n");
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Adds the item unless an equal one is there already; with notify, onChange is raised.
	/// </summary>
	public void addItem(BucketItem item, bool notify)
	{
		if (item == null)
		{
			return;
		}
		if (AddIfNew(item, m_items.Count))
		{
			m_isSortDirty = m_isSorted;
			m_cachedItems = null;
			if (notify)
			{
				NotifyChange();
			}
		}
	}

	/// <summary>
	/// Puts the item first, taking an equal item out of its old place.
	/// </summary>
	public void addItemToFirst(BucketItem item)
	{
		if (item == null)
		{
			return;
		}
		if (m_itemSet.Remove(item))
		{
			m_items.Remove(item);
		}
		AddIfNew(item, 0);
		m_isSortDirty = m_isSorted;
		m_cachedItems = null;
		NotifyChange();
	}

	public void removeItem(BucketItem item)
	{
		if (item == null || !m_itemSet.Remove(item))
		{
			return;
		}
		m_items.Remove(item);
		m_cachedItems = null;
		NotifyChange();
	}

	/// <summary>
	/// The items matching keyword, which is also remembered for CachedBucketItemList. Each word of
	/// the keyword must be found in an item's description, model name or file name; numbers must
	/// appear in the description at least as often as in the keyword ("2 2" finds "Brick 2 x 2").
	/// An empty keyword matches every item.
	/// </summary>
	public List<BucketItem> getBucketItemList(string keyword)
	{
		string text = keyword == null ? "" : keyword.Trim().ToLower();
		List<BucketItem> items = DefaultBucketItemList;
		List<BucketItem> result;
		if (text.Length == 0)
		{
			result = new List<BucketItem>(items);
		}
		else
		{
			Dictionary<int, int> numberCounts = new Dictionary<int, int>();
			List<string> words = new List<string>();
			foreach (string word in text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int number;
				if (int.TryParse(word, out number))
				{
					int count;
					numberCounts.TryGetValue(number, out count);
					numberCounts[number] = count + 1;
				}
				else
				{
					words.Add(word);
				}
			}

			result = new List<BucketItem>();
			foreach (BucketItem item in items)
			{
				if (IsMatching(item, words, numberCounts))
				{
					result.Add(item);
				}
			}
		}
		m_cachedKeyword = keyword ?? "";
		m_cachedItems = result;
		return result;
	}

	private static bool IsMatching(BucketItem item, List<string> words, Dictionary<int, int> numberCounts)
	{
		if (numberCounts.Count > 0)
		{
			// Builds the item's number map before it is read.
			Dictionary<int, int> itemNumbers = item.NumberCountMap;
			if (itemNumbers == null || !item.isValidForNumberCount(numberCounts))
			{
				return false;
			}
		}
		string modelName = item.ModelName.ToLower();
		string fileName = item.ModelFileName == null ? "" : item.ModelFileName.ToLower();
		foreach (string word in words)
		{
			if (!item.DescriptionLowerCase.Contains(word) && !modelName.Contains(word) && !fileName.Contains(word))
			{
				return false;
			}
		}
		return true;
	}

	private bool AddIfNew(BucketItem item, int index)
	{
		if (!m_itemSet.Add(item))
		{
			return false;
		}
		m_items.Insert(Math.Min(index, m_items.Count), item);
		return true;
	}

	private void SortIfNeeded()
	{
		if (!m_isSorted || !m_isSortDirty)
		{
			return;
		}
		m_isSortDirty = false;
		// A stable sort, so items with the same description keep the order they came in.
		List<BucketItem> sorted = new List<BucketItem>(m_items);
		Dictionary<BucketItem, int> order = new Dictionary<BucketItem, int>();
		for (int i = 0; i < sorted.Count; i++)
		{
			order[sorted[i]] = i;
		}
		sorted.Sort((x, y) =>
		{
			int result = string.Compare(x.Description, y.Description, StringComparison.OrdinalIgnoreCase);
			if (result != 0)
			{
				return result;
			}
			return order[x] - order[y];
		});
		m_items.Clear();
		m_items.AddRange(sorted);
	}

	private void NotifyChange()
	{
		if (onChange != null)
		{
			onChange();
		}
	}

	private static BucketItem ParseItemLine(string line)
	{
		if (string.IsNullOrEmpty(line) || line.Trim().Length == 0 || line.StartsWith("#"))
		{
			return null;
		}
		string[] fields = line.TrimEnd('\r').Split('\t');
		if (fields[0].Trim().Length == 0)
		{
			return null;
		}
		BucketItem item = new BucketItem();
		int colorCode;
		if (fields.Length > 1 && int.TryParse(fields[1].Trim(), out colorCode))
		{
			// Set before the file name, which keys the item's hash.
			item.ColorCode = colorCode;
		}
		item.ModelName = fields.Length > 2 ? fields[2] : fields[0].Trim();
		item.Description = fields.Length > 3 ? fields[3] : "";
		item.ModelFileName = fields[0].Trim();
		return item;
	}

	private static string Clean(string text)
	{
		if (text == null)
		{
			return "";
		}
		return text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
	}
}
