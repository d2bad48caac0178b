// Stand-in for the update server's version list client; plain: there is no server, so no newer version is ever reported.

/// <summary>
/// Reads the server's version list. With no server there is no list: null, which the update check
/// takes as "nothing newer".
/// </summary>
public class NetworkRepository
{
	private static NetworkRepository _instance = null;

	private static object syncRoot = new object();

	public static NetworkRepository Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new NetworkRepository();
				}
			}
			return _instance;
		}
	}

	private NetworkRepository()
	{
	}

	public VersionInfoForClient ReadVersionInfoSync()
	{
		return null;
	}
}
