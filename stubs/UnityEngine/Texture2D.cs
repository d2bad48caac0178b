// Stand-in for the Unity engine's Texture2D (UnityEngine); plain: keeps real 8-bit pixels (row 0 at the bottom, as the engine has them);
// LoadImage and EncodeToPNG hand on to StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;

namespace UnityEngine
{
	public sealed class Texture2D : Texture
	{
		TextureFormat m_format;
		// Red, green, blue, alpha bytes, one pixel after the other, the bottom row first.
		byte[] m_rgba;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
		{
		}

		/// <summary>
		/// The mipChain argument is ignored: only the one full-size level of pixels is kept, where
		/// the engine also builds smaller mipmap levels when it is true.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			m_width = width;
			m_height = height;
			m_format = textureFormat;
			m_rgba = new byte[Math.Max(0, width * height * 4)];
			for (int i = 0; i < m_rgba.Length; i += 4)
				m_rgba[i + 3] = 255;
		}

		internal override Object CloneAsset()
		{
			Texture2D copy = (Texture2D)base.CloneAsset();
			copy.m_rgba = (byte[])m_rgba.Clone();
			return copy;
		}

		public override int width
		{
			get { return m_width; }
			set { throw new NotSupportedException("A Texture2D's width can't be set."); }
		}

		public override int height
		{
			get { return m_height; }
			set { throw new NotSupportedException("A Texture2D's height can't be set."); }
		}

		public TextureFormat format
		{
			get { return m_format; }
		}

		static byte ToByte(float f)
		{
			return (byte)Mathf.RoundToInt(Math.Max(0f, Math.Min(1f, f)) * 255f);
		}

		void Store(int index, Color c)
		{
			int o = index * 4;
			if (m_format == TextureFormat.Alpha8)
			{
				m_rgba[o] = m_rgba[o + 1] = m_rgba[o + 2] = 255;
				m_rgba[o + 3] = ToByte(c.a);
				return;
			}
			m_rgba[o] = ToByte(c.r);
			m_rgba[o + 1] = ToByte(c.g);
			m_rgba[o + 2] = ToByte(c.b);
			m_rgba[o + 3] = m_format == TextureFormat.RGB24 ? (byte)255 : ToByte(c.a);
		}

		Color Load(int index)
		{
			int o = index * 4;
			return new Color(m_rgba[o] / 255f, m_rgba[o + 1] / 255f, m_rgba[o + 2] / 255f, m_rgba[o + 3] / 255f);
		}

		int Wrap(int v, int size)
		{
			if (wrapMode == TextureWrapMode.Clamp)
				return Mathf.Clamp(v, 0, size - 1);
			v %= size;
			return v < 0 ? v + size : v;
		}

		public Color GetPixel(int x, int y)
		{
			if (m_width == 0 || m_height == 0)
				return Color.clear;
			return Load(Wrap(y, m_height) * m_width + Wrap(x, m_width));
		}

		public void SetPixel(int x, int y, Color color)
		{
			if (m_width == 0 || m_height == 0)
				return;
			Store(Wrap(y, m_height) * m_width + Wrap(x, m_width), color);
		}

		public Color[] GetPixels()
		{
			return GetPixels(0, 0, m_width, m_height);
		}

		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			Color[] result = new Color[blockWidth * blockHeight];
			for (int j = 0; j < blockHeight; j++)
			{
				for (int i = 0; i < blockWidth; i++)
					result[j * blockWidth + i] = Load((y + j) * m_width + x + i);
			}
			return result;
		}

		public void SetPixels(Color[] colors)
		{
			SetPixels(0, 0, m_width, m_height, colors);
		}

		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
		{
			if (colors == null || colors.Length < blockWidth * blockHeight)
				throw new ArgumentException("Texture2D.SetPixels: the array holds fewer colours than the block's pixels.");
			for (int j = 0; j < blockHeight; j++)
			{
				for (int i = 0; i < blockWidth; i++)
				{
					int px = x + i;
					int py = y + j;
					if (px >= 0 && py >= 0 && px < m_width && py < m_height)
						Store(py * m_width + px, colors[j * blockWidth + i]);
				}
			}
		}

		// The pixels go to the graphics card in the engine; here they are already in place.
		public void Apply()
		{
		}

		/// <summary>
		/// The updateMipmaps argument is ignored because no mipmap levels exist here; in the
		/// engine, true rebuilds them from the full-size pixels.
		/// </summary>
		public void Apply(bool updateMipmaps)
		{
		}

		int BytesPerPixel
		{
			get { return m_format == TextureFormat.RGB24 ? 3 : m_format == TextureFormat.Alpha8 ? 1 : 4; }
		}

		// The pixels in the texture's own format (ARGB32: alpha, red, green, blue; RGBA32: red, green, blue, alpha; RGB24; Alpha8).
		public byte[] GetRawTextureData()
		{
			int n = m_width * m_height;
			int bpp = BytesPerPixel;
			byte[] data = new byte[n * bpp];
			for (int i = 0; i < n; i++)
			{
				int s = i * 4;
				int d = i * bpp;
				switch (m_format)
				{
					case TextureFormat.ARGB32:
						data[d] = m_rgba[s + 3];
						data[d + 1] = m_rgba[s];
						data[d + 2] = m_rgba[s + 1];
						data[d + 3] = m_rgba[s + 2];
						break;
					case TextureFormat.RGB24:
						data[d] = m_rgba[s];
						data[d + 1] = m_rgba[s + 1];
						data[d + 2] = m_rgba[s + 2];
						break;
					case TextureFormat.Alpha8:
						data[d] = m_rgba[s + 3];
						break;
					default:
						Buffer.BlockCopy(m_rgba, s, data, d, 4);
						break;
				}
			}
			return data;
		}

		public void LoadRawTextureData(byte[] data)
		{
			int n = m_width * m_height;
			int bpp = BytesPerPixel;
			if (data == null || data.Length < n * bpp)
				throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
			for (int i = 0; i < n; i++)
			{
				int s = i * bpp;
				int d = i * 4;
				switch (m_format)
				{
					case TextureFormat.ARGB32:
						m_rgba[d + 3] = data[s];
						m_rgba[d] = data[s + 1];
						m_rgba[d + 1] = data[s + 2];
						m_rgba[d + 2] = data[s + 3];
						break;
					case TextureFormat.RGB24:
						m_rgba[d] = data[s];
						m_rgba[d + 1] = data[s + 1];
						m_rgba[d + 2] = data[s + 2];
						m_rgba[d + 3] = 255;
						break;
					case TextureFormat.Alpha8:
						m_rgba[d] = m_rgba[d + 1] = m_rgba[d + 2] = 255;
						m_rgba[d + 3] = data[s];
						break;
					default:
						Buffer.BlockCopy(data, s, m_rgba, d, 4);
						break;
				}
			}
		}

		// A PNG or JPG file's bytes: the texture takes the image's size and pixels.
		public bool LoadImage(byte[] data)
		{
			StbImageSharp.ImageResult image;
			try
			{
				image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			}
			catch (Exception)
			{
				return false;
			}
			if (image == null || image.Data == null)
				return false;
			m_width = image.Width;
			m_height = image.Height;
			bool hasAlpha = image.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha
				|| image.SourceComp == StbImageSharp.ColorComponents.GreyAlpha;
			m_format = hasAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
			m_rgba = new byte[m_width * m_height * 4];
			int row = m_width * 4;
			for (int y = 0; y < m_height; y++)
				Buffer.BlockCopy(image.Data, (m_height - 1 - y) * row, m_rgba, y * row, row);
			return true;
		}

		public byte[] EncodeToPNG()
		{
			int row = m_width * 4;
			byte[] topDown = new byte[m_rgba.Length];
			for (int y = 0; y < m_height; y++)
				Buffer.BlockCopy(m_rgba, (m_height - 1 - y) * row, topDown, y * row, row);
			using (MemoryStream stream = new MemoryStream())
			{
				StbImageWriteSharp.ImageWriter writer = new StbImageWriteSharp.ImageWriter();
				writer.WritePng(topDown, m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
				return stream.ToArray();
			}
		}

		// Copies a block of the active render texture into this texture at destX, destY.
		public void ReadPixels(Rect source, int destX, int destY)
		{
			ReadPixels(source, destX, destY, true);
		}

		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			RenderTexture rt = RenderTexture.active;
			int sx = (int)source.x;
			int sy = (int)source.y;
			for (int j = 0; j < (int)source.height; j++)
			{
				for (int i = 0; i < (int)source.width; i++)
				{
					// With no active render texture this stub writes clear pixels, where the
					// engine reads from the screen instead; recalculateMipMaps is ignored as well.
					Color c = (object)rt != null ? rt.GetPixel(sx + i, sy + j) : Color.clear;
					SetPixel(destX + i, destY + j, c);
				}
			}
		}
	}
}
