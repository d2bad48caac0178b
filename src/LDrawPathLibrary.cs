/*
 * Builds an index from lower-cased part file names to paths and PathType values. It scans LDraw
 * directories through StudioArchiveManager in a fixed priority order, then fills gaps from a
 * tab-separated cache file. The first entry found for a name wins, and later duplicates are
 * skipped. Lookups normalize names with extractFileNameFromPath, so subpart names keep their "s/"
 * prefix. Assigning a different LibraryMode rebuilds the index.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

public class LDrawPathLibrary
{
	public enum PathType
	{
		None,
		Parts,
		P,
		Parts_S
	}

	private static LDrawPathLibrary _instance = null;
	private static object syncRoot = new Object ();

	private Dictionary<string, string> nameToPathMap;
	private Dictionary<string, PathType> nameToPathTypeMap;

	public static LDrawPathLibrary Instance
	{
		get
		{
			lock (syncRoot)
			{

				if (_instance == null)
				{
					_instance = new LDrawPathLibrary ();
				}
			}
			return _instance;
		}
	}

	private int libraryMode = 4;
	public int LibraryMode
	{
		get
		{
			return libraryMode;
		}
		set
		{
			// Assigning the current value does nothing. Any other value rebuilds both maps from
			// scratch.
			if (libraryMode != value)
			{
				libraryMode = value;
				initFromCode ();
			}
		}
	}

	private LDrawPathLibrary ()
	{
		nameToPathMap = new Dictionary<string, string> ();
		nameToPathTypeMap = new Dictionary<string, PathType> ();
		initFromCode ();
	}

	private void initFromCode ()
	{
		nameToPathMap.Clear ();
		nameToPathTypeMap.Clear ();

		StudioArchiveManager zipManager = StudioArchiveManager.Instance;

		string LDRAWHOME = StudioPathInfoManager.LDrawHomeDirectory;
		List<string> dirToScan = new List<string> ();

		// Order decides precedence, because the first match is kept. A name in p/48 shadows the
		// same name in p, official directories shadow UnOfficial ones, and the mapping parts
		// directory comes last.
		dirToScan.Add (LDRAWHOME + "p/48");
		dirToScan.Add (LDRAWHOME + "p");
		dirToScan.Add (LDRAWHOME + "p/8");
		dirToScan.Add (LDRAWHOME + "parts/s");
		dirToScan.Add (LDRAWHOME + "parts");

		dirToScan.Add (LDRAWHOME + "UnOfficial/parts/s");
		dirToScan.Add (LDRAWHOME + "UnOfficial/parts");
		dirToScan.Add (LDRAWHOME + "UnOfficial/p/48");
		dirToScan.Add (LDRAWHOME + "UnOfficial/p");
		dirToScan.Add (LDRAWHOME + "UnOfficial/p/8");

		string tempName = "";

		dirToScan.Add (StudioPathInfoManager.MappingInfoDirectory + "parts");
		for (int i = 0; i < dirToScan.Count; i++)
		{
			string dir = dirToScan [i].Replace ("\\", "/");
			if (zipManager.ExistsDirectory(dir))
			{
				foreach (string filePath in zipManager.GetFiles(dir))
				{
					// Keys come from extractFileNameFromPath, so parts/s/x.dat is stored as
					// "s/x.dat" and cannot collide with parts/x.dat.
					tempName = LDrawPathLibrary.extractFileNameFromPath (filePath.Replace ("\\", "/").Trim ()).ToLower ();
					if (!nameToPathMap.ContainsKey (tempName))
					{
						nameToPathMap.Add (tempName, filePath.Replace ("\\", "/").Trim ());
						PathType pt = PathType.None;
						// Directories ending in "/s" give Parts_S and those ending in "/parts"
						// give Parts. The p, p/48 and p/8 directories give P.
						if (dir.EndsWith ("/s"))
						{
							pt = PathType.Parts_S;
						}
						else if (dir.EndsWith ("/parts"))
						{
							pt = PathType.Parts;
						}
						else
						{
							pt = PathType.P;
						}
						nameToPathTypeMap.Add (tempName, pt);
					}
				}
			}
		}

		string customPartDir=StudioPathInfoManager.CustomPartsDir.Replace("\\","/");

		string CachedLibraryFile = StudioPathInfoManager.DefaultCachedAppDataDirectory + "cachedLibraryPath.txt";
		if (File.Exists(CachedLibraryFile))
		{
			string[] cachedData = File.ReadAllLines(CachedLibraryFile, System.Text.Encoding.UTF8);
			// The first line is a header and is skipped for entries; a file with no lines has
			// no header and no entries.
			string endRevDate = cachedData.Length > 0 ? cachedData[0].Trim() : "";

			// Each entry line is name, tab, path, then an optional type. Lines with fewer than two
			// fields are ignored, and a missing or unrecognised type becomes P.
			for (int i = 1; i < cachedData.Length; i++)
			{
				string[] lineContent = cachedData[i].Split('\t');
				if (lineContent.Length >= 2)
				{
					tempName = lineContent[0].ToLower();
					string cachedPath = lineContent[1].Replace("\\","/");
					string ldrawPartType = lineContent.Length > 2 ? lineContent[2] : "";

					// Cached paths under the custom parts directory are ignored. The cache only
					// adds names the scan did not find.
					if (!cachedPath.StartsWith(customPartDir) && !nameToPathMap.ContainsKey(tempName))
					{
						nameToPathMap.Add(tempName, cachedPath);
						PathType pt = PathType.None;
						if (ldrawPartType.Equals("Parts_S"))
						{
							pt = PathType.Parts_S;
						}
						else if (ldrawPartType.Equals("Parts"))
						{
							pt = PathType.Parts;
						}
						else
						{
							pt = PathType.P;
						}
						nameToPathTypeMap.Add(tempName, pt);
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns null for an unknown name. LDrawModelLibrary then falls back to null.dat.
	/// </summary>
	public string getPartPath (String partName)
	{
		string fileName = LDrawPathLibrary.extractFileNameFromPath (partName);
		string path;
		if (nameToPathMap.TryGetValue (fileName.ToLower (), out path))
		{
			return path;
		}
		return null;
	}

	// ModelName  3007.dat
	// will match 3007.dat from our library, regardless of whether it was in a model folder or parts folder or wherever.
	public static string extractFileNameFromPath (String filePath)
	{
		// Example: "parts/s/3001s01.dat" finds "s/" at index 6, preceded by '/', and returns
		// "s/3001s01.dat". "parts/3001.dat" finds "s/" at 4, preceded by 't', so it falls through
		// to the last '/' and returns "3001.dat".
		filePath = filePath.Replace ("\\", "/");
		int startIndex = filePath.LastIndexOf ("s/");
		if (startIndex == 0)
		{
			return filePath.Substring (startIndex);
		}
		else if (startIndex > 0 && filePath.Substring (startIndex - 1).StartsWith ("/"))
		{
			return filePath.Substring (startIndex);
		}

		startIndex = filePath.LastIndexOf ('/');
		if (startIndex == -1)
		{
			return filePath;
		}

		//String just being ['/']
		if (startIndex == 0 && filePath.Length == 1)
		{
			return filePath;
		}

		return filePath.Substring (startIndex + 1);
	}

    /// <summary>
    /// Returns None for names that are not in the index.
    /// </summary>
    public PathType getPathType(string partName)
	{
		string fileName = LDrawPathLibrary.extractFileNameFromPath (partName);
		PathType pathType;
		if (nameToPathTypeMap.TryGetValue (fileName.ToLower (), out pathType))
		{
			return pathType;
		}
		return PathType.None;
	}
}
