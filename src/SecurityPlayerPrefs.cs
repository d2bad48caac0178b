using UnityEngine;

/// <summary>
/// Keeps the sign-in details between runs. They are stored as plain PlayerPrefs entries: nothing
/// is encoded or decoded here.
/// </summary>
public static class SecurityPlayerPrefs
{
	/// <summary>
	/// Called once at start, before the log-in paths read anything. Plain PlayerPrefs storage
	/// needs no keys or other set-up, so there is nothing to prepare.
	/// </summary>
	public static void init()
	{
	}

	public static string GetString(string key, string defaultValue)
	{
		return PlayerPrefs.GetString(key, defaultValue);
	}

	public static void SetString(string key, string value)
	{
		PlayerPrefs.SetString(key, value);
	}
}
