// Stand-in for the Unity engine's Collider (UnityEngine); plain: the base of the shapes Physics.Raycast tests.
namespace UnityEngine
{
	public class Collider : Component
	{
		[SerializeField]
		bool m_enabled = true;

		public bool enabled
		{
			get { return m_enabled; }
			set { m_enabled = value; }
		}

		// The nearest hit of the ray on this collider within maxDistance, in world space.
		internal virtual bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit();
			return false;
		}
	}
}
