// Stand-in for the Parabox CSG library's CSG_Node (Parabox.CSG); plain: a BSP tree of polygons for constructive solid geometry.
using System.Collections.Generic;

namespace Parabox.CSG
{
	// A solid as a BSP tree: each node holds the polygons on its plane; the front subtree sorts what lies in front
	// of the plane, the back subtree what lies behind. Behind a node with no back subtree is inside the solid, in
	// front of a node with no front subtree is outside. The walks use explicit stacks, so deep trees are fine.
	public class CSG_Node
	{
		public List<CSG_Polygon> polygons = new List<CSG_Polygon>();
		public CSG_Plane plane;
		public CSG_Node front;
		public CSG_Node back;

		public CSG_Node()
		{
		}

		public CSG_Node(List<CSG_Polygon> list)
		{
			Build(list);
		}

		public CSG_Node Clone()
		{
			CSG_Node root = new CSG_Node();
			Stack<KeyValuePair<CSG_Node, CSG_Node>> stack = new Stack<KeyValuePair<CSG_Node, CSG_Node>>();
			stack.Push(new KeyValuePair<CSG_Node, CSG_Node>(this, root));
			while (stack.Count > 0)
			{
				KeyValuePair<CSG_Node, CSG_Node> pair = stack.Pop();
				CSG_Node src = pair.Key;
				CSG_Node dst = pair.Value;
				dst.plane = src.plane == null ? null : src.plane.Clone();
				foreach (CSG_Polygon p in src.polygons)
					dst.polygons.Add(p.Clone());
				if (src.front != null)
				{
					dst.front = new CSG_Node();
					stack.Push(new KeyValuePair<CSG_Node, CSG_Node>(src.front, dst.front));
				}
				if (src.back != null)
				{
					dst.back = new CSG_Node();
					stack.Push(new KeyValuePair<CSG_Node, CSG_Node>(src.back, dst.back));
				}
			}
			return root;
		}

		// Solid becomes empty space and the other way round.
		public void Invert()
		{
			foreach (CSG_Node node in Nodes())
			{
				foreach (CSG_Polygon p in node.polygons)
					p.Flip();
				if (node.plane != null)
					node.plane.Flip();
				CSG_Node tmp = node.front;
				node.front = node.back;
				node.back = tmp;
			}
		}

		// The parts of list that lie outside this solid. A polygon on one of the tree's planes counts as outside,
		// unless coplanarFrontInside (it faces the way the plane does) or coplanarBackInside (it faces the other
		// way) says it counts as inside there; the usual rule is (false, true).
		public List<CSG_Polygon> ClipPolygons(List<CSG_Polygon> list, bool coplanarFrontInside, bool coplanarBackInside)
		{
			List<CSG_Polygon> result = new List<CSG_Polygon>();
			Stack<KeyValuePair<CSG_Node, List<CSG_Polygon>>> stack = new Stack<KeyValuePair<CSG_Node, List<CSG_Polygon>>>();
			stack.Push(new KeyValuePair<CSG_Node, List<CSG_Polygon>>(this, list));
			while (stack.Count > 0)
			{
				KeyValuePair<CSG_Node, List<CSG_Polygon>> pair = stack.Pop();
				CSG_Node node = pair.Key;
				if (node.plane == null)
				{
					result.AddRange(pair.Value);
					continue;
				}
				List<CSG_Polygon> f = new List<CSG_Polygon>();
				List<CSG_Polygon> b = new List<CSG_Polygon>();
				foreach (CSG_Polygon p in pair.Value)
					node.plane.SplitPolygon(p, coplanarFrontInside ? b : f, coplanarBackInside ? b : f, f, b);
				if (f.Count > 0)
				{
					if (node.front != null)
						stack.Push(new KeyValuePair<CSG_Node, List<CSG_Polygon>>(node.front, f));
					else
						result.AddRange(f);
				}
				// Behind a leaf is inside: those pieces are dropped.
				if (b.Count > 0 && node.back != null)
					stack.Push(new KeyValuePair<CSG_Node, List<CSG_Polygon>>(node.back, b));
			}
			return result;
		}

		// Removes from this tree's polygons the parts inside bsp.
		public void ClipTo(CSG_Node bsp, bool coplanarFrontInside, bool coplanarBackInside)
		{
			foreach (CSG_Node node in Nodes())
				node.polygons = bsp.ClipPolygons(node.polygons, coplanarFrontInside, coplanarBackInside);
		}

		public List<CSG_Polygon> AllPolygons()
		{
			List<CSG_Polygon> result = new List<CSG_Polygon>();
			foreach (CSG_Node node in Nodes())
				result.AddRange(node.polygons);
			return result;
		}

		// Adds the polygons to the tree; each node's plane is the plane of the first polygon that reached it.
		public void Build(List<CSG_Polygon> list)
		{
			Stack<KeyValuePair<CSG_Node, List<CSG_Polygon>>> stack = new Stack<KeyValuePair<CSG_Node, List<CSG_Polygon>>>();
			stack.Push(new KeyValuePair<CSG_Node, List<CSG_Polygon>>(this, list));
			while (stack.Count > 0)
			{
				KeyValuePair<CSG_Node, List<CSG_Polygon>> pair = stack.Pop();
				CSG_Node node = pair.Key;
				List<CSG_Polygon> polys = pair.Value;
				if (polys.Count == 0)
					continue;
				if (node.plane == null)
					node.plane = polys[0].plane.Clone();
				List<CSG_Polygon> f = new List<CSG_Polygon>();
				List<CSG_Polygon> b = new List<CSG_Polygon>();
				foreach (CSG_Polygon p in polys)
					node.plane.SplitPolygon(p, node.polygons, node.polygons, f, b);
				if (f.Count > 0)
				{
					if (node.front == null)
						node.front = new CSG_Node();
					stack.Push(new KeyValuePair<CSG_Node, List<CSG_Polygon>>(node.front, f));
				}
				if (b.Count > 0)
				{
					if (node.back == null)
						node.back = new CSG_Node();
					stack.Push(new KeyValuePair<CSG_Node, List<CSG_Polygon>>(node.back, b));
				}
			}
		}

		// Every node of the tree, this one first.
		List<CSG_Node> Nodes()
		{
			List<CSG_Node> nodes = new List<CSG_Node>();
			Stack<CSG_Node> stack = new Stack<CSG_Node>();
			stack.Push(this);
			while (stack.Count > 0)
			{
				CSG_Node node = stack.Pop();
				nodes.Add(node);
				if (node.front != null)
					stack.Push(node.front);
				if (node.back != null)
					stack.Push(node.back);
			}
			return nodes;
		}
	}
}
