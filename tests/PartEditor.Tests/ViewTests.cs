/*
 * Checks the camera views. Front and Top from the View menu place the orbit camera at a fixed
 * distance from its target along an axis. Zoom In moves the camera closer without turning it. A
 * view picked from a viewport's drop-down turns that camera, and the choice is stored in the
 * viewport layout preferences, which stay correct when a pane is deleted.
 */
using UnityEngine;
using Xunit;

public class ViewTests
{
	[Fact]
	public void TheViewMenuTurnsTheCameraAroundItsTargetAndZoomsAlongItsLine()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		OrbitControl orbit = ViewportsManager.Instance.CurrentViewport.OrbitControl;
		orbit.TargetPos = new Vector3(10f, 0f, 0f);
		orbit.ZoomDistance = 1f;

		editor.Run("menu Front");
		Transform camera = orbit.transform;
		// ZoomDistance was set to 1, yet Front puts the camera 550 along +z from the target at
		// (10,0,0). It looks back along -z with its up vector pointing down.
		Assert.True((camera.position - new Vector3(10f, 0f, 550f)).magnitude < 0.01f, camera.position.ToString("F3"));
		Assert.True((camera.forward - Vector3.back).magnitude < 0.001f);
		Assert.True((camera.up - Vector3.down).magnitude < 0.001f);

		editor.Run("menu Top");
		// Top puts the camera 550 below the target on -y, looking up along +y.
		Assert.True((camera.position - new Vector3(10f, -550f, 0f)).magnitude < 0.01f, camera.position.ToString("F3"));
		Assert.True((camera.forward - Vector3.up).magnitude < 0.001f);

		float before = Vector3.Distance(camera.position, orbit.TargetPos);
		editor.Run("menu Zoom In");
		float after = Vector3.Distance(camera.position, orbit.TargetPos);
		Assert.True(after < before);
		// Zoom In shortens the distance from the target but keeps the line of sight along +y.
		Assert.True((camera.forward - Vector3.up).magnitude < 0.001f);
	}

	[Fact]
	public void DeletingTheLeftPaneKeepsTheOtherPanesCamera()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("click UI Root/Viewports/Viewport/DropDownMenuForCamera/ViewportControl/add", "menu Top");
		// The new pane, on the right, is the current one; the first pane is the left.
		editor.Run("click UI Root/Viewports/Viewport", "click UI Root/Viewports/Viewport/DropDownMenuForCamera/ViewportControl/delete", "frames 2");
		// One pane is left, and orientation index 0 now holds the right pane's Top, not the
		// deleted left pane's view.
		Assert.Equal(1, Preferences.Instance.ViewportsLayoutInfo.NumOfViewport);
		Assert.Equal(CameraOrientationT.Top, Preferences.Instance.ViewportsLayoutInfo.CameraOrientations[0]);
	}

	[Fact]
	public void AViewChosenFromTheViewportsCameraDropDownTurnsItsCamera()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		const string dropDown = "UI Root/Viewports/Viewport/DropDownMenuForCamera";
		editor.Run("click " + dropDown, "click " + dropDown + "/ParentPanelGo/PopUpList(Clone)/Scroll View/FlowLayout/Top");

		Assert.Equal(CameraOrientationT.Top, Preferences.Instance.ViewportsLayoutInfo.CameraOrientations[0]);
		Transform camera = ViewportsManager.Instance.CurrentViewport.OrbitControl.transform;
		Assert.True((camera.forward - Vector3.up).magnitude < 0.001f);
		Assert.Contains("targetLabel \"Top\"", editor.Screen());
		// The drop-down's label and sprite follow the chosen view as well as the camera.
		Assert.Equal("viewport-top", GameObject.Find(dropDown + "/targetSprite").GetComponent<UISprite>().spriteName);
	}
}
