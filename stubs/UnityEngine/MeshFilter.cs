// Stand-in for the Unity engine's MeshFilter (UnityEngine); plain: holds the mesh a renderer would draw.
namespace UnityEngine
{
	public sealed class MeshFilter : Component
	{
		[SerializeField]
		Mesh m_sharedMesh;

		public Mesh sharedMesh
		{
			get { return m_sharedMesh; }
			set { m_sharedMesh = value; }
		}

		// The object's own copy of its mesh, made on first use as the engine does.
		public Mesh mesh
		{
			get
			{
				if ((object)m_sharedMesh == null)
					m_sharedMesh = new Mesh();
				else if (!m_ownsMesh)
					m_sharedMesh = (Mesh)Object.Instantiate(m_sharedMesh);
				m_ownsMesh = true;
				return m_sharedMesh;
			}
			set
			{
				m_sharedMesh = value;
				m_ownsMesh = true;
			}
		}

		bool m_ownsMesh;
	}
}
