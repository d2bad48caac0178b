// Stand-in for the Unity engine's LineRenderer (UnityEngine); plain: keeps its points, widths and colours, draws nothing.
namespace UnityEngine
{
	public sealed class LineRenderer : Renderer
	{
		[SerializeField]
		Vector3[] m_positions = new Vector3[] { Vector3.zero, new Vector3(0f, 0f, 1f) };

		public float startWidth = 1f;
		public float endWidth = 1f;
		public Color startColor = Color.white;
		public Color endColor = Color.white;

		public void SetPosition(int index, Vector3 position)
		{
			m_positions[index] = position;
		}

		// As the engine does, only as many points as the line has (two, as made) are taken.
		public void SetPositions(Vector3[] positions)
		{
			for (int i = 0; i < m_positions.Length && i < positions.Length; i++)
				m_positions[i] = positions[i];
		}
	}
}
