// Stand-in for the Unity engine's RenderTexture (UnityEngine); plain: keeps its settings and the pixels copied into it (Graphics.Blit); cameras draw nothing into it.
namespace UnityEngine
{
	public class RenderTexture : Texture
	{
		public static RenderTexture active;

		Color[] m_pixels;
		bool m_created;

		public int antiAliasing = 1;

		/// <summary>
		/// The depth argument is ignored, whereas the engine uses it as the depth buffer's bit
		/// count.
		/// </summary>
		public RenderTexture(int width, int height, int depth)
		{
			m_width = width;
			m_height = height;
		}

		internal override Object CloneAsset()
		{
			RenderTexture copy = (RenderTexture)base.CloneAsset();
			copy.m_pixels = m_pixels != null ? (Color[])m_pixels.Clone() : null;
			return copy;
		}

		public bool IsCreated()
		{
			return m_created;
		}

		internal void MarkCreated()
		{
			m_created = true;
		}

		public void Release()
		{
			m_created = false;
			m_pixels = null;
		}

		Color[] Pixels
		{
			get
			{
				if (m_pixels == null || m_pixels.Length != m_width * m_height)
					m_pixels = new Color[m_width * m_height];
				m_created = true;
				return m_pixels;
			}
		}

		internal Color GetPixel(int x, int y)
		{
			if (x < 0 || y < 0 || x >= m_width || y >= m_height)
				return Color.clear;
			return Pixels[y * m_width + x];
		}

		internal void SetPixel(int x, int y, Color c)
		{
			if (x < 0 || y < 0 || x >= m_width || y >= m_height)
				return;
			Pixels[y * m_width + x] = c;
		}
	}
}
