// Stand-in for the Unity engine's built-in primitive meshes (UnityEngine, internal): a unit cube, a sphere of diameter 1 and a cylinder of diameter 1 and height 2, front faces outwards.
using System.Collections.Generic;

namespace UnityEngine
{
	internal static class PrimitiveMeshes
	{
		internal static Mesh Create(PrimitiveType type)
		{
			List<Vector3> v = new List<Vector3>();
			List<int> t = new List<int>();
			switch (type)
			{
				case PrimitiveType.Cube:
					Cube(v, t);
					break;
				case PrimitiveType.Sphere:
					Sphere(v, t, 24, 16);
					break;
				// Every value but Cube and Sphere gets the cylinder; the engine also builds
				// Capsule, Plane and Quad shapes, which this stub's enum lacks.
				default:
					Cylinder(v, t, 20);
					break;
			}
			Mesh mesh = new Mesh();
			mesh.name = type.ToString();
			// Only positions, triangles and computed normals are set, whereas the engine's
			// built-in primitives also carry UVs.
			mesh.vertices = v.ToArray();
			mesh.triangles = t.ToArray();
			mesh.RecalculateNormals();
			return mesh;
		}

		// A quad seen from outside, its corners clockwise.
		static void Quad(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			int i = v.Count;
			v.Add(a);
			v.Add(b);
			v.Add(c);
			v.Add(d);
			t.AddRange(new int[] { i, i + 1, i + 2, i, i + 2, i + 3 });
		}

		static void Cube(List<Vector3> v, List<int> t)
		{
			float h = 0.5f;
			Vector3[] p =
			{
				new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(-h, h, -h),
				new Vector3(-h, -h, h), new Vector3(h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h)
			};
			Quad(v, t, p[0], p[3], p[2], p[1]); // -z
			Quad(v, t, p[5], p[6], p[7], p[4]); // +z
			Quad(v, t, p[4], p[7], p[3], p[0]); // -x
			Quad(v, t, p[1], p[2], p[6], p[5]); // +x
			Quad(v, t, p[3], p[7], p[6], p[2]); // +y
			Quad(v, t, p[4], p[0], p[1], p[5]); // -y
			FixWinding(v, t, Vector3.zero);
		}

		static void Sphere(List<Vector3> v, List<int> t, int slices, int stacks)
		{
			for (int j = 0; j <= stacks; j++)
			{
				float lat = Mathf.PI * j / stacks;
				for (int i = 0; i <= slices; i++)
				{
					float lon = 2f * Mathf.PI * i / slices;
					v.Add(new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon)) * 0.5f);
				}
			}
			for (int j = 0; j < stacks; j++)
			{
				for (int i = 0; i < slices; i++)
				{
					int a = j * (slices + 1) + i;
					int b = a + slices + 1;
					t.AddRange(new int[] { a, a + 1, b, a + 1, b + 1, b });
				}
			}
			FixWinding(v, t, Vector3.zero);
		}

		static void Cylinder(List<Vector3> v, List<int> t, int slices)
		{
			for (int i = 0; i < slices; i++)
			{
				float a0 = 2f * Mathf.PI * i / slices;
				float a1 = 2f * Mathf.PI * (i + 1) / slices;
				Vector3 p0 = new Vector3(Mathf.Cos(a0) * 0.5f, 0f, Mathf.Sin(a0) * 0.5f);
				Vector3 p1 = new Vector3(Mathf.Cos(a1) * 0.5f, 0f, Mathf.Sin(a1) * 0.5f);
				Vector3 up = new Vector3(0f, 1f, 0f);
				Quad(v, t, p0 - up, p0 + up, p1 + up, p1 - up);
				int c = v.Count;
				v.Add(up);
				v.Add(p0 + up);
				v.Add(p1 + up);
				t.AddRange(new int[] { c, c + 1, c + 2 });
				c = v.Count;
				v.Add(-up);
				v.Add(p1 - up);
				v.Add(p0 - up);
				t.AddRange(new int[] { c, c + 1, c + 2 });
			}
			FixWinding(v, t, Vector3.zero);
		}

		// Turns every triangle of a convex shape so its front face looks away from the centre.
		static void FixWinding(List<Vector3> v, List<int> t, Vector3 centre)
		{
			for (int i = 0; i + 2 < t.Count; i += 3)
			{
				Vector3 a = v[t[i]];
				Vector3 b = v[t[i + 1]];
				Vector3 c = v[t[i + 2]];
				Vector3 n = Vector3.Cross(b - a, c - a);
				if (Vector3.Dot(n, (a + b + c) / 3f - centre) < 0f)
				{
					int tmp = t[i + 1];
					t[i + 1] = t[i + 2];
					t[i + 2] = tmp;
				}
			}
		}
	}
}
