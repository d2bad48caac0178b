/// <summary>
/// A record read from a connectivity or collider file: a connectivity point or a collider shape,
/// told apart by PhysicsType (Connectivity or Collider).
/// </summary>
public interface IPhysics
{
	PhysicalT PhysicsType { get; }
}
