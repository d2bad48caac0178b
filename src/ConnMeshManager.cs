using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The meshes that show connectivity markers (an axle, a stud, ...). They are the .part files in
/// the editor's primitives/conn folder, named "type_subType.part" with "_s" and/or "_e" added for a
/// capped start or end, e.g. "axle_0_s_e.part"; type is the PhysicalT name. LoadModels loads them
/// in the background; a marker without a loaded mesh gets none (CreatePart returns null) and its
/// caller draws simple shapes instead. A mesh is modelled for a connector as long as the mesh is
/// high, so that height is its base length.
/// </summary>
public class ConnMeshManager
{
	private const string ConnTypeFolder = "conn";

	private static ConnMeshManager _instance = null;

	private static object syncRoot = new object();

	private Dictionary<string, PEPart> m_loadedParts;

	public static ConnMeshManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new ConnMeshManager();
				}
			}
			return _instance;
		}
	}

	private ConnMeshManager()
	{
		m_loadedParts = new Dictionary<string, PEPart>();
	}

	/// <summary>
	/// Starts loading every marker mesh, on the given behaviour's coroutines.
	/// </summary>
	public void LoadModels(MonoBehaviour anyBehavior)
	{
		anyBehavior.StartCoroutine(LoadModels_Co());
	}

	private IEnumerator LoadModels_Co()
	{
		while (PEMeshGenerator.Current == null)
		{
			yield return new WaitForSeconds(0.1f);
		}

		Dictionary<string, PEPart> pending = new Dictionary<string, PEPart>();
		ICollection<string> fileNames = PEPathLibrary.Instance.GetPartNameList(ConnTypeFolder);
		if (fileNames != null)
		{
			foreach (string fileName in fileNames)
			{
				string key = KeyFromFileName(fileName);
				if (key != null && !pending.ContainsKey(key))
				{
					PEPart part = new PEPart();
					part.FileName = fileName;
					pending.Add(key, part);
				}
			}
		}

		while (pending.Count > 0)
		{
			List<string> loadedKeys = new List<string>();
			foreach (KeyValuePair<string, PEPart> pair in pending)
			{
				if (PEModelLibrary.Instance.IsPartLoaded(pair.Value))
				{
					loadedKeys.Add(pair.Key);
				}
			}
			foreach (string key in loadedKeys)
			{
				PEPart part = pending[key];
				pending.Remove(key);
				part.Instantiate();
				m_loadedParts[key] = part;
			}
			yield return null;
		}
	}

	/// <summary>
	/// A new copy of the marker mesh for the connector, or null when there is none (yet).
	/// </summary>
	public PEPart CreatePart(PhysicalT connType, int subType, bool isCappedStart, bool isCappedEnd)
	{
		PEPart part;
		if (!m_loadedParts.TryGetValue(Key(connType, subType, isCappedStart, isCappedEnd), out part))
		{
			return null;
		}
		return part.Copy();
	}

	/// <summary>
	/// The connector length the mesh was modelled for (its height); 0 without a mesh.
	/// </summary>
	public float GetBaseLength(PhysicalT connType, int subType, bool isCappedStart, bool isCappedEnd)
	{
		PEPart part;
		if (!m_loadedParts.TryGetValue(Key(connType, subType, isCappedStart, isCappedEnd), out part))
		{
			return 0f;
		}
		return part.Model.Size.y;
	}

	private static string Key(PhysicalT connType, int subType, bool isCappedStart, bool isCappedEnd)
	{
		return connType.ToString().ToLowerInvariant() + "_" + subType + (isCappedStart ? "_s" : "") + (isCappedEnd ? "_e" : "");
	}

	/// <summary>
	/// The key of a mesh file, e.g. "axle_0_s.part" gives that of (Axle, 0, capped start); null for
	/// a name that does not follow the pattern.
	/// </summary>
	private static string KeyFromFileName(string fileName)
	{
		if (!fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}
		string[] tokens = fileName.Substring(0, fileName.Length - ".part".Length).Split('_');
		if (tokens.Length < 2 || tokens.Length > 4)
		{
			return null;
		}
		PhysicalT connType;
		int subType;
		if (!Enum.TryParse(tokens[0], true, out connType) || !int.TryParse(tokens[1], out subType))
		{
			return null;
		}
		bool isCappedStart = false;
		bool isCappedEnd = false;
		for (int i = 2; i < tokens.Length; i++)
		{
			if (tokens[i] == "s" && !isCappedStart && !isCappedEnd)
			{
				isCappedStart = true;
			}
			else if (tokens[i] == "e" && !isCappedEnd)
			{
				isCappedEnd = true;
			}
			else
			{
				return null;
			}
		}
		return Key(connType, subType, isCappedStart, isCappedEnd);
	}
}
