/*
 * Drives the viewport through keys, mouse drags, the right-click menu, zoom commands and full
 * screen, and checks the orbit camera's direction, target, distance and orthographic size. Logged
 * swaps standard error for a buffer around a run, so tests can assert that no exception text was
 * written. AssertFits projects the model's bounds corners to the screen and requires all of them
 * on screen, spanning over 40 percent of one dimension.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ViewportInputJobsTests
{
	const string Viewport = "UI Root/Viewports/Viewport";

	/// <summary>
	/// Read afresh each time, so it follows whichever viewport is current after a menu command.
	/// </summary>
	static OrbitControl Orbit { get { return ViewportsManager.Instance.CurrentViewport.OrbitControl; } }

	// The lines the player logs to standard error while the input runs.
	internal static string Logged(Editor editor, params string[] lines)
	{
		// Kept so the finally block can restore it even if the run throws; otherwise later output
		// would keep going into this buffer.
		TextWriter error = Console.Error;
		StringWriter log = new StringWriter();
		Console.SetError(log);
		try
		{
			editor.Run(lines);
		}
		finally
		{
			Console.SetError(error);
		}
		return log.ToString();
	}

	[Fact]
	public void AKeyBeforeAnyPointerEventPicksItsToolAndFillsTheSubToolBar()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// As at the start: the kit's camera has sent no pointer event yet.
		UICamera.currentCamera = null;
		// The key must run without throwing while the camera is unset, and still pick the brick
		// tool and fill its sub-tool bar.
		Assert.DoesNotContain("Exception", Logged(editor, "key m"));
		Assert.Equal(ToolSubModeT.Brick, ToolManager.Instance.SubMode);
		Assert.Contains("Label \"Plate\"", editor.Screen());
		editor.Run("key v");
	}

	[Fact]
	public void ZoomInAndZoomToFitSizeTheSideViewsPictureAndFitAfterZoomingFarOut()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string path = Path.Combine(Editor.WorkFolder, "zoom-side.part");
		File.Copy(Path.Combine(Editor.HostFolder, "Sample", "sample1.part"), path, true);
		editor.Open(path);
		Camera camera = Orbit.GetComponent<Camera>();

		editor.Run("menu Front");
		// Zoom In scales the orthographic size by 0.8, e.g. 10 becomes 8, checked to 3 decimals.
		float size = camera.orthographicSize;
		editor.Run("menu Zoom In");
		Assert.True(camera.orthographic);
		Assert.Equal(0.8f * size, camera.orthographicSize, 3);

		editor.Run("menu Zoom to Fit");
		AssertFits(camera);

		// In perspective the fit comes back from far out too: the zoom distance has its bounds.
		editor.Run("menu Perspective");
		// Forty zoom-out steps push the camera far away; ctrl+0 must still bring the model back
		// into view.
		editor.Run(Enumerable.Repeat("key ctrl+minus", 40).ToArray());
		editor.Run("key ctrl+0");
		AssertFits(camera);
	}

	static void AssertFits(Camera camera)
	{
		Vector3[] corners = BLPartEditor.Instance.LoadedModel.BoundsVertices.Select(v => camera.WorldToScreenPoint(v)).ToArray();
		// Each corner's screen point must lie inside the screen, and the point's text is the
		// failure message.
		Assert.All(corners, p => Assert.True(p.x >= 0f && p.x <= Screen.width && p.y >= 0f && p.y <= Screen.height, p.ToString()));
		float width = corners.Max(p => p.x) - corners.Min(p => p.x);
		float height = corners.Max(p => p.y) - corners.Min(p => p.y);
		// Example: on a 1280-pixel-wide screen the box must be wider than 512 pixels, unless its
		// height passes 40 percent of the screen height.
		Assert.True(width > 0.4f * Screen.width || height > 0.4f * Screen.height, width + " x " + height);
	}

	[Fact]
	public void ARightDragTurnsTheCameraAndAMiddleDragPansIt()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		Transform camera = Orbit.transform;
		Vector3 forward = camera.forward;
		Vector3 target = Orbit.TargetPos;
		float distance = Vector3.Distance(camera.position, target);

		editor.Run("move 640 400 " + Viewport, "press right 640 400 " + Viewport, "drag 700 400", "release 700 400");
		// A 60-pixel right drag turns the view by more than 10 degrees while keeping distance and
		// target, an orbit.
		Assert.True(Vector3.Angle(forward, camera.forward) > 10f);
		Assert.Equal(distance, Vector3.Distance(camera.position, Orbit.TargetPos), 2);
		Assert.Equal(target, Orbit.TargetPos);

		forward = camera.forward;
		// A middle drag moves the target by more than a unit without turning the view, and opens
		// no menu.
		editor.Run("press middle 640 400 " + Viewport, "drag 600 380", "release 600 380");
		Assert.True(Vector3.Distance(target, Orbit.TargetPos) > 1f);
		Assert.True(Vector3.Angle(forward, camera.forward) < 0.01f);
		Assert.DoesNotContain("PopUpList(Clone)", editor.Screen());
	}

	[Fact]
	public void ARightClickOpensTheViewportsMenuAndItsItemRuns()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// Pressing and releasing at the same spot is a click, which opens the popup list.
		editor.Run("move 640 400 " + Viewport, "press right 640 400 " + Viewport, "release 640 400");
		Assert.Contains("Text \"Top\"", editor.Screen());

		editor.Run("click " + Viewport + "/ParentPanelGo/PopUpList(Clone)/Scroll View/FlowLayout/Top");
		Assert.DoesNotContain("PopUpList(Clone)", editor.Screen());
		// After Top, the camera's forward must equal world up within 0.001.
		Assert.True((Orbit.transform.forward - Vector3.up).magnitude < 0.001f);
	}

	[Fact]
	public void FullScreenGoesOnAndOffWithoutAnError()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// Both runs' logs are joined, so an exception on entering or on leaving full screen fails
		// the test.
		string log = Logged(editor, "menu Enter Full Screen", "frames 2");
		Assert.True(Screen.fullScreen);
		log += Logged(editor, "menu Exit Full Screen", "frames 2");
		Assert.False(Screen.fullScreen);
		Assert.DoesNotContain("Exception", log);
	}
}
