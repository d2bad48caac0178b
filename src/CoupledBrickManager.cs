/// <summary>
/// Process-wide singleton that GameWorld creates at start, one of the managers brought up in
/// order before the tools load. The property keeps the spelling its caller uses.
/// </summary>
public class CoupledBrickManager
{
	private static CoupledBrickManager _instance = null;

	private static object syncRoot = new object();

	public static CoupledBrickManager Instacne
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new CoupledBrickManager();
				}
			}
			return _instance;
		}
	}

	private CoupledBrickManager()
	{
	}
}
