using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

public class EditJobsTests
{
	internal const string Viewport = "UI Root/Viewports/Viewport";

	static SelectionManager Selection { get { return SelectionManager.Instance; } }

	// A press and release over the viewport where the world point shows.
	internal static string Click(Vector3 world)
	{
		return "press " + At(world) + " " + Viewport + "\nrelease " + At(world);
	}

	// A press on the viewport, a drag to the world point and a release there.
	internal static string Drag(Vector3 from, Vector3 to)
	{
		return "press " + At(from) + " " + Viewport + "\ndrag " + At(Vector3.Lerp(from, to, 0.2f)) + "\ndrag " + At(to) + "\nrelease " + At(to);
	}

	// A 1 x 1 brick drawn with the brick tool where the world point on the ground shows, then back to selecting.
	internal static string DrawBrick(Vector3 ground)
	{
		return "key m\nclick UI Root/SubToolBar/Container/Brick\n" + Click(ground) + "\nkey v";
	}

	[Fact]
	public void AClickedPartMovesAndTurnsWithTheKeysAndUndoRedoTakeItBackAndForth()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero));
		PEPart part = Parts.Single();
		Near(new Vector3(-10f, -24f, -10f), part.MinPoint);

		editor.Run(Click(part.Center));
		Assert.Equal(new[] { part }, Selection.SelectingList);
		editor.Run("key w", "key a", "key leftarrow");
		Near(new Vector3(-20f, -24f, 0f), part.MinPoint);
		Near(Vector3.back, part.GlobalTransformMatrix.MultiplyVector(Vector3.right));

		// The moves and the turn of one selection are one step.
		editor.Run("key ctrl+z");
		Near(new Vector3(-10f, -24f, -10f), part.MinPoint);
		Near(Vector3.right, part.GlobalTransformMatrix.MultiplyVector(Vector3.right));
		editor.Run("key shift+ctrl+z");
		Near(new Vector3(-20f, -24f, 0f), part.MinPoint);
		Near(Vector3.back, part.GlobalTransformMatrix.MultiplyVector(Vector3.right));

		// A click on the empty ground clears the selection.
		editor.Run(Click(new Vector3(0f, 0f, 80f)));
		Assert.Equal(0, Selection.SelectingCount);
	}

	[Fact]
	public void APartDraggedInTheViewportMovesThereAndUndoPutsItBack()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero));
		PEPart part = Parts.Single();

		// The part follows the pointer until a click drops it.
		editor.Run(Drag(part.Center, new Vector3(40f, 0f, 0f)));
		Assert.True(Selection.IsOnDraggingPart);
		editor.Run(Click(new Vector3(40f, 0f, 0f)));
		Assert.False(Selection.IsOnDraggingPart);
		Near(new Vector3(40f, -24f, 0f), part.MinPoint);

		editor.Run("key ctrl+z");
		Near(new Vector3(-10f, -24f, -10f), part.MinPoint);
	}

	[Fact]
	public void DeleteAndCutTakeTheClickedPartAwayAndUndoOrPasteBringItBack()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero));
		PEPart part = Parts.Single();

		editor.Run(Click(part.Center), "key delete");
		Assert.Empty(Parts);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { part }, Parts);
		editor.Run("key shift+ctrl+z");
		Assert.Empty(Parts);
		editor.Run("key ctrl+z");

		editor.Run(Click(part.Center), "key ctrl+x");
		Assert.Empty(Parts);
		// Pasted over the viewport, the copy follows the pointer until a click drops it.
		editor.Run("menu Paste", Click(Vector3.zero));
		PEPart pasted = Parts.Single();
		Assert.NotSame(part, pasted);
		Assert.Equal(part.FileName, pasted.FileName);
		Assert.False(Selection.IsOnDraggingPart);
	}

	[Fact]
	public void CopyPasteAndDuplicateMakeNewPartsThatFollowThePointer()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero));
		PEPart part = Parts.Single();

		editor.Run(Click(part.Center), "key ctrl+c", "key ctrl+v");
		PEPart copy = Parts.Single(p => p != part);
		Assert.Equal(new[] { copy }, Selection.SelectingList);
		Assert.True(Selection.IsOnDraggingPart);
		editor.Run("move " + At(new Vector3(40f, 0f, 0f)), Click(new Vector3(40f, 0f, 0f)));
		Assert.False(Selection.IsOnDraggingPart);
		Near(new Vector3(40f, -24f, 0f), copy.MinPoint);
		Near(new Vector3(-10f, -24f, -10f), part.MinPoint);

		// The drop is one step, the paste another.
		editor.Run("key ctrl+z");
		Near(part.MinPoint, copy.MinPoint);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { part }, Parts);

		// Chosen on the menu bar, away from the viewport, the duplicate stays where it is made.
		editor.Run(Click(part.Center), "menu Duplicate");
		Assert.Equal(2, Parts.Length);
		Assert.False(Selection.IsOnDraggingPart);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { part }, Parts);
	}

	[Fact]
	public void UngroupUngroupAllRemoveFromGroupAndPutInNearGroupRegroupTheParts()
	{
		Editor editor = Start();
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample3.part"));
		editor.WaitFor(() => Parts.Length == 1 && Parts[0].Drawable != null);
		PEPart brick = Parts[0];
		PEPart stud = brick.Model.ChildList.Last();
		Vector3 studMin = stud.MinPoint;

		// The first click selects the brick; once that is undone, a click on its stud picks the stud.
		editor.Run(Click(stud.Center), "key escape", Click(stud.Center));
		Assert.Equal(new[] { stud }, Selection.SelectingList);
		editor.Run("menu Remove from Group");
		Assert.Equal(new[] { brick, stud }, Parts);
		Near(studMin, stud.MinPoint);
		editor.Run(Click(stud.Center), "menu Put in Near Group");
		Assert.Equal(new[] { brick }, Parts);
		Assert.Same(brick, stud.ParentPart);
		Near(studMin, stud.MinPoint);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { brick, stud }, Parts);
		editor.Run("key ctrl+z");
		Assert.Same(brick, stud.ParentPart);

		// A group of the brick and a drawn one: Ungroup opens one level, Ungroup All every level.
		editor.Run(DrawBrick(new Vector3(60f, 0f, 0f)));
		Selection.AddToSelection(Parts.ToList());
		editor.Run("menu Group", "type UI Root/PanelForOverlay/TextInputWindow(Clone)/Panel/textInputField = pair");
		PEPart pair = Parts.Single();
		Assert.Equal(2, pair.Model.ChildList.Count());
		editor.Run(Click(new Vector3(60f, -12f, 0f)), "menu Ungroup");
		Assert.Equal(2, Parts.Length);
		Assert.Equal(1, Parts.Count(p => p.Model.IsGrouped));
		editor.Run("key ctrl+z", Click(new Vector3(60f, -12f, 0f)), "menu Ungroup All");
		Assert.Equal(6, Parts.Length);
		Assert.DoesNotContain(Parts, p => p.Model.IsGrouped);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { pair }, Parts);
	}
}
