// Stand-in for the Parabox CSG library's CSG_Polygon (Parabox.CSG); plain: a convex planar polygon with its atlas index and colour code.
using System.Collections.Generic;

namespace Parabox.CSG
{
	public class CSG_Polygon
	{
		public List<CSG_Vertex> vertices;
		public CSG_Plane plane;
		// The texture atlas the polygon's uv map into; -1 for none.
		public int atlasIndex;
		// The LDraw colour code of the polygon's face.
		public int colorCode;
		// The polygon this one was split from, shared by all its pieces (the pieces of one polygon are coplanar and
		// meet edge to edge).
		public readonly object source;

		public CSG_Polygon(List<CSG_Vertex> vertices, CSG_Plane plane, int atlasIndex, int colorCode, object source)
		{
			this.vertices = vertices;
			this.plane = plane;
			this.atlasIndex = atlasIndex;
			this.colorCode = colorCode;
			this.source = source ?? this;
		}

		public CSG_Polygon Clone()
		{
			List<CSG_Vertex> copy = new List<CSG_Vertex>(vertices.Count);
			foreach (CSG_Vertex v in vertices)
				copy.Add(v.Clone());
			return new CSG_Polygon(copy, plane.Clone(), atlasIndex, colorCode, source);
		}

		// Turns the polygon over: the corners run the other way and each edge keeps its flag.
		public void Flip()
		{
			int n = vertices.Count;
			bool[] flags = new bool[n];
			for (int i = 0; i < n; i++)
				flags[i] = vertices[i].isStartOfSplitEdge;
			// Reversed, the edge i -> i+1 runs from i+1 to i, so its flag moves to vertex i+1.
			for (int i = 0; i < n; i++)
				vertices[(i + 1) % n].isStartOfSplitEdge = flags[i];
			vertices.Reverse();
			plane.Flip();
		}
	}
}
