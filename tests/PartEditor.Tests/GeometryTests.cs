using UnityEngine;
using Xunit;

public class GeometryTests
{
	[Fact]
	public void Edge2dCrossingSegmentsIntersectButParallelAndCollinearOnesDoNot()
	{
		var a = new Edge2d(new Vector2(0f, 0f), new Vector2(2f, 2f));
		Assert.True(Edge2d.isIntersecting(a, new Edge2d(new Vector2(0f, 2f), new Vector2(2f, 0f))));
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(1f, 0f), new Vector2(3f, 2f))));
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(1f, 1f), new Vector2(3f, 3f))));
		Assert.False(Edge2d.isIntersecting(a, new Edge2d(new Vector2(3f, 0f), new Vector2(4f, -1f))));
	}
}
