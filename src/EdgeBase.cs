using UnityEngine;

/// <summary>
/// A line segment for outline work. The two ends are put in one order, the lower point first
/// (compared x, then y, then z, a difference within eps counting as equal), so the same segment
/// gives the same Vertices and direction whichever way round it came in, and collinear edges fall
/// on one Line. LineParameters are the two ends' positions along the Line the edge was added to
/// (Line.SetLineParameters).
/// </summary>
public class EdgeBase
{
	public Vector3[] Vertices;

	public float[] LineParameters;

	public EdgeBase(Vector3 vertex0, Vector3 vertex1, float eps)
	{
		Vertices = new Vector3[2];
		LineParameters = new float[2];
		if (IsLower(vertex1, vertex0, eps))
		{
			Vertices[0] = vertex1;
			Vertices[1] = vertex0;
		}
		else
		{
			Vertices[0] = vertex0;
			Vertices[1] = vertex1;
		}
	}

	private static bool IsLower(Vector3 a, Vector3 b, float eps)
	{
		for (int i = 0; i < 3; i++)
		{
			float diff = a[i] - b[i];
			if (diff < -eps)
			{
				return true;
			}
			if (diff > eps)
			{
				return false;
			}
		}
		return false;
	}
}
