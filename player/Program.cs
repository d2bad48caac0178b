using System;
using System.IO;
using UnityEngine;

namespace PartEditor.Player
{
	/// <summary>
	/// The start: does the engine's part and no more. It sets the stand-in's platform and data folder,
	/// builds the scene, and runs the player loop on the standard input until the program quits.
	/// Usage: mono PartEditor.Player.exe [--data DIR] [the editor's own options, e.g. -skipupdate]
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Frames run before the input is read (two seconds at the stand-in's 30 frames a second), so the
		/// program is up when the first line comes: GameWorld starts the editor on its second Update, and
		/// the start's progress box goes 1.5 seconds after it opened.
		/// </summary>
		public const int StartFrames = 60;

		public static int Main(string[] args)
		{
			string dataFolder = null;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--data" && i + 1 < args.Length)
				{
					dataFolder = args[++i];
				}
				else if (args[i].StartsWith("--data=", StringComparison.Ordinal))
				{
					dataFolder = args[i].Substring("--data=".Length);
				}
				// Other options are the editor's own; the launcher code reads them from the command line.
			}
			Configure(dataFolder ?? DefaultDataFolder());
			Scene.Build();
			MenuCommand.Register();
			for (int i = 0; i < StartFrames; i++)
			{
				PlayerLoop.Frame();
			}
			PlayerLoop.Run(Console.In);
			Console.Out.Flush();
			// Threads the code leaves running (loaders, sign-in) end with the program, as with the engine.
			Environment.Exit(0);
			return 0;
		}

		/// <summary>
		/// The platform the player stands in for, and the data folder it reports (PlayerPrefs live there).
		/// The code handles the Windows player fully (the editor values skip the start's update check and
		/// crash flag); its native calls go to the stand-in user32 library.
		/// </summary>
		public static void Configure(string dataFolder)
		{
			Application.platform = RuntimePlatform.WindowsPlayer;
			Application.persistentDataPath = Path.GetFullPath(dataFolder);
		}

		/// <summary>
		/// A folder under the user's home: ~/.local/share/PartEditor under Mono on Linux.
		/// </summary>
		public static string DefaultDataFolder()
		{
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			if (string.IsNullOrEmpty(folder))
			{
				folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			}
			return Path.Combine(folder, "PartEditor");
		}
	}
}
