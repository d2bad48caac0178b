// Stand-in for the Unity engine's FilterMode (UnityEngine): the engine's documented values.
namespace UnityEngine
{
	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
	}
}
