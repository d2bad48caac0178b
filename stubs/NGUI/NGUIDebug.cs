// Stand-in for the NGUI widget kit's NGUIDebug; plain: what the kit would show on screen goes to the log.
using UnityEngine;

public static class NGUIDebug
{
	public static void Log(params object[] objs)
	{
		Debug.Log(string.Join(", ", objs));
	}
}
