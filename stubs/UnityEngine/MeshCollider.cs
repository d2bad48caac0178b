// Stand-in for the Unity engine's MeshCollider (UnityEngine); plain: Physics.Raycast tests the front faces of its mesh's triangles in world space.
namespace UnityEngine
{
	public sealed class MeshCollider : Collider
	{
		[SerializeField]
		Mesh m_sharedMesh;

		public Mesh sharedMesh
		{
			get { return m_sharedMesh; }
			set { m_sharedMesh = value; }
		}

		/// <summary>
		/// Unlike Unity's MeshCollider, this stub has no convex setting and always tests the mesh's
		/// own triangles; in Unity, a convex collider is tested against the convex hull it builds
		/// from the mesh.
		/// </summary>
		internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit();
			if (!m_sharedMesh)
				return false;
			Matrix4x4 toWorld = transform.localToWorldMatrix;
			bool mirrored = toWorld.determinant < 0f;
			Vector3[] local = m_sharedMesh.RawVertices;
			Vector3[] world = new Vector3[local.Length];
			for (int i = 0; i < local.Length; i++)
				world[i] = toWorld.MultiplyPoint3x4(local[i]);
			Vector3 dir = ray.direction;
			bool found = false;
			float best = maxDistance;
			int triangle = 0;
			foreach (int[] tris in m_sharedMesh.TriangleLists())
			{
				for (int i = 0; i + 2 < tris.Length; i += 3, triangle++)
				{
					Vector3 a = world[tris[i]];
					Vector3 b = mirrored ? world[tris[i + 2]] : world[tris[i + 1]];
					Vector3 c = mirrored ? world[tris[i + 1]] : world[tris[i + 2]];
					Vector3 n = Vector3.Cross(b - a, c - a);
					// Only front faces (clockwise as seen) stop a ray.
					if (Vector3.Dot(n, dir) >= 0f)
						continue;
					float t;
					if (!Intersect(ray.origin, dir, a, b, c, out t) || t > best)
						continue;
					best = t;
					found = true;
					hit.m_point = ray.origin + dir * t;
					hit.m_normal = n.normalized;
					hit.m_distance = t;
					hit.m_collider = this;
					hit.m_triangleIndex = triangle;
				}
			}
			return found;
		}

		// Moller-Trumbore: the distance along the ray to the triangle, if it crosses it.
		static bool Intersect(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
		{
			t = 0f;
			Vector3 e1 = b - a;
			Vector3 e2 = c - a;
			Vector3 p = Vector3.Cross(d, e2);
			float det = Vector3.Dot(e1, p);
			if (det > -1e-12f && det < 1e-12f)
				return false;
			float inv = 1f / det;
			Vector3 s = o - a;
			float u = Vector3.Dot(s, p) * inv;
			if (u < 0f || u > 1f)
				return false;
			Vector3 q = Vector3.Cross(s, e1);
			float v = Vector3.Dot(d, q) * inv;
			if (v < 0f || u + v > 1f)
				return false;
			t = Vector3.Dot(e2, q) * inv;
			return t >= 0f;
		}
	}
}
