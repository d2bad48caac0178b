using System.Collections.Generic;
using UnityEngine;
using Parabox.CSG;

namespace BL.CSG
{
	/// <summary>
	/// A solid for the boolean operations: a list of world-space polygons, facing outwards, with the
	/// colour code and atlas index of the faces they come from. The operations run on BSP trees built
	/// from copies, so their operands are left as they are (Invert is the one call that changes a root).
	/// Polygon edges flagged isStartOfSplitEdge are the outline candidates: the part's own outlines and
	/// the cuts the operations make.
	/// </summary>
	public class CSGRoot
	{
		/// <summary>
		/// Tolerance for matching edges to lines (outlines, cuts).
		/// </summary>
		public const float EpsEdge = 0.01f;

		private const int EmptyColorCode = 16;

		private List<CSG_Polygon> m_polygons;
		// The polygons that came with a texture coordinate from a UV-mapped face mesh; SetAtlasIndex marks them.
		private List<CSG_Polygon> m_uvPolygons;

		public CSGRoot(List<CSG_Polygon> polygons, bool clonePolygons)
		{
			if (clonePolygons)
			{
				m_polygons = ClonePolygons(polygons);
			}
			else
			{
				m_polygons = polygons;
			}
		}

		public List<CSG_Polygon> PolygonList
		{
			get
			{
				return m_polygons;
			}
		}

		public bool IsValid
		{
			get
			{
				return m_polygons != null && m_polygons.Count > 0;
			}
		}

		public CSGRoot Clone()
		{
			CSGRoot root = new CSGRoot(ClonePolygons(m_polygons), false);
			if (m_uvPolygons != null)
			{
				Dictionary<CSG_Polygon, CSG_Polygon> map = new Dictionary<CSG_Polygon, CSG_Polygon>();
				for (int i = 0; i < m_polygons.Count; i++)
				{
					map[m_polygons[i]] = root.m_polygons[i];
				}
				root.m_uvPolygons = new List<CSG_Polygon>();
				foreach (CSG_Polygon p in m_uvPolygons)
				{
					root.m_uvPolygons.Add(map[p]);
				}
			}
			return root;
		}

		/// <summary>
		/// Turns the solid inside out: every polygon faces the other way.
		/// </summary>
		public void Invert()
		{
			foreach (CSG_Polygon p in m_polygons)
			{
				p.Flip();
			}
		}

		public bool IsAtlasAndNonAtlasMixed()
		{
			bool hasAtlas = false;
			bool hasNonAtlas = false;
			foreach (CSG_Polygon p in m_polygons)
			{
				if (p.atlasIndex >= 0)
				{
					hasAtlas = true;
				}
				else
				{
					hasNonAtlas = true;
				}
			}
			return hasAtlas && hasNonAtlas;
		}

		/// <summary>
		/// Gives the polygons that CollectPolygons took from UV-mapped face meshes the atlas index; the
		/// others keep theirs (-1).
		/// </summary>
		public void SetAtlasIndex(int atlasIndex)
		{
			if (m_uvPolygons == null)
			{
				return;
			}
			foreach (CSG_Polygon p in m_uvPolygons)
			{
				p.atlasIndex = atlasIndex;
			}
		}

		///////////////////////////////////////////////////////////////////////////
		// Making solids

		/// <summary>
		/// The faces of the part in world space: its own meshes and, unless ownMeshOnly, those of its
		/// descendants that aren't tools (connectivity, punch, texture), plus the subtrees in
		/// carvingChildList. Faces turned over by inversion flags or a mirroring matrix are turned back
		/// to face outwards. A face without a colour of its own takes its part's colour code, inherited
		/// down from the part (16 stays 16). Triangle edges that lie along an outline of the collected
		/// meshes are flagged isStartOfSplitEdge.
		/// </summary>
		public static CSGRoot CollectPolygons(PEPart part, bool ownMeshOnly = false, List<PEPart> carvingChildList = null)
		{
			CSGRoot root = new CSGRoot(new List<CSG_Polygon>(), false);
			root.m_uvPolygons = new List<CSG_Polygon>();
			if (part == null || part.Model == null)
			{
				return root;
			}
			bool isInverted = part.IsInverted;
			for (PEPart ancestor = part.ParentPart; ancestor != null; ancestor = ancestor.ParentPart)
			{
				if (ancestor.IsInverted)
				{
					isInverted = !isInverted;
				}
			}
			Matrix4x4 matrix = part.GlobalTransformMatrix;
			List<MeshSource> sources = new List<MeshSource>();
			CollectMeshSources(part, matrix, isInverted, part.ColorCode, ! ownMeshOnly, sources);
			if (carvingChildList != null)
			{
				foreach (PEPart child in carvingChildList)
				{
					CollectMeshSources(child, matrix * child.TransformMatrix, isInverted != child.IsInverted,
						ChildColorCode(child, part.ColorCode), true, sources);
				}
			}

			EdgeAssinger outlines = new EdgeAssinger(EpsEdge);
			foreach (MeshSource source in sources)
			{
				Mesh edgeMesh = source.Part.Model.MeshEdge;
				if (edgeMesh == null)
				{
					continue;
				}
				Vector3[] vertices = edgeMesh.vertices;
				int[] indices = edgeMesh.GetIndices(0);
				for (int i = 0; i + 1 < indices.Length; i += 2)
				{
					outlines.AddEdge(source.Matrix.MultiplyPoint3x4(vertices[indices[i]]),
						source.Matrix.MultiplyPoint3x4(vertices[indices[i + 1]]));
				}
			}

			Dictionary<Color, int> colorCodes = new Dictionary<Color, int>();
			foreach (MeshSource source in sources)
			{
				bool flip = source.IsInverted != Matrix4x4Util.IsInverted(source.Matrix);
				Mesh faceMesh = source.Part.Model.MeshFace;
				if (faceMesh != null)
				{
					Vector2[] uv2 = faceMesh.uv2;
					bool hasUV = uv2 != null && uv2.Length == faceMesh.vertexCount;
					AddTriangles(root, faceMesh, source.Matrix, flip, hasUV ? uv2 : null, null, source.ColorCode,
						colorCodes, outlines);
				}
				Mesh colorMesh = source.Part.Model.MeshColor;
				if (colorMesh != null)
				{
					AddTriangles(root, colorMesh, source.Matrix, flip, null, colorMesh.colors, source.ColorCode,
						colorCodes, outlines);
				}
			}
			return root;
		}

		/// <summary>
		/// The part's box (its model's min and max under its world matrix).
		/// </summary>
		public static CSGRoot CreateBoundingBox(PEPart part, bool inverted = false, float margin = 0f)
		{
			return CreateBoundingBox(part.GlobalTransformMatrix, part.Model.MinPoint, part.Model.MaxPoint, inverted, margin);
		}

		/// <summary>
		/// The box from min to max, grown by margin on every side, placed by matrix. An inverted box is
		/// turned inside out: all space but the box is solid. Its faces have colour code 16, no atlas,
		/// and all their edges flagged. A side of no thickness gives no faces.
		/// </summary>
		public static CSGRoot CreateBoundingBox(Matrix4x4 matrix, Vector3 min, Vector3 max, bool inverted, float margin = 0f)
		{
			min -= margin * Vector3.one;
			max += margin * Vector3.one;
			Vector3[] corners = new Vector3[8];
			for (int i = 0; i < 8; i++)
			{
				Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
				corners[i] = matrix.MultiplyPoint3x4(corner);
			}
			// Corner indices of the faces -x, +x, -y, +y, -z, +z, each running so that Cross(b - a, c - a)
			// points out of the box.
			int[,] faces = new int[,] { { 0, 4, 6, 2 }, { 3, 7, 5, 1 }, { 0, 1, 5, 4 }, { 6, 7, 3, 2 }, { 0, 2, 3, 1 }, { 5, 7, 6, 4 } };
			bool reverse = inverted != Matrix4x4Util.IsInverted(matrix);
			List<CSG_Polygon> polygons = new List<CSG_Polygon>();
			for (int f = 0; f < 6; f++)
			{
				List<Vector3> points = new List<Vector3>();
				for (int k = 0; k < 4; k++)
				{
					points.Add(corners[faces[f, k]]);
				}
				if (reverse)
				{
					points.Reverse();
				}
				AddFace(polygons, points);
			}
			return new CSGRoot(polygons, false);
		}

		/// <summary>
		/// A prism in the frame of matrix (a rotation): bottomVertices is a convex outline lying on the
		/// plane where the subAxis coordinate is min[subAxis], and it is swept along subAxis to
		/// max[subAxis]. Faces as for CreateBoundingBox.
		/// </summary>
		public static CSGRoot CreateConvexBox(List<Vector3> bottomVertices, Matrix4x4 matrix, Vector3 min, Vector3 max,
			int mainAxis, int subAxis)
		{
			int n = bottomVertices.Count;
			List<Vector3> near = new List<Vector3>(n);
			List<Vector3> far = new List<Vector3>(n);
			Vector3 center = Vector3.zero;
			foreach (Vector3 v in bottomVertices)
			{
				Vector3 a = v;
				a[subAxis] = min[subAxis];
				Vector3 b = v;
				b[subAxis] = max[subAxis];
				near.Add(a);
				far.Add(b);
				center += a + b;
			}
			center /= 2 * n;
			List<List<Vector3>> faces = new List<List<Vector3>>();
			faces.Add(near);
			faces.Add(far);
			for (int i = 0; i < n; i++)
			{
				int j = (i + 1) % n;
				faces.Add(new List<Vector3> { near[i], near[j], far[j], far[i] });
			}
			bool mirrored = Matrix4x4Util.IsInverted(matrix);
			List<CSG_Polygon> polygons = new List<CSG_Polygon>();
			foreach (List<Vector3> face in faces)
			{
				// The prism is convex, so a face faces outwards when it faces away from the centre.
				CSG_Plane plane = CSG_Plane.FromPoints(face);
				if (plane == null)
				{
					continue;
				}
				bool reverse = Vector3.Dot(plane.Norm, center) > plane.W;
				if (mirrored)
				{
					reverse = ! reverse;
				}
				List<Vector3> points = new List<Vector3>(face.Count);
				foreach (Vector3 v in face)
				{
					points.Add(matrix.MultiplyPoint3x4(v));
				}
				if (reverse)
				{
					points.Reverse();
				}
				AddFace(polygons, points);
			}
			return new CSGRoot(polygons, false);
		}

		///////////////////////////////////////////////////////////////////////////
		// Operations: each gives a new root and leaves its operands as they are.

		/// <summary>
		/// a or b; a null operand counts as nothing.
		/// </summary>
		public static CSGRoot Union(CSGRoot a, CSGRoot b)
		{
			if (! IsSolid(a) || ! IsSolid(b))
			{
				return IsSolid(a) ? a.Clone() : (b != null ? b.Clone() : (a != null ? a.Clone() : null));
			}
			Solid sa = new Solid(a, false);
			Solid sb = new Solid(b, false);
			List<CSG_Polygon> pa = sb.Clip(ClonePolygons(a.m_polygons));
			List<CSG_Polygon> pb = sa.Clip(ClonePolygons(b.m_polygons));
			// b's faces lying on a's faces, facing the same way, go; a keeps its copy.
			pb = Flipped(sa.Clip(Flipped(pb)));
			pa.AddRange(pb);
			return Result(pa);
		}

		/// <summary>
		/// a but not b; null when a is null.
		/// </summary>
		public static CSGRoot Subtract(CSGRoot a, CSGRoot b)
		{
			if (a == null)
			{
				return null;
			}
			if (! IsSolid(a) || ! IsSolid(b))
			{
				return a.Clone();
			}
			Solid notA = new Solid(a, true);
			Solid sb = new Solid(b, false);
			List<CSG_Polygon> pa = sb.Clip(Flipped(ClonePolygons(a.m_polygons)));
			List<CSG_Polygon> pb = notA.Clip(ClonePolygons(b.m_polygons));
			pb = Flipped(notA.Clip(Flipped(pb)));
			pa.AddRange(pb);
			// Back the right way out: a's faces face outwards again, and b's faces inside a now face into
			// the hole they leave.
			return Result(Flipped(pa));
		}

		/// <summary>
		/// Both a and b; null when either is null.
		/// </summary>
		public static CSGRoot Intersect(CSGRoot a, CSGRoot b)
		{
			if (a == null || b == null)
			{
				return null;
			}
			if (! IsSolid(a) || ! IsSolid(b))
			{
				return new CSGRoot(new List<CSG_Polygon>(), false);
			}
			Solid notA = new Solid(a, true);
			Solid notB = new Solid(b, true);
			List<CSG_Polygon> pb = Flipped(notA.Clip(ClonePolygons(b.m_polygons)));
			List<CSG_Polygon> pa = notB.Clip(Flipped(ClonePolygons(a.m_polygons)));
			pb = notA.Clip(pb);
			pa.AddRange(pb);
			return Result(Flipped(pa));
		}

		/// <summary>
		/// Subtract(a, b), with intersection set to Intersect(a, b): the piece taken out (empty when b
		/// misses a). Null, and a null intersection, when a is null.
		/// </summary>
		public static CSGRoot SubtractWithIntersection(CSGRoot a, CSGRoot b, out CSGRoot intersection)
		{
			if (a == null)
			{
				intersection = null;
				return null;
			}
			if (! IsSolid(a) || ! IsSolid(b))
			{
				intersection = new CSGRoot(new List<CSG_Polygon>(), false);
				return a.Clone();
			}
			// Subtract and Intersect, sharing the trees and the piece of b's surface inside a.
			Solid notA = new Solid(a, true);
			Solid sb = new Solid(b, false);
			List<CSG_Polygon> inside = notA.Clip(Flipped(notA.Clip(ClonePolygons(b.m_polygons))));
			List<CSG_Polygon> rest = sb.Clip(Flipped(ClonePolygons(a.m_polygons)));
			sb.Invert();
			List<CSG_Polygon> common = sb.Clip(Flipped(ClonePolygons(a.m_polygons)));
			Flipped(rest);
			Flipped(common);
			common.AddRange(Flipped(ClonePolygons(inside)));
			rest.AddRange(inside);
			intersection = Result(common);
			return Result(rest);
		}

		/// <summary>
		/// The surface of a outside b, as an open surface: nothing of b is added. Faces of a lying on
		/// b's faces count as inside b (and go) when they face the same way as b's face and
		/// removeCoplanarFront, or face the other way and removeCoplanarBack; otherwise they stay. With
		/// keepInside the surface of a inside b is kept instead. When nothing of a is cut or removed, a
		/// itself comes back; null when a is null.
		/// </summary>
		public static CSGRoot Clip(CSGRoot a, CSGRoot b, bool removeCoplanarFront, bool removeCoplanarBack = false,
			bool keepInside = false)
		{
			if (a == null)
			{
				return null;
			}
			if (! IsSolid(b))
			{
				return keepInside ? new CSGRoot(new List<CSG_Polygon>(), false) : a;
			}
			Solid sb = new Solid(b, keepInside);
			List<CSG_Polygon> kept = sb.Clip(a.m_polygons, removeCoplanarFront, removeCoplanarBack);
			// Polygons that pass whole come back as the same objects.
			HashSet<CSG_Polygon> original = new HashSet<CSG_Polygon>(a.m_polygons);
			bool unchanged = kept.Count == a.m_polygons.Count;
			List<CSG_Polygon> polygons = new List<CSG_Polygon>(kept.Count);
			foreach (CSG_Polygon p in kept)
			{
				if (original.Contains(p))
				{
					polygons.Add(p.Clone());
				}
				else
				{
					unchanged = false;
					polygons.Add(p);
				}
			}
			if (unchanged)
			{
				return a;
			}
			return Result(polygons);
		}

		///////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// A root's BSP tree, or its complement's, for sorting other polygons against it. Its box saves
		/// the walk for polygons that lie clear of it: those are outside the solid (inside the
		/// complement).
		/// </summary>
		private class Solid
		{
			private CSG_Node m_tree;
			private bool m_isComplement;
			private Vector3 m_min;
			private Vector3 m_max;

			public Solid(CSGRoot root, bool complement)
			{
				m_tree = new CSG_Node(ClonePolygons(root.m_polygons));
				m_isComplement = complement;
				if (complement)
				{
					m_tree.Invert();
				}
				GetMinMax(root.m_polygons, out m_min, out m_max);
				Vector3 eps = CSG_Plane.Epsilon * Vector3.one;
				m_min -= eps;
				m_max += eps;
			}

			/// <summary>
			/// Turns the solid into its complement, and back.
			/// </summary>
			public void Invert()
			{
				m_tree.Invert();
				m_isComplement = ! m_isComplement;
			}

			/// <summary>
			/// The parts of polygons outside the solid, by the usual rule for faces on its faces (those
			/// facing the same way stay, the others go).
			/// </summary>
			public List<CSG_Polygon> Clip(List<CSG_Polygon> polygons)
			{
				return Clip(polygons, false, true);
			}

			public List<CSG_Polygon> Clip(List<CSG_Polygon> polygons, bool coplanarFrontInside, bool coplanarBackInside)
			{
				List<CSG_Polygon> near = new List<CSG_Polygon>();
				List<CSG_Polygon> result = new List<CSG_Polygon>();
				foreach (CSG_Polygon p in polygons)
				{
					Vector3 min, max;
					GetMinMax(p, out min, out max);
					if (min.x > m_max.x || min.y > m_max.y || min.z > m_max.z
						|| max.x < m_min.x || max.y < m_min.y || max.z < m_min.z)
					{
						if (! m_isComplement)
						{
							result.Add(p);
						}
					}
					else
					{
						near.Add(p);
					}
				}
				result.AddRange(m_tree.ClipPolygons(near, coplanarFrontInside, coplanarBackInside));
				return result;
			}
		}

		private static void GetMinMax(CSG_Polygon polygon, out Vector3 min, out Vector3 max)
		{
			min = polygon.vertices[0].Pos;
			max = min;
			foreach (CSG_Vertex v in polygon.vertices)
			{
				min = Vector3.Min(min, v.Pos);
				max = Vector3.Max(max, v.Pos);
			}
		}

		private static void GetMinMax(List<CSG_Polygon> polygons, out Vector3 min, out Vector3 max)
		{
			GetMinMax(polygons[0], out min, out max);
			foreach (CSG_Polygon p in polygons)
			{
				Vector3 pMin, pMax;
				GetMinMax(p, out pMin, out pMax);
				min = Vector3.Min(min, pMin);
				max = Vector3.Max(max, pMax);
			}
		}

		private static List<CSG_Polygon> Flipped(List<CSG_Polygon> polygons)
		{
			foreach (CSG_Polygon p in polygons)
			{
				p.Flip();
			}
			return polygons;
		}

		private class MeshSource
		{
			public PEPart Part;
			public Matrix4x4 Matrix;
			public bool IsInverted;
			public int ColorCode;
		}

		private static int ChildColorCode(PEPart child, int parentColorCode)
		{
			return child.ColorCode != EmptyColorCode ? child.ColorCode : parentColorCode;
		}

		private static void CollectMeshSources(PEPart part, Matrix4x4 matrix, bool isInverted, int colorCode,
			bool withChildren, List<MeshSource> sources)
		{
			MeshSource source = new MeshSource();
			source.Part = part;
			source.Matrix = matrix;
			source.IsInverted = isInverted;
			source.ColorCode = colorCode;
			sources.Add(source);
			if (! withChildren)
			{
				return;
			}
			foreach (PEPart child in part.Model.ChildList)
			{
				if (child.Model == null || child.Model.IsTool)
				{
					continue;
				}
				CollectMeshSources(child, matrix * child.TransformMatrix, isInverted != child.IsInverted,
					ChildColorCode(child, colorCode), true, sources);
			}
		}

		/// <summary>
		/// One polygon a triangle of the mesh; uv2 (face meshes of a UV-mapped model) gives the texture
		/// coordinates and marks the polygons for SetAtlasIndex; colors (colour meshes) give the colour
		/// codes.
		/// </summary>
		private static void AddTriangles(CSGRoot root, Mesh mesh, Matrix4x4 matrix, bool flip, Vector2[] uv2, Color[] colors,
			int partColorCode, Dictionary<Color, int> colorCodes, EdgeAssinger outlines)
		{
			Vector3[] vertices = mesh.vertices;
			Vector3[] world = new Vector3[vertices.Length];
			for (int i = 0; i < vertices.Length; i++)
			{
				world[i] = matrix.MultiplyPoint3x4(vertices[i]);
			}
			int[] triangles = mesh.triangles;
			for (int t = 0; t + 2 < triangles.Length; t += 3)
			{
				int[] corner = flip ? new int[] { triangles[t], triangles[t + 2], triangles[t + 1] }
									: new int[] { triangles[t], triangles[t + 1], triangles[t + 2] };
				List<Vector3> points = new List<Vector3> { world[corner[0]], world[corner[1]], world[corner[2]] };
				CSG_Plane plane = CSG_Plane.FromPoints(points);
				if (plane == null)
				{
					continue;
				}
				List<CSG_Vertex> polygonVertices = new List<CSG_Vertex>(3);
				for (int k = 0; k < 3; k++)
				{
					Vector2 uv = uv2 != null ? uv2[corner[k]] : BLPartEditor.InvalidUV;
					polygonVertices.Add(new CSG_Vertex(points[k], uv, outlines.IsEdge(points[k], points[(k + 1) % 3])));
				}
				int colorCode = partColorCode;
				if (colors != null && corner[0] < colors.Length)
				{
					Color color = colors[corner[0]];
					int code;
					if (! colorCodes.TryGetValue(color, out code))
					{
						code = ColorLibrary.Instance.GetLDrawCodeForColor(color);
						colorCodes.Add(color, code);
					}
					// 16, and a colour the library doesn't know (-1), leave the part's code.
					if (code >= 0 && code != EmptyColorCode)
					{
						colorCode = code;
					}
				}
				CSG_Polygon polygon = new CSG_Polygon(polygonVertices, plane, -1, colorCode, null);
				root.m_polygons.Add(polygon);
				if (uv2 != null)
				{
					root.m_uvPolygons.Add(polygon);
				}
			}
		}

		/// <summary>
		/// A face of a made solid: colour code 16, no atlas, every edge flagged.
		/// </summary>
		private static void AddFace(List<CSG_Polygon> polygons, List<Vector3> points)
		{
			CSG_Plane plane = CSG_Plane.FromPoints(points);
			if (plane == null)
			{
				return;
			}
			List<CSG_Vertex> vertices = new List<CSG_Vertex>(points.Count);
			foreach (Vector3 p in points)
			{
				vertices.Add(new CSG_Vertex(p, BLPartEditor.InvalidUV, true));
			}
			polygons.Add(new CSG_Polygon(vertices, plane, -1, EmptyColorCode, null));
		}

		private static bool IsSolid(CSGRoot root)
		{
			return root != null && root.IsValid;
		}

		private static List<CSG_Polygon> ClonePolygons(List<CSG_Polygon> polygons)
		{
			List<CSG_Polygon> copy = new List<CSG_Polygon>(polygons.Count);
			foreach (CSG_Polygon p in polygons)
			{
				copy.Add(p.Clone());
			}
			return copy;
		}

		private static CSGRoot Result(List<CSG_Polygon> polygons)
		{
			ClearInnerCuts(polygons);
			return new CSGRoot(polygons, false);
		}

		/// <summary>
		/// A split flags the cut on both pieces. Where two pieces of one source polygon are both kept,
		/// the cut between them runs inside a face and is no outline: the flag is cleared there. An edge
		/// that only partly runs along other pieces is divided at the ends of those stretches, so that
		/// only the open stretches keep the flag.
		/// </summary>
		private static void ClearInnerCuts(List<CSG_Polygon> polygons)
		{
			Dictionary<object, List<CSG_Polygon>> pieces = new Dictionary<object, List<CSG_Polygon>>();
			foreach (CSG_Polygon p in polygons)
			{
				List<CSG_Polygon> list;
				if (! pieces.TryGetValue(p.source, out list))
				{
					list = new List<CSG_Polygon>();
					pieces.Add(p.source, list);
				}
				list.Add(p);
			}
			float eps = CSG_Plane.Epsilon;
			foreach (List<CSG_Polygon> group in pieces.Values)
			{
				if (group.Count < 2)
				{
					continue;
				}
				foreach (CSG_Polygon p in group)
				{
					for (int i = 0; i < p.vertices.Count; i++)
					{
						CSG_Vertex a = p.vertices[i];
						if (! a.isStartOfSplitEdge)
						{
							continue;
						}
						CSG_Vertex b = p.vertices[(i + 1) % p.vertices.Count];
						Vector3 dir = b.Pos - a.Pos;
						float length = dir.magnitude;
						if (length < eps)
						{
							continue;
						}
						dir /= length;
						// Stretches [from, to] of this edge, as distances from a, that other pieces run along
						// the other way.
						List<Vector2> covered = new List<Vector2>();
						foreach (CSG_Polygon q in group)
						{
							if (q == p)
							{
								continue;
							}
							for (int k = 0; k < q.vertices.Count; k++)
							{
								Vector3 c = q.vertices[k].Pos;
								Vector3 d = q.vertices[(k + 1) % q.vertices.Count].Pos;
								float tc = Vector3.Dot(c - a.Pos, dir);
								float td = Vector3.Dot(d - a.Pos, dir);
								if (td >= tc)
								{
									continue;
								}
								if ((c - a.Pos - tc * dir).magnitude > eps || (d - a.Pos - td * dir).magnitude > eps)
								{
									continue;
								}
								float from = Mathf.Max(td, 0f);
								float to = Mathf.Min(tc, length);
								if (to - from > eps)
								{
									covered.Add(new Vector2(from, to));
								}
							}
						}
						if (covered.Count == 0)
						{
							continue;
						}
						covered.Sort((x, y) => x.x.CompareTo(y.x));
						// The edge as alternating stretches: open ones keep the flag, covered ones lose it.
						List<float> cuts = new List<float>();
						List<bool> open = new List<bool>();
						float at = 0f;
						foreach (Vector2 s in covered)
						{
							if (s.y <= at + eps)
							{
								continue;
							}
							if (s.x > at + eps)
							{
								cuts.Add(at);
								open.Add(true);
								at = s.x;
							}
							if (open.Count == 0 || open[open.Count - 1])
							{
								cuts.Add(at);
								open.Add(false);
							}
							at = s.y;
						}
						if (at < length - eps)
						{
							cuts.Add(at);
							open.Add(true);
						}
						a.isStartOfSplitEdge = open[0];
						List<CSG_Vertex> inserted = new List<CSG_Vertex>();
						for (int s = 1; s < cuts.Count; s++)
						{
							CSG_Vertex v = a.Interpolate(b, cuts[s] / length);
							v.isStartOfSplitEdge = open[s];
							inserted.Add(v);
						}
						p.vertices.InsertRange(i + 1, inserted);
						i += inserted.Count;
					}
				}
			}
		}
	}
}
