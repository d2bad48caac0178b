using System;
using UnityEngine;
using System.Text;

/// <summary>
/// The locally applied texture on part body for micro3d Editor
/// </summary>
public class PETexture {
#region Public Properties

	/// <summary>
	/// The empty texture
	/// </summary>
	private static PETexture s_empty;

	/// <summary>
	/// Shared 2x2 fully clear placeholder, created on first access and reused by every caller, so
	/// changes to it are seen everywhere.
	/// </summary>
	public static PETexture Empty {
		get {
			if (s_empty == null) {
				s_empty = PETexture.CreateWithTexture (CreateTexture (2, 2));
			}
			return s_empty;
		}
	}
#endregion

	private Texture2D m_texture;
	public byte[] m_imgData;
	private Vector2 m_pointMin;
	private Vector2 m_pointMax;
	private Vector2 m_pointDiff;
	private Vector3 m_cameraOrigin;
	private Vector2 m_atlasMinUV;
	private Vector2 m_atlasMaxUV;
	private Vector2 m_atlasDiffUV;
	/// <summary>
	/// Padding in pixels around the image, indexed [axis, side]: [0,0] left, [0,1] right, [1,0]
	/// top, [1,1] bottom. Starts at one pixel on each side.
	/// </summary>
	private int[,] m_paddingNeeded = new int[,] {{1,1},{1,1}};
	private bool	m_isFlipped;

	private Color	m_transparentColor;
	private bool	m_needsConvertingTransparentColor;

	/// <summary>
	/// Instances come only from the Create* factories.
	/// </summary>
	private PETexture() {
	}

	/// <summary>
	/// Only reads the file bytes; decoding waits for PrepareTexture. On an empty or missing path
	/// the object keeps no image data.
	/// </summary>
	public static PETexture CreateWithPath (string path) {
		var obj = new PETexture ();
		obj.InitWithPath (path);
		return obj;
	}

	/// <summary>
	/// Only decodes the base64 text; the image is built later in PrepareTexture.
	/// </summary>
	public static PETexture CreateWithLine (string line) {
		var obj = new PETexture ();
		obj.InitWithLine (line);
		return obj;
	}

	public static PETexture CreateWithTexture (Texture2D texture) {
		var obj = new PETexture ();
		obj.InitWithTexture (texture);
		return obj;
	}

	public bool IsFlipped {
		get {
			return m_isFlipped;
		}
		set {
			m_isFlipped = value;
		}
	}

	public Vector2 AtlasMinUV {
		get {
			return m_atlasMinUV;
		}
	}

	public Vector2 AtlasMaxUV {
		get {
			return m_atlasMaxUV;
		}
	}

	public Vector2 PointMin {
		get {
			return m_pointMin;
		}
	}

	public Vector2 PointMax {
		get {
			return m_pointMax;
		}
	}

	public Vector3 CameraOrigin {
		get {
			return m_cameraOrigin;
		}
	}

	/// <summary>
	/// SetPointMinMax stores the larger z as pointMin.y, so m_pointDiff.y is usually negative. The
	/// size is reported unsigned.
	/// </summary>
	public Vector2 PointSize {
		get {
			return new Vector2 (Mathf.Abs (m_pointDiff.x), Mathf.Abs (m_pointDiff.y));
		}
	}

	/// <summary>
	/// The original uncompressed texture
	/// </summary>
	/// <returns>The texture.</returns>
	public Texture2D Texture {
		get {
			// lazy load texture only when needed
			PrepareTexture ();
			return m_texture;
		}
	}

	/// <summary>
	/// Write the mapping path to stringBuilder as string representation
	/// </summary>
	public void WriteToBuilder (StringBuilder stringBuilder) {
		// Needs m_texture already loaded. Writes the prefix, one space, then the PNG as base64,
		// the form InitWithLine reads back.
		var imageString = System.Convert.ToBase64String (m_texture.EncodeToPNG ());
		stringBuilder.AppendFormat ("{0} {1}\r\n", PEPrefix.PE_TEXTURE, imageString);
	}

	/// <summary>
	/// Copies the texture to the colors buffer of atlas texture
	/// and optionally fillPaddingWithEdge of current texture to its padding area
	/// </summary>
	public void CopyTexture (Color[] colors, int width, int startX, int startY, int[,] padding = null, bool fillPaddingWithEdge = false)
	{
		if (padding == null)
			padding = m_paddingNeeded;

		var pixels = m_texture.GetPixels ();
		int idx = 0;

		// fill colors with current texture image
		for (int y = 0; y < m_texture.height; y++) {
			// Row start in the atlas, after the left and top padding. Example: width 64, start
			// (10,5), padding 1, y 0 gives 10+1+64*6 = 395.
			int idxColor = startX + padding [0, 0] + width * (startY + padding [1, 0] + y);
			for (int x = 0; x < m_texture.width; x++) {
				colors[idxColor++] = pixels[idx++];
			}
		}

		// fill current texture's padding area with edge pixel (Left_Right Mode)
		if (fillPaddingWithEdge) {
			int paddingLeft = padding [0, 0];
			int paddingRight = padding [0, 1];
			int paddingTop = padding [1, 0];
			int paddingBottom = padding [1, 1];
			int tw = m_texture.width;
			int th = m_texture.height;

			Color tmpColor;
			// left and right side
			for (int y = 0; y < th; y++) {
				int idxColor = startY + paddingTop + y;
				tmpColor = pixels[y*tw];
				for (int j = 0; j < paddingLeft; j++) {
					colors[startX + j + width * idxColor] = tmpColor;
				}
				tmpColor = pixels[y*tw+tw-1];
				for (int j = 0; j < paddingRight; j++) {
					colors[startX + paddingLeft + tw + j + width * idxColor] = tmpColor;
				}
			}

			// top and bottom side
			for (int x = 0; x < tw + paddingLeft + paddingRight; x++) {
				int idxColor = startX + x;
				tmpColor = colors[idxColor + width * (startY + paddingTop)];
				for (int j = 0; j < paddingTop; j++) {
					colors[idxColor + width * (startY + j)] = tmpColor;
				}
				tmpColor = colors[idxColor + width * (startY + paddingTop + th - 1)];
				for (int j = 0; j < paddingBottom; j++) {
					colors[idxColor + width * (startY + paddingTop + th + j)] = tmpColor;
				}
			}
		}
	}

	/// <summary>
	/// Update a rectangle area of texture color to corresponded colors region in atlas texture.
	/// </summary>
	public void UpdateColors (Color[] targetColors, int targetWidth, int startX, int startY, int fromX, int toX, int fromY, int toY) {
		var pixels = m_texture.GetPixels ();
		for (int y = fromY; y <= toY; y++) {
			int idx = y * m_texture.width + fromX;
			int idxColors = (startY+y) * targetWidth + (startX + fromX);
			for (int x = fromX; x <= toX; x++) {
				targetColors [idxColors++] = pixels[idx++];
			}
		}
	}

	public Texture2D CreateTexture2DWithPadding () {
		// Example: a 32x16 image with one pixel of padding per side gives 34x18.
		var image = new Texture2D (m_texture.width + m_paddingNeeded [0, 0] + m_paddingNeeded [0, 1], m_texture.height + m_paddingNeeded [1, 0] + m_paddingNeeded [1, 1]);
		var pixels = new Color[image.width * image.height];
		int i = 0;
		for (int u = 0; u < image.width; u++) {
			for (int v = 0; v < image.height; v++) {
				pixels [i++] = Color.clear;
			}
		}
		// Uses this texture's own padding and starts at the atlas origin, so the image sits inside
		// the padded frame.
		CopyTexture (pixels, image.width, 0, 0);
		image.SetPixels (pixels);
		image.wrapMode = TextureWrapMode.Clamp;
		image.Apply (true);
		return image;
	}

	/// <summary>
	/// Copy texture itself
	/// </summary>
	/// <returns>Copy of mapping path</returns>
	public PETexture Copy () {
		// lazy load texture only when needed
		PrepareTexture ();
		// Pixels are copied into a new Texture2D so the copy does not share image storage with
		// this one.
		var texture2d = new Texture2D (m_texture.width, m_texture.height);
		texture2d.SetPixels (m_texture.GetPixels ());
		var texture = PETexture.CreateWithTexture (texture2d);
		texture.m_cameraOrigin = m_cameraOrigin;
		texture.m_pointMin = m_pointMin;
		texture.m_pointMax = m_pointMax;
		texture.m_pointDiff = m_pointDiff;
		// Padding is copied element by element because the array is a reference shared by field
		// assignment.
		texture.m_paddingNeeded [0,0] = m_paddingNeeded [0,0];
		texture.m_paddingNeeded [0,1] = m_paddingNeeded [0,1];
		texture.m_paddingNeeded [1,0] = m_paddingNeeded [1,0];
		texture.m_paddingNeeded [1,1] = m_paddingNeeded [1,1];
		texture.m_atlasMinUV = m_atlasMinUV;
		texture.m_atlasMaxUV = m_atlasMaxUV;
		texture.m_atlasDiffUV = m_atlasDiffUV;
		texture.m_isFlipped = m_isFlipped;
		return texture;
	}

	/// <summary>
	/// Sets the min and max mapping the UV texture
	/// </summary>
	public void SetAtlasUVs (Vector3 minUV, Vector3 maxUV) {
		m_atlasMinUV = minUV;
		m_atlasMaxUV = maxUV;
		// Only x and y are kept; z of the inputs is dropped.
		m_atlasDiffUV = (Vector2)(maxUV - minUV);
	}

	/// <summary>
	/// Calculates camera origin, pointMin, pointMax, and height above
	/// each in X, Y, Z coordinates
	/// </summary>
	public void SetPointMinMaxVector2 (Vector2 pointMin, Vector2 pointMax, float minHeight) {
		m_pointMin = pointMin;
		m_pointMax = pointMax;
		m_pointDiff = m_pointMax - m_pointMin;
		m_cameraOrigin = Vector3.zero;
		var center = (pointMin + pointMax)*0.5f;
		m_cameraOrigin.x = center.x;
		// Camera origin sits 10 units below the lowest height, centered over the mapped area.
		m_cameraOrigin.y = minHeight - 10;
		m_cameraOrigin.z = center.y;
	}

	/// <summary>
	/// Calculates camera origin, pointMin, pointMax, and height above
	/// each in X, Y, Z coordinates
	/// </summary>
	public void SetPointMinMax (Vector3 minPoint, Vector3 maxPoint) {
		// pointMin takes the max z and pointMax the min z. Example: z from 2 to 8 gives pointMin.y
		// 8 and pointDiff.y -6.
		SetPointMinMaxVector2 (new Vector2 (minPoint[0], maxPoint[2]), new Vector2 (maxPoint[0], minPoint[2]), minPoint[1]);
	}

	/// <summary>
	/// Gets the UV corresponded to the position
	/// </summary>
	public Vector2 GetUV (Vector3 point) {
		var uv = Vector2.zero;
		var mapping = Vector3.zero;
		// Normalised 0..1 position across the mapped area, from x and z only; y is ignored. A zero
		// span divides by zero.
		mapping.x = (point.x - m_pointMin.x)/m_pointDiff.x;
		mapping.y = (point.z - m_pointMin.y)/m_pointDiff.y;
		uv.x = m_atlasMinUV.x + mapping.x*m_atlasDiffUV.x;
		if (m_isFlipped) {
			// adjust for upside down background
			uv.x = 1.0f - uv.x;
		}
		uv.y = m_atlasMinUV.y + mapping.y*m_atlasDiffUV.y;
		return uv;
	}

	/// <summary>
	/// Gets the position corresponded to pixel (X,Y)
	/// </summary>
	public Vector3 GetPosition (int pixelX, int pixelY) {
		var point = Vector3.zero;
		point.x = m_pointMin.x + m_pointDiff.x*pixelX/m_texture.width;
		point.z = m_pointMin.y + m_pointDiff.y*(pixelY)/m_texture.height;
		return point;
	}

	/// <summary>
	/// Gets the pixel (X,Y) corresponded to the position
	/// </summary>
	public void GetPixel (Vector3 point, out int pixelX, out int pixelY) {
		// Rounded and clamped to a valid pixel, so points outside the area map to the nearest edge
		// pixel.
		pixelX = Mathf.RoundToInt ((point.x - m_pointMin.x)*m_texture.width/m_pointDiff.x);
		pixelY = Mathf.RoundToInt ((point.z - m_pointMin.y)*m_texture.height/m_pointDiff.y);
		pixelX = Mathf.Min (Mathf.Max (pixelX, 0), m_texture.width - 1);
		pixelY = Mathf.Min (Mathf.Max (pixelY, 0), m_texture.height - 1);
	}

	/// <summary>
	/// Expands the padding to satisfy specific point, for probable touching point
	/// </summary>
	/// <param name="point">Point.</param>
	public void ExpandPadding (Vector3 point) {
		var pixelF = Vector2.zero;
		// Fractional pixel position that may fall outside 0..size. Negative or oversized values
		// mean the point lies in the padding.
		pixelF.x = m_texture.width*(point.x - m_pointMin.x)/m_pointDiff.x;
		pixelF.y = m_texture.height*(point.z - m_pointMin.y)/m_pointDiff.y;
		// Only one side per axis can grow per call, and padding never shrinks. CalculateMinMaxUV
		// must be run afterwards for the UVs to reflect it.
		if (pixelF.x < -m_paddingNeeded [0, 0]) {
			// expand m_paddingNeeded [left]
			m_paddingNeeded [0, 0] = Mathf.CeilToInt (-pixelF.x);
		} else if (pixelF.x - m_texture.width > m_paddingNeeded [0, 1]) {
			// expand m_paddingNeeded [right]
			m_paddingNeeded [0, 1] = Mathf.CeilToInt (pixelF.x - m_texture.width);
		}
		if (pixelF.y < -m_paddingNeeded [1, 0]) {
			// expand m_paddingNeeded [top]
			m_paddingNeeded [1, 0] = Mathf.CeilToInt (-pixelF.y);
		} else if (pixelF.y - m_texture.height > m_paddingNeeded [1, 1]) {
			// expand m_paddingNeeded [bottom]
			m_paddingNeeded [1, 1] = Mathf.CeilToInt (pixelF.y - m_texture.height);
		}
	}

	/// <summary>
	/// Decodes once, then drops the raw bytes. A transparent color set before loading is applied
	/// right after decoding.
	/// </summary>
	public void PrepareTexture () {
		if (m_texture == null && m_imgData != null) {
			InitWithData (m_imgData);
			m_imgData = null;
			if (m_needsConvertingTransparentColor) {
				ConvertTransparentColor (m_transparentColor);
				m_needsConvertingTransparentColor = false;
			}
		}
	}

	private bool InitWithData (byte[] data) {
		var image = new Texture2D (2, 2);
		// LoadImage resizes the 2x2 placeholder to the image's real size.
		image.LoadImage (data);
		return InitWithTexture (image);
	}

	/// <param name="texture">Texture.</param>
	private bool InitWithTexture (Texture2D texture) {
		m_texture = texture;
		m_texture.wrapMode = TextureWrapMode.Clamp;
		// Apply(true) uploads the pixels and builds mipmaps.
		m_texture.Apply (true);
		CalculateMinMaxUV ();
		return true;
	}

	private bool InitWithPath (string path) {
		if (string.IsNullOrEmpty (path)) {
			// PE_TEX_PATH is empty
			return false;
		} else if (!System.IO.File.Exists (path)) {
			// PE_TEX_PATH is incorrect
			return false;
		} else {
			try {
				m_imgData = System.IO.File.ReadAllBytes (path);
			} 
			catch {
				Debug.Log("PE_TEXTURE data error");
				return false;
			}
		}
		return true;
	}

	private bool InitWithLine (string line) {
		if (string.IsNullOrEmpty(line)) {
			// PE_TEXTURE is empty
			return false;
		}
		if (line.StartsWith(PEPrefix.PE_TEXTURE)) {
			line = line.Substring(PEPrefix.PE_TEXTURE.Length + 1);
		}
		line.Trim ();
		// texture showed in PE_TEXTURE
		try {
			m_imgData = System.Convert.FromBase64String(line);
		} catch {
			Debug.Log("PE_TEXTURE parse error");
			return false;
		}
		return true;
	}

	// alter UVs based on current padding
	public void CalculateMinMaxUV () {
		// calculate paddings
		float width = (float)(m_texture.width+m_paddingNeeded[0,0]+m_paddingNeeded[0,1]);
		float height = (float)(m_texture.height+m_paddingNeeded[1,0]+m_paddingNeeded[1,1]);
		// Example: a 32-pixel-wide image with padding 1/1 gives width 34 and u from 1/34 to 33/34.
		m_atlasMinUV.x = m_paddingNeeded [0, 0] / width;
		m_atlasMinUV.y = m_paddingNeeded [1, 0] / height;
		m_atlasMaxUV.x = 1.0f - m_paddingNeeded [0, 1] / width;
		m_atlasMaxUV.y = 1.0f - m_paddingNeeded [1, 1] / height;
		m_atlasDiffUV = m_atlasMaxUV - m_atlasMinUV;
	}

	public static Texture2D CreateTexture (int width, int height) {
		var image = new Texture2D (width, height);
		var pixels = new Color[width * height];
		int i = 0;
		for (int u = 0; u < width; u++) {
			for (int v = 0; v < height; v++) {
				pixels [i++] = Color.clear;
			}
		}
		image.SetPixels (pixels);
		image.wrapMode = TextureWrapMode.Clamp;
		return image;
	}

	public void SetTransparentColor (Color color) {
		if (m_texture != null) {
			ConvertTransparentColor (color);
		} else {
			// Remembered until the image is decoded in PrepareTexture.
			m_transparentColor = color;
			m_needsConvertingTransparentColor = true;
		}
	}

	private void ConvertTransparentColor (Color transparentColor) {
		var pixels = m_texture.GetPixels ();
		for (int i = 0; i < pixels.Length; i++) {
			// Exact color equality, so only pixels matching every channel, alpha included, become
			// transparent.
			if (pixels [i] == transparentColor) {
				pixels [i].a = 0;
			}
		}
		m_texture.SetPixels (pixels);
	}
}
