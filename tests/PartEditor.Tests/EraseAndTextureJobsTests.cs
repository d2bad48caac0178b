using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

public class EraseAndTextureJobsTests
{
	const string Viewport = "UI Root/Viewports/Viewport";

	static BLPartEditor Loaded { get { return BLPartEditor.Instance; } }

	static PEPart[] TopParts { get { return Loaded.LoadedModel.ChildList.Where(p => !p.IsRemoved).ToArray(); } }

	// The model holds just the sample, imported as the menu's Import does, seen in perspective, in the
	// shape mode (the mode tab's first tab), whose tool bar holds the erasers and the decal button.
	static Editor StartWith(string sample, int parts, bool ungroup = false)
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("click UI Root/MainBar/ModeTab/Shape");
		MenuHandler.Current.UngroupNextImportedFile = ungroup;
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", sample));
		editor.WaitFor(() => TopParts.Length == parts && Loaded.LoadedModel.IsFullyLoaded);
		// The view zooms to fit a new model once it has loaded: the screen positions hold after that.
		editor.Run("frames 3");
		UndoRedoManager.Instance.Clear();
		return editor;
	}

	static void ChooseEraser(Editor editor)
	{
		editor.Run("click UI Root/ToolBar/Shape/Eraser");
	}

	// The pointer comes over the viewport, goes to the first point, presses there, drags along the
	// others and lets go at the last.
	static void DragOver(Editor editor, params Vector3[] points)
	{
		editor.Run("move 0 0 " + Viewport, "move " + At(points[0]), "press " + At(points[0]) + " " + Viewport);
		foreach (Vector3 point in points.Skip(1))
		{
			editor.Run("drag " + At(point));
		}
		editor.Run("release " + At(points[points.Length - 1]), "frames 2");
	}

	// The pointer comes over the viewport with a tool's part (an image, the texture eraser), which
	// joins the model where the pointer is and, once drawn, follows it to the point.
	static PEPart FollowPointer(Editor editor, string fileName, Vector3 point)
	{
		editor.Run("move 0 0 " + Viewport, "move " + At(point + Vector3.right));
		editor.WaitFor(() => TopParts.Any(p => p.FileName == fileName && p.Drawable != null && p.IsSelected));
		editor.Run("move " + At(point));
		return TopParts.Single(p => p.FileName == fileName);
	}

	// An image from the decal button, put down where it follows the pointer to, on the tiles' top.
	static void PlaceImage(Editor editor, string fileName)
	{
		editor.Run("click UI Root/ToolBar/Shape/Decal", "answer " + WritePng(fileName, 8, 8));
		editor.WaitFor(() => DecalManager.Instance.IsOn);
		FollowPointer(editor, fileName, new Vector3(0f, -8f, 0f));
		editor.Run("press " + At(new Vector3(0f, -8f, 0f)) + " " + Viewport, "release " + At(new Vector3(0f, -8f, 0f)));
	}

	static float ModelVolume { get { return TopParts.Sum(p => Editor.Volume(p)); } }

	static int EdgeIndices(PEPart part)
	{
		int n = part.Model.MeshEdge != null ? part.Model.MeshEdge.GetIndices(0).Length : 0;
		foreach (PEPart child in part.Model.ChildList) n += EdgeIndices(child);
		return n;
	}

	static string WritePng(string name, int width, int height)
	{
		Texture2D image = new Texture2D(width, height);
		Color[] pixels = new Color[width * height];
		for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.red;
		image.SetPixels(pixels);
		string path = Path.Combine(Editor.WorkFolder, name);
		File.WriteAllBytes(path, image.EncodeToPNG());
		return path;
	}

	// The parts under the part that carry an image, by the file names of the top part's children they
	// belong to.
	static string[] Textured(PEPart part)
	{
		return part.Model.ChildList.Where(p => HasImage(p)).Select(p => p.FileName).ToArray();
	}

	static bool HasImage(PEPart part)
	{
		return part.Model.Atlas != null || part.Model.ChildList.Any(HasImage);
	}

	[Fact]
	public void TheBrickEraserCutsTheDraggedBoxOutOfThePartAndUndoPutsItBack()
	{
		// A 2 x 2 brick: its body spans x and z -20..20, y 0 (top) to 24, with four studs on top.
		Editor editor = StartWith("sample3.part", 1);
		float volume = ModelVolume;
		ChooseEraser(editor);
		editor.Run("type UI Root/SubToolBar/Size/Y = 0.4");
		// The eraser box (one stud wide and deep, 0.4 stud = 8 high) sits below the top face where it
		// is pressed, and the drag stretches it past the far corner: x -20..20, y 0..8, z -10..20.
		DragOver(editor, new Vector3(-10f, 0f, 0f), new Vector3(10f, 4f, 10f), new Vector3(40f, 4f, 40f));
		Assert.Equal(volume - 40f * 8f * 30f, ModelVolume, 1);
		Assert.Equal(5, TopParts.Single().Model.ChildList.Count(p => !p.IsRemoved));

		editor.Run("key ctrl+z");
		Assert.Equal(volume, ModelVolume, 1);
	}

	[Fact]
	public void TheBrickEraserRemovesAPartInsideTheBoxWhole()
	{
		// A 2 x 4 brick with two 1 x 1 bricks on top (x -40..-20 and 20..40, y -28..0).
		Editor editor = StartWith("sample1.part", 3, true);
		ChooseEraser(editor);
		editor.Run("type UI Root/SubToolBar/Size/Y = 3");
		// Over bare ground the 60 high box stands on it, so dragged from beside the bricks it covers
		// the right-hand 1 x 1 brick whole and the top of the 2 x 4 brick under it.
		DragOver(editor, new Vector3(50f, 0f, -30f), new Vector3(40f, -26f, 0f), new Vector3(20f, -26f, 50f));
		Assert.Equal(2, TopParts.Length);
		Assert.DoesNotContain(TopParts, p => p.MinPoint.x > 0f);
		Assert.Contains(TopParts, p => p.FileName == "3005.dat" && p.MaxPoint.x == -20f);

		// A box over bare ground changes nothing and leaves no undo step.
		DragOver(editor, new Vector3(150f, 0f, 150f), new Vector3(180f, -26f, 180f));
		Assert.Equal(2, TopParts.Length);
		editor.Run("key ctrl+z");
		Assert.Equal(3, TopParts.Length);
		Assert.Contains(TopParts, p => p.MinPoint.x == 20f);
	}

	[Fact]
	public void TheClipEraserRemovesAPartWhollyInsideItsBox()
	{
		// The 2 x 2 brick of sample 3 alone; with Surface and Wall off the eraser clips. Pressed on a stud's top,
		// the 60 high box reaches below the brick, and the drag stretches it past the brick's far corner.
		Editor editor = StartWith("sample3.part", 1);
		ChooseEraser(editor);
		editor.Run("click UI Root/SubToolBar/EraseOption/Surface/Value", "type UI Root/SubToolBar/Size/Y = 3");
		Assert.Equal(EraseBrickManager.TypeT.Clip, EraseBrickManager.Instance.GetEraseType());
		DragOver(editor, new Vector3(10f, -4f, 10f), new Vector3(-10f, 26f, -10f), new Vector3(-30f, 26f, -30f));
		Assert.Empty(TopParts);

		editor.Run("key ctrl+z");
		Assert.Single(TopParts);
	}

	[Fact]
	public void TheLineEraserErasesTheOutlineUnderThePointerAndUndoPutsItBack()
	{
		Editor editor = StartWith("sample3.part", 1);
		ChooseEraser(editor);
		editor.Run("click UI Root/SubToolBar/Container/Line");
		PEPart body = TopParts.Single().Model.ChildList.First();
		Assert.Equal(24, EdgeIndices(body));

		// A click on the top face beside its edge x = 20 erases that edge.
		DragOver(editor, new Vector3(19f, 0f, 0f));
		body = TopParts.Single().Model.ChildList.First();
		Assert.Equal(22, EdgeIndices(body));

		editor.Run("key ctrl+z");
		body = TopParts.Single().Model.ChildList.First();
		Assert.Equal(24, EdgeIndices(body));
	}

	[Fact]
	public void TheLineEraserBoxErasesTheLinesWhollyInside()
	{
		Editor editor = StartWith("sample3.part", 1);
		ChooseEraser(editor);
		editor.Run("click UI Root/SubToolBar/Container/Line");
		// Dragged over the ground, across the top face: the box reaches from below the studs' tops
		// down to the top face, so it holds the studs' outlines and the top face's four edges.
		DragOver(editor, new Vector3(-30f, 0f, -30f), new Vector3(0f, 0f, 0f), new Vector3(30f, 0f, 30f));
		PEPart[] children = TopParts.Single().Model.ChildList.ToArray();
		Assert.Equal(16, EdgeIndices(children[0]));
		Assert.All(children.Skip(1), stud => Assert.Null(stud.Model.MeshEdge));

		editor.Run("key ctrl+z");
		Assert.Equal(152, EdgeIndices(TopParts.Single()));
	}

	[Fact]
	public void AnImageFromTheDecalButtonIsPlacedOnThePartsAndProjectedOntoThem()
	{
		// Two 1 x 1 tiles (x -20..20, z -10..10, top y -8) on two plates.
		Editor editor = StartWith("sample2.part", 1);
		string image = WritePng("decal.png", 16, 8);
		editor.Run("click UI Root/ToolBar/Shape/Decal", "answer " + image);
		editor.WaitFor(() => DecalManager.Instance.IsOn);

		// The image follows the pointer over the parts once it is drawn: 16 x 8 pixels, scaled up to
		// the 20 wide minimum with its shape kept.
		PEPart decal = FollowPointer(editor, "decal.png", new Vector3(0f, -8f, 0f));
		Assert.Equal(new Vector3(-20f, -10f), new Vector3(decal.MinPoint.x, decal.MinPoint.z));
		Assert.Equal(new Vector3(20f, 10f), new Vector3(decal.MaxPoint.x, decal.MaxPoint.z));

		// A press puts it down, and the palette's confirm projects it onto the tiles under it.
		editor.Run("press " + At(new Vector3(0f, -8f, 0f)) + " " + Viewport, "release " + At(new Vector3(0f, -8f, 0f)));
		editor.Run("click UI Root/Viewports/Viewport/Action Palette Panel(Clone)/Child 0/TextureConfirmButton", "frames 2");
		Assert.False(DecalManager.Instance.IsOn);
		Assert.Equal(new[] { "sample2.part" }, TopParts.Select(p => p.FileName));
		Assert.Equal(new[] { "3070b.dat", "3070b.dat" }, Textured(TopParts.Single()));

		editor.Run("key ctrl+z");
		Assert.Empty(Textured(TopParts.Single()));
	}

	[Fact]
	public void EscapeTakesAPlacedImageUpAndThenEndsTheDecalToolWithoutAnUndoStep()
	{
		Editor editor = StartWith("sample2.part", 1);
		PlaceImage(editor, "escape.png");
		Assert.False(DecalManager.Instance.IsBaseState);

		// Taken up, the image follows the pointer again.
		editor.Run("key escape", "move " + At(new Vector3(30f, -8f, 30f)));
		Assert.True(DecalManager.Instance.IsBaseState);
		Assert.True(TopParts.Single(p => p.FileName == "escape.png").Center.x > 10f);

		editor.Run("key escape");
		Assert.False(DecalManager.Instance.IsOn);
		Assert.Equal(new[] { "sample2.part" }, TopParts.Select(p => p.FileName));
		Assert.True(UndoRedoManager.Instance.IsEmpty_Undo);
	}

	[Fact]
	public void EscapeTwiceWithoutAPointerMoveLeavesNoImageInTheModel()
	{
		Editor editor = StartWith("sample2.part", 1);
		PlaceImage(editor, "twice.png");
		editor.Run("key escape", "key escape", "frames 2");
		Assert.Equal(new[] { "sample2.part" }, TopParts.Select(p => p.FileName));
	}

	[Fact]
	public void ATextureEraserStrokeThatErasesNothingLeavesThePartNoUndoStepAndNoEraser()
	{
		Editor editor = StartWith("sample3.part", 1);
		PEPart brick = TopParts.Single();
		ChooseEraser(editor);
		editor.Run("click UI Root/SubToolBar/Container/Texture");
		FollowPointer(editor, "_texture_eraser.part", new Vector3(-5f, 0f, 0f));
		// The stroke works on an undoable copy of the part under it; the part has no image.
		editor.Run("press " + At(new Vector3(-5f, 0f, 0f)) + " " + Viewport, "drag " + At(new Vector3(0f, 0f, 5f)));
		Assert.DoesNotContain(brick, TopParts);
		editor.Run("release " + At(new Vector3(0f, 0f, 5f)));
		Assert.Contains(brick, TopParts);
		Assert.True(UndoRedoManager.Instance.IsEmpty_Undo);
		// The select tool takes the restarted eraser out of the model.
		editor.Run("key v", "frames 2");
		Assert.Equal(new[] { brick }, TopParts);
	}
}
