using Lost.CameraControl;
using UnityEngine;

/// <summary>
/// A saved camera view: the target looked at, the orbit angles theta and fai (radians, as
/// CameraOrbit places them) and zoomDistance, the camera's distance from the target in world
/// units. Preview renders keep one each and turn it by mouse; isChanged says the view moved since
/// it was last drawn. A new one holds the default view at CameraOrbit.DistanceUnit.
/// </summary>
public class CameraControlInfo
{
	public Vector3 targetPos = Vector3.zero;

	public float theta = CameraOrbit.DefaultTheta;

	public float fai = CameraOrbit.DefaultFai;

	public float zoomDistance = CameraOrbit.DistanceUnit;

	public bool isChanged;

	/// <summary>
	/// Turns the view by a drag of delta pixels.
	/// </summary>
	public void OnMouseMove(Vector2 delta)
	{
		if (delta.x == 0f && delta.y == 0f)
		{
			return;
		}
		CameraOrbit.Drag(delta, ref theta, ref fai);
		isChanged = true;
	}

	/// <summary>
	/// Scrolling up (delta above 0) moves the camera in to 0.8 of its distance, scrolling down out to
	/// 1.2 of it, as the viewport's zoom in and zoom out do.
	/// </summary>
	public void OnScroll(float delta)
	{
		if (delta > 0f)
		{
			zoomDistance *= 0.8f;
		}
		else if (delta < 0f)
		{
			zoomDistance *= 1.2f;
		}
		else
		{
			return;
		}
		isChanged = true;
	}

	/// <summary>
	/// Puts the camera at this view.
	/// </summary>
	public void updateCameraTransform(Transform cameraTransform)
	{
		cameraTransform.position = CameraOrbit.Position(targetPos, theta, fai, zoomDistance);
		cameraTransform.rotation = CameraOrbit.Rotation(theta, fai);
	}
}
