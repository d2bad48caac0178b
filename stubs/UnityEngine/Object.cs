// Stand-in for the Unity engine's Object (UnityEngine); plain: a destroyed object compares equal to null, Instantiate copies, Destroy waits for the frame's end.

namespace UnityEngine
{
	public class Object
	{
		static int s_nextId;

		internal string m_name = "";
		internal bool m_destroyed;
		int m_instanceId = ++s_nextId;

		public string name
		{
			get
			{
				Component c = this as Component;
				if ((object)c != null && (object)c.m_gameObject != null)
					return c.m_gameObject.m_name;
				return m_name;
			}
			set
			{
				Component c = this as Component;
				if ((object)c != null && (object)c.m_gameObject != null)
					c.m_gameObject.m_name = value;
				else
					m_name = value;
			}
		}

		/// <summary>
		/// GetInstanceID is internal in this stub, so the game's code can't call it; Unity's is
		/// public.
		/// </summary>
		internal int GetInstanceID()
		{
			return m_instanceId;
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		public override bool Equals(object other)
		{
			Object o = other as Object;
			if ((object)o == null && other != null)
				return false;
			return this == o;
		}

		public override int GetHashCode()
		{
			return m_instanceId;
		}

		internal static bool IsAlive(Object o)
		{
			return (object)o != null && !o.m_destroyed;
		}

		public static implicit operator bool(Object o)
		{
			return IsAlive(o);
		}

		public static bool operator ==(Object a, Object b)
		{
			bool aliveA = IsAlive(a);
			bool aliveB = IsAlive(b);
			// Two different destroyed objects compare equal here; Unity compares their instance
			// IDs when neither reference is null, so they differ there.
			if (!aliveA || !aliveB)
				return aliveA == aliveB;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		// A copy of an asset (material, mesh, texture, ...): the subclasses copy their own containers.
		internal virtual Object CloneAsset()
		{
			Object copy = (Object)MemberwiseClone();
			copy.m_destroyed = false;
			copy.m_instanceId = ++s_nextId;
			return copy;
		}

		public static Object Instantiate(Object original)
		{
			return ObjectCloner.Instantiate(original, null, true);
		}

		public static Object Instantiate(Object original, Transform parent)
		{
			return ObjectCloner.Instantiate(original, parent, false);
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)ObjectCloner.Instantiate(original, null, true);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			return (T)ObjectCloner.Instantiate(original, parent, false);
		}

		public static void Destroy(Object obj)
		{
			if (!IsAlive(obj))
				return;
			SceneRegistry.QueueDestroy(obj);
		}

		public static void DestroyImmediate(Object obj)
		{
			if (!IsAlive(obj))
				return;
			SceneRegistry.DestroyNow(obj);
		}
	}
}
