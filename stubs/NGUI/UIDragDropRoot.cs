// Stand-in for the NGUI widget kit's UIDragDropRoot; plain: the enabled one is where dragged objects go.
using UnityEngine;

public class UIDragDropRoot : MonoBehaviour
{
	public static Transform root;

	void OnEnable()
	{
		root = transform;
	}

	void OnDisable()
	{
		if (root == transform)
			root = null;
	}
}
