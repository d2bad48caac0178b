using UnityEngine;

/// <summary>
/// A placed part, from a part file (PEPart) or an LDraw file (LDrawPart): its model, file name,
/// colour and transform, and its size and centre in the space it is placed in.
/// </summary>
public interface IBLPart
{
	IBLModel IModel { get; set; }

	string FileName { get; set; }

	int ColorCode { get; set; }

	int AdjustedColorCode { get; }

	Matrix4x4 TransformMatrix { get; set; }

	Vector3 Position { get; }

	Quaternion Rotation { get; }

	Vector3 Scale { get; }

	Vector3 Size { get; }

	Vector3 Center { get; }
}
