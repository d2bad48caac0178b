using UnityEngine;

/// <summary>
/// A model that parts are placed from (PEModel, LDrawModel).
/// </summary>
public interface IBLModel
{
	Mesh Mesh { get; }
}
