// Stand-in for the Unity engine's GameObject (UnityEngine); plain: a named node of the hierarchy holding components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal Transform m_transform;
		internal bool m_activeSelf = true;
		internal bool m_isAsset;
		// A placeholder stands for an object the editor would have built (a prefab that isn't shipped, a scene object):
		// its missing children and components are made when the code asks for them.
		internal bool m_isPlaceholder;
		string m_tag = "Untagged";
		int m_layer;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, false)
		{
		}

		public GameObject(string name, params Type[] components) : this(name, false)
		{
			foreach (Type t in components)
				AddComponent(t);
		}

		GameObject(string name, bool asset)
		{
			m_name = name ?? "";
			m_isAsset = asset;
			m_transform = new Transform();
			m_transform.m_gameObject = this;
			m_components.Add(m_transform);
			if (!asset)
				SceneRegistry.AddRoot(this);
		}

		// A blank placeholder root in the scene (the player builds the scene's objects this way).
		public static GameObject CreatePlaceholder(string name)
		{
			GameObject go = new GameObject(name);
			go.m_isPlaceholder = true;
			return go;
		}

		// A blank placeholder asset (a prefab that isn't shipped): not in the scene, never active in it.
		internal static GameObject CreatePlaceholderAsset(string name)
		{
			GameObject go = new GameObject(name, true);
			go.m_isPlaceholder = true;
			return go;
		}

		public bool isPlaceholder
		{
			get { return m_isPlaceholder; }
		}

		public Transform transform
		{
			get { return m_transform; }
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		public string tag
		{
			get { return m_tag; }
			// Any string is stored here, unlike Unity, which throws when the tag isn't defined in
			// the project.
			set { m_tag = value; }
		}

		public int layer
		{
			get { return m_layer; }
			// Any int is stored here, whereas Unity accepts only layers 0 to 31.
			set { m_layer = value; }
		}

		public bool activeSelf
		{
			get { return m_activeSelf; }
		}

		public bool activeInHierarchy
		{
			get
			{
				if (m_destroyed)
					return false;
				Transform t = m_transform;
				while ((object)t != null)
				{
					GameObject go = t.m_gameObject;
					if (!go.m_activeSelf || go.m_isAsset)
						return false;
					t = t.m_parent;
				}
				return true;
			}
		}

		public void SetActive(bool value)
		{
			if (m_activeSelf == value)
				return;
			bool before = activeInHierarchy;
			m_activeSelf = value;
			if (before != activeInHierarchy)
				SceneRegistry.RefreshHierarchy(this);
		}

		// Components

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			return SceneRegistry.AddComponent(this, componentType);
		}

		internal Component FindComponent(Type type)
		{
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && type.IsInstanceOfType(c))
					return c;
			}
			return null;
		}

		// On a placeholder a missing component is added, as the editor would have set it up.
		internal Component FindOrFill(Type type)
		{
			Component c = FindComponent(type);
			if ((object)c == null && m_isPlaceholder && Placeholders.CanAdd(type))
				c = AddComponent(type);
			return c;
		}

		public T GetComponent<T>()
		{
			// Where Unity gives null for a missing component, a placeholder here gets one added
			// through FindOrFill; TryGetComponent below never adds one.
			return (T)(object)FindOrFill(typeof(T));
		}

		public bool TryGetComponent<T>(out T component)
		{
			component = (T)(object)FindComponent(typeof(T));
			return component != null;
		}

		public T[] GetComponents<T>()
		{
			List<T> list = new List<T>();
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && c is T)
					list.Add((T)(object)c);
			}
			return list.ToArray();
		}

		internal Component FindInChildren(Type type, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy)
				return null;
			Component c = FindComponent(type);
			if ((object)c != null)
				return c;
			foreach (Transform child in m_transform.m_children)
			{
				c = child.m_gameObject.FindInChildren(type, includeInactive);
				if ((object)c != null)
					return c;
			}
			return null;
		}

		public T GetComponentInChildren<T>()
		{
			return (T)(object)GetComponentInChildren(typeof(T), false);
		}

		internal Component GetComponentInChildren(Type type, bool includeInactive)
		{
			Component c = FindInChildren(type, includeInactive);
			if ((object)c == null && m_isPlaceholder && Placeholders.CanAdd(type))
				c = AddComponent(type);
			return c;
		}

		internal void CollectInChildren<T>(bool includeInactive, List<T> result)
		{
			if (!includeInactive && !activeInHierarchy)
				return;
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && c is T)
					result.Add((T)(object)c);
			}
			foreach (Transform child in m_transform.m_children)
				child.m_gameObject.CollectInChildren<T>(includeInactive, result);
		}

		public T[] GetComponentsInChildren<T>()
		{
			List<T> result = new List<T>();
			CollectInChildren<T>(false, result);
			return result.ToArray();
		}

		public T GetComponentInParent<T>()
		{
			Transform t = m_transform;
			while ((object)t != null)
			{
				GameObject go = t.m_gameObject;
				if (go.activeInHierarchy)
				{
					Component c = go.FindComponent(typeof(T));
					if ((object)c != null)
						return (T)(object)c;
				}
				t = t.m_parent;
			}
			return default(T);
		}

		public T[] GetComponentsInParent<T>(bool includeInactive)
		{
			List<T> result = new List<T>();
			Transform t = m_transform;
			while ((object)t != null)
			{
				GameObject go = t.m_gameObject;
				if (includeInactive || go.activeInHierarchy)
				{
					foreach (Component c in go.m_components)
					{
						if (!c.m_destroyed && c is T)
							result.Add((T)(object)c);
					}
				}
				t = t.m_parent;
			}
			return result.ToArray();
		}

		// Messages

		public void SendMessage(string methodName)
		{
			Send(methodName, null, false, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, object value)
		{
			Send(methodName, value, true, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, SendMessageOptions options)
		{
			Send(methodName, null, false, options);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			Send(methodName, value, true, options);
		}

		void Send(string methodName, object value, bool hasValue, SendMessageOptions options)
		{
			bool received = MessageInvoker.Send(this, methodName, value, hasValue);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		public void BroadcastMessage(string methodName)
		{
			BroadcastMessage(methodName, null, false, SendMessageOptions.RequireReceiver);
		}

		public void BroadcastMessage(string methodName, object parameter)
		{
			BroadcastMessage(methodName, parameter, true, SendMessageOptions.RequireReceiver);
		}

		public void BroadcastMessage(string methodName, SendMessageOptions options)
		{
			BroadcastMessage(methodName, null, false, options);
		}

		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			BroadcastMessage(methodName, parameter, true, options);
		}

		void BroadcastMessage(string methodName, object parameter, bool hasValue, SendMessageOptions options)
		{
			bool received = Broadcast(methodName, parameter, hasValue);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}

		bool Broadcast(string methodName, object parameter, bool hasValue)
		{
			if (!activeInHierarchy)
				return false;
			bool received = MessageInvoker.Send(this, methodName, parameter, hasValue);
			foreach (Transform child in m_transform.m_children.ToArray())
			{
				if (child.m_gameObject.Broadcast(methodName, parameter, hasValue))
					received = true;
			}
			return received;
		}

		// Finding

		// An active object by name, or by path ("Root/Child/Leaf"; a leading '/' names a root).
		// On a placeholder found along the path, a missing child is made.
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			if (name.IndexOf('/') >= 0)
			{
				string path = name.TrimStart('/');
				int slash = path.IndexOf('/');
				string first = slash < 0 ? path : path.Substring(0, slash);
				string rest = slash < 0 ? "" : path.Substring(slash + 1);
				foreach (GameObject root in SceneRegistry.Roots())
				{
					if (root.m_name != first || !root.activeInHierarchy)
						continue;
					if (rest.Length == 0)
						return root;
					Transform t = root.m_transform.Find(rest);
					if ((object)t != null && t.m_gameObject.activeInHierarchy)
						return t.m_gameObject;
				}
				if (name.StartsWith("/"))
					return null;
			}
			foreach (GameObject root in SceneRegistry.Roots())
			{
				GameObject found = FindActive(root, name);
				if ((object)found != null)
					return found;
			}
			return null;
		}

		static GameObject FindActive(GameObject go, string name)
		{
			if (!go.activeInHierarchy)
				return null;
			if (go.m_name == name)
				return go;
			foreach (Transform child in go.m_transform.m_children)
			{
				GameObject found = FindActive(child.m_gameObject, name);
				if ((object)found != null)
					return found;
			}
			return null;
		}

		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			GameObject go = new GameObject(type.ToString());
			Mesh mesh = PrimitiveMeshes.Create(type);
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			// The engine's primitive comes with its default material.
			go.AddComponent<MeshRenderer>().sharedMaterial = new Material();
			switch (type)
			{
				case PrimitiveType.Cube:
					go.AddComponent<BoxCollider>();
					break;
				case PrimitiveType.Cylinder:
					go.AddComponent<CapsuleCollider>();
					break;
				// Every other primitive type gets a MeshCollider here, while Unity gives a sphere
				// a SphereCollider and a capsule a CapsuleCollider.
				default:
					go.AddComponent<MeshCollider>().sharedMesh = mesh;
					break;
			}
			return go;
		}
	}
}
