// Stand-in for the Unity engine's CursorMode (UnityEngine): the engine's documented values.
namespace UnityEngine
{
	public enum CursorMode
	{
		Auto = 0,
		ForceSoftware = 1
	}
}
