// Stand-in for the Unity engine's Light (UnityEngine); plain: keeps its settings, lights nothing.
namespace UnityEngine
{
	public sealed class Light : Behaviour
	{
		public float intensity = 1f;
	}
}
