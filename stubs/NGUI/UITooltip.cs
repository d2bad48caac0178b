// Stand-in for the NGUI widget kit's UITooltip; plain: the shown text is kept on the tooltip's object (made under the first UI root when the scene has none), nothing is drawn.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
	static UITooltip mInstance;

	string mText = "";

	// What the tooltip shows; empty while hidden.
	public string text
	{
		get { return mText; }
	}

	void Awake()
	{
		mInstance = this;
	}

	void OnDestroy()
	{
		if (mInstance == this)
			mInstance = null;
	}

	public static void Show(string text)
	{
		if (mInstance == null)
		{
			GameObject go = new GameObject("Tooltip");
			if (UIRoot.list.Count > 0)
				go.transform.SetParent(UIRoot.list[0].transform, false);
			mInstance = go.AddComponent<UITooltip>();
		}
		mInstance.mText = text ?? "";
		mInstance.gameObject.SetActive(mInstance.mText.Length > 0);
	}

	public static void Hide()
	{
		if (mInstance != null)
			Show(null);
	}
}
