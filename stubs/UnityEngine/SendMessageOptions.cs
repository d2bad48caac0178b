// Stand-in for the Unity engine's SendMessageOptions (UnityEngine).
namespace UnityEngine
{
	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}
}
