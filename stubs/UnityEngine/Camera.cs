// Stand-in for the Unity engine's Camera (UnityEngine); plain: projects between the world and the fixed screen from its transform,
// field of view or orthographic size; Render draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		[SerializeField]
		float m_fieldOfView = 60f;
		[SerializeField]
		float m_nearClipPlane = 0.3f;
		[SerializeField]
		float m_farClipPlane = 1000f;
		[SerializeField]
		bool m_orthographic;
		[SerializeField]
		float m_orthographicSize = 5f;
		// The normalised part of the screen (or target texture) the camera draws to.
		[SerializeField]
		Rect m_rect = new Rect(0f, 0f, 1f, 1f);
		[SerializeField]
		RenderTexture m_targetTexture;
		[SerializeField]
		Color m_backgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);

		public Color backgroundColor
		{
			get { return m_backgroundColor; }
			set { m_backgroundColor = value; }
		}

		public float fieldOfView
		{
			get { return m_fieldOfView; }
			set { m_fieldOfView = value; }
		}

		public float nearClipPlane
		{
			get { return m_nearClipPlane; }
			set { m_nearClipPlane = value; }
		}

		public float farClipPlane
		{
			get { return m_farClipPlane; }
			set { m_farClipPlane = value; }
		}

		public bool orthographic
		{
			get { return m_orthographic; }
			set { m_orthographic = value; }
		}

		public float orthographicSize
		{
			get { return m_orthographicSize; }
			set { m_orthographicSize = value; }
		}

		public RenderTexture targetTexture
		{
			get { return m_targetTexture; }
			set { m_targetTexture = value; }
		}

		internal Rect pixelRect
		{
			get
			{
				float w = (object)m_targetTexture != null ? m_targetTexture.width : Screen.width;
				float h = (object)m_targetTexture != null ? m_targetTexture.height : Screen.height;
				return new Rect(m_rect.x * w, m_rect.y * h, m_rect.width * w, m_rect.height * h);
			}
		}

		public float aspect
		{
			get
			{
				Rect r = pixelRect;
				return r.height > 0f ? r.width / r.height : 1f;
			}
		}

		// The first enabled camera tagged MainCamera.
		public static Camera main
		{
			get
			{
				foreach (Camera c in allCameras)
				{
					if (c.gameObject.tag == "MainCamera")
						return c;
				}
				return null;
			}
		}

		internal static Camera[] allCameras
		{
			get
			{
				List<Camera> list = new List<Camera>();
				foreach (GameObject root in SceneRegistry.Roots())
				{
					foreach (Camera c in root.GetComponentsInChildren<Camera>())
					{
						if (c.enabled)
							list.Add(c);
					}
				}
				return list.ToArray();
			}
		}

		// Draws nothing; a target texture is made by the render, as the engine makes it on first use.
		public void Render()
		{
			if ((object)m_targetTexture != null)
				m_targetTexture.MarkCreated();
		}

		// Whether a world point is in front of the camera and on its part of the screen.
		internal bool Sees(Vector3 worldPoint)
		{
			Vector3 p = WorldToScreenPoint(worldPoint);
			return p.z >= m_nearClipPlane && p.z <= m_farClipPlane && pixelRect.Contains(p);
		}

		// Half the view's height and width at distance 1 (perspective) or in world units (orthographic).
		void HalfExtents(float distance, out float halfWidth, out float halfHeight)
		{
			halfHeight = m_orthographic ? m_orthographicSize : (float)System.Math.Tan(m_fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;
			halfWidth = halfHeight * aspect;
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Transform t = transform;
			Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
			float hw, hh;
			HalfExtents(local.z, out hw, out hh);
			float nx = hw != 0f ? local.x / hw : 0f;
			float ny = hh != 0f ? local.y / hh : 0f;
			Rect r = pixelRect;
			return new Vector3(r.x + (nx + 1f) * 0.5f * r.width, r.y + (ny + 1f) * 0.5f * r.height, local.z);
		}

		// position.z is the distance in front of the camera.
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			Rect r = pixelRect;
			float nx = r.width != 0f ? (position.x - r.x) / r.width * 2f - 1f : 0f;
			float ny = r.height != 0f ? (position.y - r.y) / r.height * 2f - 1f : 0f;
			float hw, hh;
			HalfExtents(position.z, out hw, out hh);
			Transform t = transform;
			return t.position + t.rotation * new Vector3(nx * hw, ny * hh, position.z);
		}

		// A ray from the near plane through the screen point.
		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 origin = ScreenToWorldPoint(new Vector3(position.x, position.y, m_nearClipPlane));
			Vector3 direction = m_orthographic ? transform.forward : origin - transform.position;
			return new Ray(origin, direction);
		}
	}
}
