/*
 * Checks that parts and connectivities picked from the import window's catalogue tab and from the
 * accessory window end up in the model. Each test resets the shared started editor, runs scripted
 * commands against UI paths under the overlay panel, and polls with WaitFor until the screen dump
 * or the gallery grid shows what it needs before clicking. Results are read from the static Parts
 * of Editor.
 */
using System.Linq;
using Xunit;
using static Editor;

public class CatalogueJobsTests
{
	const string Import = "UI Root/PanelForOverlay/Import_Main(Clone)";
	const string Accessory = "UI Root/PanelForOverlay/AccessoryWindow(Clone)";

	// The import window on its catalogue tab, once its gallery shows the host folder's parts.
	static Editor OpenCatalogue()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("menu Import Studio", "click " + Import + "/TabBar/StudioPart");
		// The catalogue counts as ready once the "Tile (1)" category label appears in the screen
		// dump; the search test also relies on this label going away and coming back.
		editor.WaitFor(() => editor.Screen().Contains("Label \"Tile (1)\""));
		return editor;
	}

	[Fact]
	public void APartChosenInTheCatalogueIsInserted()
	{
		Editor editor = OpenCatalogue();
		Assert.Contains("Label \"By BL Category\"", editor.Screen());
		// A tile takes its part's name once the part has loaded and its picture is rendered.
		UnityEngine.Transform grid = UnityEngine.GameObject.Find(Import + "/Studio/Gallery/Panel/Grid").transform;
		// The click below finds the tile by its path, so it can only run once a tile has been
		// renamed to the part's file name.
		editor.WaitFor(() => grid.Cast<UnityEngine.Transform>().Any(tile => tile.name == "3001.dat"));
		editor.Run("click " + Import + "/Studio/Gallery/Panel/Grid/3001.dat", "click " + Import + "/Bottom/Insert");
		editor.WaitFor(() => Parts.Length == 1);
		Assert.Equal("3001.dat", Parts[0].FileName);
	}

	[Fact]
	public void TheSearchBoxNarrowsTheGalleryAndClearingItBringsAllBack()
	{
		Editor editor = OpenCatalogue();
		editor.Run("type " + Import + "/Studio/SearchBox/text = brick");
		// The wait for the unfiltered "Tile (1)" label to vanish keeps the asserts below from
		// reading the gallery as it was before the filter applied.
		editor.WaitFor(() => !editor.Screen().Contains("Label \"Tile (1)\""));
		Assert.Contains("Label \"Brick (2)\"", editor.Screen());
		Assert.DoesNotContain("Desc \"Plate 1 x 1\"", editor.Screen());

		editor.Run("click " + Import + "/Studio/SearchBox/Delete");
		editor.WaitFor(() => editor.Screen().Contains("Label \"Tile (1)\""));
		Assert.Contains("Desc \"Plate 1 x 1\"", editor.Screen());
	}

	[Fact]
	public void AnAccessoryChosenInItsWindowIsDrawn()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("click UI Root/ToolBar/Shape/Accessory", "click UI Root/SubToolBar/Container/More");
		editor.WaitFor(() => editor.Screen().Contains("Title \"Bricks (2)\""));
		UnityEngine.Transform grid = UnityEngine.GameObject.Find(Accessory + "/Contents/Gallery/Panel/Grid").transform;
		editor.WaitFor(() => grid.Cast<UnityEngine.Transform>().Any(tile => tile.name == "3005.dat"));
		editor.Run("click " + Accessory + "/Contents/Gallery/Panel/Grid/3005.dat", "click " + Accessory + "/Contents/Insert");
		// After Insert the tool is in accessory sub-mode, so the viewport drag that follows draws
		// the chosen element.
		Assert.Equal(ToolSubModeT.Acc, ToolManager.Instance.SubMode);

		editor.Run("move 640 400 UI Root/Viewports/Viewport", "press 640 400 UI Root/Viewports/Viewport", "drag 620 344", "release 620 344");
		// The drag covers an area, so the count of parts is not fixed; Assert.All instead requires
		// every drawn part to be 3005.dat.
		editor.WaitFor(() => Parts.Length > 0);
		Assert.All(Parts, p => Assert.Equal("3005.dat", p.FileName));
	}

	[Fact]
	public void AConnectivityChosenInTheAccessoryWindowIsDrawn()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("click UI Root/MainBar/ModeTab/Connectivity", "click UI Root/ToolBar/Conn/Accessory", "click UI Root/SubToolBar/Container/More");
		UnityEngine.Transform grid = UnityEngine.GameObject.Find(Accessory + "/Contents/Gallery/Panel/Grid").transform;
		editor.WaitFor(() => grid.Cast<UnityEngine.Transform>().Any(tile => tile.name == "_axleOpen.part"));
		editor.Run("click " + Accessory + "/Contents/Gallery/Panel/Grid/_axleOpen.part", "click " + Accessory + "/Contents/Insert");
		// Insert closes the accessory window, leaving the viewport free for the click below.
		Assert.DoesNotContain("AccessoryWindow", editor.Screen());

		editor.Run("move 640 400 UI Root/Viewports/Viewport", "press 640 400 UI Root/Viewports/Viewport", "release 640 400");
		// The drawn connectivity may be a part itself or a direct child of one, so each part is
		// searched together with its model's children.
		Assert.Contains(Parts.SelectMany(p => p.Model.ChildList.Concat(new[] { p })), p => (p.Model as PEModelConnectivity)?.Connectivity.ConnType == PhysicalT.Axle);
		// The editor from Editor.Started is shared across tests, so the mode tab is put back to
		// Shape before the test ends.
		editor.Run("click UI Root/MainBar/ModeTab/Shape");
	}
}
