// Stand-in for the Unity engine's UnityAction (UnityEngine.Events): a listener of a UnityEvent.
namespace UnityEngine.Events
{
	public delegate void UnityAction();
}
