// Stand-in for the Unity engine's Application (UnityEngine); plain: the platform and folders are the player's to set, Quit ends the stand-in player loop.
using System;
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		// Set by the player (the platform it stands in for, and the folders it reports).
		public static RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
		public static string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
		static string s_persistentDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PersistentData");

		// The player's data folder (made when asked for).
		public static string persistentDataPath
		{
			get
			{
				Directory.CreateDirectory(s_persistentDataPath);
				return s_persistentDataPath;
			}
			set { s_persistentDataPath = value; }
		}

		public static int targetFrameRate = -1;

		static bool s_quitRequested;
		static bool s_quitCancelled;
		static bool s_hasQuit;

		public static bool isEditor
		{
			get { return platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.WindowsEditor; }
		}

		// Asks the player loop to end: at the frame's end OnApplicationQuit goes to every behaviour, which may cancel.
		public static void Quit()
		{
			s_quitRequested = true;
		}

		public static void CancelQuit()
		{
			s_quitCancelled = true;
		}

		public static void OpenURL(string url)
		{
			Console.WriteLine("OpenURL " + url);
		}

		internal static bool hasQuit
		{
			get { return s_hasQuit; }
		}

		// Runs a requested quit: true when nobody cancelled it and the loop is to end.
		internal static bool RunQuit()
		{
			if (!s_quitRequested || s_hasQuit)
				return s_hasQuit;
			s_quitRequested = false;
			s_quitCancelled = false;
			SceneRegistry.SendToAll("OnApplicationQuit", null);
			if (s_quitCancelled)
				return false;
			s_hasQuit = true;
			return true;
		}
	}
}
