// Stand-in for the Unity engine's PointerEventData (UnityEngine.EventSystems): what a pointer event carries (nothing is read from it here).
namespace UnityEngine.EventSystems
{
	public class PointerEventData
	{
	}
}
