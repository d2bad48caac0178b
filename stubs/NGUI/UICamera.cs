// Stand-in for the NGUI widget kit's UICamera; plain: the player's clicks, presses, drags, typing and keys reach the widgets as the kit's camera sends them (no ray casting: the player names the object under the pointer).
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour, IPointerDelivery
{
	// The state of the pointer (here only the mouse).
	public class MouseOrTouch
	{
		public Vector2 pos;
		public Vector2 lastPos;
		public Vector2 delta;
		public Vector2 totalDelta;
		public GameObject current;
		public GameObject pressed;
		public GameObject dragged;
		public bool dragStarted;
	}

	public delegate void BoolDelegate(GameObject go, bool state);
	public delegate void KeyCodeDelegate(GameObject go, KeyCode key);
	public delegate void MoveDelegate(Vector2 delta);
	public delegate void OnScreenResize();

	public static List<UICamera> list = new List<UICamera>();

	public static BoolDelegate onPress;
	public static BoolDelegate onHover;
	public static KeyCodeDelegate onKey;
	public static MoveDelegate onMouseMove;
	public static OnScreenResize onScreenResize;

	// The pointer and camera of the event being sent (-1 the left mouse button, -2 the right one, -3 the middle one).
	public static MouseOrTouch currentTouch;
	public static int currentTouchID = -100;
	public static Camera currentCamera;

	public static RaycastHit lastHit;
	public static Vector3 lastWorldPosition;

	// While set, no event is sent.
	public static bool ignoreAllEvents;

	// The tags of the pop-ups that hold the input for themselves (the project's own addition to the kit;
	// kept for the project's code that reads it).
	public static List<string> filterEventNotifyByTag = new List<string>();

	// Seconds the pointer rests on an object before OnTooltip(true) is sent to it.
	public float tooltipDelay = 1f;
	// Pixels the pressed pointer moves before a drag starts.
	public float mouseDragThreshold = 4f;
	// Pixels the pressed pointer may move and still click on release.
	public float mouseClickThreshold = 10f;

	static MouseOrTouch s_mouse = new MouseOrTouch();
	// The mouse button held down (0 left, 1 right, 2 middle); one at a time here.
	static int s_button;
	static GameObject s_hovered;
	static GameObject s_selected;
	static float s_hoverTime;
	static bool s_tooltipShown;
	static Vector2 s_polled;
	static int s_screenWidth = -1;
	static int s_screenHeight = -1;

	public static GameObject hoveredObject
	{
		get { return s_hovered; }
	}

	// The object that has the keyboard focus; changing it sends OnSelect(false) to the old one and OnSelect(true) to the new one.
	public static GameObject selectedObject
	{
		get { return s_selected; }
		set
		{
			if (s_selected == value)
				return;
			GameObject old = s_selected;
			s_selected = value;
			if (old != null)
				Notify(old, "OnSelect", false);
			if (value != null && s_selected == value)
				Notify(value, "OnSelect", true);
		}
	}

	// The camera of the first UI camera.
	public static Camera mainCamera
	{
		get { return list.Count > 0 ? list[0].GetComponent<Camera>() : null; }
	}

	public static bool IsPressed(GameObject go)
	{
		return go != null && s_mouse.pressed == go;
	}

	void Awake()
	{
		Register();
	}

	void OnEnable()
	{
		Register();
	}

	void OnDisable()
	{
		Unregister();
	}

	void OnDestroy()
	{
		Unregister();
	}

	void Register()
	{
		if (!list.Contains(this))
			list.Add(this);
		PlayerLoop.Pointer = this;
		if (s_screenWidth < 0)
		{
			s_screenWidth = Screen.width;
			s_screenHeight = Screen.height;
			s_polled = Input.mousePosition;
			s_mouse.pos = s_polled;
			s_mouse.lastPos = s_polled;
		}
	}

	void Unregister()
	{
		list.Remove(this);
		if (ReferenceEquals(PlayerLoop.Pointer, this))
			PlayerLoop.Pointer = list.Count > 0 ? list[0] : null;
	}

	// The first camera follows the mouse and the screen, as the kit's camera does each frame.
	void Update()
	{
		if (list.Count == 0 || list[0] != this)
			return;
		if (Screen.width != s_screenWidth || Screen.height != s_screenHeight)
		{
			s_screenWidth = Screen.width;
			s_screenHeight = Screen.height;
			if (onScreenResize != null)
				onScreenResize();
		}
		if (ignoreAllEvents)
			return;
		Vector2 mouse = Input.mousePosition;
		if (mouse != s_polled)
		{
			s_polled = mouse;
			Begin();
			MoveTo(mouse);
		}
		if (s_hovered != null && s_mouse.pressed == null && !s_tooltipShown && Time.time >= s_hoverTime + tooltipDelay)
		{
			s_tooltipShown = true;
			Notify(s_hovered, "OnTooltip", true);
		}
	}

	static void Notify(GameObject go, string funcName, object obj)
	{
		if (go == null || !go.activeInHierarchy)
			return;
		if (obj == null)
			go.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
		else
			go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
	}

	static void Begin()
	{
		currentTouchID = s_mouse.pressed != null ? -1 - s_button : -1;
		currentTouch = s_mouse;
		currentCamera = mainCamera;
	}

	static void HideTooltip()
	{
		if (s_tooltipShown)
		{
			s_tooltipShown = false;
			Notify(s_hovered, "OnTooltip", false);
		}
	}

	static void SetHover(GameObject go)
	{
		if (s_hovered == go)
			return;
		HideTooltip();
		GameObject old = s_hovered;
		s_hovered = go;
		s_hoverTime = Time.time;
		if (old != null)
		{
			if (onHover != null)
				onHover(old, false);
			Notify(old, "OnHover", false);
		}
		if (go != null)
		{
			if (onHover != null)
				onHover(go, true);
			Notify(go, "OnHover", true);
		}
	}

	// What the kit's ray from the pointer would have hit: the target's collider, if it has one.
	static void SetLastHit(GameObject target, Vector3 worldPos)
	{
		Collider collider;
		target.TryGetComponent<Collider>(out collider);
		RaycastHit hit = new RaycastHit();
		hit.m_collider = collider;
		hit.point = worldPos;
		hit.distance = 0f;
		lastHit = hit;
	}

	// The pointer moves: onMouseMove, and while pressed OnDragStart once it has gone far enough, then OnDrag.
	void MoveTo(Vector2 pos)
	{
		Vector2 delta = pos - s_mouse.pos;
		s_mouse.lastPos = s_mouse.pos;
		s_mouse.pos = pos;
		s_mouse.delta = delta;
		if (delta == Vector2.zero)
			return;
		if (onMouseMove != null)
			onMouseMove(delta);
		if (s_mouse.pressed == null)
			return;
		s_mouse.totalDelta += delta;
		if (!s_mouse.dragStarted && s_mouse.totalDelta.magnitude > mouseDragThreshold)
		{
			s_mouse.dragStarted = true;
			s_mouse.dragged = s_mouse.pressed;
			Notify(s_mouse.dragged, "OnDragStart", null);
		}
		if (s_mouse.dragStarted)
			Notify(s_mouse.dragged, "OnDrag", delta);
	}

	void PressAt(GameObject target, Vector2 pos, Vector3 worldPos, int button)
	{
		Begin();
		MoveTo(pos);
		SetHover(target);
		HideTooltip();
		s_button = button;
		s_mouse.current = target;
		s_mouse.pressed = target;
		currentTouchID = -1 - button;
		s_mouse.dragged = null;
		s_mouse.dragStarted = false;
		s_mouse.totalDelta = Vector2.zero;
		lastWorldPosition = worldPos;
		SetLastHit(target, worldPos);
		if (onPress != null)
			onPress(target, true);
		Notify(target, "OnPress", true);
		// The pressed object takes the keyboard selection. Only a text input does anything with it here,
		// and asking a placeholder for one would make it one, so another object just clears the selection.
		UIInput input;
		selectedObject = target.TryGetComponent(out input) ? target : null;
	}

	void ReleaseAt(Vector2 pos)
	{
		Begin();
		MoveTo(pos);
		GameObject pressed = s_mouse.pressed;
		if (pressed == null)
			return;
		// No widget geometry here: the pointer is taken to be still over the object it went down on.
		s_mouse.current = pressed;
		if (s_mouse.dragStarted)
			Notify(s_mouse.dragged, "OnDragEnd", null);
		if (onPress != null)
			onPress(pressed, false);
		Notify(pressed, "OnPress", false);
		if (s_mouse.totalDelta.magnitude < mouseClickThreshold)
			Notify(pressed, "OnClick", null);
		s_mouse.pressed = null;
		s_mouse.dragged = null;
		s_mouse.dragStarted = false;
		s_hoverTime = Time.time;
	}

	// A click with no position given: the pointer goes to the object (its place on the screen) and back up.
	public void Click(GameObject target)
	{
		if (ignoreAllEvents || target == null)
			return;
		Camera cam = mainCamera;
		Vector2 pos = s_mouse.pos;
		if (cam != null)
		{
			Vector3 sp = cam.WorldToScreenPoint(target.transform.position);
			pos = new Vector2(sp.x, sp.y);
		}
		PressAt(target, pos, target.transform.position, 0);
		ReleaseAt(pos);
	}

	public void Press(GameObject target, Vector2 screenPos, int button)
	{
		s_polled = screenPos;
		if (ignoreAllEvents || target == null)
			return;
		Camera cam = mainCamera;
		PressAt(target, screenPos, cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, 0f)) : target.transform.position, button);
	}

	public void Drag(Vector2 screenPos)
	{
		s_polled = screenPos;
		if (ignoreAllEvents)
			return;
		Begin();
		MoveTo(screenPos);
	}

	public void Release(Vector2 screenPos)
	{
		s_polled = screenPos;
		if (ignoreAllEvents)
		{
			s_mouse.pressed = null;
			s_mouse.dragged = null;
			s_mouse.dragStarted = false;
			return;
		}
		ReleaseAt(screenPos);
	}

	public void Hover(GameObject target)
	{
		if (ignoreAllEvents)
			return;
		Begin();
		SetHover(target);
	}

	// The input at the target takes the focus, gets the text as its value and submits it.
	public void Type(GameObject target, string text)
	{
		if (ignoreAllEvents || target == null)
			return;
		UIInput input = target.GetComponent<UIInput>();
		if (input == null)
			return;
		Begin();
		selectedObject = input.gameObject;
		input.value = text;
		input.Submit();
	}

	// A key goes down: onKey and OnKey to the selected object, with this camera current.
	public void Key(KeyCode key)
	{
		if (ignoreAllEvents)
			return;
		currentCamera = mainCamera;
		GameObject selected = s_selected;
		if (onKey != null)
			onKey(selected, key);
		Notify(selected, "OnKey", key);
	}
}
