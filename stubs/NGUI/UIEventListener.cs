// Stand-in for the NGUI widget kit's UIEventListener; plain: hands the events the kit's camera sends to its object on to the delegates set here.
using UnityEngine;

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate(GameObject go);
	public delegate void BoolDelegate(GameObject go, bool state);
	public delegate void FloatDelegate(GameObject go, float delta);
	public delegate void VectorDelegate(GameObject go, Vector2 delta);

	public VoidDelegate onClick;
	public BoolDelegate onHover;
	public BoolDelegate onPress;
	public FloatDelegate onScroll;
	public VoidDelegate onDragStart;
	public VectorDelegate onDrag;
	public VoidDelegate onDragEnd;

	void OnClick()
	{
		if (onClick != null)
			onClick(gameObject);
	}

	void OnHover(bool isOver)
	{
		if (onHover != null)
			onHover(gameObject, isOver);
	}

	void OnPress(bool isPressed)
	{
		if (onPress != null)
			onPress(gameObject, isPressed);
	}

	void OnScroll(float delta)
	{
		if (onScroll != null)
			onScroll(gameObject, delta);
	}

	void OnDragStart()
	{
		if (onDragStart != null)
			onDragStart(gameObject);
	}

	void OnDrag(Vector2 delta)
	{
		if (onDrag != null)
			onDrag(gameObject, delta);
	}

	void OnDragEnd()
	{
		if (onDragEnd != null)
			onDragEnd(gameObject);
	}

	// The object's listener, added when it has none.
	public static UIEventListener Get(GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		if (listener == null)
			listener = go.AddComponent<UIEventListener>();
		return listener;
	}
}
