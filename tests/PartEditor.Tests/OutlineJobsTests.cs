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
		int Outlines(params string[] slider)
		{
			editor.Open(stud);
			editor.Run("key v", "key ctrl+a", "menu Generate Outlines", "frames 2");
			editor.Run(slider);
			editor.Run("click " + Window + "/Bottom/Confirm");
			return editor.SaveAs("outlined.part").Count(l => l.StartsWith("2 "));
		}
		try
		{
			Assert.Equal(24, Outlines());
			Assert.Equal(16, Outlines("press 640 400 " + Window + "/Body/Slider", "drag 620 400", "release 620 400"));
		}
		finally
		{
			PEOutliner.Sensitivity = OutlineGenerator.BaseSensitivity;
		}
	}
}
