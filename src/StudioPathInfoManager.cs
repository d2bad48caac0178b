using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The folders the editor reads and writes: the host program's install folder (StudioAppPath),
/// which holds the LDraw library, the mapping data and the editor's own data, and the user's data
/// folders. Every folder is given with forward slashes and a trailing "/", so callers append file
/// names directly.
/// </summary>
public static class StudioPathInfoManager
{
	/// <summary>
	/// PlayerPrefs key under which the chosen host folder is remembered between runs.
	/// </summary>
	public const string StudioAppPathKey = "StudioAppPath";

	private static string s_studioAppPath = null;

	/// <summary>
	/// Finds the host folder at start: the folder remembered from an earlier run, else the folder
	/// the editor runs from. Returns false when neither is a host install; the caller then asks
	/// the user for it.
	/// </summary>
	public static bool InitStudioAppPath()
	{
		string savedPath = PlayerPrefs.GetString(StudioAppPathKey, "");
		if (IsStudioAppPath(savedPath))
		{
			StudioAppPath = savedPath;
			return true;
		}

		string programPath = AppDomain.CurrentDomain.BaseDirectory;
		if (IsStudioAppPath(programPath))
		{
			StudioAppPath = programPath;
			return true;
		}

		return false;
	}

	/// <summary>
	/// True when the folder is a host install: it holds version.txt, which is read at start, and
	/// the LDraw library, either as the ldraw folder or packed in the stud.io.dat archive.
	/// </summary>
	public static bool IsStudioAppPath(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}
		string folder = ToFolderPath(path);
		if (!Directory.Exists(folder))
		{
			return false;
		}
		if (!File.Exists(folder + "version.txt"))
		{
			return false;
		}
		return Directory.Exists(folder + "ldraw") || File.Exists(folder + "stud.io.dat");
	}

	/// <summary>
	/// The host's install folder, or null while it is unknown. Setting it stores the folder
	/// (with a trailing "/") and remembers it for the next run.
	/// </summary>
	public static string StudioAppPath
	{
		get
		{
			return s_studioAppPath;
		}
		set
		{
			if (string.IsNullOrEmpty(value))
			{
				s_studioAppPath = null;
				PlayerPrefs.SetString(StudioAppPathKey, "");
				return;
			}
			s_studioAppPath = ToFolderPath(value);
			PlayerPrefs.SetString(StudioAppPathKey, s_studioAppPath);
		}
	}

	/// <summary>
	/// The folder of the editor's own data (primitives, samples, patches), which lives in the host
	/// folder. While the host folder is unknown it is the folder the editor runs from, which is
	/// where the folder picker starts.
	/// </summary>
	public static string AppFolderPath
	{
		get
		{
			if (s_studioAppPath != null)
			{
				return s_studioAppPath;
			}
			return ToFolderPath(AppDomain.CurrentDomain.BaseDirectory);
		}
	}

	/// <summary>
	/// The LDraw library: p, parts, UnOfficial, connectivity and collider folders.
	/// </summary>
	public static string LDrawHomeDirectory
	{
		get
		{
			return AppFolderPath + "ldraw/";
		}
	}

	/// <summary>
	/// The host's mapping data: colour and category definitions, part ids and extra parts.
	/// </summary>
	public static string MappingInfoDirectory
	{
		get
		{
			return AppFolderPath + "data/";
		}
	}

	/// <summary>
	/// The user's data folder, shared with the host; it is created when missing, as files are
	/// written straight into it.
	/// </summary>
	public static string DefaultCachedAppDataDirectory
	{
		get
		{
			string folder = ToFolderPath(Application.persistentDataPath);
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
			return folder;
		}
	}

	/// <summary>
	/// The user's own parts, with their parts, connectivity and collider folders below it.
	/// </summary>
	public static string CustomPartsDir
	{
		get
		{
			return DefaultCachedAppDataDirectory + "CustomParts/";
		}
	}

	public static string CustomConnectivityDir
	{
		get
		{
			return CustomPartsDir + "connectivity/";
		}
	}

	public static string CustomColliderDir
	{
		get
		{
			return CustomPartsDir + "collider/";
		}
	}

	/// <summary>
	/// The user's buckets (saved part lists); created when missing, as bucket files are written
	/// straight into it.
	/// </summary>
	public static string BucketFolderDirectory
	{
		get
		{
			string folder = DefaultCachedAppDataDirectory + "Bucket/";
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
			return folder;
		}
	}

	/// <summary>
	/// Parts exported for internal use. The internal export is offered only when this folder
	/// exists, so it is never created here.
	/// </summary>
	public static string NewPartsInternal
	{
		get
		{
			return DefaultCachedAppDataDirectory + "NewPartsInternal/";
		}
	}

	/// <summary>
	/// The user's home folder, where a model saved without a name goes.
	/// </summary>
	public static string DefaultUserHomeDirectory
	{
		get
		{
			return ToFolderPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
		}
	}

	/// <summary>
	/// Full path with forward slashes and one trailing "/". Example: "C:\Host" gives "C:/Host/".
	/// </summary>
	private static string ToFolderPath(string path)
	{
		string folder = Path.GetFullPath(path).Replace("\\", "/");
		if (!folder.EndsWith("/"))
		{
			folder += "/";
		}
		return folder;
	}
}
