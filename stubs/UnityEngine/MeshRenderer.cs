// Stand-in for the Unity engine's MeshRenderer (UnityEngine); plain: keeps its settings, draws nothing.
namespace UnityEngine
{
	public sealed class MeshRenderer : Renderer
	{
		[SerializeField]
		Transform m_probeAnchor;
		[SerializeField]
		Rendering.ReflectionProbeUsage m_reflectionProbeUsage = Rendering.ReflectionProbeUsage.BlendProbes;

		public Transform probeAnchor
		{
			get { return m_probeAnchor; }
			set { m_probeAnchor = value; }
		}

		public Rendering.ReflectionProbeUsage reflectionProbeUsage
		{
			get { return m_reflectionProbeUsage; }
			set { m_reflectionProbeUsage = value; }
		}
	}
}
