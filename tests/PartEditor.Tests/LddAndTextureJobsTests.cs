/*
 * Drives the running editor through opening and importing .lxf and .lxfml brick files and through
 * placing an image on textured parts. It checks the loaded model's children, the screen dump and
 * the saved file lines. Each test takes Editor.Started, resets it, then feeds Run steps (click,
 * answer, frames, menu) to window paths built from the overlay constants. Every texture job
 * follows one order: an answer queues the PNG from WritePng, the image tile's click takes it, the
 * test waits for a TexturePanel, and only then confirms. Parts and Loaded are read after the steps
 * have run, so they show the model those steps left.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using UnityEngine;
using Xunit;
using static Editor;

public class LddAndTextureJobsTests
{
	/// <summary>
	/// Every window these tests click opens under this overlay panel, so the window paths below are
	/// built on it.
	/// </summary>
	const string Overlay = "UI Root/PanelForOverlay";
	const string ImportWindow = Overlay + "/Import_Main(Clone)";
	const string EditTexWindow = Overlay + "/EditTexWindow(Clone)";

	/// <summary>
	/// Read on each access, so it reflects whichever model the last Open or command left loaded.
	/// </summary>
	static BLPartEditor Loaded { get { return BLPartEditor.Instance; } }

	/// <summary>
	/// Lists each child as file name and colour code, e.g. "3001.dat 4", so comparing two arrays
	/// checks order and colour together.
	/// </summary>
	static string[] Bricks(PEModel model)
	{
		return model.ChildList.Select(p => p.FileName + " " + p.ColorCode).ToArray();
	}

	/// <summary>
	/// Writes an 8 x 6 texture as a PNG into the work folder and returns its path; every call
	/// overwrites the same deco.png, since the tests need only a readable image file to answer the
	/// chooser with.
	/// </summary>
	static string WritePng()
	{
		Texture2D image = new Texture2D(8, 6);
		string path = Path.Combine(Editor.WorkFolder, "deco.png");
		File.WriteAllBytes(path, image.EncodeToPNG());
		return path;
	}

	// Texture edit of the model's only part, with an image placed on its textured version.
	static void TexEdit(Editor editor)
	{
		// Clicking the part's centre selects it, and Single fails unless the model holds exactly
		// one part; the 30 frames let the texture window open before its tile is clicked.
		editor.Run(EditJobsTests.Click(Parts.Single().Center), "click UI Root/SubToolBar/Select/TexEdit", "frames 30");
		// The answer is queued before the click because the tile's click asks for a file and takes
		// the next queued answer.
		editor.Run("answer " + WritePng(), "click " + EditTexWindow + "/Body/Images/3005tex(Clone)/Item");
		// Confirming only once the texture panel is on screen makes Main act on a placed image
		// rather than race its placement.
		editor.WaitFor(() => editor.Screen().Contains("TexturePanel"));
		editor.Run("click " + EditTexWindow + "/Bottom/Main");
	}

	[Fact]
	public void LxfAndLxfmlOpenAndImportAsTheirTwoBricksInTheirColours()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// A red 2 x 4 brick and a blue 1 x 1 brick, in the host's material ids.
		string lxfml = Path.Combine(Editor.WorkFolder, "two.lxfml");
		// The second brick's translation 2,0,0 is expected on the saved line below at x 50.0000,
		// so opening scales these units by 25.
		File.WriteAllText(lxfml, "<LXFML><Bricks>"
			+ "<Brick refID=\"0\"><Part refID=\"0\" designID=\"3001\" materials=\"21\"><Bone refID=\"0\" transformation=\"1,0,0,0,1,0,0,0,1,0,0,0\"/></Part></Brick>"
			+ "<Brick refID=\"1\"><Part refID=\"1\" designID=\"3005\" materials=\"23\"><Bone refID=\"1\" transformation=\"1,0,0,0,1,0,0,0,1,2,0,0\"/></Part></Brick>"
			+ "</Bricks></LXFML>");
		string lxf = Path.Combine(Editor.WorkFolder, "two.lxf");
		// The .lxf is a zip whose IMAGE100.LXFML entry holds the same document, so both paths in
		// the loop must give identical bricks.
		using (ZipFile zip = new ZipFile())
		{
			zip.AddEntry("IMAGE100.LXFML", File.ReadAllBytes(lxfml));
			zip.Save(lxf);
		}
		// These colour codes differ from the materials values in the document, so opening has to
		// map one to the other.
		string[] bricks = { "3001.dat 4", "3005.dat 1" };

		// Each Open replaces the model; if parts carried over, the second Equal would see four
		// bricks.
		foreach (string path in new[] { lxf, lxfml })
		{
			editor.Open(path);
			Assert.Equal(bricks, Bricks(Loaded.LoadedModel));
			// A type 1 line in colour 1 at x 50 ending in 3005.dat must be among the saved lines.
			Assert.Contains(editor.SaveAs("opened.part"), l => l.StartsWith("1 1 50.0000 0.0000 0.0000 ") && l.EndsWith(" 3005.dat"));
		}

		// Imported into the open model, the .lxf comes in as one part holding the two bricks.
		editor.Run("click UI Root/MainBar/Import", "answer " + lxf, "click " + ImportWindow + "/File/FileInfo/Choose/Choose");
		// Waits until the window shows the chosen file name before picking the fixed-size option
		// and inserting.
		editor.WaitFor(() => editor.Screen().Contains("FileName \"two.lxf\""));
		editor.Run("click " + ImportWindow + "/File/Size/FixedSizeOn/RadioButton", "click " + ImportWindow + "/Bottom/Insert");
		// The two opened bricks plus the one imported part make three; the import sits at index 2
		// and holds both bricks as its own children.
		Assert.Equal(3, Parts.Length);
		Assert.Equal(bricks, Bricks(Parts[2].Model));
	}

	[Fact]
	public void TheDecoTabInsertsItsTexturedPartWithThePlacedImage()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("menu Import", "click " + ImportWindow + "/TabBar/Deco");
		// The wizard's progress box closes once its preview is rendered; frames take wall time.
		editor.Run("frames 30");
		string screen = editor.Screen();
		Assert.Contains("name \"Brick 1 x 1 with Decorated Front (stand-in)\"", screen);
		// Exactly two shape items must appear in the dump; lines are trimmed so their indentation
		// does not matter.
		Assert.Equal(2, screen.Split('\n').Count(l => l.Trim() == "WizardPart_ShapeItem(Clone)"));

		// Same order as in TexEdit: answer first, then the tile that asks for the file.
		editor.Run("answer " + WritePng(), "click " + ImportWindow + "/Deco/Body/Images/3005tex(Clone)/Item");
		editor.WaitFor(() => editor.Screen().Contains("TexturePanel"));
		editor.Run("click " + ImportWindow + "/Bottom/Insert");
		// Insert closes the import window and leaves the textured 3005tex.dat as the only part,
		// with an atlas.
		Assert.DoesNotContain("Import_Main(Clone)", editor.Screen());
		PEPart part = Parts.Single();
		Assert.Equal("3005tex.dat", part.FileName);
		Assert.NotNull(part.Model.Atlas);
		// A PE_TEX_INFO meta line in the saved file shows that the texture placement was written
		// out.
		Assert.Contains(editor.SaveAs("deco.part"), l => l.StartsWith("0 PE_TEX_INFO "));
	}

	[Fact]
	public void TheMinifigWizardInsertsTheMinifigWithTheImagePlacedOnItsFace()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		const string wizard = Overlay + "/WizardMinifigWindow(Clone)";
		// The welcome window, as the start opens it, offers the wizards (the preference's default).
		WelcomeWindow.Instantiate();
		// One frame lets the instantiated welcome window appear before its OK is clicked.
		editor.Run("frames 1", "click " + Overlay + "/WelcomeWindow(Clone)/OK", "click " + Overlay + "/WizardStartWindow(Clone)/Body/Minifig");
		// The wizard's progress box closes once the minifig is loaded and its preview rendered.
		editor.WaitFor(() => !editor.Screen().Contains("ProgressBox(Clone)"));
		editor.Run("answer " + WritePng(), "click " + wizard + "/Body/Images/Container/Face");
		editor.WaitFor(() => editor.Screen().Contains("TexturePanel"));
		editor.Run("click " + wizard + "/Bottom/Sub");
		// The inserted minifig adds seven parts, and exactly one of them is 3626tex.dat, which
		// carries the placed image's atlas.
		Assert.Equal(7, Parts.Length);
		Assert.NotNull(Parts.Single(p => p.FileName == "3626tex.dat").Model.Atlas);
		Assert.Contains(editor.SaveAs("minifig.part"), l => l.StartsWith("0 PE_TEX_INFO "));
	}

	[Fact]
	public void TexEditPlacesAnImageOnATexturedPartAndIsRefusedForAPlainBrick()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Open(Path.Combine(Editor.HostFolder, "ldraw", "parts", "3001.dat"));
		editor.Run(EditJobsTests.Click(Parts.Single().Center), "click UI Root/SubToolBar/Select/TexEdit", "frames 2");
		// The brick stays selected, yet no texture window opens for it.
		Assert.Single(SelectionManager.Instance.SelectingList);
		Assert.DoesNotContain("EditTexWindow(Clone)", editor.Screen());

		string plain = Path.Combine(Editor.WorkFolder, "plain.part");
		// A model holding only 3005tex.dat in colour 16, a part that is already a textured
		// version.
		File.WriteAllLines(plain, new[] { "0 FILE plain.part", "1 16 0 0 0 1 0 0 0 1 0 0 0 1 3005tex.dat", "0 NOFILE" });
		editor.Open(plain);
		TexEdit(editor);
		Assert.DoesNotContain("EditTexWindow(Clone)", editor.Screen());
		Assert.NotNull(Parts.Single().Model.Atlas);
		Assert.Contains(editor.SaveAs("edited.part"), l => l.StartsWith("0 PE_TEX_INFO "));
	}

	[Fact]
	public void TexEditOfABrickSwapsInItsTexturedVersionInTheBricksColour()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string yellow = Path.Combine(Editor.WorkFolder, "yellow.part");
		File.WriteAllLines(yellow, new[] { "0 FILE yellow.part", "1 14 0 0 0 1 0 0 0 1 0 0 0 1 3005.dat", "0 NOFILE" });
		editor.Open(yellow);
		TexEdit(editor);
		// The plain 3005.dat in colour 14 comes back as 3005tex.dat, still in colour 14.
		Assert.Equal(new[] { "3005tex.dat 14" }, Bricks(Loaded.LoadedModel));
	}
}
