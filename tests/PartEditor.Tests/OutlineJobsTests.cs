/*
 * Generates outlines for the host's stud primitive and compares the saved type 2 lines with and
 * without the slider. The finally block restores the outliner's static sensitivity, which the
 * slider changes and which would otherwise carry into later tests.
 */
using System.IO;
using System.Linq;
using Xunit;

public class OutlineJobsTests
{
	const string Window = "UI Root/PanelForOverlay/GenerateOutlinesWindow(Clone)";

	[Fact]
	public void TheOutlinesSliderDraggedDownDropsTheStudsSeamsFromItsOutlines()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string stud = Path.Combine(Editor.HostFolder, "ldraw", "p", "stud.dat");
		// Each call reopens the stud, so both runs start from the same geometry; any slider steps
		// run before Confirm.
		string[] Outlines(params string[] slider)
		{
			editor.Open(stud);
			editor.Run("key v", "key ctrl+a", "menu Generate Outlines", "frames 2");
			editor.Run(slider);
			editor.Run("click " + Window + "/Bottom/Confirm");
			return editor.SaveAs("outlined.part").Where(l => l.StartsWith("2 ")).ToArray();
		}
		try
		{
			editor.Open(stud);
			string[] own = editor.SaveAs("plain.part").Where(l => l.StartsWith("2 ")).ToArray();
			string[] outlined = Outlines();
			// The default sensitivity gives 24 lines; dragging the slider 20 pixels to the left
			// drops them to 16.
			Assert.Equal(24, outlined.Length);
			// The stud's own lines stay as they were.
			Assert.Subset(outlined.ToHashSet(), own.ToHashSet());
			Assert.Equal(16, Outlines("press 640 400 " + Window + "/Body/Slider", "drag 620 400", "release 620 400").Length);
		}
		finally
		{
			PEOutliner.Sensitivity = OutlineGenerator.BaseSensitivity;
		}
	}
}
