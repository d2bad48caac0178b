// Stand-in for the Unity engine's PrimitiveType (UnityEngine).
namespace UnityEngine
{
	public enum PrimitiveType
	{
		Sphere = 0,
		Cylinder = 2,
		Cube = 3
	}
}
