// Stand-in for the Unity engine's CapsuleCollider (UnityEngine); plain: kept for its enabled flag, not hit by rays.
namespace UnityEngine
{
	public sealed class CapsuleCollider : Collider
	{
	}
}
