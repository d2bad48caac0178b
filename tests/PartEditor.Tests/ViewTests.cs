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
		Assert.True((camera.position - new Vector3(10f, 0f, 550f)).magnitude < 0.01f, camera.position.ToString("F3"));
		Assert.True((camera.forward - Vector3.back).magnitude < 0.001f);
		Assert.True((camera.up - Vector3.down).magnitude < 0.001f);

		editor.Run("menu Top");
		Assert.True((camera.position - new Vector3(10f, -550f, 0f)).magnitude < 0.01f, camera.position.ToString("F3"));
		Assert.True((camera.forward - Vector3.up).magnitude < 0.001f);

		float before = Vector3.Distance(camera.position, orbit.TargetPos);
		editor.Run("menu Zoom In");
		float after = Vector3.Distance(camera.position, orbit.TargetPos);
		Assert.True(after < before);
		Assert.True((camera.forward - Vector3.up).magnitude < 0.001f);
	}
}
