// Stand-in for the Unity engine's RuntimePlatform (UnityEngine): the engine's documented values.
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7
	}
}
