using UnityEngine;

/// <summary>
/// A connection point of a part (Connectivity and its kinds): its type and subtype, its transform
/// within the part, and its position and axes in the world through the part it belongs to.
/// </summary>
public interface IConnectivity
{
	PhysicalT ConnType { get; set; }

	int SubType { get; set; }

	Matrix4x4 TransformMatrix { get; set; }

	Vector3 Position { get; }

	Vector3 DirectionVector { get; }

	Vector3 FrontDirectionVector { get; }

	Vector3 LocalDirectionVector { get; set; }

	Vector3 LocalFrontDirectionVector { get; set; }

	IBLPart ParentPart { get; set; }

	IBLPart OriginalParentPart { get; set; }

	void updateConnectivityOrientationInfo(Matrix4x4 newTransformMatrix);
}
