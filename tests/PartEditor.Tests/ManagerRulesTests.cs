/*
 * Checks, through the running editor, the first-start prompt, the status-bar label drawn from the
 * host's part list, the about dialog's version text and the log-in dialog. Each test resets
 * Editor.Started and reads results from the screen dump, the selection manager and the stored
 * preferences.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

/// <summary>
/// The managers the jobs rest on: the host folder, its part list and version, and the sign-in.
/// </summary>
public class ManagerRulesTests
{
	/// <summary>
	/// Field and button names are appended straight onto this prefix, hence its trailing slash.
	/// </summary>
	const string LogIn = "UI Root/PanelForOverlay/LogInDialog(Clone)/Panel/";

	[Fact]
	public void TheFirstStartAsksForTheHostFolder()
	{
		// FirstScreen is the dump taken at start, before any Reset, which is the only point where
		// the prompt shows.
		Assert.Contains("Please specify Studio app folder.", Editor.Started.FirstScreen);
	}

	[Fact]
	public void TheStatusBarNamesASelectedPartByItsItemNumberFromTheHostsPartList()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// Imported through the menu handler directly; the import completes over frames, hence the
		// wait on the part count.
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample1.part"));
		editor.WaitFor(() => Parts.Length == 1);
		SelectionManager.Instance.AddToSelection(Parts[0]);
		editor.Run("frames 2");
		// The grouped import is labelled by its description; after Ungroup, the 3005.dat child is
		// labelled by item number and name.
		Assert.Contains("Label \"Sample 1: Bricks\"", editor.Screen());

		editor.Run("menu Ungroup");
		SelectionManager.Instance.ClearSelection();
		SelectionManager.Instance.AddToSelection(Parts.First(p => p.FileName == "3005.dat"));
		editor.Run("frames 2");
		Assert.Contains("Label \"3005 Brick 1 x 1\"", editor.Screen());
	}

	[Fact]
	public void TheAboutDialogShowsTheHostFoldersVersion()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("menu About");
		Assert.Contains("Version \"Version 2.1.5 (22)\"", editor.Screen());
		editor.Run("click UI Root/PanelForOverlay/AboutDialog(Clone)/Panel/Title/Close");
		Assert.DoesNotContain("AboutDialog", editor.Screen());
	}

	[Fact]
	public void ASignInThroughTheLogInDialogIsRefusedAndNothingIsKept()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("click UI Root/MainBar/Upload", "type " + LogIn + "UsernameInputField = someone", "type " + LogIn + "PasswordInputField = secret");
		// The dialog stays open and shows its own error.
		string screen = editor.Screen();
		Assert.Contains("LogInDialog(Clone)", screen);
		Assert.Contains(screen.Split('\n'), l => l.Trim() == "ErrorMsg");
		Assert.DoesNotContain("ExportStudioWindow", screen);
		// No password is stored in the secure prefs, and the typed name did not become the user
		// id.
		Assert.Equal("", SecurityPlayerPrefs.GetString("password", ""));
		Assert.NotEqual("someone", Preferences.Instance.PriviNexConfig.UserId);

		// Asked again, from the tool bar's log-in button, the editor asks for the sign-in again.
		editor.Run("click " + LogIn + "Title/Close", "click UI Root/ToolBar/LogIntoPriviNex/logIntoPriviNexTr/m_Button_SignIn");
		Assert.Contains("LogInDialog(Clone)", editor.Screen());
	}
}
