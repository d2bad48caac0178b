// Stand-in for the Unity engine's Rigidbody (UnityEngine); plain: no simulation.
namespace UnityEngine
{
	public sealed class Rigidbody : Component
	{
	}
}
