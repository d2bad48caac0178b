// Stand-in for the Unity engine's ReflectionProbe (UnityEngine); plain: keeps its settings, renders nothing.
namespace UnityEngine
{
	public sealed class ReflectionProbe : Behaviour
	{
		public int RenderProbe()
		{
			return 0;
		}
	}
}
