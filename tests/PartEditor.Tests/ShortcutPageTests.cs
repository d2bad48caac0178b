/*
 * Rebinds the brick tool's key on the Input page of the preferences window. The new key must
 * switch tools and the old one must not, and the binding must reach the saved preferences. A key
 * already taken by a fixed shortcut such as Ctrl+N must be refused without running that shortcut's
 * job.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ShortcutPageTests
{
	const string Window = "UI Root/PanelForOverlay/PreferencesWindow(Clone)";
	const string BrickRow = Window + "/Contents/Input/m_flowlayoutTr/Toolbar/m_FlowLayout/ToolDrawBrick";

	[Fact]
	public void AShortcutChangedOnTheInputPageRunsItsJobAndIsKeptForTheNextStart()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.WaitFor(() => UICamera.filterEventNotifyByTag.Count == 0);
		try
		{
			editor.Run("menu Preferences", "click " + BrickRow + "/m_KeysEventListener", "key n", "click " + Window + "/Contents/Okay");
			Assert.DoesNotContain("PreferencesWindow(Clone)", editor.Screen());

			// m, the old key, now leaves the tool at Select; only n picks Brick afterwards.
			editor.Run("move 5 795 UI Root/ToolBar", "key m");
			Assert.Equal(ToolSubModeT.Select, ToolManager.Instance.SubMode);
			editor.Run("key n");
			Assert.Equal(ToolSubModeT.Brick, ToolManager.Instance.SubMode);
			// The preferences written at the end hold the new key in place of the old.
			string saved = Preferences.Instance.KeyboardShortcutPref.ToString();
			Assert.Contains(",n:ToolDrawBrick,", saved);
			Assert.DoesNotContain(",m:ToolDrawBrick,", saved);
		}
		finally
		{
			// Restores the default shortcuts even when an assertion fails, so later tests, such as
			// the one below that presses m, find the brick tool on m again.
			KeyboardShortCutManager.Current.UpdateShortcut(KeyboardShortCutManager.Current.DefaultKeyStringToShortcutItemDic);
		}
	}

	[Fact]
	public void AKeyInUseByAFixedShortcutIsRefusedAndRunsNoJobWhileARowRecords()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.WaitFor(() => UICamera.filterEventNotifyByTag.Count == 0);
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample3.part"));
		editor.WaitFor(() => BLPartEditor.Instance.LoadedModel.ChildList.Count() == 1 && BLPartEditor.Instance.LoadedModel.IsFullyLoaded);

		editor.Run("menu Preferences", "click " + BrickRow + "/m_KeysEventListener", "key ctrl+n");
		string screen = editor.Screen();
		Assert.Contains("m_warningLabel \"The shortcut is in use by New. Please try other key.\"", screen);
		// The row still shows its old key M, so the refused key was not stored.
		Assert.Contains("m_KeysLabel \"M\"", screen);
		// New didn't run: no question about saving, and the model keeps its part.
		Assert.DoesNotContain("SaveNoCancelMessageDialog", screen);
		Assert.Single(BLPartEditor.Instance.LoadedModel.ChildList);

		// Escape ends the recording, and the keys run their jobs again once the window is closed.
		editor.Run("key escape", "click " + Window + "/Title/CloseButton", "move 5 795 UI Root/ToolBar", "key m");
		// m still selects the brick tool: the refused Ctrl+N left the binding as it was.
		Assert.Equal(ToolSubModeT.Brick, ToolManager.Instance.SubMode);
	}
}
