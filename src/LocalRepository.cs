using System.IO;

/// <summary>
/// The installed version, read from version.txt in the editor's data folder (the host folder).
/// It is what the about box, the welcome window and the menu show, what saved files record, and
/// what the update check compares with the server's list.
/// </summary>
public class LocalRepository
{
	private const string VersionFileName = "version.txt";

	private static LocalRepository _instance = null;

	private static object syncRoot = new object();

	private VersionInfoForClient m_versionInfo;

	public static LocalRepository Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new LocalRepository();
				}
			}
			return _instance;
		}
	}

	private LocalRepository()
	{
		m_versionInfo = null;
	}

	/// <summary>
	/// Null while there is no version file (e.g. before the host folder is known). Once the file
	/// has been read, the same info is returned for the rest of the run.
	/// </summary>
	public VersionInfoForClient getVersionInfo()
	{
		if (m_versionInfo != null)
		{
			return m_versionInfo;
		}
		string path = StudioPathInfoManager.AppFolderPath + VersionFileName;
		if (!File.Exists(path))
		{
			return null;
		}
		VersionInfoForClient versionInfo = new VersionInfoForClient();
		versionInfo.parseString(File.ReadAllText(path));
		m_versionInfo = versionInfo;
		return m_versionInfo;
	}
}
