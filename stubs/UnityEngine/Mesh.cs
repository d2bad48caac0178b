// Stand-in for the Unity engine's Mesh (UnityEngine); plain: keeps vertices, normals, uvs, colours and sub-mesh indices; bounds, normals and combining are computed for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Mesh : Object
	{
		Vector3[] m_vertices = new Vector3[0];
		Vector3[] m_normals = new Vector3[0];
		Vector2[] m_uv = new Vector2[0];
		Vector2[] m_uv2 = new Vector2[0];
		Color[] m_colors = new Color[0];
		List<int[]> m_indices = new List<int[]>();
		List<MeshTopology> m_topology = new List<MeshTopology>();
		Bounds m_bounds;

		public Mesh()
		{
			m_indices.Add(new int[0]);
			m_topology.Add(MeshTopology.Triangles);
		}

		internal override Object CloneAsset()
		{
			Mesh copy = (Mesh)base.CloneAsset();
			copy.m_vertices = (Vector3[])m_vertices.Clone();
			copy.m_normals = (Vector3[])m_normals.Clone();
			copy.m_uv = (Vector2[])m_uv.Clone();
			copy.m_uv2 = (Vector2[])m_uv2.Clone();
			copy.m_colors = (Color[])m_colors.Clone();
			copy.m_indices = new List<int[]>();
			foreach (int[] list in m_indices)
				copy.m_indices.Add((int[])list.Clone());
			copy.m_topology = new List<MeshTopology>(m_topology);
			return copy;
		}

		public Vector3[] vertices
		{
			get { return (Vector3[])m_vertices.Clone(); }
			// Unity resizes the normals, colours and uvs to a new vertex count when vertices are
			// assigned. This stub leaves those arrays untouched, so their lengths can differ from
			// vertexCount after the set.
			set { m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public Vector3[] normals
		{
			get { return (Vector3[])m_normals.Clone(); }
			set { m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])m_uv.Clone(); }
			set { m_uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
		}

		public Vector2[] uv2
		{
			get { return (Vector2[])m_uv2.Clone(); }
			set { m_uv2 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
		}

		public Color[] colors
		{
			get { return (Color[])m_colors.Clone(); }
			set { m_colors = value != null ? (Color[])value.Clone() : new Color[0]; }
		}

		public int vertexCount
		{
			get { return m_vertices.Length; }
		}

		// The triangles of every triangle sub-mesh, one after the other; setting them leaves one sub-mesh.
		public int[] triangles
		{
			get
			{
				List<int> all = new List<int>();
				for (int i = 0; i < m_indices.Count; i++)
				{
					if (m_topology[i] == MeshTopology.Triangles)
						all.AddRange(m_indices[i]);
				}
				return all.ToArray();
			}
			set
			{
				int[] tris = value != null ? (int[])value.Clone() : new int[0];
				if (!CheckIndices(tris))
					return;
				m_indices = new List<int[]> { tris };
				m_topology = new List<MeshTopology> { MeshTopology.Triangles };
				RecalculateBounds();
			}
		}

		public int subMeshCount
		{
			get { return m_indices.Count; }
			set
			{
				while (m_indices.Count > value)
				{
					m_indices.RemoveAt(m_indices.Count - 1);
					m_topology.RemoveAt(m_topology.Count - 1);
				}
				while (m_indices.Count < value)
				{
					m_indices.Add(new int[0]);
					m_topology.Add(MeshTopology.Triangles);
				}
			}
		}

		public Bounds bounds
		{
			get { return m_bounds; }
			set { m_bounds = value; }
		}

		bool CheckIndices(int[] indices)
		{
			foreach (int i in indices)
			{
				if (i < 0 || i >= m_vertices.Length)
				{
					Debug.LogError("Mesh: an index (" + i + ") is out of the vertices' range (" + m_vertices.Length + ").");
					return false;
				}
			}
			return true;
		}

		public void SetIndices(int[] indices, MeshTopology topology, int submesh)
		{
			int[] copy = indices != null ? (int[])indices.Clone() : new int[0];
			if (!CheckIndices(copy))
				return;
			// In Unity, a submesh index at or past subMeshCount throws IndexOutOfRangeException.
			// This stub instead raises subMeshCount to submesh + 1, adding empty triangle
			// sub-meshes up to it, and then stores the indices there.
			if (submesh >= m_indices.Count)
				subMeshCount = submesh + 1;
			m_indices[submesh] = copy;
			m_topology[submesh] = topology;
			RecalculateBounds();
		}

		public int[] GetIndices(int submesh)
		{
			return (int[])m_indices[submesh].Clone();
		}

		public MeshTopology GetTopology(int submesh)
		{
			return m_topology[submesh];
		}

		public void Clear()
		{
			m_vertices = new Vector3[0];
			m_normals = new Vector3[0];
			m_uv = new Vector2[0];
			m_uv2 = new Vector2[0];
			m_colors = new Color[0];
			m_indices = new List<int[]> { new int[0] };
			m_topology = new List<MeshTopology> { MeshTopology.Triangles };
			m_bounds = new Bounds();
		}

		public void RecalculateBounds()
		{
			if (m_vertices.Length == 0)
			{
				m_bounds = new Bounds();
				return;
			}
			Vector3 min = m_vertices[0];
			Vector3 max = m_vertices[0];
			foreach (Vector3 v in m_vertices)
			{
				min = Vector3.Min(min, v);
				max = Vector3.Max(max, v);
			}
			Bounds b = new Bounds();
			b.SetMinMax(min, max);
			m_bounds = b;
		}

		// Each vertex gets the normalised sum of the normals of the triangles that use it.
		public void RecalculateNormals()
		{
			Vector3[] sums = new Vector3[m_vertices.Length];
			for (int s = 0; s < m_indices.Count; s++)
			{
				if (m_topology[s] != MeshTopology.Triangles)
					continue;
				int[] tris = m_indices[s];
				for (int i = 0; i + 2 < tris.Length; i += 3)
				{
					Vector3 a = m_vertices[tris[i]];
					Vector3 b = m_vertices[tris[i + 1]];
					Vector3 c = m_vertices[tris[i + 2]];
					Vector3 n = Vector3.Cross(b - a, c - a);
					sums[tris[i]] += n;
					sums[tris[i + 1]] += n;
					sums[tris[i + 2]] += n;
				}
			}
			for (int i = 0; i < sums.Length; i++)
				sums[i] = sums[i].normalized;
			m_normals = sums;
		}

		public void CombineMeshes(CombineInstance[] combine)
		{
			CombineMeshes(combine, true, true);
		}

		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes)
		{
			CombineMeshes(combine, mergeSubMeshes, true);
		}

		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
		{
			List<Vector3> verts = new List<Vector3>();
			List<Vector3> norms = new List<Vector3>();
			List<Vector2> uvs = new List<Vector2>();
			List<Vector2> uvs2 = new List<Vector2>();
			List<Color> cols = new List<Color>();
			bool anyNormals = false, anyUv = false, anyUv2 = false, anyColors = false;
			foreach (CombineInstance ci in combine)
			{
				if ((object)ci.mesh == null)
					continue;
				anyNormals |= ci.mesh.m_normals.Length > 0;
				anyUv |= ci.mesh.m_uv.Length > 0;
				anyUv2 |= ci.mesh.m_uv2.Length > 0;
				anyColors |= ci.mesh.m_colors.Length > 0;
			}
			List<int[]> indices = new List<int[]>();
			List<MeshTopology> topology = new List<MeshTopology>();
			List<int> merged = new List<int>();
			MeshTopology mergedTopology = MeshTopology.Triangles;
			bool haveMergedTopology = false;
			foreach (CombineInstance ci in combine)
			{
				Mesh m = ci.mesh;
				if ((object)m == null)
					continue;
				int baseIndex = verts.Count;
				Matrix4x4 matrix = ci.transform;
				Matrix4x4 normalMatrix = matrix.inverse.transpose;
				int n = m.m_vertices.Length;
				for (int i = 0; i < n; i++)
				{
					verts.Add(useMatrices ? matrix.MultiplyPoint3x4(m.m_vertices[i]) : m.m_vertices[i]);
					if (anyNormals)
					{
						Vector3 nv = i < m.m_normals.Length ? m.m_normals[i] : Vector3.zero;
						norms.Add(useMatrices ? normalMatrix.MultiplyVector(nv).normalized : nv);
					}
					if (anyUv)
						uvs.Add(i < m.m_uv.Length ? m.m_uv[i] : Vector2.zero);
					if (anyUv2)
						uvs2.Add(i < m.m_uv2.Length ? m.m_uv2[i] : Vector2.zero);
					if (anyColors)
						cols.Add(i < m.m_colors.Length ? m.m_colors[i] : Color.white);
				}
				int sub = ci.subMeshIndex;
				if (sub < 0 || sub >= m.m_indices.Count)
					continue;
				int[] src = m.m_indices[sub];
				int[] shifted = new int[src.Length];
				for (int i = 0; i < src.Length; i++)
					shifted[i] = src[i] + baseIndex;
				if (mergeSubMeshes)
				{
					merged.AddRange(shifted);
					if (!haveMergedTopology)
					{
						mergedTopology = m.m_topology[sub];
						haveMergedTopology = true;
					}
				}
				else
				{
					indices.Add(shifted);
					topology.Add(m.m_topology[sub]);
				}
			}
			if (mergeSubMeshes || indices.Count == 0)
			{
				indices = new List<int[]> { merged.ToArray() };
				topology = new List<MeshTopology> { mergedTopology };
			}
			m_vertices = verts.ToArray();
			m_normals = norms.ToArray();
			m_uv = uvs.ToArray();
			m_uv2 = uvs2.ToArray();
			m_colors = cols.ToArray();
			m_indices = indices;
			m_topology = topology;
			RecalculateBounds();
		}

		// For the physics stand-in: the world-space triangles are read without copying.
		internal Vector3[] RawVertices
		{
			get { return m_vertices; }
		}

		internal IEnumerable<int[]> TriangleLists()
		{
			for (int i = 0; i < m_indices.Count; i++)
			{
				if (m_topology[i] == MeshTopology.Triangles)
					yield return m_indices[i];
			}
		}
	}
}
