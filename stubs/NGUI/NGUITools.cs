// Stand-in for the NGUI widget kit's NGUITools; plain: the helpers the project calls, with their effect on the hierarchy.
using System.Collections.Generic;
using UnityEngine;

public static class NGUITools
{
	// A destroyed object is hidden and leaves its parent at once (the engine removes it at the frame's end), so its
	// behaviours get OnDisable now, not after what the caller does next.
	public static void Destroy(Object obj)
	{
		if (obj == null)
			return;
		GameObject go = obj as GameObject;
		if (go != null)
		{
			go.SetActive(false);
			go.transform.SetParent(null);
		}
		Object.Destroy(obj);
	}

	public static void DestroyChildren(Transform t)
	{
		List<GameObject> children = new List<GameObject>();
		for (int i = 0; i < t.childCount; ++i)
			children.Add(t.GetChild(i).gameObject);
		foreach (GameObject child in children)
			Destroy(child);
	}

	// The nearest T on the transform or above it, active or not.
	public static T FindInParents<T>(Transform trans) where T : Component
	{
		if (trans == null)
			return null;
		T[] found = trans.GetComponentsInParent<T>(true);
		return found.Length > 0 ? found[0] : null;
	}

	// Panels redraw what changed; nothing is drawn here.
	public static void MarkParentAsChanged(GameObject go)
	{
	}
}
