/*
 * Static helpers for Unity 4x4 transforms: building rotations from a normal or from two up
 * vectors, rotating or repositioning while keeping translation, testing mirroring and axis
 * alignment, and splitting a matrix into translation, rotation and scale. GetTRS relies on
 * GetTRSS, which strips translation and passes the linear part to QRDecomposition; that method is
 * built from GetLowerMatrix and GetHouseholderTransformation.
 */
using System;
using UnityEngine;

public class Matrix4x4Util
{
	/// <summary>
	/// The y column is surfaceNormal as given, so the frame is orthonormal only for a unit normal.
	/// Vector3.up replaces Vector3.right as the seed when their |dot| exceeds 0.9, because a nearly
	/// parallel seed would make the cross product collapse.
	/// </summary>
	public static Matrix4x4 GetRotationMatrixForNormalVector(Vector3 surfaceNormal)
	{
		Vector3 xAxis = Vector3.right;
		if (Mathf.Abs(Vector3.Dot(xAxis, surfaceNormal)) > 0.9f)
		{
			xAxis = Vector3.up;
		}
		Vector3 yAxis = surfaceNormal;
		Vector3 zAxis = Vector3.Cross(xAxis, yAxis).normalized;
		xAxis = Vector3.Cross(yAxis, zAxis).normalized;
		Matrix4x4 rotation = Matrix4x4.identity;
		rotation.SetColumn(0, xAxis);
		rotation.SetColumn(1, yAxis);
		rotation.SetColumn(2, zAxis);
		return rotation;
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
	/// Translation is saved and zeroed so that the premultiplied rotation (degree in degrees,
	/// world-space axis) turns only the linear part; the translation is then written back
	/// unchanged.
	/// </summary>
	public static Matrix4x4 rotate(Matrix4x4 m1, Vector3 axis, float degree)
	{
		Matrix4x4 result = m1;
		Vector3 translation = new Vector3(result.m03, result.m13, result.m23);
		result.m03 = (result.m13 = (result.m23 = 0f));
		result = Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(degree, axis), Vector3.one) * result;
		result.m03 = translation.x;
		result.m13 = translation.y;
		result.m23 = translation.z;
		return result;
	}

	/// <summary>
	/// Only the 3x3 part decides: translation is cleared and m33 set to 1, so a negative
	/// determinant means the transform mirrors, for example diag(-1,1,1).
	/// </summary>
	public static bool IsInverted(Matrix4x4 m)
	{
		m.SetColumn(3, Vector4.zero);
		m[3, 3] = 1f;
		return m.determinant < 0f;
	}

	public static Quaternion getQuaternionFromTransformMatrix(Matrix4x4 m)
	{
		return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
	}

	/// <summary>
	/// Returns false when the bottom row is not (0,0,0,w) with nonzero w, or when QR fails; t is
	/// then zero and r and scaleShear are identity. A w other than 1 is divided out first, so w = 2
	/// halves every entry. scaleShear is the upper-triangular QR factor.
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
		if (m[3, 3] != 1f)
		{
			float inverseW = 1f / m[3, 3];
			for (int j = 0; j < 4; j++)
			{
				for (int k = 0; k < 4; k++)
				{
					m[j, k] *= inverseW;
				}
			}
		}
		t = m.GetColumn(3);
		m.SetColumn(3, Vector4.zero);
		m[3, 3] = 1f;
		Matrix4x4 rotationMatrix;
		if (!Matrix4x4Util.QRDecomposition(m, out rotationMatrix, out scaleShear))
		{
			return false;
		}
		r = Matrix4x4Util.getQuaternionFromTransformMatrix(rotationMatrix);
		return true;
	}

	public static bool GetTRS(Matrix4x4 m, out Vector3 t, out Quaternion r, out Vector3 s)
	{
		t = Vector3.zero;
		r = Quaternion.identity;
		s = Vector3.one;
		Matrix4x4 scaleShear;
		if (!Matrix4x4Util.GetTRSS(m, out t, out r, out scaleShear))
		{
			return false;
		}
		s.x = scaleShear[0, 0];
		s.y = scaleShear[1, 1];
		s.z = scaleShear[2, 2];
		return true;
	}

	/// <summary>
	/// Householder QR of the 3x3 part: pass i reflects column i of the block not yet reduced onto
	/// the positive i axis. For diag(2,3,4) each column already lies there, so every reflector is
	/// identity and the result is q = I, r = m.
	/// </summary>
	public static bool QRDecomposition(Matrix4x4 m, out Matrix4x4 q, out Matrix4x4 r)
	{
		Matrix4x4[] reflectors = new Matrix4x4[3];
		Matrix4x4 reduced = m;
		try
		{
			for (int i = 0; i < 3; i++)
			{
				reduced = Matrix4x4Util.GetLowerMatrix(reduced, i);
				Vector4 column = reduced.GetColumn(i);
				float magnitude = column.magnitude;
				Vector4 target = Vector4.zero;
				target[i] = magnitude;
				// If the column already equals target, the difference normalizes to zero and
				// GetHouseholderTransformation returns the identity.
				Vector4 householderVector = column - target;
				householderVector = householderVector.normalized;
				reflectors[i] = Matrix4x4Util.GetHouseholderTransformation(householderVector);
				reduced = reflectors[i] * reduced;
			}
			q = reflectors[0];
			for (int j = 1; j < 3; j++)
			{
				q = reflectors[j] * q;
			}
			r = q * m;
			q = q.transpose;
			// q·r stays the same when both 3x3 blocks are negated, which turns a mirroring q into
			// a rotation and moves the mirror into r's diagonal. Example: diag(-1,1,1) first gives
			// q = diag(-1,1,1), r = I, then q = diag(1,-1,-1), r = diag(-1,-1,-1), so GetTRS
			// reports a 180° turn about x and scale (-1,-1,-1).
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

	private static Matrix4x4 GetLowerMatrix(Matrix4x4 x, int d)
	{
		Matrix4x4 result = Matrix4x4.identity;
		for (int i = d; i < 4; i++)
		{
			for (int j = d; j < 4; j++)
			{
				result[i, j] = x[i, j];
			}
		}
		return result;
	}

	private static Matrix4x4 GetHouseholderTransformation(Vector4 u)
	{
		Matrix4x4 result = Matrix4x4.identity;
		for (int i = 0; i < 4; i++)
		{
			for (int j = 0; j < 4; j++)
			{
				result[i, j] -= 2f * u[i] * u[j];
			}
		}
		return result;
	}

	/// <summary>
	/// Finds a linear m (no translation) with m·src[j] within 0.001 of dst[j] for all j. The bases
	/// come from src[0], the first later vector that is neither parallel nor antiparallel to it,
	/// and the first vector after that lying outside their plane. If all src vectors are coplanar,
	/// the plane normal is the third column on both sides. m = dstBasis·srcBasis⁻¹ is then checked
	/// against every pair.
	/// </summary>
	public static bool CanFindRSMatrix(Vector3[] src, Vector3[] dst, out Matrix4x4 m)
	{
		float eps = 0.001f;
		m = Matrix4x4.identity;
		if (src.Length != dst.Length || src.Length < 3)
		{
			return false;
		}
		int count = src.Length;
		int firstIndex = 0;
		int secondIndex = 0;
		int thirdIndex = 0;
		Vector3 firstDirection = src[firstIndex].normalized;
		Vector3 normal = Vector3.zero;
		for (int i = 1; i < count; i++)
		{
			if (firstIndex == secondIndex)
			{
				Vector3 direction = src[i].normalized;
				if (Vector3.Distance(firstDirection, direction) > eps && Vector3.Distance(-1f * firstDirection, direction) > eps)
				{
					secondIndex = i;
					thirdIndex = i;
					normal = Vector3.Cross(firstDirection, direction).normalized;
				}
			}
			else if (Mathf.Abs(Vector3.Dot(normal, src[i].normalized)) > eps)
			{
				thirdIndex = i;
				break;
			}
		}
		if (firstIndex == secondIndex)
		{
			return false;
		}
		Matrix4x4 srcBasis = Matrix4x4.identity;
		Matrix4x4 dstBasis = Matrix4x4.identity;
		srcBasis.SetColumn(0, src[firstIndex]);
		dstBasis.SetColumn(0, dst[firstIndex]);
		srcBasis.SetColumn(1, src[secondIndex]);
		dstBasis.SetColumn(1, dst[secondIndex]);
		if (secondIndex == thirdIndex)
		{
			srcBasis.SetColumn(2, normal);
			dstBasis.SetColumn(2, normal);
		}
		else
		{
			srcBasis.SetColumn(2, src[thirdIndex]);
			dstBasis.SetColumn(2, dst[thirdIndex]);
		}
		m = dstBasis * srcBasis.inverse;
		for (int j = 0; j < count; j++)
		{
			Vector3 mapped = m.MultiplyPoint3x4(src[j]);
			if (Vector3.Distance(dst[j], mapped) > eps)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True when m sends up onto a coordinate axis, with every component's magnitude within
	/// threshold of 0 or 1. A 90° turn about z gives (-1,0,0) and passes; a 45° turn gives 0.707
	/// components and fails.
	/// </summary>
	public static bool IsRightAngleTransform(Matrix4x4 m, float threshold = 0.001f)
	{
		Vector3 up = m.MultiplyVector(Vector3.up);
		for (int i = 0; i < 3; i++)
		{
			Vector3 axis = Vector3.zero;
			axis[i] = 1f;
			float dot = Mathf.Abs(Vector3.Dot(up, axis));
			if (dot > threshold && Mathf.Abs(dot - 1f) > threshold)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Only the min and max corners are transformed, so the result equals the transformed box when
	/// m maps axes onto axes, as scaling or 90° turns do.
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
		Vector3 down = Vector3.zero;
		down.y = -1f;
		Vector3 lhs = rMatrixA.MultiplyVector(down);
		Vector3 rhs = rMatrixB.MultiplyVector(down);
		return Mathf.Abs(Vector3.Dot(lhs, rhs) - 1f) < eps;
	}

	public static bool HasRightAngleFront(Matrix4x4 rMatrixA, Matrix4x4 rMatrixB, float eps = 0.001f)
	{
		Vector3 forward = Vector3.zero;
		forward.z = 1f;
		Vector3 lhs = rMatrixA.MultiplyVector(forward);
		Vector3 rhs = rMatrixB.MultiplyVector(forward);
		float dot = Vector3.Dot(lhs, rhs);
		if (Mathf.Abs(dot) < eps)
		{
			return true;
		}
		if (Mathf.Abs(Mathf.Abs(dot) - 1f) < eps)
		{
			return true;
		}
		return false;
	}

	public static Matrix4x4 GetNormalMatrixOfUpVector(Vector3 modelUp, Vector3 targetUp)
	{
		if (modelUp == targetUp)
		{
			return Matrix4x4.identity;
		}
		modelUp.Normalize();
		targetUp.Normalize();
		float angle = Vector3.Angle(modelUp, targetUp);
		Vector3 axis = Vector3.Cross(modelUp, targetUp);
		Vector3 rotationAxis = axis;
		// A cross product near zero means the vectors are nearly parallel or opposite and gives no
		// usable axis, so the world axis least aligned with both is taken instead. If even its
		// |dot| sum exceeds 0.05, FromToRotation is used. For (0,1,0) to (0,-1,0), x scores 0,
		// giving a 180° turn about x.
		if (Vector3Util.ManhattanDistance(rotationAxis, Vector3.zero) < 0.1)
		{
			float bestScore = 2f;
			for (int i = 0; i < 3; i++)
			{
				Vector3 worldAxis = Vector3.zero;
				worldAxis[i] = 1f;
				float score = Mathf.Abs(Vector3.Dot(worldAxis, modelUp)) + Mathf.Abs(Vector3.Dot(worldAxis, targetUp));
				if (score < bestScore)
				{
					rotationAxis = worldAxis;
					bestScore = score;
				}
			}
			if (bestScore > 0.05f)
			{
				Quaternion q = Quaternion.FromToRotation(modelUp, targetUp);
				return Matrix4x4.TRS(Vector3.zero, q, Vector3.one);
			}
			if (Vector3.Dot(axis, rotationAxis) < 0f)
			{
				angle *= -1f;
			}
			Quaternion q2 = Quaternion.AngleAxis(angle, rotationAxis);
			return Matrix4x4.TRS(Vector3.zero, q2, Vector3.one);
		}
		else
		{
			if (Vector3.Dot(axis, rotationAxis) < 0f)
			{
				angle *= -1f;
			}
			Quaternion rotation = Quaternion.AngleAxis(angle, rotationAxis);
			// A twist about targetUp follows. The local axis whose rotated image is most vertical
			// is turned toward world up projected onto the plane perpendicular to targetUp, and
			// the sign is taken from the cross product against targetUp.
			float upDot = Vector3.Dot(Vector3.up, targetUp);
			Vector3 projectedUp = Vector3.up - upDot * targetUp;
			Vector3 modelAxis = Vector3.zero;
			float bestDot = 0f;
			for (int j = 0; j < 3; j++)
			{
				Vector3 candidate = Vector3.zero;
				candidate[j] = 1f;
				float dot = Mathf.Abs(Vector3.Dot(Vector3.up, rotation * candidate));
				if (dot > bestDot)
				{
					bestDot = dot;
					modelAxis = candidate;
				}
			}
			modelAxis = rotation * modelAxis;
			angle = Vector3.Angle(modelAxis, projectedUp);
			axis = Vector3.Cross(modelAxis, projectedUp);
			if (Vector3.Dot(axis, targetUp) < 0f)
			{
				angle *= -1f;
			}
			rotation = Quaternion.AngleAxis(angle, targetUp) * rotation;
			return Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one);
		}
	}

	/// <summary>
	/// Sums absolute differences over all 16 entries rather than testing each one: with eps 0.001,
	/// two entries each off by 0.0006 total 0.0012 and fail.
	/// </summary>
	public static bool EqualsWithinEps(Matrix4x4 a, Matrix4x4 b, float eps)
	{
		float sum = 0f;
		for (int i = 0; i < 4; i++)
		{
			for (int j = 0; j < 4; j++)
			{
				sum += Mathf.Abs(a[i, j] - b[i, j]);
				if (sum > eps)
				{
					return false;
				}
			}
		}
		return true;
	}
}
