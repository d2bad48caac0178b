// Stand-in for the Unity engine's Transform (UnityEngine); plain: the hierarchy with local and world position, rotation and scale, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Vector3 m_localPosition = Vector3.zero;
		internal Quaternion m_localRotation = Quaternion.identity;
		internal Vector3 m_localScale = Vector3.one;
		internal Transform m_parent;
		internal readonly List<Transform> m_children = new List<Transform>();

		internal Transform()
		{
		}

		// Hierarchy

		public Transform parent
		{
			get { return m_parent; }
			set { SetParent(value, true); }
		}

		public Transform root
		{
			get
			{
				Transform t = this;
				while ((object)t.m_parent != null)
					t = t.m_parent;
				return t;
			}
		}

		public int childCount
		{
			get { return m_children.Count; }
		}

		public Transform GetChild(int index)
		{
			// A placeholder's children fill in on demand, as Find makes a named one.
			while (m_gameObject.m_isPlaceholder && index >= m_children.Count && index >= 0)
				Placeholders.MakeChild(this, "Child " + m_children.Count);
			// An index outside the children, such as a negative one or one past the end on a
			// non-placeholder, throws the list's ArgumentOutOfRangeException here, where the
			// engine throws its own out-of-bounds exception.
			return m_children[index];
		}

		public void SetParent(Transform parent)
		{
			SetParent(parent, true);
		}

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			if ((object)newParent == (object)m_parent)
				return;
			for (Transform t = newParent; (object)t != null; t = t.m_parent)
			{
				if ((object)t == (object)this)
				{
					Debug.LogError("A transform can't be made a child of itself or of its own child.");
					return;
				}
			}
			Vector3 worldPos = position;
			Quaternion worldRot = rotation;
			Vector3 worldScale = lossyScale;
			GameObject go = m_gameObject;
			bool before = go.activeInHierarchy;

			if ((object)m_parent != null)
				m_parent.m_children.Remove(this);
			else
				SceneRegistry.RemoveRoot(go);
			m_parent = newParent;
			if ((object)newParent != null)
				newParent.m_children.Add(this);
			else if (!go.m_isAsset)
				SceneRegistry.AddRoot(go);

			if (worldPositionStays)
			{
				position = worldPos;
				rotation = worldRot;
				Vector3 ps = (object)m_parent != null ? m_parent.lossyScale : Vector3.one;
				m_localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
			}
			if (before != go.activeInHierarchy)
				SceneRegistry.RefreshHierarchy(go);
		}

		static float Div(float a, float b)
		{
			return b == 0f ? a : a / b;
		}

		public void SetSiblingIndex(int index)
		{
			if ((object)m_parent == null)
			{
				SceneRegistry.SetRootIndex(m_gameObject, index);
				return;
			}
			List<Transform> list = m_parent.m_children;
			list.Remove(this);
			if (index < 0)
				index = 0;
			if (index > list.Count)
				index = list.Count;
			list.Insert(index, this);
		}

		public bool IsChildOf(Transform parent)
		{
			for (Transform t = this; (object)t != null; t = t.m_parent)
			{
				if ((object)t == (object)parent)
					return true;
			}
			return false;
		}

		// A child by name, or by path ("a/b/c") through the children; inactive children count too.
		// On a placeholder a missing child is made (a placeholder too), as the editor would have built it.
		public Transform Find(string n)
		{
			if (n == null)
				return null;
			Transform t = this;
			foreach (string part in n.Split('/'))
			{
				if (part.Length == 0)
					continue;
				Transform next = null;
				foreach (Transform child in t.m_children)
				{
					if (child.m_gameObject.m_name == part)
					{
						next = child;
						break;
					}
				}
				if ((object)next == null && t.m_gameObject.m_isPlaceholder)
					next = Placeholders.MakeChild(t, part);
				if ((object)next == null)
					return null;
				t = next;
			}
			return t;
		}

		public IEnumerator GetEnumerator()
		{
			for (int i = 0; i < m_children.Count; i++)
				yield return m_children[i];
		}

		// Local values

		public Vector3 localPosition
		{
			get { return m_localPosition; }
			set { m_localPosition = value; }
		}

		public Quaternion localRotation
		{
			get { return m_localRotation; }
			set { m_localRotation = value; }
		}

		public Vector3 localScale
		{
			get { return m_localScale; }
			set { m_localScale = value; }
		}

		// World values

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
				return (object)m_parent != null ? m_parent.localToWorldMatrix * local : local;
			}
		}

		public Matrix4x4 worldToLocalMatrix
		{
			get { return localToWorldMatrix.inverse; }
		}

		public Vector3 position
		{
			get { return (object)m_parent != null ? m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition) : m_localPosition; }
			set { localPosition = (object)m_parent != null ? m_parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
		}

		public Quaternion rotation
		{
			get { return (object)m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation; }
			set { localRotation = (object)m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
		}

		public Vector3 lossyScale
		{
			get
			{
				// The scales multiply axis by axis and ignore rotations between levels, so under a
				// rotated, non-uniformly scaled parent this differs from the engine, which derives
				// lossyScale from the world matrix.
				Vector3 s = m_localScale;
				for (Transform t = m_parent; (object)t != null; t = t.m_parent)
					s = Vector3.Scale(s, t.m_localScale);
				return s;
			}
		}

		public Vector3 right
		{
			get { return rotation * Vector3.right; }
		}

		public Vector3 up
		{
			get { return rotation * Vector3.up; }
		}

		public Vector3 forward
		{
			get { return rotation * Vector3.forward; }
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = worldPosition - position;
			if (dir.sqrMagnitude > 0f)
				rotation = Quaternion.LookRotation(dir, worldUp);
		}
	}
}
