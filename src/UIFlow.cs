using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays its active children out one after another from its first child's place, in a column (each
/// child's top at the bottom of the one before). A child's size is its widget's. width and height
/// are the laid-out content's size.
/// </summary>
[AddComponentMenu("SB/Flow Layout")]
public class UIFlow : MonoBehaviour
{
	public enum Arrangement
	{
		Horizontal,
		Vertical,
	}

	public enum Sorting
	{
		// Sibling order.
		None,
		// The order the code has given the children (their sibling order).
		Custom,
	}

	public Arrangement arrangement = Arrangement.Vertical;

	public Sorting sorting = Sorting.None;

	public int maxPerLine = 0;

	private int mWidth;

	private int mHeight;

	public int width
	{
		get
		{
			return mWidth;
		}
	}

	public int height
	{
		get
		{
			return mHeight;
		}
	}

	/// <summary>
	/// Every direct child, in layout order.
	/// </summary>
	public List<Transform> GetChildList()
	{
		List<Transform> list = new List<Transform>();
		for (int i = 0; i < transform.childCount; i++)
		{
			list.Add(transform.GetChild(i));
		}
		return list;
	}

	/// <summary>
	/// Moves the children into place and measures the content.
	/// </summary>
	public void Reposition()
	{
		List<Transform> children = new List<Transform>();
		foreach (Transform child in GetChildList())
		{
			if (child.gameObject.activeSelf)
			{
				children.Add(child);
			}
		}
		if (children.Count == 0)
		{
			mWidth = 0;
			mHeight = 0;
			return;
		}

		// The first child's rectangle gives the top-left corner the flow starts from.
		float xMin;
		float yMin;
		float xMax;
		float yMax;
		LocalRect(children[0], out xMin, out yMin, out xMax, out yMax);
		float x = xMin;
		float y = yMax;
		float minX = float.MaxValue;
		float maxX = float.MinValue;
		float minY = float.MaxValue;
		float maxY = float.MinValue;

		foreach (Transform child in children)
		{
			LocalRect(child, out xMin, out yMin, out xMax, out yMax);
			float w = xMax - xMin;
			float h = yMax - yMin;

			// Moves the child so its rectangle's top-left corner lands on (x, y).
			Vector3 pos = child.localPosition;
			pos.x += x - xMin;
			pos.y += y - yMax;
			child.localPosition = pos;

			minX = Mathf.Min(minX, x);
			maxX = Mathf.Max(maxX, x + w);
			minY = Mathf.Min(minY, y - h);
			maxY = Mathf.Max(maxY, y);
			y -= h;
		}

		mWidth = Mathf.RoundToInt(maxX - minX);
		mHeight = Mathf.RoundToInt(maxY - minY);
	}

	/// <summary>
	/// The child's rectangle in this object's space, from its widget's corners; a child without a
	/// widget takes no room.
	/// </summary>
	private static void LocalRect(Transform child, out float xMin, out float yMin, out float xMax, out float yMax)
	{
		Vector3 scale = child.localScale;
		Vector3 pos = child.localPosition;
		xMin = xMax = pos.x;
		yMin = yMax = pos.y;
		UIWidget widget;
		if (child.TryGetComponent<UIWidget>(out widget))
		{
			Vector3[] c = widget.localCorners;
			xMin = pos.x + Mathf.Min(c[0].x * scale.x, c[2].x * scale.x);
			xMax = pos.x + Mathf.Max(c[0].x * scale.x, c[2].x * scale.x);
			yMin = pos.y + Mathf.Min(c[0].y * scale.y, c[2].y * scale.y);
			yMax = pos.y + Mathf.Max(c[0].y * scale.y, c[2].y * scale.y);
		}
	}

	private void Start()
	{
		Reposition();
	}
}
