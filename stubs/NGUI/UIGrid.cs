// Stand-in for the NGUI widget kit's UIGrid; plain: lists its children in order, lays nothing out.
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : UIWidgetContainer
{
	public List<Transform> GetChildList()
	{
		List<Transform> children = new List<Transform>();
		for (int i = 0; i < transform.childCount; ++i)
			children.Add(transform.GetChild(i));
		return children;
	}

	public Transform GetChild(int index)
	{
		List<Transform> children = GetChildList();
		return index < children.Count ? children[index] : null;
	}
}
