// Stand-in for the host's launcher library (command line, file association, permissions, patcher); plain: parses the real command line, the OS chores do nothing.
using System;
using System.Collections.Generic;

/// <summary>
/// The launcher chores the editor asks for at start and before an update. Only the command line is
/// read for real; registering file types, fixing the executable's permission and starting the
/// patcher are OS work this stand-in leaves undone.
/// </summary>
public static class StudioLauncherLib
{
	/// <summary>
	/// Options of the running program's command line: "-name" or "--name", optionally "=value".
	/// Names are lower case; an option without a value maps to "". Arguments that are not options
	/// (e.g. a file to open) are skipped, and so is the program's own path.
	/// Example: "-SkipUpdate --lang=en model.part" gives { "skipupdate": "", "lang": "en" }.
	/// </summary>
	public static Dictionary<string, string> parseArguments()
	{
		Dictionary<string, string> result = new Dictionary<string, string>();
		string[] args = Environment.GetCommandLineArgs();
		for (int i = 1; i < args.Length; i++)
		{
			string arg = args[i];
			if (string.IsNullOrEmpty(arg) || arg[0] != '-')
			{
				continue;
			}
			string option = arg.TrimStart('-');
			string value = "";
			int equalIndex = option.IndexOf('=');
			if (equalIndex >= 0)
			{
				value = option.Substring(equalIndex + 1);
				option = option.Substring(0, equalIndex);
			}
			if (option.Length == 0)
			{
				continue;
			}
			// A later repeat of an option wins.
			result[option.ToLowerInvariant()] = value;
		}
		return result;
	}

	/// <summary>
	/// Registering the editor's file types is OS work; nothing is registered.
	/// </summary>
	public static void registerFileAssosiation()
	{
	}

	/// <summary>
	/// Marking the executable runnable is OS work; nothing is changed.
	/// </summary>
	public static void changePermissionOfExecutable()
	{
	}

	/// <summary>
	/// There is no patcher to start; nothing is launched.
	/// </summary>
	public static void LaunchPatcher()
	{
	}
}
