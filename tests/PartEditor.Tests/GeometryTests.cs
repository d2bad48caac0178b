/*
 * Checks the editor's geometry helpers against cases worked by hand: the segment crossing test on
 * crossing, parallel, collinear and apart segments, and the matrix helpers that split a transform
 * into translation, rotation and scale, detect a mirroring scale, and rotate about an axis. Inputs
 * come from plain vectors or Unity's Matrix4x4.TRS, so results can be compared with what went in.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static Editor;

public class GeometryTests
{
	[Fact]
	public void Edge2dCrossingSegmentsIntersectButParallelAndCollinearOnesDoNot()
	{
		var a = new Edge2d(new Vector2(0f, 0f), new Vector2(2f, 2f));
		Assert.True(Edge2d.isIntersecting(a, new Edge2d(new Vector2(0f, 2f), new Vector2(2f, 0f))));
		// (1,0)-(3,2) lies on y = x - 1, parallel to a's line y = x, so they never meet.
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(1f, 0f), new Vector2(3f, 2f))));
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(1f, 1f), new Vector2(3f, 3f))));
		// This segment's line, y = 3 - x, meets a's line at (1.5, 1.5), but that point is outside
		// x 3 to 4, so the segments do not intersect.
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(3f, 0f), new Vector2(4f, -1f))));
		// Collinear and apart, with coordinates that floats round.
		Assert.False(Edge2d.isIntersecting(new Edge2d(new Vector2(0f, 0f), new Vector2(0.1f, 0.3f)), new Edge2d(new Vector2(0.3f, 0.9f), new Vector2(0.8f, 2.4f))));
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
		// q and -q are the same rotation, so rotations are compared by where they send two axes,
		// not by their components.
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
}
