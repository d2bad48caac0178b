/*
 * Runs menu-bar and keyboard commands on a model holding one 3001.dat brick and checks what they
 * do to files, selection, ground visibility and the open model. OpenBrick supplies a fresh editor
 * for each test, and steps go through Editor.Run as menu, key, click, type, press and answer. A
 * queued answer stays queued until a step asks for a file. The custom-parts test chains an export,
 * a new model and the gallery window, finding the exported tile by its bucket item's model file
 * name.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class MenuBarTests
{
	/// <summary>
	/// Trailing slash, because child paths are appended directly.
	/// </summary>
	const string CustomParts = "UI Root/PanelForOverlay/OpenCustomParts_Main(Clone)/";

	static BLPartEditor Loaded { get { return BLPartEditor.Instance; } }

	// A new model, then the host folder's 3001.dat opened from the File menu: one brick with faces and no connectivity.
	static Editor OpenBrick()
	{
		Editor editor = Editor.Start();
		string dat = Path.Combine(Editor.HostFolder, "ldraw", "parts", "3001.dat");
		editor.Open(dat);
		return editor;
	}

	[Fact]
	public void MenusRunTheirItemsAndADisabledItemDoesNothing()
	{
		Editor editor = OpenBrick();
		string conn = Path.Combine(Editor.WorkFolder, "menu-bar.conn");

		// Save with nothing changed and Export As Conn with no connectivity ask for no file; Group with one part asks for no name.
		editor.Run("menu Save", "menu Export As Conn", "answer " + conn);
		// The answer is still the next one after both commands, showing that neither asked for a
		// file.
		Assert.Equal(conn, PlayerLoop.NextAnswer());
		Assert.False(File.Exists(conn));
		editor.Run(EditJobsTests.Click(Loaded.LoadedModel.ChildList.First().Center), "menu Group");
		// Group with a single part selected keeps that one selection and opens no name window.
		Assert.Equal(1, SelectionManager.Instance.SelectingCount);
		Assert.DoesNotContain("TextInputWindow", editor.Screen());

		// Each menu item flips the ground flag one way, and the pair checks both directions.
		editor.Run("menu Hide Ground");
		Assert.True(GameWorld.Current.IsHidedGround);
		editor.Run("menu Show Ground");
		Assert.False(GameWorld.Current.IsHidedGround);
	}

	[Fact]
	public void ARecentFileOpensFromOpenRecent()
	{
		Editor editor = OpenBrick();
		string path = Path.Combine(Editor.WorkFolder, "recent-brick.part");
		// Ctrl+S on the unsaved brick asks for a path and takes the answer; Ctrl+N then empties
		// the model, so only the recent entry can bring the brick back.
		editor.Run("key ctrl+s", "answer " + path, "key ctrl+n");
		Assert.Empty(Loaded.LoadedModel.ChildList);

		// The recent item is named by its file name; opening completes over frames, hence the wait
		// on path and child count.
		editor.Run("menu recent-brick.part");
		editor.WaitFor(() => Loaded.LoadedPEFile.Path == path && Loaded.LoadedModel.ChildList.Count() == 1);
	}

	[Fact]
	public void APartExportedToStudioOpensFromOpenCustomPartsOnceChosen()
	{
		Editor editor = OpenBrick();
		string export = "UI Root/PanelForOverlay/ExportStudioWindow(Clone)/Panel/";
		editor.Run("key ctrl+a", "menu Export to Studio", "type " + export + "PartName = Custom brick", "type " + export + "FileName = custombrick",
			"click " + export + "Okay");
		editor.WaitFor(() => editor.Screen().Contains("ExportSuccessWindow(Clone)"));
		editor.Run("frames 1", "click UI Root/PanelForOverlay/ExportSuccessWindow(Clone)/Panel/Okay", "key ctrl+n", "menu Open Custom Parts", "frames 5",
			"click " + CustomParts + "Bottom/Open");
		Assert.Empty(Loaded.LoadedModel.ChildList);
		Assert.Contains("Msg \"No selected part\"", editor.Screen());

		// The tile's object name is not known beforehand, so it is found by the exported model's
		// file name.
		string tile = GameObject.Find(CustomParts).GetComponentsInChildren<Import_StudioGalleryItem>()
			.Single(t => t.BucketItem != null && t.BucketItem.ModelFileName == "custombrick.dat").name;
		// The message is dismissed first; a press and release on the tile then chooses it before
		// Open.
		editor.Run("click UI Root/PanelForOverlay/OkayWindow(Clone)/Panel/Okay", "press 640 400 " + CustomParts + "Gallery/ScrollView/Grid/" + tile,
			"release 640 400", "click " + CustomParts + "Bottom/Open");
		editor.WaitFor(() => Path.GetFileName(Loaded.LoadedPEFile.Path) == "custombrick.dat" && Loaded.LoadedModel.ChildList.Count() == 1);
	}

	[Fact]
	public void SelectAllThenGroupTakesTheBricksWithoutCopyingTheirStuds()
	{
		Editor editor = OpenBrick();
		// Duplicate makes two bricks, and grouping both under the name "pair" leaves one part not
		// marked removed.
		editor.Run("key ctrl+a", "menu Duplicate", "key ctrl+a", "menu Group", "type UI Root/PanelForOverlay/TextInputWindow(Clone)/Panel/textInputField = pair");
		PEPart pair = Loaded.LoadedModel.ChildList.Single(p => !p.IsRemoved);
		// Each brick inside the group still has exactly 8 studs, so grouping added no copies.
		Assert.Equal(new[] { 8, 8 }, pair.Model.ChildList.Select(brick => brick.Model.ChildList.Count(c => c.FileName == "stud.dat")));
	}

	[Fact]
	public void SelectAllAndDeleteLeaveNothingSelectedAndOpenCustomPartsThenAsksToSave()
	{
		Editor editor = OpenBrick();
		// Deleting everything leaves the status bar counting 0 components.
		editor.Run("key ctrl+a", "key delete", "frames 2");
		Assert.Contains("Label \"0 total components\"", editor.Screen());
		editor.Run("menu Open Custom Parts");
		// With unsaved changes, Open Custom Parts asks to save first and holds its window back
		// until answered.
		Assert.Contains("descriptionLabel \"Save changes of this model?\"", editor.Screen());
		Assert.DoesNotContain("OpenCustomParts_Main(Clone)", editor.Screen());
		editor.Run("click UI Root/PanelForOverlay/SaveNoCancelMessageDialog(Clone)/Panel/Don't Save", "frames 2");
		// Don't Save lets the custom-parts window open.
		Assert.Contains("OpenCustomParts_Main(Clone)", editor.Screen());
		editor.Run("click " + CustomParts + "Bottom/Cancel");
	}
}
