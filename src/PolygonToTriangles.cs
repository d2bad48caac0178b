using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Splits one polygon face (indices into a vertex list, in winding order) into triangles by ear
/// clipping in the polygon's plane, so concave faces come out right. Triangles keep the face's
/// winding and are handed out one at a time as triples of the given indices.
/// </summary>
public class PolygonToTriangles
{
	private const float Epsilon = 1e-6f;

	private readonly Queue<int[]> m_triangles = new Queue<int[]>();

	public PolygonToTriangles(List<Vector3> vertices, int[] indices)
	{
		if (vertices == null || indices == null || indices.Length < 3)
		{
			return;
		}
		Triangulate(vertices, indices);
	}

	public bool HasTriangle()
	{
		return m_triangles.Count > 0;
	}

	public int[] PopTriangle()
	{
		return m_triangles.Dequeue();
	}

	private void Triangulate(List<Vector3> vertices, int[] indices)
	{
		// Newell's method gives the face normal even for a concave polygon; it points the way the
		// face winds (counter-clockwise seen from its tip).
		Vector3 normal = Vector3.zero;
		for (int i = 0; i < indices.Length; i++)
		{
			Vector3 p = vertices[indices[i]];
			Vector3 q = vertices[indices[(i + 1) % indices.Length]];
			normal.x += (p.y - q.y) * (p.z + q.z);
			normal.y += (p.z - q.z) * (p.x + q.x);
			normal.z += (p.x - q.x) * (p.y + q.y);
		}

		List<int> remaining = new List<int>(indices);
		if (normal.sqrMagnitude < Epsilon * Epsilon)
		{
			// No area: a fan keeps every corner.
			AddFan(remaining);
			return;
		}
		normal.Normalize();

		while (remaining.Count > 3)
		{
			int count = remaining.Count;
			int earIndex = -1;
			int flatIndex = -1;
			for (int i = 0; i < count; i++)
			{
				Vector3 a = vertices[remaining[(i + count - 1) % count]];
				Vector3 b = vertices[remaining[i]];
				Vector3 c = vertices[remaining[(i + 1) % count]];
				float turn = Vector3.Dot(Vector3.Cross(b - a, c - b), normal);
				if (Mathf.Abs(turn) <= Epsilon * Mathf.Max(1f, (b - a).sqrMagnitude + (c - b).sqrMagnitude))
				{
					// b lies on the line a-c (or repeats a point): it adds no area.
					if (flatIndex < 0)
					{
						flatIndex = i;
					}
					continue;
				}
				if (turn < 0f)
				{
					// A reflex corner is never an ear.
					continue;
				}
				if (IsEar(vertices, remaining, i, a, b, c, normal))
				{
					earIndex = i;
					break;
				}
			}

			if (earIndex < 0 && flatIndex >= 0)
			{
				remaining.RemoveAt(flatIndex);
				continue;
			}
			if (earIndex < 0)
			{
				// Self-intersecting or otherwise broken outline: the rest becomes a fan.
				AddFan(remaining);
				return;
			}

			AddTriangle(remaining[(earIndex + count - 1) % count], remaining[earIndex], remaining[(earIndex + 1) % count]);
			remaining.RemoveAt(earIndex);
		}
		AddTriangle(remaining[0], remaining[1], remaining[2]);
	}

	/// <summary>
	/// True when no other corner of the polygon lies inside the triangle a-b-c (b at position i).
	/// </summary>
	private static bool IsEar(List<Vector3> vertices, List<int> remaining, int i, Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
	{
		int count = remaining.Count;
		int prev = (i + count - 1) % count;
		int next = (i + 1) % count;
		for (int k = 0; k < count; k++)
		{
			if (k == prev || k == i || k == next)
			{
				continue;
			}
			Vector3 p = vertices[remaining[k]];
			if (p == a || p == b || p == c)
			{
				continue;
			}
			if (Vector3.Dot(Vector3.Cross(b - a, p - a), normal) >= 0f &&
				Vector3.Dot(Vector3.Cross(c - b, p - b), normal) >= 0f &&
				Vector3.Dot(Vector3.Cross(a - c, p - c), normal) >= 0f)
			{
				return false;
			}
		}
		return true;
	}

	private void AddFan(List<int> polygon)
	{
		for (int j = 1; j + 1 < polygon.Count; j++)
		{
			AddTriangle(polygon[0], polygon[j], polygon[j + 1]);
		}
	}

	private void AddTriangle(int a, int b, int c)
	{
		m_triangles.Enqueue(new int[] { a, b, c });
	}
}
