using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

public class DrawJobsTests
{
	const string Viewport = "UI Root/Viewports/Viewport";

	// The pointer goes to the tool bar, then the tool is chosen there: by its shortcut key, or by its button.
	static void Choose(Editor editor, string key, ToolModeT mode = ToolModeT.Shape, ToolSubModeT subMode = ToolSubModeT.None)
	{
		editor.Run("move 5 795 UI Root/ToolBar");
		if (key != null)
		{
			editor.Run("key " + key);
		}
		else
		{
			editor.Run("click UI Root/ToolBar/" + (mode == ToolModeT.Conn ? "Conn/" : "Shape/") + (subMode == ToolSubModeT.Acc ? "Accessory" : subMode.ToString()));
		}
		Assert.Equal(mode, ToolManager.Instance.Mode);
	}

	// The pointer comes over the viewport to a point, presses there, drags along the screen points and lets go.
	static void Draw(Editor editor, Vector3 from, params string[] path)
	{
		editor.Run("move " + At(from + new Vector3(6f, 0f, 6f)) + " " + Viewport, "move " + At(from + new Vector3(3f, 0f, 3f)) + " " + Viewport,
			"move " + At(from) + " " + Viewport, "press " + At(from) + " " + Viewport);
		editor.Run(path.Select(p => "drag " + p).Concat(new[] { "release " + path.Last() }).ToArray());
	}

	static PEPart DrawBrick(Editor editor)
	{
		Choose(editor, "m");
		editor.Run("click UI Root/SubToolBar/Container/Brick");
		Draw(editor, Vector3.zero, At(new Vector3(25f, 0f, 25f)));
		editor.Run("key v");
		return Parts.Single();
	}

	[Fact]
	public void TheBrickToolDrawsBricksPlatesAndTilesOfTheDraggedSize()
	{
		Editor editor = Start();
		Choose(editor, "m");
		Assert.Equal(ToolSubModeT.Brick, ToolManager.Instance.SubMode);
		editor.Run("click UI Root/SubToolBar/Container/Brick");
		editor.Run("move " + At(Vector3.zero) + " " + Viewport, "press " + At(Vector3.zero) + " " + Viewport, "drag " + At(new Vector3(45f, 0f, 65f)));
		Assert.Contains("Draw Brick    Size: 3 x 4 x 1.2 studs", editor.Screen());
		editor.Run("release " + At(new Vector3(45f, 0f, 65f)));

		editor.Run("click UI Root/SubToolBar/Container/Plate");
		Draw(editor, new Vector3(100f, 0f, 0f), At(new Vector3(125f, 0f, -25f)));
		editor.Run("click UI Root/SubToolBar/Container/Tile with groove");
		Draw(editor, new Vector3(-100f, 0f, 0f), At(new Vector3(-100f, 0f, 0f)));

		var expected = new[] { (DrawModeTypeT.Brick, new Vector3(60f, 24f, 80f), "Brick 3 x 4"), (DrawModeTypeT.Plate, new Vector3(40f, 8f, 40f), "Plate 2 x 2"), (DrawModeTypeT.Tile, new Vector3(20f, 8f, 20f), "Tile 1 x 1") };
		Assert.Equal(3, Parts.Length);
		for (int i = 0; i < 3; i++)
		{
			DrawModeTypeT kind;
			int index;
			Assert.True(DrawBrickManager.Instance.IsDrawBrickPart(Parts[i], out kind, out index), Parts[i].FileName);
			Assert.Equal(expected[i].Item1, kind);
			Assert.Equal(expected[i].Item2, Parts[i].Size);
			Assert.Equal(expected[i].Item3, Parts[i].Model.Description);
		}
		Assert.Equal(-24f, Parts[0].MinPoint.y);

		editor.Run("key ctrl+z");
		Assert.Equal(new[] { "Brick 3 x 4", "Plate 2 x 2" }, Parts.Select(p => p.Model.Description));
	}

	[Fact]
	public void TheStudAndAccessoryToolsRepeatTheChosenElementOverTheDraggedArea()
	{
		Editor editor = Start();
		Choose(editor, "o");
		editor.Run("click UI Root/SubToolBar/Container/Stud");
		Draw(editor, Vector3.zero, At(new Vector3(45f, 0f, 65f)));
		editor.Run("click UI Root/SubToolBar/Container/Stud Hollow");
		Draw(editor, new Vector3(100f, 0f, 0f), At(new Vector3(100f, 0f, -45f)));

		Choose(editor, null, ToolModeT.Shape, ToolSubModeT.Acc);
		string[] accessories = { "Axle", "Clip Horizontal", "Handle", "Pin" };
		for (int i = 0; i < accessories.Length; i++)
		{
			editor.Run("click UI Root/SubToolBar/Container/" + accessories[i]);
			Draw(editor, new Vector3(0f, 0f, 200f + 60f * i), At(new Vector3(45f, 0f, 200f + 60f * i)));
		}

		// The studs' files hold their repeat unit, so a row stays one repeating group; an accessory's
		// file holds none, so its copies are parts of their own.
		string[] names = { "_stud.part", "_studhollow.part" };
		int[] counts = { 12, 3 };
		Assert.Equal(names.Select(n => n + "_repeatingGroup"), Parts.Take(2).Select(p => p.FileName));
		for (int i = 0; i < names.Length; i++)
		{
			Assert.Equal(counts[i], Parts[i].Model.ChildList.Count(c => c.FileName == names[i]));
			Assert.Equal(PEModel.ModelTypeT.Stud, Parts[i].Model.ModelType);
		}
		string[] files = { "_axleopen.part", "_cliphorizontal.part", "_handle.part", "_pin.part" };
		Assert.Equal(files.SelectMany(f => Enumerable.Repeat(f, 3)), Parts.Skip(2).Select(p => p.FileName));
		// What was drawn is the model's own, not the tool's preview.
		Assert.All(Parts, p => Assert.True(SelectionManager.Instance.IsSelectable(p), p.FileName));
		// The hollow studs grew the way the pointer went (towards -z), from the pressed stud.
		Assert.True(Parts[1].MaxPoint.z < 10f && Parts[1].MinPoint.z < -40f);

		// One undo takes the last row away.
		editor.Run("key ctrl+z");
		Assert.Equal(11, Parts.Length);
		Assert.DoesNotContain(Parts, p => p.FileName.StartsWith("_pin"));

		// Saved and opened again, the model holds the same parts.
		editor.SaveAs("repeats.part");
		editor.Run("menu New");
		editor.Open(Path.Combine(WorkFolder, "repeats.part"));
		Assert.Equal(11, Parts.Length);
		Assert.Equal(12, Parts[0].Model.ChildList.Count(c => c.FileName == names[0]));
	}

	[Fact]
	public void TheBottomToolAddsTubesPostsAndTeethUnderABrick()
	{
		Editor editor = Start();
		PEPart brick = DrawBrick(editor);
		editor.Run("menu Bottom");
		Vector3 bottom = brick.Center;
		bottom.y = brick.MaxPoint.y;
		try
		{
			Choose(editor, null, ToolModeT.Shape, ToolSubModeT.Bottom);
			foreach (var (button, name, count) in new[] { ("Tube", "_bottom_tube.part", 4), ("Post", "_bottom_post.part", 2), ("Tooth", "_bottom_tooth.part", 2) })
			{
				editor.Run("click UI Root/SubToolBar/Container/" + button);
				Draw(editor, bottom, At(brick.MaxPoint));
				Assert.Same(brick, Parts.Single());
				Assert.Equal(count, brick.Model.ChildList.Count());
				Assert.All(brick.Model.ChildList, c => Assert.Equal(name, c.FileName));
				Assert.All(brick.Model.ChildList, c => Assert.Equal(PEModel.ModelTypeT.BottomTube, c.Model.ModelType));
				// Each is inside the brick: under its top, over its bottom face, within its sides.
				Assert.All(brick.Model.ChildList, c => Assert.True(c.MinPoint.y >= brick.MinPoint.y && c.MaxPoint.y <= brick.MaxPoint.y + 0.01f
					&& c.MinPoint.x >= brick.MinPoint.x && c.MaxPoint.x <= brick.MaxPoint.x && c.MinPoint.z >= brick.MinPoint.z && c.MaxPoint.z <= brick.MaxPoint.z, c.MinPoint + " " + c.MaxPoint));

				editor.Run("key ctrl+z");
				Assert.Empty(brick.Model.ChildList);
			}
		}
		finally
		{
			editor.Run("menu Perspective", "frames 2");
		}
	}

	[Fact]
	public void TheToolsPreviewPartIsNotSavedAndComesBack()
	{
		Editor editor = Start();
		DrawBrick(editor);
		editor.Run("move 5 795 UI Root/ToolBar", "key o");
		editor.Run("move " + At(new Vector3(0f, -24f, 0f)) + " " + Viewport, "move " + At(new Vector3(1f, -24f, 1f)) + " " + Viewport);
		PEPart preview = DragPart.DraggingDragPart.Part;
		Assert.Contains(preview, BLPartEditor.Instance.LoadedModel.ChildList);

		Assert.DoesNotContain(editor.SaveAs("preview.part"), l => l.EndsWith("_stud.part"));
		editor.Run("move " + At(new Vector3(0f, -24f, 0f)) + " " + Viewport, "frames 2");
		Assert.Contains(preview, BLPartEditor.Instance.LoadedModel.ChildList);

		// A save to the file's known name, then the tool put away: no preview part is left in the model.
		editor.Run("key ctrl+s", "frames 2", "key v", "frames 2");
		Assert.DoesNotContain(preview, BLPartEditor.Instance.LoadedModel.ChildList);
	}

	[Fact]
	public void StudsLandOnTheBrickTopOnTheGridAndARowReadsBackAsDrawn()
	{
		Editor editor = Start();
		PEPart brick = DrawBrick(editor);
		editor.Run("move 5 795 UI Root/ToolBar", "key o", "click UI Root/SubToolBar/Container/Stud");
		// The pointer over the top near the brick's stud position at 20, 0 (the stud, lifted onto the top along the
		// pointer's ray, comes nearer to it): its centre, not its edge, snaps there.
		Draw(editor, new Vector3(14f, -24f, -3f), At(new Vector3(40f, -24f, 0f)));
		PEPart row = Parts.Single(p => p != brick);
		editor.Run("key v");
		// Two studs, on the brick's top at 20 and 40 along x, read back from the file (its z points the other way).
		string saved = string.Join("\n", editor.SaveAs("studs.part"));
		Assert.Contains("0 PE_SCALE 2.0000 1.0000 1.0000\n1 16 20.0000 -24.0000 0.0000 ", saved);
		Near(new Vector3(15f, -28f, -5f), row.MinPoint);
		Near(new Vector3(45f, -24f, 5f), row.MaxPoint);

		string path = System.IO.Path.Combine(Editor.WorkFolder, "studs.part");
		editor.Run("key ctrl+n", "answer " + path, "menu Open");
		editor.WaitFor(() => BLPartEditor.Instance.LoadedPEFile.Path == path && BLPartEditor.Instance.LoadedModel != null
			&& Parts.Length == 2 && Parts.All(p => p.Drawable != null));
		Near(row.MinPoint, Parts[1].MinPoint);
		Near(row.MaxPoint, Parts[1].MaxPoint);
	}

	[Fact]
	public void TheHoleToolCutsAHoleThroughTheBrickUnderThePointer()
	{
		Editor editor = Start();
		PEPart brick = DrawBrick(editor);
		Assert.Equal(40f * 24f * 40f, Editor.Volume(brick), 1);
		Choose(editor, "h");
		Assert.Equal(ToolSubModeT.Hole, ToolManager.Instance.SubMode);
		Vector3 top = brick.Center;
		top.y = brick.MinPoint.y;
		// Dragging down the screen takes the hole down into the brick, here through all of it.
		Draw(editor, top, At(top, -40f));

		// (The tool's next hole waits at the pointer.)
		PEPart punched = Parts.Single(p => !p.Model.IsPunch);
		Assert.Equal(brick.FileName + "_punched_Part", punched.FileName);
		Assert.Equal("Brick 2 x 2 with Axle Hole", punched.Model.Description);
		Assert.Equal(brick.MinPoint, punched.MinPoint);
		Assert.Equal(brick.MaxPoint, punched.MaxPoint);
		// The axle hole's cross-section (80) all the way down the brick's height (24).
		Assert.Equal(40f * 24f * 40f - 80f * 24f, Editor.Volume(punched), 1);

		editor.Run("key ctrl+z");
		Assert.Same(brick, Parts.Single(p => !p.Model.IsPunch));
		Assert.Equal(40f * 24f * 40f, Editor.Volume(brick), 1);
	}

	// A stud or Base's direction, its y, is (0, 1, 0) in the world, and its attaching point is at the height given.
	static void Attached(PEPart conn, float y)
	{
		Near(Vector3.up, conn.GlobalTransformMatrix.MultiplyVector(Vector3.up));
		Assert.Equal(y, conn.GetAttachingPoint(0, true, false).y, 3);
	}

	[Fact]
	public void TheConnectivityModeDrawsStudsOnAPartAndStretchesAnAxle()
	{
		Editor editor = Start();
		PEPart brick = DrawBrick(editor);
		Vector3 top = brick.Center;
		top.y = brick.MinPoint.y;

		editor.Run("click UI Root/MainBar/ModeTab/Connectivity");
		Assert.Equal(ToolModeT.Conn, ToolManager.Instance.Mode);
		string screen = editor.Screen();
		Assert.Contains("\n    Conn\n      Select\n", screen);

		Choose(editor, "o", ToolModeT.Conn);
		editor.Run("click UI Root/SubToolBar/Container/Stud");
		Draw(editor, top, At(brick.MinPoint));
		// The studs go into a group with the part they were drawn on.
		PEPart group = Parts.Single();
		Assert.Equal(new[] { brick.FileName, "_conn_part_stud.part_repeatingGroup" }, group.Model.ChildList.Select(c => c.FileName));
		PEPart[] studs = group.Model.ChildAt(1).Model.ChildList.ToArray();
		Assert.Equal(4, studs.Length);
		Assert.All(studs, s => Assert.Equal(PhysicalT.Stud, ((PEModelConnectivity)s.Model.ChildAt(0).Model).Connectivity.ConnType));
		// A 2 x 2 grid, one stud (20) apart, over the brick's top.
		Assert.Equal(new[] { 20f, 20f }, new[] { studs.Max(x => x.Center.x) - studs.Min(x => x.Center.x), studs.Max(x => x.Center.z) - studs.Min(x => x.Center.z) });
		// Each stud points along y (0, 1, 0), as the holes do; the tool puts the bounds' least y (the stud's far end)
		// on the face, so its attaching point is 4 under the top face.
		Assert.All(studs, s => Attached(s.Model.ChildAt(0), top.y + 4f));
		editor.Run("key ctrl+z");
		Assert.Same(brick, Parts.Single());

		// A Base clicked on the bottom face points the same way, its attaching point 4 under that face.
		Choose(editor, null, ToolModeT.Conn, ToolSubModeT.Bottom);
		Vector3 under = new Vector3(0f, brick.MaxPoint.y, 0f);
		editor.Run("click UI Root/SubToolBar/Container/Base", "menu Bottom");
		try
		{
			Draw(editor, under, At(under));
		}
		finally
		{
			editor.Run("menu Perspective");
			ViewportsManager.Instance.CurrentViewport.OrbitControl.reset();
		}
		Attached(Parts.Single().Model.ChildAt(1).Model.ChildAt(0).Model.ChildAt(0), under.y + 4f);
		editor.Run("key ctrl+z");

		// A Base and a stud clicked at one stud centre of the top pair up: the exported connectivity holds neither.
		Vector3 spot = new Vector3(0f, top.y, 0f);
		Draw(editor, spot, At(spot));
		Choose(editor, "o", ToolModeT.Conn);
		Draw(editor, spot, At(spot));
		string conn = Path.Combine(WorkFolder, "onespot.conn");
		editor.Run("key v", "answer " + conn, "menu Export As Conn");
		Assert.Empty(File.ReadAllBytes(conn));
		editor.Run("key ctrl+z", "key ctrl+z");
		Assert.Same(brick, Parts.Single());

		// An axle is stretched to the length dragged, not repeated.
		Choose(editor, null, ToolModeT.Conn, ToolSubModeT.Acc);
		editor.Run("click UI Root/SubToolBar/Container/Axle");
		Draw(editor, top, At(top, -60f));
		group = Parts.Single();
		Connectivity axle = ((PEModelConnectivity)group.Model.ChildAt(1).Model).Connectivity;
		Assert.Equal(PhysicalT.Axle, axle.ConnType);
		Assert.True(axle.Length > 24f, axle.Length.ToString());
		// It runs from the top face down into the brick, the way the pointer went.
		Assert.Equal(top.y, group.Model.ChildAt(1).MinPoint.y, 3);
		Assert.Equal(top.y + axle.Length, group.Model.ChildAt(1).MaxPoint.y, 3);
		editor.Run("key ctrl+z");
		Assert.Same(brick, Parts.Single());

		// A hole clicked on the top goes into the brick from its top face.
		Choose(editor, null, ToolModeT.Conn, ToolSubModeT.Hole);
		Draw(editor, top, At(top));
		PEPart hole = Parts.Single().Model.ChildAt(1);
		Assert.Equal(top.y, hole.MinPoint.y, 3);
		Assert.Equal(top.y + 20f, hole.MaxPoint.y, 3);
		editor.Run("key ctrl+z");

		// The brick tool draws an axle too: while it is drawn it is the sole part selected, and the capping bar caps
		// its end.
		Choose(editor, "m", ToolModeT.Conn);
		Assert.Contains("Label \"Draw Axle\"", editor.Screen());
		editor.Run("move " + At(top) + " " + Viewport, "press " + At(top) + " " + Viewport, "drag " + At(top, -30f));
		Assert.Contains("    Capped\n", editor.Screen());
		editor.Run("click UI Root/SubToolBar/Capped/End/Value", "release " + At(top, -30f));
		Assert.True(((Axle)Parts.Select(p => p.Model).OfType<PEModelConnectivity>().Single().Connectivity).IsEndCapped);
		editor.Run("key v");

		editor.Run("click UI Root/MainBar/ModeTab/Shape");
		Assert.Equal(ToolModeT.Shape, ToolManager.Instance.Mode);
	}

	[Fact]
	public void AConnectivityStudDeletedBeforeASaveIsGoneAndADrawnRowReopens()
	{
		Editor editor = Start();
		DrawBrick(editor);
		editor.Run("click UI Root/MainBar/ModeTab/Connectivity");
		Choose(editor, "o", ToolModeT.Conn);
		editor.Run("click UI Root/SubToolBar/Container/Stud");
		// A row of two studs, then one stud on its own, which is deleted.
		Draw(editor, new Vector3(0f, -24f, 0f), At(new Vector3(20f, -24f, 0f)));
		Vector3 single = new Vector3(20f, -24f, 20f);
		Draw(editor, single, At(single));
		editor.Run("key v", "move " + At(single) + " " + Viewport, "press " + At(single) + " " + Viewport, "release " + At(single), "key delete");

		editor.SaveAs("connstuds.part");
		editor.Run("key ctrl+n");
		editor.Open(System.IO.Path.Combine(Editor.WorkFolder, "connstuds.part"));
		Assert.Equal(new[] { 2 }, Parts.Single().Model.ChildList.Skip(1).Select(c => c.Model.ChildCount));
		editor.Run("click UI Root/MainBar/ModeTab/Shape");
	}

	[Fact]
	public void TheCustomConnectivityWindowAddsAConnectivityTheStatusBarDescribes()
	{
		Editor editor = Start();
		editor.Run("click UI Root/MainBar/ModeTab/Connectivity", "click UI Root/ToolBar/Conn/Custom");
		editor.Run("click UI Root/PanelForOverlay/CustomConn_Main(Clone)/Bottom/Create");
		Assert.DoesNotContain("CustomConn_Main", editor.Screen());

		PEPart part = Parts.Single();
		Connectivity conn = ((PEModelConnectivity)part.Model).Connectivity;
		Assert.Equal(PhysicalT.Fixed, conn.ConnType);
		// Custom connectivities take ids of their own, below zero.
		Assert.True(conn.SubType < 0);

		editor.Run("move " + At(part.Center) + " " + Viewport, "press " + At(part.Center) + " " + Viewport, "release " + At(part.Center));
		Assert.True(part.IsSelected);
		string screen = editor.Screen();
		Assert.Contains("Label \"Connectivity: Fixed\"", screen);
		Assert.Contains("ConnId\n        label \"" + conn.SubType + "\"", screen);

		editor.Run("key ctrl+z");
		Assert.Empty(Parts);
		editor.Run("click UI Root/MainBar/ModeTab/Shape");
	}

	[Fact]
	public void TheCustomConnectivityWindowsTypeListMakesACappedSlider()
	{
		Editor editor = Start();
		const string window = "UI Root/PanelForOverlay/CustomConn_Main(Clone)";
		editor.Run("click UI Root/MainBar/ModeTab/Connectivity", "click UI Root/ToolBar/Conn/Custom", "click " + window + "/DropDownMenu/m_popupListRoot",
			"click " + window + "/DropDownMenu/m_popupListRoot/ParentPanelGo/PopUpList(Clone)/Scroll View/FlowLayout/Slider",
			"click " + window + "/Caps/Start/Value", "click " + window + "/Bottom/Create");
		Slider slider = (Slider)((PEModelConnectivity)Parts.Single().Model).Connectivity;
		Assert.Equal(new[] { true, false }, new[] { slider.IsStartCapped, slider.IsEndCapped });
		editor.Run("click UI Root/MainBar/ModeTab/Shape");
	}

	[Fact]
	public void RepeatsFollowThePointerBackPastTheStartAndRedrawnBrickSizesGetNamesOfTheirOwn()
	{
		Editor editor = Start();
		// The studs grow towards the pointer, and shrink and grow the other way when it crosses back.
		Choose(editor, "o");
		editor.Run("click UI Root/SubToolBar/Container/Stud");
		Draw(editor, Vector3.zero, At(new Vector3(45f, 0f, 0f)), At(new Vector3(10f, 0f, 0f)), At(new Vector3(-10f, 0f, 0f)), At(new Vector3(-45f, 0f, 0f)));
		PEPart row = Parts.Single();
		Assert.Equal(3, row.Model.ChildList.Count());
		Assert.Equal(-45f, row.MinPoint.x, 1);
		Assert.Equal(5f, row.MaxPoint.x, 1);

		// A brick of a size drawn before is made again from the library's model, under a name of its own.
		Choose(editor, "m");
		editor.Run("click UI Root/SubToolBar/Container/Brick");
		Draw(editor, new Vector3(0f, 0f, 100f), At(new Vector3(25f, 0f, 125f)));
		Draw(editor, new Vector3(100f, 0f, 100f), At(new Vector3(125f, 0f, 125f)));
		PEPart[] bricks = Parts.Skip(1).ToArray();
		Assert.Equal(2, bricks.Length);
		Assert.NotEqual(bricks[0].FileName, bricks[1].FileName);
		Assert.All(bricks, b => Assert.Equal(new Vector3(40f, 24f, 40f), b.Size));
		Assert.All(bricks, b => Assert.Equal("Brick 2 x 2", b.Model.Description));
		DrawModeTypeT kind;
		int index;
		Assert.True(DrawBrickManager.Instance.IsDrawBrickPart(bricks[1], out kind, out index), bricks[1].FileName);
	}
}
