using UnityEngine;

/// <summary>
/// A collider shape of a part (ColliderShape and its kinds); its PhysicsType is Collider and
/// ColliderType tells the shape.
/// </summary>
public interface ICollider : IPhysics
{
	PhysicalT ColliderType { get; }
}
