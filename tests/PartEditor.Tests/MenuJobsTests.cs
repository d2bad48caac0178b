using System.IO;
using System.Linq;
using Xunit;

public class MenuJobsTests
{
	static BLPartEditor Loaded { get { return BLPartEditor.Instance; } }

	static int TopParts { get { return Loaded.LoadedModel.ChildList.Count(p => !p.IsRemoved); } }

	[Fact]
	public void NewSaveOpenGroupAndUndoRunThroughTheMenuHandler()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		MenuHandler menu = MenuHandler.Current;
		menu.UngroupNextImportedFile = true;
		menu.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample1.part"));
		editor.WaitFor(() => TopParts >= 2);
		int parts = TopParts;

		string path = Path.Combine(Editor.WorkFolder, "menu-jobs.part");
		editor.Run("answer " + path, "menu Save");
		Assert.True(File.Exists(path));
		Assert.False(Loaded.IsLoadedFileChanged);

		editor.Run("menu New");
		Assert.Equal(0, TopParts);

		editor.Run("answer " + path, "menu Open");
		editor.WaitFor(() => Loaded.LoadedPEFile.Path == path && TopParts == parts && !GameWorld.Current.IsOnOpenOrLoadingModel);

		SelectionManager.Instance.AddToSelection(Loaded.LoadedModel.ChildList.Take(2).ToList());
		editor.Run("menu Group", "type UI Root/PanelForOverlay/TextInputWindow(Clone)/Panel/textInputField = pair");
		Assert.Equal(parts - 1, TopParts);
		PEPart pair = Loaded.LoadedModel.ChildList.Single(p => !p.IsRemoved && p.FileName.StartsWith("pair"));
		Assert.Equal(2, pair.Model.ChildList.Count());

		editor.Run("menu Undo");
		Assert.Equal(parts, TopParts);
		Assert.DoesNotContain(Loaded.LoadedModel.ChildList, p => !p.IsRemoved && p.FileName.StartsWith("pair"));
	}
}
