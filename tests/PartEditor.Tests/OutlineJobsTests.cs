using System.Linq;
using UnityEngine;
using Xunit;

public class OutlineJobsTests
{
	const string Window = "UI Root/PanelForOverlay/GenerateOutlinesWindow(Clone)";

	[Fact]
	public void GenerateOutlinesOpensPreviewsAndConfirmReplacesThePartWithoutAnError()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.WaitFor(() => UICamera.filterEventNotifyByTag.Count == 0);
		editor.Run("key m", "move 640 400 UI Root/Viewports/Viewport", "press 640 400 UI Root/Viewports/Viewport", "drag 620 344", "release 620 344",
			"key v", "key ctrl+a");
		PEPart brick = BLPartEditor.Instance.LoadedModel.ChildList.Single(p => !p.IsRemoved && !p.IsForTool);

		// The window makes the first outline itself, then keeps its preview up to date each frame.
		string log = ViewportInputJobsTests.Logged(editor, "menu Generate Outlines", "frames 2");
		Assert.Contains("GenerateOutlinesWindow", editor.Screen());

		log += ViewportInputJobsTests.Logged(editor, "click " + Window + "/Bottom/Confirm");
		Assert.DoesNotContain("Exception", log);
		Assert.DoesNotContain("GenerateOutlinesWindow", editor.Screen());
		PEPart outlined = BLPartEditor.Instance.LoadedModel.ChildList.Single(p => !p.IsRemoved && !p.IsForTool);
		Assert.NotSame(brick, outlined);
	}
}
