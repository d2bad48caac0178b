using UnityEngine;

/// <summary>
/// Small vector and box helpers. A box's eight corners come in the order ToolBase.GetDrawBox uses
/// and BoundBoxes_drawLines draws: the bottom face (min.y) as a loop 0-3, (min.x, min.z),
/// (min.x, max.z), (max.x, max.z), (max.x, min.z), then the top face (max.y) 4-7 in the same
/// order, corner i + 4 above corner i; so corner 0 is min and corner 6 is max.
/// </summary>
public static class Vector3Util
{
	public static Vector3 Abs(this Vector3 v)
	{
		return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
	}

	/// <summary>
	/// Unit vector along axis 0 (x), 1 (y) or 2 (z).
	/// </summary>
	public static Vector3 AxisVector(int axis)
	{
		Vector3 result = Vector3.zero;
		result[axis] = 1f;
		return result;
	}

	/// <summary>
	/// Index of the component with the largest absolute value; on a tie the lower index wins, so
	/// (1, -1, 0) gives 0.
	/// </summary>
	public static int MaxAxis(Vector3 v)
	{
		int axis = 0;
		for (int i = 1; i < 3; i++)
		{
			if (Mathf.Abs(v[i]) > Mathf.Abs(v[axis]))
			{
				axis = i;
			}
		}
		return axis;
	}

	/// <summary>
	/// The largest absolute component, e.g. 40 for (20, -40, 24).
	/// </summary>
	public static float MaxAxisValue(Vector3 v)
	{
		return Mathf.Abs(v[MaxAxis(v)]);
	}

	/// <summary>
	/// Sum of the absolute differences of the components.
	/// </summary>
	public static float ManhattanDistance(Vector3 a, Vector3 b)
	{
		return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y) + Mathf.Abs(a.z - b.z);
	}

	/// <summary>
	/// Rounds each component to the nearest multiple of the same component of unit, e.g. (33, 5,
	/// -14) with (10, 8, 10) gives (30, 8, -10). A unit component of zero leaves that component as
	/// it is.
	/// </summary>
	public static Vector3 Round(this Vector3 v, Vector3 unit)
	{
		Vector3 result = v;
		for (int i = 0; i < 3; i++)
		{
			if (unit[i] != 0f)
			{
				result[i] = Mathf.Round(v[i] / unit[i]) * unit[i];
			}
		}
		return result;
	}

	/// <summary>
	/// The eight corners of the axis-aligned box from min to max, in the corner order above.
	/// </summary>
	public static Vector3[] BoundsVerticesFromMinMax(Vector3 min, Vector3 max)
	{
		Vector3[] result = new Vector3[8];
		for (int i = 0; i < 4; i++)
		{
			// Around the face: x is max at corners 2 and 3, z at corners 1 and 2.
			float x = (i == 2 || i == 3) ? max.x : min.x;
			float z = (i == 1 || i == 2) ? max.z : min.z;
			result[i] = new Vector3(x, min.y, z);
			result[i + 4] = new Vector3(x, max.y, z);
		}
		return result;
	}

	/// <summary>
	/// Moves each corner of a box (possibly transformed) outward by expand along the box's own
	/// axes, which rotation turns into world directions: the box grows by expand on every side.
	/// </summary>
	public static Vector3[] CreateExpandedBoundsVertices(Vector3[] vertices, float expand, Quaternion rotation)
	{
		if (vertices == null)
		{
			return null;
		}
		Vector3 center = Vector3.zero;
		foreach (Vector3 v in vertices)
		{
			center += v;
		}
		if (vertices.Length > 0)
		{
			center /= vertices.Length;
		}

		Vector3[] axes = new Vector3[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
		Vector3[] result = new Vector3[vertices.Length];
		for (int i = 0; i < vertices.Length; i++)
		{
			Vector3 offset = Vector3.zero;
			foreach (Vector3 axis in axes)
			{
				float side = Vector3.Dot(vertices[i] - center, axis);
				if (side > 0f)
				{
					offset += expand * axis;
				}
				else if (side < 0f)
				{
					offset -= expand * axis;
				}
			}
			result[i] = vertices[i] + offset;
		}
		return result;
	}

	/// <summary>
	/// Each point through matrix (as a point: rotation, scale and translation). With eps above 0
	/// each component of the result is rounded to the nearest multiple of eps, which takes float
	/// noise off (1e-5 turns 19.9999981 into 20); eps 0 or below keeps the values as they are.
	/// </summary>
	public static Vector3[] CreateTransformedArray(this Vector3[] vertices, Matrix4x4 matrix, float eps = -1f)
	{
		if (vertices == null)
		{
			return null;
		}
		Vector3[] result = new Vector3[vertices.Length];
		for (int i = 0; i < vertices.Length; i++)
		{
			Vector3 v = matrix.MultiplyPoint3x4(vertices[i]);
			if (eps > 0f)
			{
				v.x = Mathf.Round(v.x / eps) * eps;
				v.y = Mathf.Round(v.y / eps) * eps;
				v.z = Mathf.Round(v.z / eps) * eps;
			}
			result[i] = v;
		}
		return result;
	}

	/// <summary>
	/// Component-wise minimum and maximum of the points. False, with both zero, when there are no
	/// points.
	/// </summary>
	public static bool GetMinMaxPoint(Vector3[] vertices, out Vector3 min, out Vector3 max)
	{
		if (vertices == null || vertices.Length == 0)
		{
			min = Vector3.zero;
			max = Vector3.zero;
			return false;
		}
		min = vertices[0];
		max = vertices[0];
		for (int i = 1; i < vertices.Length; i++)
		{
			min = Vector3.Min(min, vertices[i]);
			max = Vector3.Max(max, vertices[i]);
		}
		return true;
	}

	/// <summary>
	/// Whether two axis-aligned boxes overlap; boxes that only touch count as overlapping.
	/// </summary>
	public static bool IsBoundsIntersecting(Vector3 minA, Vector3 maxA, Vector3 minB, Vector3 maxB)
	{
		for (int i = 0; i < 3; i++)
		{
			if (minA[i] > maxB[i] || minB[i] > maxA[i])
			{
				return false;
			}
		}
		return true;
	}
}
