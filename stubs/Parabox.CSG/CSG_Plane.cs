// Stand-in for the Parabox CSG library's CSG_Plane (Parabox.CSG); plain: an oriented plane that sorts and splits polygons.
using System.Collections.Generic;
using UnityEngine;

namespace Parabox.CSG
{
	public class CSG_Plane
	{
		// How far a point may lie from the plane and still count as on it.
		public const float Epsilon = 1e-3f;

		const int Coplanar = 0;
		const int Front = 1;
		const int Back = 2;
		const int Spanning = 3;

		// Unit normal; the plane is the set of points p with Dot(Norm, p) == W.
		public Vector3 Norm;
		public float W;

		public CSG_Plane(Vector3 norm, float w)
		{
			Norm = norm;
			W = w;
		}

		// The plane through a polygon's corners (Newell's normal, so any planar polygon works), facing the way the
		// corners turn by the engine's rule (Cross(b - a, c - a)); null when they span no area.
		public static CSG_Plane FromPoints(IList<Vector3> points)
		{
			int n = points.Count;
			Vector3 center = Vector3.zero;
			for (int i = 0; i < n; i++)
				center += points[i];
			center /= n;
			Vector3 normal = Vector3.zero;
			for (int i = 0; i < n; i++)
				normal += Vector3.Cross(points[i] - center, points[(i + 1) % n] - center);
			float length = normal.magnitude;
			if (length < 1e-6f)
				return null;
			normal /= length;
			return new CSG_Plane(normal, Vector3.Dot(normal, center));
		}

		public CSG_Plane Clone()
		{
			return new CSG_Plane(Norm, W);
		}

		public void Flip()
		{
			Norm = -Norm;
			W = -W;
		}

		// Puts polygon into one of the four lists, or splits it in two, a piece into front and a piece into back.
		// Coplanar polygons go to coplanarFront when they face the same way as this plane, else to coplanarBack.
		// In a piece, an edge along this plane (the cut) is flagged isStartOfSplitEdge; the other edges keep the
		// flag of the source edge they lie on.
		public void SplitPolygon(CSG_Polygon polygon, List<CSG_Polygon> coplanarFront, List<CSG_Polygon> coplanarBack,
			List<CSG_Polygon> front, List<CSG_Polygon> back)
		{
			List<CSG_Vertex> vertices = polygon.vertices;
			int n = vertices.Count;
			int polygonType = 0;
			for (int i = 0; i < n; i++)
				polygonType |= TypeOf(vertices[i].Pos);
			switch (polygonType)
			{
				case Coplanar:
					if (Vector3.Dot(Norm, polygon.plane.Norm) > 0f)
						coplanarFront.Add(polygon);
					else
						coplanarBack.Add(polygon);
					break;
				case Front:
					front.Add(polygon);
					break;
				case Back:
					back.Add(polygon);
					break;
				default:
					int[] types = new int[n];
					for (int i = 0; i < n; i++)
						types[i] = TypeOf(vertices[i].Pos);
					List<CSG_Vertex> f = new List<CSG_Vertex>();
					List<CSG_Vertex> b = new List<CSG_Vertex>();
					for (int i = 0; i < n; i++)
					{
						int j = (i + 1) % n;
						int ti = types[i];
						int tj = types[j];
						CSG_Vertex vi = vertices[i];
						CSG_Vertex vj = vertices[j];
						if (ti != Back)
						{
							CSG_Vertex v = vi.Clone();
							// An on-plane corner whose edge goes on behind: in the front piece its next edge is the cut.
							if (ti == Coplanar && tj == Back)
								v.isStartOfSplitEdge = true;
							f.Add(v);
						}
						if (ti != Front)
						{
							CSG_Vertex v = vi.Clone();
							if (ti == Coplanar && tj == Front)
								v.isStartOfSplitEdge = true;
							b.Add(v);
						}
						if ((ti | tj) == Spanning)
						{
							float t = (W - Vector3.Dot(Norm, vi.Pos)) / Vector3.Dot(Norm, vj.Pos - vi.Pos);
							CSG_Vertex v = vi.Interpolate(vj, t);
							// Where the edge leaves a side, that side's piece goes on along the cut.
							CSG_Vertex vf = v.Clone();
							if (ti == Front)
								vf.isStartOfSplitEdge = true;
							f.Add(vf);
							CSG_Vertex vb = v;
							if (ti == Back)
								vb.isStartOfSplitEdge = true;
							b.Add(vb);
						}
					}
					if (f.Count >= 3)
						front.Add(new CSG_Polygon(f, polygon.plane.Clone(), polygon.atlasIndex, polygon.colorCode, polygon.source));
					if (b.Count >= 3)
						back.Add(new CSG_Polygon(b, polygon.plane.Clone(), polygon.atlasIndex, polygon.colorCode, polygon.source));
					break;
			}
		}

		int TypeOf(Vector3 point)
		{
			float t = Norm.x * point.x + Norm.y * point.y + Norm.z * point.z - W;
			return t < -Epsilon ? Back : (t > Epsilon ? Front : Coplanar);
		}
	}
}
