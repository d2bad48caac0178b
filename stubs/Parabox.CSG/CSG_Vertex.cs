// Stand-in for the Parabox CSG library's CSG_Vertex (Parabox.CSG); plain: a polygon corner with its texture coordinate.
using UnityEngine;

namespace Parabox.CSG
{
	public class CSG_Vertex
	{
		public Vector3 Pos;
		public Vector2 uv;
		// The edge from this vertex to the next one of its polygon is an outline candidate: an outline of the
		// source, or a cut made by a split.
		public bool isStartOfSplitEdge;

		public CSG_Vertex(Vector3 pos, Vector2 uv, bool isStartOfSplitEdge)
		{
			Pos = pos;
			this.uv = uv;
			this.isStartOfSplitEdge = isStartOfSplitEdge;
		}

		public CSG_Vertex Clone()
		{
			return new CSG_Vertex(Pos, uv, isStartOfSplitEdge);
		}

		// The point at t along the way to other; it lies on this vertex's edge, so it keeps this vertex's flag.
		public CSG_Vertex Interpolate(CSG_Vertex other, float t)
		{
			return new CSG_Vertex(Pos + (other.Pos - Pos) * t, uv + (other.uv - uv) * t, isStartOfSplitEdge);
		}
	}
}
