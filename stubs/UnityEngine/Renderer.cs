// Stand-in for the Unity engine's Renderer (UnityEngine); plain: keeps its materials, draws nothing.
namespace UnityEngine
{
	public class Renderer : Component
	{
		[SerializeField]
		bool m_enabled = true;
		[SerializeField]
		Material[] m_materials = new Material[0];
		bool m_ownsMaterial;

		public bool enabled
		{
			get { return m_enabled; }
			set { m_enabled = value; }
		}

		// Seen by an enabled camera: a corner or the centre of its mesh's bounds falls on a camera's screen.
		public bool isVisible
		{
			get
			{
				if (!m_enabled || !gameObject.activeInHierarchy)
					return false;
				MeshFilter filter = (MeshFilter)gameObject.FindComponent(typeof(MeshFilter));
				if ((object)filter == null || !filter.sharedMesh)
					return false;
				Bounds b = filter.sharedMesh.bounds;
				Matrix4x4 toWorld = transform.localToWorldMatrix;
				foreach (Camera camera in Camera.allCameras)
				{
					if (!camera.gameObject.activeInHierarchy)
						continue;
					if (camera.Sees(toWorld.MultiplyPoint3x4(b.center)))
						return true;
					for (int i = 0; i < 8; i++)
					{
						Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
						if (camera.Sees(toWorld.MultiplyPoint3x4(corner)))
							return true;
					}
				}
				return false;
			}
		}

		public Material sharedMaterial
		{
			get { return m_materials.Length > 0 ? m_materials[0] : null; }
			set
			{
				if (m_materials.Length == 0)
					m_materials = new Material[1];
				m_materials[0] = value;
				m_ownsMaterial = false;
			}
		}

		// The renderer's own copy of its first material, made on first use as the engine does.
		public Material material
		{
			get
			{
				if (m_materials.Length == 0)
					return null;
				if (!m_ownsMaterial && (object)m_materials[0] != null)
				{
					m_materials[0] = (Material)Object.Instantiate(m_materials[0]);
					m_ownsMaterial = true;
				}
				return m_materials[0];
			}
			set
			{
				sharedMaterial = value;
				m_ownsMaterial = true;
			}
		}
	}
}
