using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

/// <summary>
/// Where the shape and connectivity tools put their parts on a drawn brick, read back from the model and the saved
/// file.
/// </summary>
public class ToolPlacementTests
{
	const string Viewport = "UI Root/Viewports/Viewport";

	static PEPart[] Parts { get { return BLPartEditor.Instance.LoadedModel.ChildList.Where(p => !p.IsRemoved && !p.IsForTool).ToArray(); } }

	// The pointer comes over the viewport to a point, presses there, drags along the screen points and lets go.
	static void Draw(Editor editor, Vector3 from, params string[] path)
	{
		editor.Run("move " + At(from + new Vector3(6f, 0f, 6f)) + " " + Viewport, "move " + At(from) + " " + Viewport, "press " + At(from) + " " + Viewport);
		editor.Run(path.Select(p => "drag " + p).Concat(new[] { "release " + path.Last() }).ToArray());
	}

	// A new model with a 2 x 2 brick (x and z from -10 to 30, y from -24 to 0).
	static PEPart StartWithBrick(out Editor editor)
	{
		editor = Editor.Started;
		editor.Reset();
		editor.WaitFor(() => UICamera.filterEventNotifyByTag.Count == 0);
		editor.Run("move 5 795 UI Root/ToolBar", "key m", "click UI Root/SubToolBar/Container/Brick");
		Draw(editor, Vector3.zero, At(new Vector3(25f, 0f, 25f)));
		editor.Run("key v");
		return Parts.Single();
	}

	static void Near(Vector3 expected, Vector3 actual)
	{
		Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);
	}

	static string Save(Editor editor, string name)
	{
		string path = Path.Combine(Editor.WorkFolder, name);
		editor.Run("key shift+ctrl+s", "answer " + path, "frames 5");
		return File.ReadAllText(path);
	}

	[Fact]
	public void TheToolsPreviewPartIsNotSavedAndComesBack()
	{
		StartWithBrick(out Editor editor);
		editor.Run("move 5 795 UI Root/ToolBar", "key o");
		editor.Run("move " + At(new Vector3(0f, -24f, 0f)) + " " + Viewport, "move " + At(new Vector3(1f, -24f, 1f)) + " " + Viewport);
		PEPart preview = DragPart.DraggingDragPart.Part;
		Assert.Contains(preview, BLPartEditor.Instance.LoadedModel.ChildList);

		string saved = Save(editor, "preview.part");
		Assert.DoesNotContain("_stud.part", saved);
		editor.Run("move " + At(new Vector3(0f, -24f, 0f)) + " " + Viewport, "frames 2");
		Assert.Contains(preview, BLPartEditor.Instance.LoadedModel.ChildList);

		// A save to the file's known name, then the tool put away: no preview part is left in the model.
		editor.Run("key ctrl+s", "frames 2", "key v", "frames 2");
		Assert.DoesNotContain(preview, BLPartEditor.Instance.LoadedModel.ChildList);
	}

	[Fact]
	public void StudsLandOnTheBrickTopOnTheGridAndARowReadsBackAsDrawn()
	{
		PEPart brick = StartWithBrick(out Editor editor);
		editor.Run("move 5 795 UI Root/ToolBar", "key o", "click UI Root/SubToolBar/Container/Stud");
		// The pointer over the top near the brick's stud position at 20, 0 (the stud, lifted onto the top along the
		// pointer's ray, comes nearer to it): its centre, not its edge, snaps there.
		Draw(editor, new Vector3(14f, -24f, -3f), At(new Vector3(40f, -24f, 0f)));
		PEPart row = Parts.Single(p => p != brick);
		editor.Run("key v");
		// Two studs, on the brick's top at 20 and 40 along x, read back from the file (its z points the other way).
		string saved = Save(editor, "studs.part");
		Assert.Contains("0 PE_SCALE 2.0000 1.0000 1.0000\r\n1 16 20.0000 -24.0000 0.0000 ", saved);
		Near(new Vector3(15f, -28f, -5f), row.MinPoint);
		Near(new Vector3(45f, -24f, 5f), row.MaxPoint);

		string path = Path.Combine(Editor.WorkFolder, "studs.part");
		editor.Run("key ctrl+n", "answer " + path, "menu Open");
		editor.WaitFor(() => BLPartEditor.Instance.LoadedPEFile.Path == path && BLPartEditor.Instance.LoadedModel != null
			&& Parts.Length == 2 && Parts.All(p => p.Drawable != null));
		Near(row.MinPoint, Parts[1].MinPoint);
		Near(row.MaxPoint, Parts[1].MaxPoint);
	}

	[Fact]
	public void TheConnectivityBrickToolDrawsAnAxleTheCappingBarCaps()
	{
		StartWithBrick(out Editor editor);
		editor.Run("click UI Root/MainBar/ModeTab/Connectivity", "move 5 795 UI Root/ToolBar", "key m");
		Assert.Contains("Label \"Draw Axle\"", editor.Screen());

		// While the axle is drawn it is the sole part selected, and the capping bar caps its end.
		Vector3 top = new Vector3(10f, -24f, 10f);
		editor.Run("move " + At(top) + " " + Viewport, "press " + At(top) + " " + Viewport, "drag " + At(top, -30f));
		Assert.Contains("    Capped\n", editor.Screen());
		editor.Run("click UI Root/SubToolBar/Capped/End/Value", "release " + At(top, -30f));
		Axle axle = (Axle)Parts.Select(p => p.Model).OfType<PEModelConnectivity>().Single().Connectivity;
		Assert.True(axle.IsEndCapped);
		editor.Run("key v", "click UI Root/MainBar/ModeTab/Shape");
	}
}
