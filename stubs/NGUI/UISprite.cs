// Stand-in for the NGUI widget kit's UISprite; plain: the sprite's name keeps its value, nothing is drawn.
using UnityEngine;

public class UISprite : UIWidget
{
	string mSpriteName;

	public string spriteName
	{
		get { return mSpriteName; }
		set { mSpriteName = value; }
	}
}
