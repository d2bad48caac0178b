/*
 * Loads groups of interchangeable parts from primitives/exchangeable.txt the first time Instance
 * is read. It swaps a placed part for another member of its group, keeping the part's placement,
 * its scale relative to the group's reference copy, and any children added beyond that reference.
 * Each member's lower-cased file name maps to the same shared group dictionary, so a lookup by any
 * member returns the whole group.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class PEExchangeableLibrary
{
	/// <summary>
	/// A ListSeparator line closes a group. A PartSeparator line closes one part's text within the
	/// current group.
	/// </summary>
	const string ListSeparator = "//////";
	const string PartSeparator = "++++++";

	private static PEExchangeableLibrary s_instance = null;
	private static object s_syncRoot = new object();

	private Dictionary<string, Dictionary<string, PEPart>> m_exchangeablePartDic;

	public static PEExchangeableLibrary Instance
	{
		get
		{
			lock (s_syncRoot)
			{
				if (s_instance == null)
				{
					s_instance = new PEExchangeableLibrary();
					s_instance.LoadData();
				}
			}
			return s_instance;
		}
	}

	private PEExchangeableLibrary()
	{
		m_exchangeablePartDic = new Dictionary<string, Dictionary<string, PEPart>>();
	}

	private void LoadData()
	{
		m_exchangeablePartDic.Clear();

		string kExchangeableDataPath = StudioPathInfoManager.AppFolderPath + "primitives/";

		Dictionary<string, PEPart> kExchangeableDic = new Dictionary<string, PEPart>();

		int kLineStart = 0;
		PEModel kModel = new PEModel();

		string kExchangeableIndexPath = kExchangeableDataPath + "exchangeable.txt";
		if (File.Exists(kExchangeableIndexPath))
		{
			string[] kData = File.ReadAllLines(kExchangeableIndexPath, Encoding.UTF8);
			for (int i = 0; i < kData.Length; i++)
			{
				string kLine = kData[i];

				bool isListSeparator = kLine.StartsWith(ListSeparator);
				bool isPartSeparator = kLine.StartsWith(PartSeparator);

				int kLineCount = i - kLineStart + 1;
				if (isListSeparator || isPartSeparator || i == kData.Length - 1)
				{
					if (isListSeparator || isPartSeparator)
					{
						--kLineCount;
					}

					if (kLineCount > 0)
					{
						kModel.InitWithLines(null, kData, new Range(kLineStart, kLineCount), true);
						// Only the first child parsed from a chunk becomes a group member. kModel
						// is reused across chunks, hence the ClearChild call.
						if (kModel.ChildCount > 0)
						{
							PEPart kPart = kModel.ChildAt(0);
							// Dictionary.Add throws if the same file name appears twice in one
							// group.
							kExchangeableDic.Add(kPart.FileName.ToLower(), kPart);
						}

						kModel.ClearChild();

						kLineStart = i + 1;
					}
				}


				if ((isListSeparator || i == kData.Length - 1) && kExchangeableDic.Count > 0)
				{
					AddExchangeableDic(kExchangeableDic);

					// A new dictionary is needed because the previous one is now shared by
					// reference from m_exchangeablePartDic.
					kExchangeableDic = new Dictionary<string, PEPart>();
				}
			}
		}
	}

	private void AddExchangeableDic(Dictionary<string, PEPart> exchangeableDic)
	{
		foreach (string fileName in exchangeableDic.Keys)
		{
			// A name already belonging to an earlier group stays with that group.
			if (!m_exchangeablePartDic.ContainsKey(fileName))
			{
				m_exchangeablePartDic.Add(fileName, exchangeableDic);
			}
		}
	}

	/// <summary>
	/// Returns the group's live Values collection, or null when the name is in no group. Members
	/// without a loaded Model are passed to PEModelLibrary.IsPartLoaded first.
	/// </summary>
	public ICollection<PEPart> GetExchangeableList(string filename)
	{
		Dictionary<string, PEPart> exchangeableDic;
		if (m_exchangeablePartDic.TryGetValue(filename.ToLower(), out exchangeableDic))
		{
			foreach (PEPart part in exchangeableDic.Values)
			{
				if (part.Model == null)
				{
					PEModelLibrary.Instance.IsPartLoaded(part);
				}
			}
			return exchangeableDic.Values;
		}
		return null;
	}

	public PEPart CreateExchangeablePart(PEPart oldPart, string newFileName)
	{
		string oldFileName = oldPart.FileName.ToLower();

		Dictionary<string, PEPart> exchangeableDic;
		PEPart srcOldPart;
		PEPart newPart;
		// Both the new and the old file names must be in the old part's group. Otherwise the
		// result is null.
		if (m_exchangeablePartDic.TryGetValue(oldFileName, out exchangeableDic)
			&& exchangeableDic.TryGetValue(newFileName.ToLower(), out newPart)
			&& exchangeableDic.TryGetValue(oldFileName, out srcOldPart))
		{
			// Scales the new reference by how far the placed part departs from the old reference.
			// Example: old reference x = 1, placed x = 2, new reference x = 1.5 gives x = 3.
			Vector3 kExchangeScale = newPart.PEScale;
			kExchangeScale.x *= oldPart.PEScale.x / srcOldPart.PEScale.x;
			kExchangeScale.y *= oldPart.PEScale.y / srcOldPart.PEScale.y;
			kExchangeScale.z *= oldPart.PEScale.z / srcOldPart.PEScale.z;

			PEPart kNewPart = newPart.Copy();
			kNewPart.Instantiate();
			PEScaler.PEScale(kNewPart, kExchangeScale);

			// Applies the placed part's offset from the old reference to the new reference copy.
			kNewPart.TransformMatrix = oldPart.TransformMatrix * srcOldPart.TransformMatrix.inverse * newPart.TransformMatrix;

			Matrix4x4 inverseNewMatrix = kNewPart.TransformMatrix.inverse;
			List<PEPart> kCustomizeChildList = GetAutoAddedChildList(oldPart, srcOldPart);
			foreach (PEPart kAutoAddChild in kCustomizeChildList)
			{
				PEPart kNewChild = kAutoAddChild.Copy();
				kNewPart.Model.AddChild(kNewChild);
				kNewChild.ParentPart = kNewPart;

				// Re-expresses the child's world transform in the new part's local frame, so the
				// child stays where it was in the world.
				kNewChild.TransformMatrix = inverseNewMatrix * oldPart.TransformMatrix * kAutoAddChild.TransformMatrix;
			}

			return kNewPart;
		}

		return null;
	}

	/// <summary>
	/// Children are matched by FileName only. Any child whose name appears among the reference's
	/// children counts as original, however many copies exist.
	/// </summary>
	public List<PEPart> GetAutoAddedChildList(PEPart oldPart, PEPart oldRefPart)
	{
		List<PEPart> kList = new List<PEPart>();

		foreach (PEPart kOldChild in oldPart.Model.ChildList)
		{
			bool bResult = true;
			foreach (PEPart kOldRefChild in oldRefPart.Model.ChildList)
			{
				if (kOldChild.FileName == kOldRefChild.FileName)
				{
					bResult = false;
					break;
				}
			}

			if (bResult)
			{
				kList.Add(kOldChild);
			}
		}

		return kList;

	}
}

/// <summary>
/// Pairs a model with sheared variants keyed by their shear matrix. No behaviour is defined here.
/// </summary>
public class RelatedPEModel
{
	public PEModel model;
	public Dictionary<Matrix4x4, PEModel> shearedModelDic;

	public RelatedPEModel()
	{

	}
}
