// Stand-in for the Unity engine's Physics (UnityEngine); plain: rays are tested against the enabled BoxColliders and MeshColliders of active objects.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Physics
	{
		public const int IgnoreRaycastLayer = 1 << 2;
		public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

		static void CollectColliders(GameObject go, int layerMask, List<Collider> result)
		{
			if (!go.activeInHierarchy)
				return;
			if (((1 << go.layer) & layerMask) != 0)
			{
				foreach (Component c in go.m_components)
				{
					Collider col = c as Collider;
					if ((object)col != null && !col.m_destroyed && col.enabled)
						result.Add(col);
				}
			}
			foreach (Transform child in go.m_transform.m_children)
				CollectColliders(child.m_gameObject, layerMask, result);
		}

		static List<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask)
		{
			List<Collider> colliders = new List<Collider>();
			foreach (GameObject root in SceneRegistry.Roots())
				CollectColliders(root, layerMask, colliders);
			List<RaycastHit> hits = new List<RaycastHit>();
			foreach (Collider col in colliders)
			{
				RaycastHit hit;
				if (col.RaycastWorld(ray, maxDistance, out hit))
					hits.Add(hit);
			}
			return hits;
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo)
		{
			return Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			return Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);
		}

		// The nearest hit.
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			hitInfo = new RaycastHit();
			bool found = false;
			foreach (RaycastHit hit in Hits(ray, maxDistance, layerMask))
			{
				if (!found || hit.distance < hitInfo.distance)
				{
					hitInfo = hit;
					found = true;
				}
			}
			return found;
		}

		// Every collider's nearest hit, in no particular order (as the engine gives them).
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
		{
			return Hits(ray, maxDistance, layerMask).ToArray();
		}
	}
}
