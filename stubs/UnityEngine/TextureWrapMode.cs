// Stand-in for the Unity engine's TextureWrapMode (UnityEngine): the engine's documented values.
namespace UnityEngine
{
	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1
	}
}
