// Stand-in for the PriviNex sign-in server's API client; plain: the server is never reachable, nothing is sent.

/// <summary>
/// Answers the reachability check the sign-in paths make first. There is no server here, so it is
/// always offline.
/// </summary>
public class PriviNexAPIClient
{
	private static PriviNexAPIClient _instance = null;

	private static object syncRoot = new object();

	public static PriviNexAPIClient Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new PriviNexAPIClient();
				}
			}
			return _instance;
		}
	}

	private PriviNexAPIClient()
	{
	}

	public bool checkOnline()
	{
		return false;
	}
}
