// Stand-in for the PriviNex sign-in and upload service client; plain: never signed in, every log-in is refused, nothing is sent.
using System;

/// <summary>
/// Keeps the sign-in state the callers read. The stand-in server refuses every log-in, so the state
/// stays "signed out": login answers false with an error code, logOut has nothing to end, and an
/// upload request is dropped.
/// </summary>
public class PriviNexManager
{
	public delegate void VoidDelegate();

	/// <summary>
	/// Error code left by a refused log-in.
	/// </summary>
	public const int ErrorRefused = -1;

	private static PriviNexManager _instance = null;

	private static object syncRoot = new object();

	private int m_lastErrorCode;

	/// <summary>
	/// Raised when the sign-in state changes; as every log-in is refused, it never does.
	/// </summary>
	public event VoidDelegate onLogInStateChanged;

	public static PriviNexManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new PriviNexManager();
				}
			}
			return _instance;
		}
	}

	private PriviNexManager()
	{
		m_lastErrorCode = 0;
	}

	public bool IsLoggedIn
	{
		get
		{
			return false;
		}
	}

	public string UserId
	{
		get
		{
			return "";
		}
	}

	public string UserName
	{
		get
		{
			return "";
		}
	}

	public int LastErrorCode
	{
		get
		{
			return m_lastErrorCode;
		}
	}

	/// <summary>
	/// Refuses the log-in: nothing is sent and the state stays signed out.
	/// </summary>
	public bool login(string userId, string password, string machineId)
	{
		m_lastErrorCode = ErrorRefused;
		return false;
	}

	/// <summary>
	/// Never signed in, so there is no session to end and the state does not change.
	/// </summary>
	public void logOut()
	{
	}

	/// <summary>
	/// No signed-in user, so there is no profile image: an empty array.
	/// </summary>
	public byte[] getProfileImageInBytes()
	{
		return new byte[0];
	}

	/// <summary>
	/// Nothing is sent.
	/// </summary>
	public void requestUploadFile(byte[] data, string fileName)
	{
	}

	public void terminate()
	{
	}
}
