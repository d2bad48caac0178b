// Stand-in for the Unity engine's IPointerDownHandler (UnityEngine.EventSystems): told when the pointer goes down on the object.
namespace UnityEngine.EventSystems
{
	public interface IPointerDownHandler
	{
		void OnPointerDown(PointerEventData eventData);
	}
}
