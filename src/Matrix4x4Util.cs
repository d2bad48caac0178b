using System;
using UnityEngine;

public class Matrix4x4Util
{
	/// <summary>
	/// Builds a rotation whose Y column is the normal, with X and Z as perpendicular unit axes. The
	/// normal is used as given, so a non-unit normal yields a non-orthonormal result.
	/// </summary>
	public static Matrix4x4 GetRotationMatrixForNormalVector(Vector3 surfaceNormal)
	{
		Vector3 vector = Vector3.right;
		// The helper axis must not be nearly parallel to the normal, or the cross product below
		// collapses toward zero; past a dot of 0.9 the up axis is used instead.
		if (Mathf.Abs(Vector3.Dot(vector, surfaceNormal)) > 0.9f)
		{
			vector = Vector3.up;
		}
		Vector3 vector2 = surfaceNormal;
		Vector3 vector3 = Vector3.Cross(vector, vector2).normalized;
		// Recomputing X from Y and Z makes the three columns mutually perpendicular even though
		// the first helper axis was not.
		vector = Vector3.Cross(vector2, vector3).normalized;
		Matrix4x4 identity = Matrix4x4.identity;
		identity.SetColumn(0, vector);
		identity.SetColumn(1, vector2);
		identity.SetColumn(2, vector3);
		return identity;
	}

	public static Matrix4x4 SetPosition(Matrix4x4 m, Vector3 newPosition)
	{
		Matrix4x4 result = m;
		result.m03 = newPosition.x;
		result.m13 = newPosition.y;
		result.m23 = newPosition.z;
		return result;
	}

	/// <summary>
	/// Rotates only the linear part about the origin; the translation is saved, cleared so the
	/// rotation does not swing it, then restored unchanged.
	/// </summary>
	public static Matrix4x4 rotate(Matrix4x4 m1, Vector3 axis, float degree)
	{
		Matrix4x4 matrix4x = m1;
		Vector3 vector = new Vector3(matrix4x.m03, matrix4x.m13, matrix4x.m23);
		matrix4x.m03 = (matrix4x.m13 = (matrix4x.m23 = 0f));
		matrix4x = Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(degree, axis), Vector3.one) * matrix4x;
		matrix4x.m03 = vector.x;
		matrix4x.m13 = vector.y;
		matrix4x.m23 = vector.z;
		return matrix4x;
	}

	public static bool IsInverted(Matrix4x4 m)
	{
		// Dropping translation and restoring m33 leaves the sign of the determinant to the 3x3
		// part alone, and a negative sign means a mirroring transform.
		m.SetColumn(3, Vector4.zero);
		m[3, 3] = 1f;
		return m.determinant < 0f;
	}

	public static Quaternion getQuaternionFromTransformMatrix(Matrix4x4 m)
	{
		return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
	}

	/// <summary>
	/// Splits an affine matrix into translation, rotation and an upper-triangular scale/shear
	/// matrix. Returns false for a projective bottom row, a zero m33 or a failed decomposition.
	/// </summary>
	public static bool GetTRSS(Matrix4x4 m, out Vector3 t, out Quaternion r, out Matrix4x4 scaleShear)
	{
		t = Vector3.zero;
		r = Quaternion.identity;
		scaleShear = Matrix4x4.identity;
		for (int i = 0; i < 3; i++)
		{
			if (m[3, i] != 0f)
			{
				return false;
			}
		}
		if (m[3, 3] == 0f)
		{
			return false;
		}
		// A homogeneous scale is divided out, for example m33 = 2 halves every entry, so that m33
		// becomes 1 before translation is read.
		if (m[3, 3] != 1f)
		{
			float num = 1f / m[3, 3];
			for (int j = 0; j < 4; j++)
			{
				for (int k = 0; k < 4; k++)
				{
					m[j, k] *= num;
				}
			}
		}
		t = m.GetColumn(3);
		m.SetColumn(3, Vector4.zero);
		m[3, 3] = 1f;
		Matrix4x4 matrix4x;
		if (!Matrix4x4Util.QRDecomposition(m, out matrix4x, out scaleShear))
		{
			return false;
		}
		r = Matrix4x4Util.getQuaternionFromTransformMatrix(matrix4x);
		return true;
	}

	/// <summary>
	/// Scale comes only from the diagonal of the scale/shear matrix, so any shear in the input is
	/// dropped.
	/// </summary>
	public static bool GetTRS(Matrix4x4 m, out Vector3 t, out Quaternion r, out Vector3 s)
	{
		t = Vector3.zero;
		r = Quaternion.identity;
		s = Vector3.one;
		Matrix4x4 m2;
		if (!Matrix4x4Util.GetTRSS(m, out t, out r, out m2))
		{
			return false;
		}
		s.x = m2[0, 0];
		s.y = m2[1, 1];
		s.z = m2[2, 2];
		return true;
	}

	/// <summary>
	/// Householder QR on the 3x3 part: m = q * r with q orthogonal and r upper triangular. Any
	/// exception yields identities and false.
	/// </summary>
	public static bool QRDecomposition(Matrix4x4 m, out Matrix4x4 q, out Matrix4x4 r)
	{
		Matrix4x4[] array = new Matrix4x4[3];
		Matrix4x4 matrix4x = m;
		try
		{
			for (int i = 0; i < 3; i++)
			{
				matrix4x = Matrix4x4Util.GetLowerMatrix(matrix4x, i);
				Vector4 column = matrix4x.GetColumn(i);
				float magnitude = column.magnitude;
				Vector4 vector = Vector4.zero;
				vector[i] = magnitude;
				// Reflecting the column onto magnitude times axis i zeroes the entries below the
				// diagonal. If the column already equals that vector, the difference is zero and
				// the reflector becomes the identity.
				Vector4 vector2 = column - vector;
				vector2 = vector2.normalized;
				array[i] = Matrix4x4Util.GetHouseholderTransformation(vector2);
				matrix4x = array[i] * matrix4x;
			}
			q = array[0];
			for (int j = 1; j < 3; j++)
			{
				q = array[j] * q;
			}
			r = q * m;
			q = q.transpose;
			// A reflection-only q would make the rotation improper; negating the 3x3 part of both
			// q and r keeps q * r unchanged while making q a rotation.
			if (q.determinant < 0f)
			{
				for (int k = 0; k < 3; k++)
				{
					for (int l = 0; l < 3; l++)
					{
						q[k, l] = -q[k, l];
						r[k, l] = -r[k, l];
					}
				}
			}
		}
		catch
		{
			q = Matrix4x4.identity;
			r = Matrix4x4.identity;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Keeps rows and columns from d onward and sets the leading ones to identity, so each
	/// Householder step leaves the columns already reduced alone.
	/// </summary>
	private static Matrix4x4 GetLowerMatrix(Matrix4x4 x, int d)
	{
		Matrix4x4 identity = Matrix4x4.identity;
		for (int i = d; i < 4; i++)
		{
			for (int j = d; j < 4; j++)
			{
				identity[i, j] = x[i, j];
			}
		}
		return identity;
	}

	private static Matrix4x4 GetHouseholderTransformation(Vector4 u)
	{
		Matrix4x4 identity = Matrix4x4.identity;
		for (int i = 0; i < 4; i++)
		{
			for (int j = 0; j < 4; j++)
			{
				identity[i, j] -= 2f * u[i] * u[j];
			}
		}
		return identity;
	}

	/// <summary>
	/// Finds a linear map (no translation) sending every src point to its dst point within 0.001.
	/// It needs equally long arrays with at least three points, and returns false otherwise or when
	/// all src directions are collinear.
	/// </summary>
	public static bool CanFindRSMatrix(Vector3[] src, Vector3[] dst, out Matrix4x4 m)
	{
		float num = 0.001f;
		m = Matrix4x4.identity;
		if (src.Length != dst.Length || src.Length < 3)
		{
			return false;
		}
		int num2 = src.Length;
		int num3 = 0;
		int num4 = 0;
		int num5 = 0;
		Vector3 normalized = src[num3].normalized;
		Vector3 zero = Vector3.zero;
		for (int i = 1; i < num2; i++)
		{
			// The second basis point is the first whose direction differs from the first point's,
			// both as given and as negated.
			if (num3 == num4)
			{
				Vector3 normalized2 = src[i].normalized;
				if (Vector3.Distance(normalized, normalized2) > num && Vector3.Distance(-1f * normalized, normalized2) > num)
				{
					num4 = i;
					num5 = i;
					zero = Vector3.Cross(normalized, normalized2).normalized;
				}
			}
			else if (Mathf.Abs(Vector3.Dot(zero, src[i].normalized)) > num)
			{
				num5 = i;
				break;
			}
		}
		if (num3 == num4)
		{
			return false;
		}
		Matrix4x4 identity = Matrix4x4.identity;
		Matrix4x4 identity2 = Matrix4x4.identity;
		identity.SetColumn(0, src[num3]);
		identity2.SetColumn(0, dst[num3]);
		identity.SetColumn(1, src[num4]);
		identity2.SetColumn(1, dst[num4]);
		if (num4 == num5)
		{
			identity.SetColumn(2, zero);
			identity2.SetColumn(2, zero);
		}
		else
		{
			identity.SetColumn(2, src[num5]);
			identity2.SetColumn(2, dst[num5]);
		}
		m = identity2 * identity.inverse;
		// The basis uses only three points, so every pair is checked afterwards.
		for (int j = 0; j < num2; j++)
		{
			Vector3 b = m.MultiplyPoint3x4(src[j]);
			if (Vector3.Distance(dst[j], b) > num)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Only the transformed up vector is tested: each component must be about 0 or about 1 in
	/// magnitude. It is not normalized, so scale affects the result.
	/// </summary>
	public static bool IsRightAngleTransform(Matrix4x4 m, float threshold = 0.001f)
	{
		Vector3 normalized = m.MultiplyVector(Vector3.up);
		for (int i = 0; i < 3; i++)
		{
			Vector3 zero = Vector3.zero;
			zero[i] = 1f;
			float num = Mathf.Abs(Vector3.Dot(normalized, zero));
			if (num > threshold && Mathf.Abs(num - 1f) > threshold)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Transforms only the two corner points, so under rotation the result does not enclose the
	/// whole rotated box.
	/// </summary>
	public static void GetMinMaxOnMatrix(Matrix4x4 m, Bounds oldBounds, out Bounds newBounds)
	{
		Vector3 a = m.MultiplyPoint3x4(oldBounds.min);
		Vector3 b = m.MultiplyPoint3x4(oldBounds.max);
		Vector3 min = Vector3.Min(a, b);
		Vector3 max = Vector3.Max(a, b);
		newBounds = default(Bounds);
		newBounds.SetMinMax(min, max);
	}

	public static bool HasSameUp(Matrix4x4 rMatrixA, Matrix4x4 rMatrixB, float eps = 0.001f)
	{
		Vector3 zero = Vector3.zero;
		zero.y = -1f;
		Vector3 lhs = rMatrixA.MultiplyVector(zero);
		Vector3 rhs = rMatrixB.MultiplyVector(zero);
		return Mathf.Abs(Vector3.Dot(lhs, rhs) - 1f) < eps;
	}

	public static bool HasRightAngleFront(Matrix4x4 rMatrixA, Matrix4x4 rMatrixB, float eps = 0.001f)
	{
		Vector3 zero = Vector3.zero;
		zero.z = 1f;
		Vector3 lhs = rMatrixA.MultiplyVector(zero);
		Vector3 rhs = rMatrixB.MultiplyVector(zero);
		float num = Vector3.Dot(lhs, rhs);
		if (Mathf.Abs(num) < eps)
		{
			return true;
		}
		if (Mathf.Abs(Mathf.Abs(num) - 1f) < eps)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Builds a rotation that takes modelUp onto targetUp; the non-parallel branch also turns about
	/// targetUp so that a world axis lines up with world up where it can.
	/// </summary>
	public static Matrix4x4 GetNormalMatrixOfUpVector(Vector3 modelUp, Vector3 targetUp)
	{
		if (modelUp == targetUp)
		{
			return Matrix4x4.identity;
		}
		modelUp.Normalize();
		targetUp.Normalize();
		float num = Vector3.Angle(modelUp, targetUp);
		Vector3 axis = Vector3.Cross(modelUp, targetUp);
		Vector3 axis2 = axis;
		// For near-parallel ups the cross product is unreliable, so the world axis least aligned
		// with both vectors is used as the axis.
		if (Vector3Util.ManhattanDistance(axis2, Vector3.zero) < 0.1)
		{
			float num2 = 2f;
			for (int i = 0; i < 3; i++)
			{
				Vector3 vector = Vector3.zero;
				vector[i] = 1f;
				float num3 = Mathf.Abs(Vector3.Dot(vector, modelUp)) + Mathf.Abs(Vector3.Dot(vector, targetUp));
				if (num3 < num2)
				{
					axis2 = vector;
					num2 = num3;
				}
			}
			// No world axis is close enough to perpendicular (a score above 0.05), so the
			// shortest-arc rotation is used.
			if (num2 > 0.05f)
			{
				Quaternion q = Quaternion.FromToRotation(modelUp, targetUp);
				return Matrix4x4.TRS(Vector3.zero, q, Vector3.one);
			}
			if (Vector3.Dot(axis, axis2) < 0f)
			{
				num *= -1f;
			}
			Quaternion q2 = Quaternion.AngleAxis(num, axis2);
			return Matrix4x4.TRS(Vector3.zero, q2, Vector3.one);
		}
		else
		{
			if (Vector3.Dot(axis, axis2) < 0f)
			{
				num *= -1f;
			}
			Quaternion quaternion = Quaternion.AngleAxis(num, axis2);
			float num4 = Vector3.Dot(Vector3.up, targetUp);
			// World up with its targetUp component removed; it is not normalized, but only the
			// direction matters for Angle and Cross.
			Vector3 normalized = Vector3.up - num4 * targetUp;
			Vector3 vector2 = Vector3.zero;
			float num5 = 0f;
			for (int j = 0; j < 3; j++)
			{
				Vector3 zero = Vector3.zero;
				zero[j] = 1f;
				// Picks the model axis that after the first rotation lies closest to world up,
				// then twists about targetUp so that axis meets the projected up.
				float num6 = Mathf.Abs(Vector3.Dot(Vector3.up, quaternion * zero));
				if (num6 > num5)
				{
					num5 = num6;
					vector2 = zero;
				}
			}
			vector2 = quaternion * vector2;
			num = Vector3.Angle(vector2, normalized);
			axis = Vector3.Cross(vector2, normalized);
			if (Vector3.Dot(axis, targetUp) < 0f)
			{
				num *= -1f;
			}
			quaternion = Quaternion.AngleAxis(num, targetUp) * quaternion;
			return Matrix4x4.TRS(Vector3.zero, quaternion, Vector3.one);
		}
	}

	/// <summary>
	/// Sums absolute differences across all sixteen entries, so eps bounds the total rather than
	/// each entry.
	/// </summary>
	public static bool EqualsWithinEps(Matrix4x4 a, Matrix4x4 b, float eps)
	{
		float num = 0f;
		for (int i = 0; i < 4; i++)
		{
			for (int j = 0; j < 4; j++)
			{
				num += Mathf.Abs(a[i, j] - b[i, j]);
				if (num > eps)
				{
					return false;
				}
			}
		}
		return true;
	}
}
