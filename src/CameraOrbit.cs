using UnityEngine;

namespace Lost.CameraControl
{
	/// <summary>
	/// The orbit that OrbitControl and CameraControlInfo share: a camera at a distance from a target,
	/// placed by an azimuth theta and an elevation fai (radians). The editor's world is LDraw's with z
	/// turned round, so its up is -y (Vector3.down) and a model's front faces +z. At theta 0 and fai
	/// 0 the camera looks at the front: it sits at target + (0, 0, distance), looks along -z, has +x
	/// on its right and -y as its up. Theta turns it about the vertical towards +x (theta 90 degrees
	/// views the right side from +x); fai raises it towards -y (fai 90 degrees views the top from
	/// -y). In general the camera sits at
	/// target + distance * (cos fai * sin theta, -sin fai, cos fai * cos theta).
	/// Past the top or bottom (cos fai below 0) the camera is upside down.
	/// </summary>
	public static class CameraOrbit
	{
		/// <summary>
		/// Camera distance at OrbitControl.ZoomDistance 1 (the depth at which ActionPalette's handles
		/// have their plain size).
		/// </summary>
		public const float DistanceUnit = 550f;

		public const float DefaultTheta = 45f * Mathf.Deg2Rad;

		public const float DefaultFai = 30f * Mathf.Deg2Rad;

		/// <summary>
		/// Radians turned for each pixel of a drag.
		/// </summary>
		public const float RotateRate = 0.01f;

		public static Vector3 Position(Vector3 target, float theta, float fai, float distance)
		{
			float cosFai = Mathf.Cos(fai);
			return target + distance * new Vector3(cosFai * Mathf.Sin(theta), -Mathf.Sin(fai), cosFai * Mathf.Cos(theta));
		}

		public static Quaternion Rotation(float theta, float fai)
		{
			// Turned half round about x, the camera looks along -z with -y up; raising it by fai and
			// turning it by theta keeps it looking at the target.
			return Quaternion.AngleAxis(theta * Mathf.Rad2Deg, Vector3.up)
				* Quaternion.AngleAxis(fai * Mathf.Rad2Deg, Vector3.right)
				* Quaternion.AngleAxis(180f, Vector3.right);
		}

		/// <summary>
		/// A drag of delta pixels turns the model with the pointer: to the right turns the camera the
		/// other way round (theta falls), upwards lowers it (fai falls).
		/// </summary>
		public static void Drag(Vector2 delta, ref float theta, ref float fai)
		{
			theta -= delta.x * RotateRate;
			fai -= delta.y * RotateRate;
		}

		public static bool IsUpsideDown(float fai)
		{
			return Mathf.Cos(fai) < 0f;
		}
	}
}
