// Stand-in for the PriviNex sign-in server's API client; plain: the server is always reachable, nothing is sent.

/// <summary>
/// Answers the reachability check the sign-in paths make first: the stand-in server is always
/// online, and its sign-in (PriviNexManager.login) refuses every log-in.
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
		return true;
	}
}
