using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

public class EditJobsTests
{
	internal const string Viewport = "UI Root/Viewports/Viewport";

	internal static List<PEPart> Top { get { return BLPartEditor.Instance.LoadedModel.ChildList.Where(p => !p.IsRemoved && !p.IsForTool).ToList(); } }

	static SelectionManager Selection { get { return SelectionManager.Instance; } }

	// A new empty model, once no pop-up holds the keys any more.
	internal static Editor Start()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.WaitFor(() => UICamera.filterEventNotifyByTag.Count == 0);
		return editor;
	}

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

	internal static void Near(Vector3 expected, Vector3 actual)
	{
		Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected.ToString("F2") + " but got " + actual.ToString("F2"));
	}

	[Fact]
	public void AClickedPartMovesAndTurnsWithTheKeysAndUndoRedoTakeItBackAndForth()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero));
		PEPart part = Top.Single();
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
		PEPart part = Top.Single();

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
		PEPart part = Top.Single();

		editor.Run(Click(part.Center), "key delete");
		Assert.Empty(Top);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { part }, Top);
		editor.Run("key shift+ctrl+z");
		Assert.Empty(Top);
		editor.Run("key ctrl+z");

		editor.Run(Click(part.Center), "key ctrl+x");
		Assert.Empty(Top);
		// Pasted over the viewport, the copy follows the pointer until a click drops it.
		editor.Run("menu Paste", Click(Vector3.zero));
		PEPart pasted = Top.Single();
		Assert.NotSame(part, pasted);
		Assert.Equal(part.FileName, pasted.FileName);
		Assert.False(Selection.IsOnDraggingPart);
	}

	[Fact]
	public void CopyPasteAndDuplicateMakeNewPartsThatFollowThePointer()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero));
		PEPart part = Top.Single();

		editor.Run(Click(part.Center), "key ctrl+c", "key ctrl+v");
		PEPart copy = Top.Single(p => p != part);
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
		Assert.Equal(new[] { part }, Top);

		// Chosen on the menu bar, away from the viewport, the duplicate stays where it is made.
		editor.Run(Click(part.Center), "menu Duplicate");
		Assert.Equal(2, Top.Count);
		Assert.False(Selection.IsOnDraggingPart);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { part }, Top);
	}

	[Fact]
	public void SelectionChangesAreReportedOnceAndTheHeaderIsTheLastSelected()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero), DrawBrick(new Vector3(40f, 0f, 0f)));
		PEPart a = Top[0], b = Top[1];
		int changes = 0;
		EventDelegate.Callback count = () => changes++;
		EventDelegate.Add(Selection.onChanged, count);
		try
		{
			Selection.AddToSelection(new List<PEPart> { a, b, a });
			Assert.Equal(1, changes);
			Assert.Equal(new[] { a, b }, Selection.SelectingList);
			Assert.Same(a, Selection.HeaderPart);

			Selection.AddToSelection(b);
			Assert.Equal(1, changes);
			Assert.Same(b, Selection.HeaderPart);

			Selection.RemoveFromSelection(b);
			Assert.Equal(2, changes);
			Assert.Same(a, Selection.GetSolePartSelected());
			Assert.Same(a, Selection.HeaderPart);

			Selection.ClearSelection();
			Selection.ClearSelection();
			Assert.Equal(3, changes);
			Assert.Null(Selection.HeaderPart);
		}
		finally
		{
			EventDelegate.Remove(Selection.onChanged, count);
		}

		// A part taken out of the model can't be selected any more.
		editor.Run(Click(a.Center), "key delete");
		Assert.False(Selection.IsSelectable(a));
		Assert.Equal(new[] { b }, Selection.GetSelectableParts());
	}

	[Fact]
	public void PasteAddsNewCopiesWhereTheyWereCopiedMovedByTheOffsetInOneUndoStep()
	{
		Editor editor = Start();
		editor.Run(DrawBrick(Vector3.zero), DrawBrick(new Vector3(40f, 0f, 0f)));
		PEPart a = Top[0], b = Top[1];
		Vector3 aMin = a.MinPoint, bMin = b.MinPoint;
		CopyNPasteManager clipboard = CopyNPasteManager.Instance;

		Selection.AddToSelection(new List<PEPart> { a, b });
		clipboard.Copy();
		// Moving the originals afterwards doesn't change what was copied.
		editor.Run("key w");
		Assert.True(clipboard.Paste(new Vector3(0f, 0f, 40f), false));
		PEPart[] copies = Selection.SelectingList.ToArray();
		Assert.Equal(4, Top.Count);
		Assert.Equal(2, copies.Length);
		Assert.DoesNotContain(a, copies);
		Assert.DoesNotContain(b, copies);
		Near(aMin + new Vector3(0f, 0f, 40f), copies[0].MinPoint);
		Near(bMin + new Vector3(0f, 0f, 40f), copies[1].MinPoint);

		UndoRedoManager.Instance.Undo();
		Assert.Equal(new[] { a, b }, Top);

		// Copy with nothing selected keeps the clipboard.
		Selection.ClearSelection();
		clipboard.Copy();
		Assert.True(clipboard.Paste(Vector3.zero, false));
		Assert.Equal(4, Top.Count);
		Near(aMin, Selection.SelectingList[0].MinPoint);
	}

	[Fact]
	public void UngroupUngroupAllRemoveFromGroupAndPutInNearGroupRegroupTheParts()
	{
		Editor editor = Start();
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample3.part"));
		editor.WaitFor(() => Top.Count == 1 && Top[0].Drawable != null);
		PEPart brick = Top[0];
		PEPart stud = brick.Model.ChildList.Last();
		Vector3 studMin = stud.MinPoint;

		// The first click selects the brick; once that is undone, a click on its stud picks the stud.
		editor.Run(Click(stud.Center), "key escape", Click(stud.Center));
		Assert.Equal(new[] { stud }, Selection.SelectingList);
		editor.Run("menu Remove from Group");
		Assert.Equal(new[] { brick, stud }, Top);
		Near(studMin, stud.MinPoint);
		editor.Run(Click(stud.Center), "menu Put in Near Group");
		Assert.Equal(new[] { brick }, Top);
		Assert.Same(brick, stud.ParentPart);
		Near(studMin, stud.MinPoint);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { brick, stud }, Top);
		editor.Run("key ctrl+z");
		Assert.Same(brick, stud.ParentPart);

		// A group of the brick and a drawn one: Ungroup opens one level, Ungroup All every level.
		editor.Run(DrawBrick(new Vector3(60f, 0f, 0f)));
		Selection.AddToSelection(Top);
		editor.Run("menu Group", "type UI Root/PanelForOverlay/TextInputWindow(Clone)/Panel/textInputField = pair");
		PEPart pair = Top.Single();
		Assert.Equal(2, pair.Model.ChildList.Count());
		editor.Run(Click(new Vector3(60f, -12f, 0f)), "menu Ungroup");
		Assert.Equal(2, Top.Count);
		Assert.Equal(1, Top.Count(p => p.Model.IsGrouped));
		editor.Run("key ctrl+z", Click(new Vector3(60f, -12f, 0f)), "menu Ungroup All");
		Assert.Equal(6, Top.Count);
		Assert.DoesNotContain(Top, p => p.Model.IsGrouped);
		editor.Run("key ctrl+z");
		Assert.Equal(new[] { pair }, Top);
	}
}
