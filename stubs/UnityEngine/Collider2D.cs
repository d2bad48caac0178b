// Stand-in for the Unity engine's Collider2D (UnityEngine); plain: kept for its enabled flag.
namespace UnityEngine
{
	public class Collider2D : Behaviour
	{
	}
}
