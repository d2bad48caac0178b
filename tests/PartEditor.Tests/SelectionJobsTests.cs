/*
 * Tests selection jobs on a brick drawn with the brick tool: the status-bar count and size of two
 * bricks, and the triangle tool's flip and delete, each undone in turn. Saved type 3 lines are the
 * record compared before and after each step.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

public class SelectionJobsTests
{
	const string Viewport = "UI Root/Viewports/Viewport";

	// A new model with a 3 x 4 brick drawn by the brick tool, chosen by its key with the pointer on the tool bar.
	static Editor StartWithABrick()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// Waits for the UI kit's filter list to empty before sending the key and clicks below.
		editor.WaitFor(() => UICamera.filterEventNotifyByTag.Count == 0);
		editor.Run("move 5 795 UI Root/ToolBar", "key m", "click UI Root/SubToolBar/Container/Brick");
		// Dragging from the origin to x 45, z 65 draws the brick's footprint.
		editor.Run("move " + At(Vector3.zero) + " " + Viewport, "press " + At(Vector3.zero) + " " + Viewport, "drag " + At(new Vector3(45f, 0f, 65f)), "release " + At(new Vector3(45f, 0f, 65f)));
		return editor;
	}

	static string[] SavedTriangles(Editor editor, string name)
	{
		// Keeps only the triangle lines (type 3), in saved order.
		return editor.SaveAs(name).Where(l => l.StartsWith("3 ")).ToArray();
	}

	[Fact]
	public void TwoSelectedBricksAreCountedAsComponentsWithTheirSize()
	{
		Editor editor = StartWithABrick();
		editor.Run("move " + At(new Vector3(100f, 0f, 0f)) + " " + Viewport, "press " + At(new Vector3(100f, 0f, 0f)) + " " + Viewport, "drag " + At(new Vector3(145f, 0f, 65f)), "release " + At(new Vector3(145f, 0f, 65f)));
		// Escape leaves the brick tool, so select all then takes both bricks.
		editor.Run("key escape", "key ctrl+a", "frames 2");
		Assert.Contains("Label \"2 components selected    Size: 8 x 4 x 1.2 studs\"", editor.Screen());
	}

	[Fact]
	public void TriangleSelectFlipsAndDeletesTheClickedTriangleAsOneUndoStepEach()
	{
		Editor editor = StartWithABrick();
		string[] drawn = SavedTriangles(editor, "triangles-drawn.part");
		editor.Run("click UI Root/ToolBar/Shape/Triangle", "move " + At(new Vector3(20f, 24f, 30f)) + " " + Viewport, "click " + Viewport, "click UI Root/SubToolBar/Triangle/Invert");
		string[] flipped = SavedTriangles(editor, "triangles-flipped.part");
		// The flip changes exactly one triangle line.
		string turned = drawn.Except(flipped).Single();
		string[] corners = turned.Split(' ');
		// A flipped triangle keeps its first two fields and lists its corners in reverse: fields
		// 8-10, then 5-7, then 2-4.
		Assert.Equal(string.Join(" ", corners.Take(2).Concat(corners.Skip(8).Take(3)).Concat(corners.Skip(5).Take(3)).Concat(corners.Skip(2).Take(3))), flipped.Except(drawn).Single());

		editor.Run("move " + At(new Vector3(-20f, 24f, -30f)) + " " + Viewport, "click " + Viewport, "click UI Root/SubToolBar/Triangle/Delete");
		string[] deleted = SavedTriangles(editor, "triangles-deleted.part");
		// Deleting removes exactly one line and adds none.
		Assert.Equal(flipped.Length - 1, deleted.Length);
		Assert.Empty(deleted.Except(flipped));

		// Each undo takes back one step: first the deletion, then the flip.
		editor.Run("key ctrl+z");
		Assert.Equal(flipped, SavedTriangles(editor, "triangles-undone.part"));
		editor.Run("key ctrl+z");
		Assert.Equal(drawn, SavedTriangles(editor, "triangles-undone.part"));
	}
}
