// Stand-in for the Unity engine's BoxCollider (UnityEngine); plain: a box (center, size in the object's space) that Physics.Raycast tests.
namespace UnityEngine
{
	public sealed class BoxCollider : Collider
	{
		[SerializeField]
		Vector3 m_center = Vector3.zero;
		[SerializeField]
		Vector3 m_size = Vector3.one;

		public Vector3 center
		{
			get { return m_center; }
			set { m_center = value; }
		}

		public Vector3 size
		{
			get { return m_size; }
			set { m_size = value; }
		}

		internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit();
			Matrix4x4 toWorld = transform.localToWorldMatrix;
			Matrix4x4 toLocal = toWorld.inverse;
			Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
			Vector3 d = toLocal.MultiplyVector(ray.direction);
			Vector3 min = m_center - m_size * 0.5f;
			Vector3 max = m_center + m_size * 0.5f;
			float tMin = float.NegativeInfinity;
			float tMax = float.PositiveInfinity;
			int axis = -1;
			float sign = 0f;
			for (int i = 0; i < 3; i++)
			{
				if (d[i] == 0f)
				{
					if (o[i] < min[i] || o[i] > max[i])
						return false;
					continue;
				}
				float t1 = (min[i] - o[i]) / d[i];
				float t2 = (max[i] - o[i]) / d[i];
				float s = -1f;
				if (t1 > t2)
				{
					float tmp = t1;
					t1 = t2;
					t2 = tmp;
					s = 1f;
				}
				if (t1 > tMin)
				{
					tMin = t1;
					axis = i;
					sign = s;
				}
				if (t2 < tMax)
					tMax = t2;
				if (tMin > tMax)
					return false;
			}
			// A ray starting inside the box doesn't hit it.
			if (axis < 0 || tMin < 0f)
				return false;
			Vector3 localPoint = o + d * tMin;
			Vector3 worldPoint = toWorld.MultiplyPoint3x4(localPoint);
			float distance = (worldPoint - ray.origin).magnitude;
			if (distance > maxDistance)
				return false;
			Vector3 localNormal = Vector3.zero;
			localNormal[axis] = sign;
			hit.m_point = worldPoint;
			hit.m_normal = toLocal.transpose.MultiplyVector(localNormal).normalized;
			hit.m_distance = distance;
			hit.m_collider = this;
			hit.m_triangleIndex = -1;
			return true;
		}
	}
}
