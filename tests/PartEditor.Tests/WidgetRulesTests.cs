using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

/// <summary>
/// The widget rules the jobs rest on, driven where a person would click or type.
/// </summary>
public class WidgetRulesTests
{
	const string SizeField = "UI Root/StatusBar/Container/Size/";

	// Sample 1 ungrouped: a 2 x 4 brick at the origin and two 1 x 1 bricks.
	static PEPart ImportSampleAndSelectTheBigBrick(Editor editor)
	{
		editor.Reset();
		MenuHandler.Current.UngroupNextImportedFile = true;
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample1.part"));
		editor.WaitFor(() => Parts.Length == 3);
		PEPart brick = Parts.Single(p => p.FileName == "3001.dat");
		SelectionManager.Instance.AddToSelection(brick);
		editor.Run("frames 2");
		return brick;
	}

	static void AssertSize(Vector3 expected, PEPart part)
	{
		Vector3 size = Vector3.Scale(part.Model.Size, part.GlobalScale);
		Assert.True((size - expected).magnitude < 0.01f, "size " + size.ToString("F3") + " expected " + expected.ToString("F3"));
	}

	[Fact]
	public void TheSizeFieldResizesTheSelectedPartInStudsAndEscapeTakesBackAnUnsubmittedValue()
	{
		Editor editor = Editor.Started;
		PEPart brick = ImportSampleAndSelectTheBigBrick(editor);
		Assert.Contains("X\n          label \"4\"", editor.Screen());

		// A zero size would make the part flat: that axis keeps its size.
		editor.Run("type " + SizeField + "Z = 0");
		AssertSize(new Vector3(80f, 28f, 40f), brick);

		editor.Run("type " + SizeField + "X = 6");
		AssertSize(new Vector3(120f, 28f, 40f), brick);
		Assert.True(brick.Position.magnitude < 0.01f, brick.Position.ToString("F3"));

		// Typed but not entered: Escape puts the part's size back in the field, and the part keeps it.
		editor.Run("click " + SizeField + "Y");
		GameObject.Find(SizeField + "Y").GetComponent<UIInput>().value = "3";
		editor.Run("key esc");
		Assert.Equal("1.4", GameObject.Find(SizeField + "Y").GetComponent<UIInput>().value);
		AssertSize(new Vector3(120f, 28f, 40f), brick);

		editor.Run("menu Undo");
		AssertSize(new Vector3(80f, 28f, 40f), brick);

		// A size within a tenth of the part's own changes nothing, and the field shows the size again.
		editor.Run("type " + SizeField + "X = 4.004");
		Assert.Equal("4", GameObject.Find(SizeField + "X").GetComponent<UIInput>().value);
	}

	[Fact]
	public void TheSnapButtonDoesNothingUntilAPartIsSelectedThenSnapsItAndShowsItsTooltip()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		const string snap = "UI Root/SubToolBar/Select/Snap";
		editor.Run("click " + snap);
		Assert.True(UndoRedoManager.Instance.IsEmpty_Undo);

		string path = Path.Combine(Editor.WorkFolder, "off-grid.ldr");
		File.WriteAllText(path, "0 Off the grid\n1 4 3 -5 7 1 0 0 0 1 0 0 0 1 3005.dat\n");
		MenuHandler.Current.UngroupNextImportedFile = true;
		MenuHandler.Current.ImportFile(path);
		editor.WaitFor(() => Parts.Length == 1);
		PEPart part = Parts[0];
		SelectionManager.Instance.AddToSelection(part);
		editor.Run("frames 2", "click " + snap);
		Assert.True((part.Position - new Vector3(0f, -8f, -10f)).magnitude < 0.01f, part.Position.ToString("F3"));
		// The pointer rests on the button after the click: it shows its tooltip.
		editor.Run("frames 40");
		Assert.Contains("Tooltip \"Snap to grid\"", editor.Screen());
	}

	[Fact]
	public void TheKeepMeLoggedInCheckBoxIsCheckedByOneClickAndClearedByTheNext()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("click UI Root/MainBar/Upload");
		const string box = "UI Root/PanelForOverlay/LogInDialog(Clone)/Panel/KeepMeLoggedInCheckBox";
		SBButton checkBox = GameObject.Find(box).GetComponent<SBButton>();
		Assert.False(checkBox.IsChecked);

		editor.Run("click " + box);
		Assert.True(checkBox.IsChecked);
		Assert.True(Preferences.Instance.PriviNexConfig.IsKeepLoggedIn);

		editor.Run("click " + box);
		Assert.False(checkBox.IsChecked);
		Assert.False(Preferences.Instance.PriviNexConfig.IsKeepLoggedIn);

		editor.Run("click UI Root/PanelForOverlay/LogInDialog(Clone)/Panel/Title/Close");
		Assert.DoesNotContain("LogInDialog", editor.Screen());
	}

	[Fact]
	public void AnOperationChosenFromTheCsgDropDownSetsTheCsgButton()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		const string dropDown = "UI Root/SubToolBar/Select/CSG/DropDown";
		const string items = dropDown + "/ParentPanelGo/PopUpList(Clone)/Scroll View/FlowLayout/";

		editor.Run("click " + dropDown, "click " + items + "Intersect");
		Assert.DoesNotContain("PopUpList(Clone)", editor.Screen());
		GameObject csg = GameObject.Find("UI Root/SubToolBar/Select/CSG");
		Assert.Equal("sel-intersect", csg.GetComponent<UISprite>().spriteName);
		Assert.Equal("Click to intersect", csg.GetComponent<ToolBar_TooltipOnly>().TooltipStr);
		// The CSG button keeps its operation: the union again for the tests after this one.
		editor.Run("click " + dropDown, "click " + items + "Union");
	}
}
