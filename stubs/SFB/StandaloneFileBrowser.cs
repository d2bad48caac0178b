// Stand-in for the standalone file browser plug-in's StandaloneFileBrowser (SFB); plain: each panel's answer is the player's next "answer" line.
using System;
using UnityEngine;

namespace SFB
{
	public static class StandaloneFileBrowser
	{
		// An empty answer is a cancel: no paths, as the native panel gives.
		public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
		{
			return Paths(PlayerLoop.NextAnswer());
		}

		// An empty answer is a cancel: an empty path, as the native panel gives.
		public static string SaveFilePanel(string title, string directory, string defaultName, string extension)
		{
			return PlayerLoop.NextAnswer();
		}

		public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb)
		{
			cb(Paths(PlayerLoop.NextAnswer()));
		}

		public static void OpenFolderPanelAsync(string title, string directory, bool multiselect, Action<string[]> cb)
		{
			cb(Paths(PlayerLoop.NextAnswer()));
		}

		public static void SaveFilePanelAsync(string title, string directory, string defaultName, string extension, Action<string> cb)
		{
			cb(PlayerLoop.NextAnswer());
		}

		public static void SaveFilePanelAsync(string title, string directory, string defaultName, ExtensionFilter[] extensions, Action<string> cb)
		{
			cb(PlayerLoop.NextAnswer());
		}

		static string[] Paths(string answer)
		{
			if (string.IsNullOrEmpty(answer))
				return new string[0];
			return new string[] { answer };
		}
	}
}
