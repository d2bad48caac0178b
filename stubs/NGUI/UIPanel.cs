// Stand-in for the NGUI widget kit's UIPanel; plain: depth and clipping offset keep their values, nothing is drawn or clipped.
using UnityEngine;

public class UIPanel : UIRect
{
	int mDepth;
	Vector2 mClipOffset;
	Texture2D mClipTexture;

	public int depth
	{
		get { return mDepth; }
		set { mDepth = value; }
	}

	public Vector2 clipOffset
	{
		get { return mClipOffset; }
		set { mClipOffset = value; }
	}

	// The texture that clips the panel's edges; on an object the editor would have set up (a placeholder)
	// a blank one stands in for it.
	public Texture2D clipTexture
	{
		get
		{
			if (mClipTexture == null && gameObject.isPlaceholder)
				mClipTexture = new Texture2D(2, 2);
			return mClipTexture;
		}
		set { mClipTexture = value; }
	}

	// Without a clipping region a panel covers the screen.
	public float width
	{
		get { return Screen.width; }
	}

	public float height
	{
		get { return Screen.height; }
	}
}
