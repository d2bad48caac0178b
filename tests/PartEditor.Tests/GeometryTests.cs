using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class GeometryTests
{
	static void Near(Vector3 expected, Vector3 actual, float eps = 1e-3f)
	{
		Assert.True((expected - actual).magnitude < eps, "expected " + expected.ToString("F4") + " but got " + actual.ToString("F4"));
	}

	[Fact]
	public void Edge2dCrossingSegmentsIntersectButParallelAndCollinearOnesDoNot()
	{
		var a = new Edge2d(new Vector2(0f, 0f), new Vector2(2f, 2f));
		Assert.True(Edge2d.isIntersecting(a, new Edge2d(new Vector2(0f, 2f), new Vector2(2f, 0f))));
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(1f, 0f), new Vector2(3f, 2f))));
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(1f, 1f), new Vector2(3f, 3f))));
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(3f, 0f), new Vector2(4f, -1f))));
	}

	[Fact]
	public void GetTRSTakesAComposedTransformApartAgain()
	{
		Vector3 t = new Vector3(10f, -24f, 5f);
		Quaternion r = Quaternion.Euler(30f, 45f, 60f);
		Vector3 s = new Vector3(2f, 0.5f, 3f);
		Matrix4x4 m = Matrix4x4.TRS(t, r, s);

		Assert.True(Matrix4x4Util.GetTRS(m, out Vector3 t2, out Quaternion r2, out Vector3 s2));
		Near(t, t2);
		Near(s, s2);
		Near(r * Vector3.forward, r2 * Vector3.forward);
		Near(r * Vector3.up, r2 * Vector3.up);
		Assert.True(Matrix4x4Util.EqualsWithinEps(m, Matrix4x4.TRS(t2, r2, s2), 1e-3f));

		// A projective bottom row is not a transform the editor can take apart.
		m.m30 = 1f;
		Assert.False(Matrix4x4Util.GetTRS(m, out t2, out r2, out s2));
	}

	[Fact]
	public void MirroringIsSeenAndRotationKeepsTheTranslation()
	{
		Matrix4x4 m = Matrix4x4.TRS(new Vector3(1f, 2f, 3f), Quaternion.identity, new Vector3(-1f, 1f, 1f));
		Assert.True(Matrix4x4Util.IsInverted(m));
		Assert.False(Matrix4x4Util.IsInverted(Matrix4x4.TRS(Vector3.one, Quaternion.Euler(0f, 90f, 0f), Vector3.one)));

		Matrix4x4 rotated = Matrix4x4Util.rotate(Matrix4x4.TRS(new Vector3(5f, 0f, 0f), Quaternion.identity, Vector3.one), Vector3.up, 90f);
		Near(new Vector3(5f, 0f, 0f), rotated.GetColumn(3));
		Near(new Vector3(0f, 0f, -1f), rotated.MultiplyVector(Vector3.right));
	}

	[Fact]
	public void RoundSnapsEachAxisToItsUnitAndLeavesAZeroUnitAlone()
	{
		Near(new Vector3(30f, 8f, -10f), new Vector3(33f, 5f, -14f).Round(new Vector3(10f, 8f, 10f)));
		Near(new Vector3(33f, 8f, -10f), new Vector3(33f, 5f, -14f).Round(new Vector3(0f, 8f, 10f)));
	}

	[Fact]
	public void TransformedBoundsVerticesAreCleanedOfFloatNoise()
	{
		Vector3[] corners = Vector3Util.BoundsVerticesFromMinMax(Vector3.zero, new Vector3(1f, 2f, 3f));
		Assert.Equal(8, corners.Length);
		Vector3[] moved = corners.CreateTransformedArray(Matrix4x4.TRS(new Vector3(19.9999981f, 0.0000012f, 0f), Quaternion.identity, Vector3.one), 1e-5f);
		Vector3Util.GetMinMaxPoint(moved, out Vector3 min, out Vector3 max);
		Assert.Equal(new Vector3(20f, 0f, 0f).ToString("R"), min.ToString("R"));
		Assert.Equal(new Vector3(21f, 2f, 3f).ToString("R"), max.ToString("R"));
		Assert.True(Vector3Util.IsBoundsIntersecting(min, max, max, max + Vector3.one));
		Assert.False(Vector3Util.IsBoundsIntersecting(min, max, max + Vector3.one, max + 2f * Vector3.one));
	}
}
