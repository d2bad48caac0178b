// Stand-in for the Unity engine's input event routing (UnityEngine): how the stand-in player loop hands the player's pointer and keys to the widget kit's camera.
namespace UnityEngine
{
	public interface IPointerDelivery
	{
		// OnPress(true), OnPress(false), OnClick, as the kit's camera sends them.
		void Click(GameObject target);

		// A mouse button (0 left, 1 right, 2 middle) goes down over target.
		void Press(GameObject target, Vector2 screenPos, int button);

		void Drag(Vector2 screenPos);

		void Release(Vector2 screenPos);

		// The pointer comes over target with no button held (OnHover), as the kit's camera finds it under the pointer.
		void Hover(GameObject target);

		// Text typed into the input at target (then submitted).
		void Type(GameObject target, string text);

		// A key going down, after Input reports it.
		void Key(KeyCode key);
	}
}
