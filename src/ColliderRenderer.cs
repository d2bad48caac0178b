/*
 * Shows the box colliders of a part as cube primitives. Show finds the part's .col file, parses
 * each line with Connectivity.parseCollider and adds a cube under GameWorld.Current for every
 * ColliderBox. Clear destroys every child carrying the shared name prefix, and both methods update
 * IsShowing.
 */
using System.IO;
using UnityEngine;

public class ColliderRenderer
{
	public static bool IsShowing;

	const string ColliderPrefix = "_collider_";

	public static void Show(string fileName)
	{
		// Only the last extension is stripped, and only when the dot is not the first character:
		// "3001.dat" becomes "3001.col", "a.b.dat" becomes "a.b.col", ".dat" becomes ".dat.col".
		int index = fileName.LastIndexOf(".");
		if (index > 0)
			fileName = fileName.Substring(0, index);
		fileName += ".col";

		string filePath = StudioPathInfoManager.CustomColliderDir + fileName;
		if (!File.Exists(filePath))
		{
			// try to locate collider in default folder: HomeDirectory + "collider/"
			filePath = StudioPathInfoManager.LDrawHomeDirectory + "collider/" + fileName;
			if (!File.Exists(filePath))
				return;
		}

		string[] slices = File.ReadAllLines(filePath);
		foreach (string slice in slices)
		{
			IPhysics coll = Connectivity.parseCollider(slice);
			if (coll != null && coll is ColliderBox)
			{
				CreateBox(coll as ColliderBox);
			}
		}

		// Set even when the file held no boxes; only a missing file returns before this.
		IsShowing = true;
	}

	public static void Clear()
	{
		Transform container = GameWorld.Current.transform;
		for (int i = container.childCount - 1; i >= 0; --i)
		{
			Transform child = container.GetChild(i);
			if (child.name.StartsWith(ColliderPrefix))
			{
				Object.Destroy(child.gameObject);
			}
		}

		IsShowing = false;
	}

	private static void CreateBox(ColliderBox coll)
	{
		Vector3 scale;
		Vector3 position;
		Quaternion rotation;
		Matrix4x4Util.GetTRS(coll.TransformMatrix, out position, out rotation, out scale);
		// Size is treated as a half-extent scaled by the matrix scale: Size (1,2,3) with scale
		// (1,1,1) gives a 2x4x6 cube.
		Vector3 size = 2 * Vector3.Scale(scale, coll.Size);

		GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Cube);
		sphere.name = ColliderPrefix;
		sphere.transform.SetParent(GameWorld.Current.transform);
		sphere.transform.localScale = size;
		sphere.transform.localRotation = rotation;
		sphere.transform.localPosition = position;
	}
}
