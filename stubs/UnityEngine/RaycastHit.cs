// Stand-in for the Unity engine's RaycastHit (UnityEngine): where a ray met a collider.
namespace UnityEngine
{
	public struct RaycastHit
	{
		internal Vector3 m_point;
		internal Vector3 m_normal;
		internal float m_distance;
		internal Collider m_collider;
		internal int m_triangleIndex;

		public Vector3 point
		{
			get { return m_point; }
			set { m_point = value; }
		}

		public Vector3 normal
		{
			get { return m_normal; }
			set { m_normal = value; }
		}

		public float distance
		{
			get { return m_distance; }
			set { m_distance = value; }
		}

		public Collider collider
		{
			get { return m_collider; }
		}

		public Transform transform
		{
			get { return (object)m_collider != null ? m_collider.transform : null; }
		}

		// The triangle's number in the mesh's triangles, for a MeshCollider; -1 otherwise.
		public int triangleIndex
		{
			get { return m_triangleIndex; }
		}
	}
}
