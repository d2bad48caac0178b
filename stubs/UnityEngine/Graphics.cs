// Stand-in for the Unity engine's Graphics (UnityEngine); plain: texture copies are done on the kept pixels, nothing is drawn.
namespace UnityEngine
{
	public static class Graphics
	{
		// Copies the source into the render texture, scaled to its size (bilinear), as a plain blit shader would.
		public static void Blit(Texture source, RenderTexture dest)
		{
			Texture2D src = source as Texture2D;
			RenderTexture target = (object)dest != null ? dest : RenderTexture.active;
			if ((object)target == null || (object)src == null || src.width == 0 || src.height == 0)
				return;
			for (int y = 0; y < target.height; y++)
			{
				for (int x = 0; x < target.width; x++)
				{
					float u = (x + 0.5f) / target.width * src.width - 0.5f;
					float v = (y + 0.5f) / target.height * src.height - 0.5f;
					int x0 = Mathf.FloorToInt(u);
					int y0 = Mathf.FloorToInt(v);
					float fx = u - x0;
					float fy = v - y0;
					Color c00 = src.GetPixel(Mathf.Clamp(x0, 0, src.width - 1), Mathf.Clamp(y0, 0, src.height - 1));
					Color c10 = src.GetPixel(Mathf.Clamp(x0 + 1, 0, src.width - 1), Mathf.Clamp(y0, 0, src.height - 1));
					Color c01 = src.GetPixel(Mathf.Clamp(x0, 0, src.width - 1), Mathf.Clamp(y0 + 1, 0, src.height - 1));
					Color c11 = src.GetPixel(Mathf.Clamp(x0 + 1, 0, src.width - 1), Mathf.Clamp(y0 + 1, 0, src.height - 1));
					Color bottom = c00 * (1f - fx) + c10 * fx;
					Color top = c01 * (1f - fx) + c11 * fx;
					target.SetPixel(x, y, bottom * (1f - fy) + top * fy);
				}
			}
		}

		// A whole-texture copy between textures of the same size.
		public static void CopyTexture(Texture src, Texture dst)
		{
			Texture2D from = src as Texture2D;
			Texture2D to = dst as Texture2D;
			if ((object)from == null || (object)to == null)
				return;
			if (from.width != to.width || from.height != to.height)
			{
				Debug.LogError("Graphics.CopyTexture: the textures' sizes differ.");
				return;
			}
			to.SetPixels(from.GetPixels());
		}
	}
}
