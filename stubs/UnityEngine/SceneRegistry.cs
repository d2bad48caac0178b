// Stand-in for the Unity engine's scene bookkeeping (UnityEngine, internal): root objects, behaviours' lifecycle, coroutines and destruction at the frame's end.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	internal static class SceneRegistry
	{
		static readonly List<GameObject> s_roots = new List<GameObject>();
		static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
		static readonly List<Object> s_destroyQueue = new List<Object>();

		// Roots

		internal static void AddRoot(GameObject go)
		{
			if (!s_roots.Contains(go))
				s_roots.Add(go);
		}

		internal static void RemoveRoot(GameObject go)
		{
			s_roots.Remove(go);
		}

		internal static GameObject[] Roots()
		{
			return s_roots.ToArray();
		}

		internal static void SetRootIndex(GameObject go, int index)
		{
			if (!s_roots.Remove(go))
				return;
			if (index < 0)
				index = 0;
			if (index > s_roots.Count)
				index = s_roots.Count;
			s_roots.Insert(index, go);
		}

		internal static MonoBehaviour[] Behaviours()
		{
			return s_behaviours.ToArray();
		}

		// Components and lifecycle

		internal static Component AddComponent(GameObject go, Type type)
		{
			if (!Object.IsAlive(go))
				return null;
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
			{
				Debug.LogError("AddComponent asked for a type that can't be added: " + type);
				return null;
			}
			if (type == typeof(Transform))
				return go.transform;
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type t in new Type[] { req.m_Type0, req.m_Type1, req.m_Type2 })
				{
					if (t != null && (object)go.FindComponent(t) == null)
						AddComponent(go, t);
				}
			}
			Component c = CreateComponent(go, type);
			Placeholders.InitSerializedFields(c);
			if (go.m_isPlaceholder)
				Placeholders.FillFields(c);
			MonoBehaviour mb = c as MonoBehaviour;
			if ((object)mb != null)
				Refresh(mb);
			return c;
		}

		// A component made and attached without any lifecycle message (AddComponent and Instantiate send them).
		internal static Component CreateComponent(GameObject go, Type type)
		{
			Component c;
			try
			{
				c = (Component)Activator.CreateInstance(type, true);
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				throw e.InnerException;
			}
			c.m_gameObject = go;
			go.m_components.Add(c);
			MonoBehaviour mb = c as MonoBehaviour;
			if ((object)mb != null)
				s_behaviours.Add(mb);
			return c;
		}

		// Sends Awake, OnEnable or OnDisable as the behaviour's state now asks.
		internal static void Refresh(MonoBehaviour mb)
		{
			if (mb.m_destroyed || (object)mb.m_gameObject == null)
				return;
			GameObject go = mb.m_gameObject;
			bool active = go.activeInHierarchy;
			if (active && !mb.m_awoken)
			{
				mb.m_awoken = true;
				MessageInvoker.Call(mb, "Awake");
				if (mb.m_destroyed)
					return;
				active = go.activeInHierarchy;
			}
			bool want = active && mb.m_enabled;
			if (want && !mb.m_live)
			{
				mb.m_live = true;
				MessageInvoker.Call(mb, "OnEnable");
			}
			else if (!want && mb.m_live)
			{
				mb.m_live = false;
				MessageInvoker.Call(mb, "OnDisable");
			}
		}

		internal static void RefreshHierarchy(GameObject go)
		{
			if (go.m_destroyed)
				return;
			foreach (Component c in go.m_components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if ((object)mb != null)
					Refresh(mb);
			}
			foreach (Transform child in go.m_transform.m_children.ToArray())
				RefreshHierarchy(child.m_gameObject);
		}

		// Frame phases

		internal static void RunStart()
		{
			foreach (MonoBehaviour mb in s_behaviours.ToArray())
			{
				if (mb.m_destroyed || !mb.m_live || mb.m_started)
					continue;
				mb.m_started = true;
				IEnumerator routine = MessageInvoker.Call(mb, "Start") as IEnumerator;
				if (routine != null && !mb.m_destroyed)
					StartCoroutine(mb, routine);
			}
		}

		internal static void RunUpdate(string message)
		{
			foreach (MonoBehaviour mb in s_behaviours.ToArray())
			{
				if (!mb.m_destroyed && mb.m_live && mb.m_started)
					MessageInvoker.Call(mb, message);
			}
		}

		internal static void RunCoroutines()
		{
			foreach (Coroutine c in s_coroutines.ToArray())
			{
				if (!c.m_done && !IsRunnable(c.m_owner))
					c.m_done = true;
				if (c.IsReady())
					c.Step();
			}
			s_coroutines.RemoveAll(c => c.m_done);
		}

		static bool IsRunnable(MonoBehaviour owner)
		{
			return Object.IsAlive(owner) && (object)owner.m_gameObject != null && owner.m_gameObject.activeInHierarchy;
		}

		internal static void SendToAll(string message, object value)
		{
			foreach (MonoBehaviour mb in s_behaviours.ToArray())
			{
				if (!mb.m_destroyed && mb.m_live)
				{
					if (value == null)
						MessageInvoker.Call(mb, message);
					else
						MessageInvoker.Call(mb, message, value);
				}
			}
		}

		// Coroutines

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine == null)
			{
				Debug.LogError("StartCoroutine was given no routine.");
				return null;
			}
			if (!IsRunnable(owner))
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine(owner, routine);
			s_coroutines.Add(c);
			c.Step();
			return c;
		}


		// Destruction

		internal static void QueueDestroy(Object obj)
		{
			s_destroyQueue.Add(obj);
		}

		// Destroys what Destroy was asked for, at the frame's end.
		internal static void RunDestroyQueue()
		{
			while (s_destroyQueue.Count > 0)
			{
				Object obj = s_destroyQueue[0];
				s_destroyQueue.RemoveAt(0);
				if (Object.IsAlive(obj))
					DestroyNow(obj);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			GameObject go = obj as GameObject;
			if ((object)go != null)
			{
				DestroyGameObject(go);
				return;
			}
			Component c = obj as Component;
			if ((object)c != null)
			{
				if (c is Transform)
				{
					Debug.LogError("Destroying the Transform of a GameObject is not allowed; destroy the GameObject instead.");
					return;
				}
				DestroyComponent(c);
				return;
			}
			obj.m_destroyed = true;
		}

		static void Collect(GameObject go, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform child in go.m_transform.m_children)
				Collect(child.m_gameObject, list);
		}

		static void DestroyGameObject(GameObject go)
		{
			List<GameObject> all = new List<GameObject>();
			Collect(go, all);
			foreach (GameObject g in all)
			{
				foreach (Component c in g.m_components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if ((object)mb != null && mb.m_live && !mb.m_destroyed)
					{
						mb.m_live = false;
						MessageInvoker.Call(mb, "OnDisable");
					}
				}
			}
			foreach (GameObject g in all)
			{
				foreach (Component c in g.m_components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if ((object)mb != null && mb.m_awoken && !mb.m_destroyCalled && !mb.m_destroyed)
					{
						mb.m_destroyCalled = true;
						MessageInvoker.Call(mb, "OnDestroy");
					}
				}
			}
			foreach (GameObject g in all)
			{
				foreach (Component c in g.m_components)
				{
					c.m_destroyed = true;
					MonoBehaviour mb = c as MonoBehaviour;
					if ((object)mb != null)
						s_behaviours.Remove(mb);
				}
				g.m_destroyed = true;
			}
			Transform t = go.m_transform;
			if ((object)t.m_parent != null)
				t.m_parent.m_children.Remove(t);
			else
				s_roots.Remove(go);
		}

		/// <summary>
		/// No check is made for other components that require this one through RequireComponent,
		/// whereas the engine refuses that removal and logs an error naming the dependant.
		/// </summary>
		static void DestroyComponent(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if ((object)mb != null)
			{
				if (mb.m_live)
				{
					mb.m_live = false;
					MessageInvoker.Call(mb, "OnDisable");
				}
				if (mb.m_awoken && !mb.m_destroyCalled)
				{
					mb.m_destroyCalled = true;
					MessageInvoker.Call(mb, "OnDestroy");
				}
				s_behaviours.Remove(mb);
			}
			c.m_destroyed = true;
			if ((object)c.m_gameObject != null)
				c.m_gameObject.m_components.Remove(c);
		}
	}
}
