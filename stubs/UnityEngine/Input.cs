// Stand-in for the Unity engine's Input (UnityEngine); plain: keys and mouse follow the stand-in player loop's commands, frame by frame.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_up = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> s_next = new HashSet<KeyCode>();
		static bool s_reset;
		static Vector3 s_mousePosition;

		public static Vector3 mousePosition
		{
			get { return s_mousePosition; }
		}

		public static bool GetKey(KeyCode key)
		{
			return !s_reset && s_held.Contains(key);
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return !s_reset && s_down.Contains(key);
		}

		public static bool GetKeyUp(KeyCode key)
		{
			return !s_reset && s_up.Contains(key);
		}

		public static bool GetMouseButton(int button)
		{
			return GetKey(KeyCode.Mouse0 + button);
		}

		public static bool GetMouseButtonUp(int button)
		{
			return GetKeyUp(KeyCode.Mouse0 + button);
		}

		// All keys and buttons read as up for the rest of this frame.
		public static void ResetInputAxes()
		{
			s_reset = true;
		}

		// The player loop: what is held in the coming frame, and where the mouse is.
		internal static void Hold(IEnumerable<KeyCode> keys)
		{
			ReleaseKeys();
			foreach (KeyCode k in keys)
				s_next.Add(k);
		}

		internal static void HoldButton(int button, bool held)
		{
			if (held)
				s_next.Add(KeyCode.Mouse0 + button);
			else
				s_next.Remove(KeyCode.Mouse0 + button);
		}

		internal static void ReleaseKeys()
		{
			s_next.RemoveWhere(k => k < KeyCode.Mouse0);
		}

		internal static void SetMousePosition(Vector3 position)
		{
			s_mousePosition = position;
		}

		// At the start of a frame: keys that went down or up since the last frame.
		internal static void BeginFrame()
		{
			s_reset = false;
			HashSet<KeyCode> down = new HashSet<KeyCode>(s_next);
			down.ExceptWith(s_held);
			HashSet<KeyCode> up = new HashSet<KeyCode>(s_held);
			up.ExceptWith(s_next);
			s_down = down;
			s_up = up;
			s_held = new HashSet<KeyCode>(s_next);
		}

		// A click presses and lets go in one frame: the button reads as gone up in it, as on a click's release.
		internal static void Clicked(int button)
		{
			s_up.Add(KeyCode.Mouse0 + button);
		}

		internal static bool WentDown(KeyCode key)
		{
			return s_down.Contains(key);
		}
	}
}
