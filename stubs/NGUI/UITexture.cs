// Stand-in for the NGUI widget kit's UITexture; plain: the texture keeps its value, nothing is drawn.
using UnityEngine;

public class UITexture : UIWidget
{
	Texture mTexture;

	public Texture mainTexture
	{
		get { return mTexture; }
		set { mTexture = value; }
	}
}
