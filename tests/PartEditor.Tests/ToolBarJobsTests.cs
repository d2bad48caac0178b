/*
 * Checks that each tool-bar button sets the tool manager's mode and sub-mode, and that the element
 * and primitive tools pick the right child of the sample 2 x 2 brick. Click first parks the
 * pointer at the viewport's corner, then moves, presses and releases on the target. The position
 * field then moves the selected body while the studs stay put.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

public class ToolBarJobsTests
{
	const string Viewport = "UI Root/Viewports/Viewport";

	// The model holds a 2 x 2 brick whose body (x and z -20..20, 24 high) and four studs on its top are its children.
	static Editor StartWithBrick()
	{
		Editor editor = Editor.Start();
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample3.part"));
		// Waits for the import and for its model to finish loading, then lets frames pass before
		// any picking.
		editor.WaitFor(() => Parts.Length == 1 && BLPartEditor.Instance.LoadedModel.IsFullyLoaded);
		editor.Run("frames 3");
		return editor;
	}

	static void Click(Editor editor, Vector3 world)
	{
		// Moving to 0 0 first makes the move to the target a real change of position, even when it
		// repeats the last click's spot.
		editor.Run("move 0 0 " + Viewport, "move " + At(world) + " " + Viewport, "press " + At(world) + " " + Viewport, "release " + At(world));
	}

	[Fact]
	public void EachToolBarButtonPicksItsTool()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// The names and tools arrays are parallel: index i pairs a button with its expected
		// sub-mode.
		string[] names = { "Select", "Element", "Primitive", "Triangle", "Brick", "Stud", "Bottom", "Accessory", "Hole", "Eraser" };
		ToolSubModeT[] tools =
		{
			ToolSubModeT.Select, ToolSubModeT.Element, ToolSubModeT.Primitive, ToolSubModeT.Triangle, ToolSubModeT.Brick,
			ToolSubModeT.Stud, ToolSubModeT.Bottom, ToolSubModeT.Acc, ToolSubModeT.Hole, ToolSubModeT.Eraser
		};
		for (int i = 0; i < names.Length; i++)
		{
			editor.Run("click UI Root/ToolBar/Shape/" + names[i]);
			Assert.Equal(tools[i], ToolManager.Instance.SubMode);
		}
		// The eraser's sub-tool bar offers the line and texture erasers.
		Assert.Contains("Container\n      Shape\n", editor.Screen());

		// Connectivity mode reuses the same sub-mode values: Accessory gives Acc, and Brick gives
		// Brick with the Draw Axle label.
		editor.Run("click UI Root/MainBar/ModeTab/Connectivity", "click UI Root/ToolBar/Conn/Accessory");
		Assert.Equal(ToolModeT.Conn, ToolManager.Instance.Mode);
		Assert.Equal(ToolSubModeT.Acc, ToolManager.Instance.SubMode);
		editor.Run("click UI Root/ToolBar/Conn/Brick");
		Assert.Equal(ToolSubModeT.Brick, ToolManager.Instance.SubMode);
		Assert.Contains("Label \"Draw Axle\"", editor.Screen());
		// Returns to shape mode for the tests that follow.
		editor.Run("click UI Root/MainBar/ModeTab/Shape");
	}

	[Fact]
	public void TheElementToolSelectsAStudOfThePart()
	{
		Editor editor = StartWithBrick();
		editor.Run("click UI Root/ToolBar/Shape/Element");
		// The point (-10, MinPoint.y, -10) lies on a stud, and the selection must be that stud
		// child, not the whole part.
		Click(editor, new Vector3(-10f, Parts.Single().MinPoint.y, -10f));
		PEPart stud = SelectionManager.Instance.GetSolePartSelected();
		Assert.Equal("_stud.part", stud.FileName);
		Assert.Same(Parts.Single(), stud.ParentPart);
	}

	[Fact]
	public void ThePositionBarMovesThePrimitiveSelectedWithThePrimitiveTool()
	{
		Editor editor = StartWithBrick();
		editor.Run("click UI Root/ToolBar/Shape/Primitive");
		// A point 12 below the top on the z = -20 face hits the body rather than a stud.
		Click(editor, new Vector3(0f, Parts.Single().MaxPoint.y - 12f, -20f));
		PEPart body = SelectionManager.Instance.GetSolePartSelected();
		Assert.Equal("sample3_body.part", body.FileName);

		// Two studs (40) along x; the part's studs stay where they were.
		editor.Run("type UI Root/SubToolBar/Position/X = 2");
		// Typing 2 puts the body at x 40, i.e. 20 per stud; the body now spans 20..60, so the
		// part's minimum x of -15 comes from the studs that stayed.
		Assert.Equal(40f, body.GlobalPosition.x);
		Assert.Equal(-15f, Parts.Single().MinPoint.x);
	}
}
