/*
 * Turns mesh edges into outline segments. AddEdge tags each edge with its face normal and part and
 * files it under a Line from the NearHashSet, so edges whose Line keys are near share one Line.
 * GenerateOutlines then sweeps each line's sorted edges, tests each span between breakpoints with
 * IsOutline and appends merged segments to per-part vertex and index lists.
 * GenerateOutlinesWithRemovingDuplication collects everything into one list pair and welds
 * coincident vertices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OutlineGenerator
{
	public OutlineGenerator(float eps)
	{
		this.m_eps = eps;
		// eps·√3 is the diagonal of a cube with sides of eps; it serves as the tolerance on line
		// parameters, about 0.00173 for eps 0.001.
		this.m_eps3 = Mathf.Sqrt(3f * eps * eps);
		this.m_lineSet = new NearHashSet<Line>(eps);
	}

	/// <summary>
	/// Clamped to [0,1]. A higher value makes IsOutline accept gentler folds, and at 1 every scored
	/// span passes.
	/// </summary>
	public float Sensitivity
	{
		get
		{
			return this.m_sensitivity;
		}
		set
		{
			this.m_sensitivity = value;
			if (this.m_sensitivity < MinSensitivity)
			{
				this.m_sensitivity = MinSensitivity;
				return;
			}
			if (this.m_sensitivity > MaxSensitivity)
			{
				this.m_sensitivity = MaxSensitivity;
			}
		}
	}

	public void SetEps(float eps)
	{
		this.m_eps = eps;
		this.m_eps3 = Mathf.Sqrt(3f * eps * eps);
		this.m_lineSet.SetEps(eps);
	}

	public void Clear()
	{
		this.m_lineSet.Clear();
	}

	/// <summary>
	/// A null part is replaced by the s_nullPart sentinel so that it can key the per-part
	/// dictionaries. m_lineSet.Add hands back an already stored near-equal Line when one exists,
	/// and the edge is added to that Line.
	/// </summary>
	public void AddEdge(Vector3 v0, Vector3 v1, Vector3 faceNormal, PEPart part)
	{
		OutlineGenerator.OutlineEdge outlineEdge = new OutlineGenerator.OutlineEdge(v0, v1, faceNormal, this.m_eps);
		if (part == null)
		{
			outlineEdge.Part = OutlineGenerator.s_nullPart;
		}
		else
		{
			outlineEdge.Part = part;
		}
		Line line = new Line(outlineEdge);
		line = this.m_lineSet.Add(line);
		line.Add(outlineEdge);
	}

	public void GenerateOutlines(Dictionary<PEPart, List<Vector3>> partToVertexList, Dictionary<PEPart, List<int>> partToIndexList)
	{
		foreach (Line line in this.m_lineSet.GetHashSet())
		{
			line.SetEps3(this.m_eps3);
			line.Sort();
			// linkedList holds the edges covering the sweep position in ascending end order. The
			// current span runs from startParam to endParam, the earliest end among them, and is
			// credited to part.
			LinkedList<OutlineGenerator.OutlineEdge> linkedList = new LinkedList<OutlineGenerator.OutlineEdge>();
			float startParam = line.EdgeList[0].LineParameters[0];
			Vector3 startVertex = line.EdgeList[0].Vertices[0];
			PEPart part = (line.EdgeList[0] as OutlineGenerator.OutlineEdge).Part;
			float endParam = line.EdgeList[0].LineParameters[1];
			Vector3 endVertex = line.EdgeList[0].Vertices[1];
			List<OutlineGenerator.ParamVertex> outlines = new List<OutlineGenerator.ParamVertex>();
			foreach (EdgeBase edgeBase in line.EdgeList)
			{
				OutlineGenerator.OutlineEdge outlineEdge = edgeBase as OutlineGenerator.OutlineEdge;
				// A start beyond startParam + m_eps3 is a new breakpoint; edges starting at the
				// same place only join the list.
				if (outlineEdge.LineParameters[0] > startParam + this.m_eps3)
				{
					// Closes each span that ends before this edge begins: the span is tested, the
					// edges ending there are dropped, and startParam moves to that end.
					while (linkedList.Count > 0 && outlineEdge.LineParameters[0] > endParam + this.m_eps3)
					{
						if (this.IsOutline(linkedList, startParam, endParam))
						{
							this.AddOutline(outlines, part, startParam, startVertex, endParam, endVertex);
						}
						while (linkedList.Count > 0 && linkedList.First.Value.LineParameters[1] < endParam + this.m_eps3)
						{
							linkedList.RemoveFirst();
						}
						startParam = endParam;
						startVertex = endVertex;
						if (linkedList.Count > 0)
						{
							part = linkedList.First.Value.Part;
							endParam = linkedList.First.Value.LineParameters[1];
							endVertex = linkedList.First.Value.Vertices[1];
						}
					}
					if (linkedList.Count == 0)
					{
						OutlineGenerator.AddToLinkedList(linkedList, outlineEdge);
					}
					else
					{
						// Otherwise the open span is cut at the new edge's start, and edges that
						// end by then leave the list before the new edge joins it.
						if (this.IsOutline(linkedList, startParam, outlineEdge.LineParameters[0]))
						{
							this.AddOutline(outlines, part, startParam, startVertex, outlineEdge.LineParameters[0], outlineEdge.Vertices[0]);
						}
						while (linkedList.Count > 0 && linkedList.First.Value.LineParameters[1] < outlineEdge.LineParameters[0] + this.m_eps3)
						{
							linkedList.RemoveFirst();
						}
						OutlineGenerator.AddToLinkedList(linkedList, outlineEdge);
					}
					startParam = outlineEdge.LineParameters[0];
					startVertex = outlineEdge.Vertices[0];
					part = outlineEdge.Part;
				}
				else
				{
					OutlineGenerator.AddToLinkedList(linkedList, outlineEdge);
				}
				// The list is not empty here, since an edge was just added in either branch.
				endParam = linkedList.First.Value.LineParameters[1];
				endVertex = linkedList.First.Value.Vertices[1];
			}
			if (linkedList.Count > 0 && this.IsOutline(linkedList, startParam, endParam))
			{
				this.AddOutline(outlines, part, startParam, startVertex, endParam, endVertex);
			}
			// AddOutline keeps entries as start/end pairs of one part, so each pair adds one
			// segment's two indices to that part's lists. Both dictionaries gain a key together.
			foreach (OutlineGenerator.ParamVertex paramVertex in outlines)
			{
				List<Vector3> vertexList;
				List<int> indexList;
				if (!partToVertexList.TryGetValue(paramVertex.part, out vertexList))
				{
					vertexList = new List<Vector3>();
					partToVertexList.Add(paramVertex.part, vertexList);
					indexList = new List<int>();
					partToIndexList.Add(paramVertex.part, indexList);
				}
				else
				{
					indexList = partToIndexList[paramVertex.part];
				}
				indexList.Add(vertexList.Count);
				vertexList.Add(paramVertex.vertex);
			}
		}
	}

	/// <summary>
	/// Keys both dictionaries by s_nullPart with the caller's lists and overwrites every stored
	/// edge's Part with it, so the parts passed to AddEdge are lost afterwards.
	/// </summary>
	public void GenerateOutlinesWithRemovingDuplication(List<Vector3> outlineVertexList, List<int> outlineIndexList)
	{
		Dictionary<PEPart, List<Vector3>> partToVertexList = new Dictionary<PEPart, List<Vector3>>();
		Dictionary<PEPart, List<int>> partToIndexList = new Dictionary<PEPart, List<int>>();
		partToVertexList.Add(OutlineGenerator.s_nullPart, outlineVertexList);
		partToIndexList.Add(OutlineGenerator.s_nullPart, outlineIndexList);
		foreach (Line line in this.m_lineSet.GetHashSet())
		{
			foreach (EdgeBase edgeBase in line.EdgeList)
			{
				(edgeBase as OutlineGenerator.OutlineEdge).Part = OutlineGenerator.s_nullPart;
			}
		}
		this.GenerateOutlines(partToVertexList, partToIndexList);
		OutlineGenerator.RemoveDuplicatedVertices(outlineVertexList, outlineIndexList);
	}

	/// <summary>
	/// Each index pair becomes two pooled vertices and an edge that records which vertex fills
	/// which slot. After sorting with tolerance 0.001, runs matching their first vertex are merged
	/// into it and the edges are re-pointed to the survivors' positions. A trailing unpaired index
	/// is ignored.
	/// </summary>
	public static void RemoveDuplicatedVertices(List<Vector3> outlineVertexList, List<int> outlineIndexList)
	{
		List<Vertex> vertices = new List<Vertex>(outlineVertexList.Count);
		List<Edge> edges = new List<Edge>(outlineIndexList.Count / 2);
		PEVertexPool.Reset();
		PEEdgePool.Reset();
		for (int i = 0; i < outlineIndexList.Count - 1; i += 2)
		{
			int firstVertexIndex = vertices.Count;
			Vector3 v = outlineVertexList[outlineIndexList[i]];
			Vector3 v2 = outlineVertexList[outlineIndexList[i + 1]];
			Vertex vertex = PEVertexPool.GenerateVertex(ref v, -1);
			Vertex vertex2 = PEVertexPool.GenerateVertex(ref v2, -1);
			vertices.Add(vertex);
			vertices.Add(vertex2);
			Edge edge = PEEdgePool.GenerateEdge(firstVertexIndex, firstVertexIndex + 1);
			edges.Add(edge);
			vertex.refIMeshList.Add(edge);
			vertex.refVertexIndexList.Add(0);
			vertex2.refIMeshList.Add(edge);
			vertex2.refVertexIndexList.Add(1);
		}
		outlineVertexList.Clear();
		outlineIndexList.Clear();
		vertices.Sort((Vertex x, Vertex y) => x.compare(ref y, 0.001f));
		int j = vertices.Count;
		int k;
		for (k = 0; k < j; k++)
		{
			Vertex keptVertex = vertices[k];
			if (keptVertex.refVertexIndexList.Count != 0)
			{
				for (int l = k + 1; l < j; l++)
				{
					if (!vertices[l].isEqual(ref keptVertex, 0.001f))
					{
						break;
					}
					keptVertex.refIMeshList.AddRange(vertices[l].refIMeshList);
					keptVertex.refVertexIndexList.AddRange(vertices[l].refVertexIndexList);
					vertices[l].refIMeshList.Clear();
					vertices[l].refVertexIndexList.Clear();
					// The scan resumes at the merged vertex, whose emptied lists make the Count
					// check skip it.
					k = l - 1;
				}
			}
		}
		// Dropping the emptied vertices makes each survivor's position its final index.
		vertices.RemoveAll((Vertex item) => item.refVertexIndexList.Count == 0);
		j = vertices.Count;
		for (k = 0; k < j; k++)
		{
			for (int m = 0; m < vertices[k].refIMeshList.Count; m++)
			{
				vertices[k].refIMeshList[m].ChangeVertexIndex(vertices[k].refVertexIndexList[m], k);
			}
		}
		j = vertices.Count;
		for (k = 0; k < j; k++)
		{
			outlineVertexList.Add(vertices[k].v);
		}
		j = edges.Count;
		for (k = 0; k < j; k++)
		{
			outlineIndexList.Add(edges[k].vertexIndexes[0]);
			outlineIndexList.Add(edges[k].vertexIndexes[1]);
		}
	}

	private void AddOutline(List<OutlineGenerator.ParamVertex> outlines, PEPart part, float startParam, Vector3 startVertex, float endParam, Vector3 endVertex)
	{
		int lastIndex = outlines.Count - 1;
		// A segment starting within m_eps3 of the previous end extends that segment: its end
		// vertex is replaced and the earlier part is kept.
		if (lastIndex >= 0 && outlines[lastIndex].param > startParam - this.m_eps3)
		{
			PEPart lastPart = outlines[lastIndex].part;
			outlines.RemoveAt(lastIndex);
			outlines.Add(new OutlineGenerator.ParamVertex(endParam, endVertex, lastPart));
			return;
		}
		outlines.Add(new OutlineGenerator.ParamVertex(startParam, startVertex, part));
		outlines.Add(new OutlineGenerator.ParamVertex(endParam, endVertex, part));
	}

	/// <summary>
	/// Any covering edge with a zero face normal makes the span an outline, while a span covered by
	/// a single edge is not one. Otherwise each pair of edges running opposite ways along the line
	/// is scored from their normals. One bending side scores the dot product, in [-1,1]; the other
	/// scores 2 minus it, in [1,3]. Coplanar neighbors therefore score 1.
	/// </summary>
	private bool IsOutline(LinkedList<OutlineGenerator.OutlineEdge> linkedList, float startParam, float endParam)
	{
		foreach (OutlineGenerator.OutlineEdge outlineEdge in linkedList)
		{
			if (outlineEdge.FaceNormal == Vector3.zero)
			{
				return true;
			}
		}
		if (linkedList.Count == 1)
		{
			return false;
		}
		float maxFoldScore = -1f;
		for (LinkedListNode<OutlineGenerator.OutlineEdge> linkedListNode = linkedList.First; linkedListNode != null; linkedListNode = linkedListNode.Next)
		{
			Vector3 faceNormal = linkedListNode.Value.FaceNormal;
			Vector3 faceDirection = linkedListNode.Value.FaceDirection;
			Vector3 lhs = Vector3.Cross(faceNormal, faceDirection);
			for (LinkedListNode<OutlineGenerator.OutlineEdge> linkedListNode2 = linkedListNode.Next; linkedListNode2 != null; linkedListNode2 = linkedListNode2.Next)
			{
				Vector3 faceNormal2 = linkedListNode2.Value.FaceNormal;
				Vector3 faceDirection2 = linkedListNode2.Value.FaceDirection;
				Vector3 rhs = Vector3.Cross(faceNormal2, faceDirection2);
				if (!(Vector3.Dot(lhs, rhs) > 0f))
				{
					float foldScore = Vector3.Dot(faceNormal, faceNormal2);
					Vector3 lhs2 = Vector3.Cross(faceNormal, faceNormal2);
					if (Vector3.Dot(lhs, lhs2) > 0f)
					{
						foldScore = 2f - foldScore;
					}
					if (foldScore > maxFoldScore)
					{
						maxFoldScore = foldScore;
					}
				}
			}
		}
		// The span is an outline when the top score exceeds 2 − sensitivity or is at most
		// sensitivity. With 0.71 a 90° fold scores 0 or 2 and passes, while a 30° fold scores 0.87
		// or 1.13 and fails. With no scored pair the score stays −1 and passes.
		if (maxFoldScore > 2f - this.m_sensitivity)
		{
			return true;
		}
		return maxFoldScore <= this.m_sensitivity;
	}

	/// <summary>
	/// Inserts after the last node whose end is not greater than the edge's, keeping the ends
	/// ascending and ties in insertion order.
	/// </summary>
	private static void AddToLinkedList(LinkedList<OutlineGenerator.OutlineEdge> linkedList, OutlineGenerator.OutlineEdge edge)
	{
		LinkedListNode<OutlineGenerator.OutlineEdge> linkedListNode = null;
		for (LinkedListNode<OutlineGenerator.OutlineEdge> linkedListNode2 = linkedList.First; linkedListNode2 != null; linkedListNode2 = linkedListNode.Next)
		{
			if (edge.LineParameters[1] < linkedListNode2.Value.LineParameters[1])
			{
				break;
			}
			linkedListNode = linkedListNode2;
		}
		if (linkedListNode == null)
		{
			linkedList.AddFirst(edge);
			return;
		}
		linkedList.AddAfter(linkedListNode, edge);
	}

	private static PEPart s_nullPart = new PEPart();

	private NearHashSet<Line> m_lineSet;

	private float m_eps;

	private float m_eps3;

	public const float MinSensitivity = 0f;

	public const float MaxSensitivity = 1f;

	public const float BaseSensitivity = 0.71f;

	private float m_sensitivity = BaseSensitivity;

	private class OutlineEdge : EdgeBase
	{
		/// <summary>
		/// FaceDirection lies in the face, perpendicular to the edge. A zero faceNormal gives a
		/// zero FaceDirection, the case IsOutline always accepts.
		/// </summary>
		public OutlineEdge(Vector3 vertex0, Vector3 vertex1, Vector3 faceNormal, float eps) : base(vertex0, vertex1, eps)
		{
			this.FaceNormal = faceNormal;
			Vector3 edgeVector = vertex1 - vertex0;
			this.FaceDirection = Vector3.Cross(faceNormal, edgeVector).normalized;
		}

		public Vector3 FaceNormal;

		public Vector3 FaceDirection;

		public PEPart Part;
	}

	private class ParamVertex
	{
		public ParamVertex(float pParam, Vector3 pVertex, PEPart pPart)
		{
			this.param = pParam;
			this.vertex = pVertex;
			this.part = pPart;
		}

		public float param;

		public Vector3 vertex;

		public PEPart part;
	}
}
