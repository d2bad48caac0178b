/*
 * Tests that drive the shared editor through the player's input words: whether the welcome
 * window's OK offers the new-model wizards per the preference, whether an imported .mpd keeps its
 * own sub-models when the open file has one of the same name, and whether a later save quits the
 * program after a cancelled save on exit. Each test resets the shared editor first, and the
 * preference test puts the flag back at its end.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Editor;

public class FileFaultsTests
{
	const string Overlay = "UI Root/PanelForOverlay";
	const string ImportWindow = Overlay + "/Import_Main(Clone)";

	// The import window inserts the chosen file into the model.
	static void Import(Editor editor, string path)
	{
		editor.Run("click UI Root/MainBar/Import", "click " + ImportWindow + "/File/FileInfo/Choose/Choose", "answer " + path);
		// WaitFor runs frames until the import window's screen shows the chosen file's name, and
		// only then is Insert clicked.
		editor.WaitFor(() => editor.Screen().Contains("FileName \"" + Path.GetFileName(path) + "\""));
		editor.Run("click " + ImportWindow + "/Bottom/Insert");
	}

	[Fact]
	public void CreateNewFromTheWelcomeWindowOffersTheWizardsWhenThePreferenceIsSet()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// The flag is kept so the test can put it back. If it is off, the Preferences window's
		// check box turns it on, so the welcome window's OK leads to the wizards.
		bool before = Preferences.Instance.BLPartEditorConfig.OpenCreateNew;
		if (!before)
		{
			editor.Run("menu Preferences", "click " + Overlay + "/PreferencesWindow(Clone)/Contents/General/NewWizard/CheckBox", "click " + Overlay + "/PreferencesWindow(Clone)/Contents/Okay");
		}
		// The welcome window, as the start opens it.
		WelcomeWindow.Instantiate();
		editor.Run("frames 1", "click " + Overlay + "/WelcomeWindow(Clone)/OK");
		Assert.Contains("WizardStartWindow(Clone)", editor.Screen());
		editor.Run("click " + Overlay + "/WizardStartWindow(Clone)/Body/Minifig");
		Assert.Contains("WizardMinifigWindow(Clone)", editor.Screen());
		Assert.DoesNotContain("WizardStartWindow(Clone)", editor.Screen());

		editor.Reset();
		// The same check box now turns the flag off, so OK just closes the welcome window and
		// leaves the empty model.
		editor.Run("menu Preferences", "click " + Overlay + "/PreferencesWindow(Clone)/Contents/General/NewWizard/CheckBox", "click " + Overlay + "/PreferencesWindow(Clone)/Contents/Okay");
		WelcomeWindow.Instantiate();
		editor.Run("frames 1", "click " + Overlay + "/WelcomeWindow(Clone)/OK");
		Assert.DoesNotContain("WelcomeWindow(Clone)", editor.Screen());
		Assert.DoesNotContain("WizardStartWindow(Clone)", editor.Screen());
		Assert.Empty(Parts);

		Preferences.Instance.BLPartEditorConfig.OpenCreateNew = before;
	}

	[Fact]
	public void AnImportedMpdTakesItsOwnSubModelsNotTheOpenFilesOfTheSameName()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string a = Path.Combine(Editor.WorkFolder, "own-a.mpd");
		// Both files define a sub-model named sub.ldr, one holding 3001.dat in colour 1 and the
		// other 3005.dat in colour 4.
		File.WriteAllLines(a, new[] { "0 FILE a.ldr", "1 16 0 0 0 1 0 0 0 1 0 0 0 1 sub.ldr", "0 NOFILE", "0 FILE sub.ldr", "1 1 0 0 0 1 0 0 0 1 0 0 0 1 3001.dat", "0 NOFILE" });
		string b = Path.Combine(Editor.WorkFolder, "own-b.mpd");
		File.WriteAllLines(b, new[] { "0 FILE b.ldr", "1 16 0 0 0 1 0 0 0 1 0 0 0 1 sub.ldr", "0 NOFILE", "0 FILE sub.ldr", "1 4 0 0 0 1 0 0 0 1 0 0 0 1 3005.dat", "0 NOFILE" });

		editor.Run("answer " + a, "menu Open");
		editor.WaitFor(() => BLPartEditor.Instance.LoadedPEFile.Path == a && Parts.Length == 1 && Parts.All(PEModelLibrary.Instance.IsPartLoaded));
		Import(editor, b);
		editor.WaitFor(() => Parts.Length == 2 && Parts.All(PEModelLibrary.Instance.IsPartLoaded));

		PEPart aBrick = Parts[0].Model.ChildList.Single();
		// The imported file is one part, whose model holds b.ldr, whose single child is sub.ldr
		// with its brick, one level deeper than the opened file's brick.
		PEPart bBrick = Parts[1].Model.ChildList.Single().Model.ChildList.Single();
		Assert.Equal(new[] { "3001.dat", "3005.dat" }, new[] { aBrick.FileName, bBrick.FileName });
		Assert.Equal(new[] { 1, 4 }, new[] { aBrick.ColorCode, bBrick.ColorCode });
	}

	[Fact]
	public void ASaveDialogCancelledOnExitLeavesTheProgramRunningWhenALaterSaveIsDone()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		Import(editor, Path.Combine(Editor.HostFolder, "Sample", "sample1.part"));
		editor.WaitFor(() => Parts.Length == 1);

		// The empty answer is queued for the save dialog that Yes opens, so that dialog gets no
		// path.
		editor.Run("menu Exit", "frames 2", "answer", "click " + Overlay + "/SaveNoCancelMessageDialog(Clone)/Panel/Yes", "frames 5");
		string path = Path.Combine(Editor.WorkFolder, "after-exit.part");
		editor.Run("answer " + path, "key ctrl+s", "frames 5");

		Assert.True(File.Exists(path));
		Assert.False(GameWorld.Current.IsQuitting);
	}
}
