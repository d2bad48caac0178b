// Stand-in for the Unity engine's player loop (UnityEngine); plain: runs frames and reads the player's input from a text stream, one command a line.
//
// Commands (one a line; blank lines and lines starting with '#' are skipped):
//   key CHORD             a key chord held for one frame, then released: e.g. "key ctrl+s", "key shift+ctrl+z", "key delete".
//                         Modifiers: shift, ctrl, alt, cmd. A key is a KeyCode name (any case), a letter or a digit.
//   click PATH            a click on the active object at PATH (e.g. "click UI Root/Panel/Button"); a step NAME#N names
//                         the Nth active object of that name among its siblings, counting from 1 (e.g. "UI Root/Panel/Item#2").
//   press [BUTTON] X Y PATH  a mouse button (left, right or middle; left when not given) goes down at screen position X Y
//                         (pixels from the bottom left) over the object at PATH.
//   drag X Y              the pressed mouse moves to X Y.
//   release X Y           the mouse button comes up at X Y.
//   move X Y [PATH]       the mouse moves to X Y with no button held; with PATH, onto the object at PATH (it gets the hover).
//   type PATH = TEXT      TEXT typed into the input at PATH, then submitted.
//   answer TEXT           the answer to the next open/save file or folder dialog ("answer" alone cancels it).
//   print                 prints the active hierarchy: each object's name indented by depth, with the quoted text of
//                         each enabled component that has a non-empty public string "text".
//   frames N              runs N frames.
//   quit                  Application.Quit, as the window's close button would.
// Each of key, click, press, drag, release, move, type and quit runs its frame and one more, so what it started can settle.
// The player adds its own words through PlayerLoop.Commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		public static readonly Dictionary<string, Action<string>> Commands = new Dictionary<string, Action<string>>();

		// Set by the widget kit's camera; when null the loop sends plain messages.
		public static IPointerDelivery Pointer;

		static TextReader s_input;
		static readonly Queue<string> s_pending = new Queue<string>();
		static readonly Queue<string> s_answers = new Queue<string>();
		static Vector2 s_lastPointer;
		static GameObject s_pressed;
		static int s_button;
		static bool s_focusSent;

		static PlayerLoop()
		{
			Commands["key"] = KeyCommand;
			Commands["click"] = ClickCommand;
			Commands["press"] = PressCommand;
			Commands["drag"] = DragCommand;
			Commands["release"] = ReleaseCommand;
			Commands["move"] = MoveCommand;
			Commands["type"] = TypeCommand;
			Commands["answer"] = rest => s_answers.Enqueue(rest);
			Commands["print"] = rest => Print(Console.Out);
			Commands["frames"] = FramesCommand;
			Commands["quit"] = rest =>
			{
				Application.Quit();
				// The quit is asked at the frame's end; a cancelled one may have opened a window, which starts next frame.
				Frame();
				Frame();
			};
		}

		// Runs one frame of the engine stand-in.
		public static void Frame()
		{
			RunFrame(null);
		}

		// A frame lasts at least this long on the wall clock, as a real frame does, so the work the code hands
		// to its own threads (file loading) moves on between frames.
		const int MinFrameMilliseconds = 5;
		static readonly System.Diagnostics.Stopwatch s_frameClock = System.Diagnostics.Stopwatch.StartNew();

		static void RunFrame(Action deliver)
		{
			if (Application.hasQuit)
				return;
			int rest = MinFrameMilliseconds - (int)s_frameClock.ElapsedMilliseconds;
			if (rest > 0)
				System.Threading.Thread.Sleep(rest);
			s_frameClock.Restart();
			Time.Advance();
			Input.BeginFrame();
			// The window has the focus from the start, as the engine tells the behaviours on the first frame.
			if (!s_focusSent)
			{
				s_focusSent = true;
				SceneRegistry.SendToAll("OnApplicationFocus", true);
			}
			if (deliver != null)
			{
				try
				{
					deliver();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
			SceneRegistry.RunStart();
			SceneRegistry.RunUpdate("Update");
			SceneRegistry.RunCoroutines();
			SceneRegistry.RunUpdate("LateUpdate");
			SceneRegistry.RunDestroyQueue();
			Application.RunQuit();
		}

		// Reads commands, one a line, running frames, until Application.Quit or the end of the input.
		public static void Run(TextReader input)
		{
			s_input = input;
			try
			{
				while (!Application.hasQuit)
				{
					string line = NextLine();
					if (line == null)
						break;
					Execute(line);
				}
			}
			finally
			{
				s_input = null;
			}
		}

		static string NextLine()
		{
			if (s_pending.Count > 0)
				return s_pending.Dequeue();
			return s_input != null ? s_input.ReadLine() : null;
		}

		static void Execute(string line)
		{
			string trimmed = line.Trim();
			if (trimmed.Length == 0 || trimmed.StartsWith("#"))
				return;
			int space = trimmed.IndexOf(' ');
			string word = space < 0 ? trimmed : trimmed.Substring(0, space);
			string rest = space < 0 ? "" : trimmed.Substring(space + 1).Trim();
			Action<string> handler;
			if (!Commands.TryGetValue(word, out handler))
			{
				Debug.LogError("Unknown command: " + trimmed);
				return;
			}
			try
			{
				handler(rest);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		// A file/folder dialog's answer: the oldest queued "answer" line, else the next one read ahead in the input
		// (the lines passed over run later, in order); "" means cancel.
		public static string NextAnswer()
		{
			if (s_answers.Count > 0)
				return s_answers.Dequeue();
			if (s_input == null)
				return "";
			List<string> passed = new List<string>();
			string answer = "";
			string line;
			while ((line = s_input.ReadLine()) != null)
			{
				string trimmed = line.Trim();
				if (trimmed == "answer" || trimmed.StartsWith("answer "))
				{
					answer = trimmed.Length > 6 ? trimmed.Substring(7).Trim() : "";
					break;
				}
				passed.Add(line);
			}
			foreach (string p in s_pending)
				passed.Add(p);
			s_pending.Clear();
			foreach (string p in passed)
				s_pending.Enqueue(p);
			return answer;
		}

		// Commands

		static void FramesCommand(string rest)
		{
			int n = int.Parse(rest, CultureInfo.InvariantCulture);
			for (int i = 0; i < n && !Application.hasQuit; i++)
				Frame();
		}

		static void KeyCommand(string rest)
		{
			List<KeyCode> chord = new List<KeyCode>();
			foreach (string part in rest.Split('+'))
			{
				KeyCode key;
				if (!ParseKey(part.Trim(), out key))
				{
					Debug.LogError("Unknown key: " + part);
					return;
				}
				chord.Add(key);
			}
			Input.Hold(chord);
			RunFrame(() =>
			{
				foreach (KeyCode key in chord)
				{
					if (Pointer != null && Input.WentDown(key))
						Pointer.Key(key);
				}
			});
			Input.ReleaseKeys();
			Frame();
		}

		static bool ParseKey(string name, out KeyCode key)
		{
			switch (name.ToLowerInvariant())
			{
				case "shift": key = KeyCode.LeftShift; return true;
				case "ctrl":
				case "control": key = KeyCode.LeftControl; return true;
				case "alt": key = KeyCode.LeftAlt; return true;
				case "cmd":
				case "command": key = KeyCode.LeftCommand; return true;
				case "enter": key = KeyCode.Return; return true;
				case "esc": key = KeyCode.Escape; return true;
			}
			if (name.Length == 1 && char.IsDigit(name[0]))
			{
				key = KeyCode.Alpha0 + (name[0] - '0');
				return true;
			}
			foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
			{
				if (string.Equals(k.ToString(), name, StringComparison.OrdinalIgnoreCase))
				{
					key = k;
					return true;
				}
			}
			key = KeyCode.None;
			return false;
		}

		// The object the player names is looked up among those that exist; a placeholder's children are not filled in for it.
		static GameObject Target(string path)
		{
			Placeholders.MakeNone = true;
			GameObject go = Find(path);
			Placeholders.MakeNone = false;
			if ((object)go == null)
				Debug.LogError("No active object at " + path);
			return go;
		}

		// A step "NAME#N" of a path names the Nth active child of that name (counting from 1), where siblings share a name.
		static GameObject Find(string path)
		{
			Match step = Regex.Match(path, @"^(.*)/([^/]*)#(\d+)(/.*)?$");
			if (!step.Success)
				return GameObject.Find(path);
			GameObject parent = Find(step.Groups[1].Value);
			if ((object)parent == null)
				return null;
			int n = int.Parse(step.Groups[3].Value, CultureInfo.InvariantCulture);
			foreach (Transform child in parent.transform.m_children)
			{
				if (child.m_gameObject.m_name == step.Groups[2].Value && child.m_gameObject.activeInHierarchy && --n == 0)
				{
					Transform t = child.Find(step.Groups[4].Value);
					return (object)t != null && t.m_gameObject.activeInHierarchy ? t.m_gameObject : null;
				}
			}
			return null;
		}

		static Vector2 ParsePoint(string[] parts)
		{
			return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
		}

		static void ClickCommand(string rest)
		{
			GameObject target = Target(rest);
			if ((object)target == null)
				return;
			RunFrame(() =>
			{
				Input.Clicked(0);
				if (Pointer != null)
					Pointer.Click(target);
				else
				{
					target.SendMessage("OnPress", true, SendMessageOptions.DontRequireReceiver);
					target.SendMessage("OnPress", false, SendMessageOptions.DontRequireReceiver);
					target.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
				}
			});
			Frame();
		}

		static readonly string[] s_buttonNames = { "left", "right", "middle" };

		static void PressCommand(string rest)
		{
			int button = Array.IndexOf(s_buttonNames, rest.Split(' ')[0]);
			if (button >= 0)
				rest = rest.Substring(s_buttonNames[button].Length).Trim();
			button = Math.Max(button, 0);
			string[] parts = rest.Split(new char[] { ' ' }, 3);
			if (parts.Length < 3)
			{
				Debug.LogError("press [left|right|middle] X Y PATH");
				return;
			}
			Vector2 pos = ParsePoint(parts);
			GameObject target = Target(parts[2].Trim());
			if ((object)target == null)
				return;
			s_pressed = target;
			s_button = button;
			s_lastPointer = pos;
			Input.SetMousePosition(new Vector3(pos.x, pos.y, 0f));
			Input.HoldButton(button, true);
			RunFrame(() =>
			{
				if (Pointer != null)
					Pointer.Press(target, pos, button);
				else
					target.SendMessage("OnPress", true, SendMessageOptions.DontRequireReceiver);
			});
			Frame();
		}

		static void DragCommand(string rest)
		{
			Vector2 pos = ParsePoint(rest.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			Vector2 delta = pos - s_lastPointer;
			s_lastPointer = pos;
			Input.SetMousePosition(new Vector3(pos.x, pos.y, 0f));
			GameObject pressed = s_pressed;
			RunFrame(() =>
			{
				if (Pointer != null)
					Pointer.Drag(pos);
				else if (pressed)
					pressed.SendMessage("OnDrag", delta, SendMessageOptions.DontRequireReceiver);
			});
			Frame();
		}

		static void ReleaseCommand(string rest)
		{
			Vector2 pos = ParsePoint(rest.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			s_lastPointer = pos;
			Input.SetMousePosition(new Vector3(pos.x, pos.y, 0f));
			Input.HoldButton(s_button, false);
			GameObject pressed = s_pressed;
			s_pressed = null;
			RunFrame(() =>
			{
				if (Pointer != null)
					Pointer.Release(pos);
				else if (pressed)
					pressed.SendMessage("OnPress", false, SendMessageOptions.DontRequireReceiver);
			});
			Frame();
		}

		static void MoveCommand(string rest)
		{
			string[] parts = rest.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			Vector2 pos = ParsePoint(parts);
			GameObject target = parts.Length > 2 ? Target(parts[2].Trim()) : null;
			s_lastPointer = pos;
			Input.SetMousePosition(new Vector3(pos.x, pos.y, 0f));
			RunFrame(() =>
			{
				if (Pointer != null && (object)target != null)
					Pointer.Hover(target);
			});
			Frame();
		}

		static void TypeCommand(string rest)
		{
			int eq = rest.IndexOf(" = ", StringComparison.Ordinal);
			string path = eq < 0 ? rest.TrimEnd('=', ' ') : rest.Substring(0, eq).Trim();
			string text = eq < 0 ? "" : rest.Substring(eq + 3);
			GameObject target = Target(path);
			if ((object)target == null)
				return;
			RunFrame(() =>
			{
				if (Pointer != null)
					Pointer.Type(target, text);
				else
					target.SendMessage("OnSubmit", text, SendMessageOptions.DontRequireReceiver);
			});
			Frame();
		}

		// The stand-in's screen: the active hierarchy with each visible label's text.
		public static void Print(TextWriter output)
		{
			StringBuilder sb = new StringBuilder();
			foreach (GameObject root in SceneRegistry.Roots())
				PrintObject(root, 0, sb);
			output.Write(sb.ToString());
			output.Flush();
		}

		static void PrintObject(GameObject go, int depth, StringBuilder sb)
		{
			if (!go.activeInHierarchy)
				return;
			sb.Append(' ', depth * 2).Append(go.name);
			foreach (Component c in go.m_components)
			{
				Behaviour b = c as Behaviour;
				if (c.m_destroyed || ((object)b != null && !b.m_enabled))
					continue;
				string text = TextOf(c);
				if (!string.IsNullOrEmpty(text))
					sb.Append(" \"").Append(text.Replace("\r", "").Replace("\n", "\\n")).Append('"');
			}
			sb.Append('\n');
			foreach (Transform child in go.m_transform.m_children)
				PrintObject(child.m_gameObject, depth + 1, sb);
		}

		static string TextOf(Component c)
		{
			Type type = c.GetType();
			PropertyInfo p = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
			if (p != null && p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0 && p.CanRead)
			{
				try
				{
					return (string)p.GetValue(c, null);
				}
				catch (TargetInvocationException)
				{
					return null;
				}
			}
			FieldInfo f = type.GetField("text", BindingFlags.Public | BindingFlags.Instance);
			if (f != null && f.FieldType == typeof(string))
				return (string)f.GetValue(c);
			return null;
		}
	}
}
