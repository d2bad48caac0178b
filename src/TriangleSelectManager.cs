/*
 * A Unity editing tool that lets the user point at and pick a triangle or a single vertex on a
 * part's collider mesh, drawing the hovered shape in magenta and the chosen one in cyan, and then
 * flip or delete the chosen triangle. Mouse moves and clicks are routed by the current phase,
 * which StartTool reads from the ToolManager detail string. Pointing and selected state are kept
 * as pairs of a hit transform and a triangle or vertex index, with -1 meaning none. The handlers
 * do nothing until StartTool has created the marker objects, and Cancel destroys them again.
 */
using System.Collections.Generic;
using UnityEngine;

public class TriangleSelectManager : ToolBase
{
	/// <summary>
	/// Created lazily on first access; the lock keeps two threads from each building an instance.
	/// </summary>
	static TriangleSelectManager s_instance = null;
	static object s_syncRoot = new object();
	/// <summary>
	/// Phase names are matched case-insensitively against the ToolManager detail string, so
	/// renaming a member changes which strings select it. The dispatch switches have no case for
	/// CreateTriangle, so in that phase moves and clicks are ignored.
	/// </summary>
	enum PhaseT
	{
		TriangleSelection,
		VertexSelection,
		CreateTriangle,
	}
	public static TriangleSelectManager Instance
	{
		get
		{
			lock (s_syncRoot)
			{
				if (s_instance == null)
				{
					s_instance = new TriangleSelectManager();
				}
			}
			return s_instance;
		}
	}

	LineRenderer[] m_pointingLines;
	LineRenderer[] m_selectedLines;

	/// <summary>
	/// Three lines and markers, one per corner or edge. FindPointingVertex and DrawTriangle also
	/// use it as their loop bound over a triangle's index entries, so it has to stay 3.
	/// </summary>
	int m_lineCount;

	/// <summary>
	/// Also serves as the started flag: the event handlers return early while it is null, and
	/// Cancel sets it back to null.
	/// </summary>
	Transform m_pointingVertex;
	Transform[] m_selectedVertices;

	Transform m_pointingTr;
	/// <summary>
	/// A triangle number within the hit collider's mesh, as the raycast reports it, not an offset
	/// into the triangles array.
	/// </summary>
	int m_pointingTriangleIndex = -1;
	Transform m_selectedTr;
	int m_selectedTriangleIndex = -1;
	/// <summary>
	/// Indices into mesh.vertices of the hit collider's mesh.
	/// </summary>
	int m_pointingVertexIndex = -1;
	int m_selectedVertexIndex = -1;
	PhaseT m_phase;

	private TriangleSelectManager()
		: base(ToolModeT.Shape, ToolSubModeT.Triangle)
	{
		m_lineCount = 3;
		m_pointingLines = new LineRenderer[m_lineCount];
		m_selectedLines = new LineRenderer[m_lineCount];
		m_selectedVertices = new Transform[m_lineCount];
		m_pointingVertex = null;
	}

	public override void StartTool()
	{
		SelectionManager.Instance.ClearSelection();

		// Markers are built only once, so a second StartTool without a Cancel reuses them. The
		// triangle fields are reset afterwards, but the vertex indices are kept.
		if (m_pointingVertex == null)
		{
			for (int i = 0; i < m_lineCount; i++)
			{
				m_pointingLines[i] = CreateLine();
				m_pointingLines[i].startColor = Color.magenta;
				m_pointingLines[i].endColor = Color.magenta;
				m_pointingLines[i].gameObject.SetActive(false);

				m_selectedLines[i] = CreateLine();
				m_selectedLines[i].startColor = Color.cyan;
				m_selectedLines[i].endColor = Color.cyan;
				m_selectedLines[i].gameObject.SetActive(false);

				m_selectedVertices[i] = CreateCube();
				m_selectedVertices[i].gameObject.SetActive(false);
			}

			m_pointingVertex = CreateCube();
			m_pointingVertex.gameObject.SetActive(false);
			m_pointingVertex.GetComponent<MeshRenderer>().material.color = Color.magenta;
		}
		m_pointingTr = null;
		m_pointingTriangleIndex = -1;
		m_selectedTr = null;
		m_selectedTriangleIndex = -1;

		UpdatePhase();
	}

	/// <summary>
	/// The BoxCollider is disabled so that the marker cubes never block the raycast in
	/// FindPointingTr.
	/// </summary>
	Transform CreateCube()
	{
		float size = 1.0f;
		Transform cube = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
		cube.SetParent(GameWorld.Current.transform);
		cube.localScale = size * Vector3.one;
		cube.GetComponent<BoxCollider>().enabled = false;
		cube.GetComponent<MeshRenderer>().material.color = Color.cyan;
		return cube;
	}

	public void OnDragStart(Vector3 dragStartPoint)
	{

	}

	public void OnMouseMove(Camera viewportCamera)
	{
		if (m_pointingVertex == null)
		{
			return;
		}
		switch (m_phase)
		{
			case PhaseT.TriangleSelection:
				MouseMoveForTriangleSelection(viewportCamera);
				break;
			case PhaseT.VertexSelection:
				MouseMoveForVertexSelection(viewportCamera);
				break;
		}
	}

	public void OnPress(bool isDown, Vector3 point)
	{
		if (m_pointingVertex == null)
		{
			return;
		}
	}

	public void OnClick()
	{
		if (m_pointingVertex == null)
		{
			return;
		}
		switch (m_phase)
		{
			case PhaseT.TriangleSelection:
				OnClickForTriangleSelection();
				break;
			case PhaseT.VertexSelection:
				OnClickForVertexSelection();
				break;
		}
	}

	/// <summary>
	/// Destroys every marker object; the next StartTool builds them again.
	/// </summary>
	public void Cancel()
	{
		if (m_pointingVertex != null)
		{
			for (int i = 0; i < m_lineCount; i++)
			{
				Object.Destroy(m_pointingLines[i].gameObject);
				Object.Destroy(m_selectedLines[i].gameObject);
				Object.Destroy(m_selectedVertices[i].gameObject);
			}

			Object.Destroy(m_pointingVertex.gameObject);
			m_pointingVertex = null;
		}
		m_pointingTr = null;
		m_pointingTriangleIndex = -1;
		m_selectedTr = null;
		m_selectedTriangleIndex = -1;
	}

	/// <summary>
	/// A detail string that names a phase is used without writing it back. For example,
	/// "vertexselection" gives VertexSelection. Any other string falls back to TriangleSelection
	/// through SetPhase, which also stores that name as the detail.
	/// </summary>
	void UpdatePhase()
	{
		string phase = ToolManager.Instance.Detail;

		foreach (PhaseT p in System.Enum.GetValues(typeof(PhaseT)))
		{
			if (string.Equals(phase, p.ToString(), System.StringComparison.OrdinalIgnoreCase))
			{
				m_phase = p;
				return;
			}
		}

		SetPhase(PhaseT.TriangleSelection);
	}

	bool FindPointingTr(Camera viewportCamera, out Transform pointingTr, out int pointingTriangleIndex, out Vector3 pointingPoint)
	{
		pointingTr = null;
		pointingTriangleIndex = -1;
		pointingPoint = Vector3.zero;
		RaycastHit hit;
		// Unity gives a triangleIndex only for hits on a MeshCollider, and the later steps read
		// the mesh from the hit object's MeshCollider.
		if (Physics.Raycast(viewportCamera.ScreenPointToRay(Input.mousePosition), out hit, Mathf.Infinity, BLPartEditor.LayerMaskDefaultAndBody))
		{
			pointingTr = hit.collider.transform;
			pointingTriangleIndex = hit.triangleIndex;
			pointingPoint = hit.point;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Picks whichever of the hit triangle's three corners lies nearest the hit point in world
	/// space. Because the test is a strict &lt;, a tie goes to the earlier corner. For distances
	/// 0.4, 0.2, 0.2 the second corner wins.
	/// </summary>
	void FindPointingVertex(Transform pointingTr, int pointingTriangleIndex, Vector3 pointingPoint, out Vector3 position, out int vertexIndex)
	{
		position = Vector3.zero;
		vertexIndex = -1;
		Mesh mesh = pointingTr.GetComponent<MeshCollider>().sharedMesh;
		int[] triangles = mesh.triangles;
		Vector3[] vertices = mesh.vertices;
		float d = Mathf.Infinity;
		for (int i = 0; i < m_lineCount; i++)
		{
			int vi = triangles[pointingTriangleIndex * 3 + i];
			Vector3 vertexPos = pointingTr.localToWorldMatrix.MultiplyPoint3x4(vertices[vi]);
			float d2 = Vector3.Distance(pointingPoint, vertexPos);
			if (d2 < d)
			{
				position = vertexPos;
				vertexIndex = vi;
				d = d2;
			}
		}
	}

	void MouseMoveForTriangleSelection(Camera viewportCamera)
	{
		Transform pointingTr;
		int pointingTriangleIndex;
		Vector3 pointingPoint;
		if (FindPointingTr(viewportCamera, out pointingTr, out pointingTriangleIndex, out pointingPoint))
		{
			// Redraws only when the hovered triangle changes, so moving inside one triangle does
			// not touch the lines.
			if (pointingTr != m_pointingTr || pointingTriangleIndex != m_pointingTriangleIndex)
			{
				m_pointingTr = pointingTr;
				m_pointingTriangleIndex = pointingTriangleIndex;
				DrawTriangle(m_pointingTr, m_pointingTriangleIndex, m_pointingLines);
			}
		}
		else
		{
			m_pointingTr = null;
			m_pointingTriangleIndex = -1;
			foreach (LineRenderer li in m_pointingLines)
			{
				li.gameObject.SetActive(false);
			}
		}
	}

	void OnClickForTriangleSelection()
	{
		// Clicking the selected triangle again clears the selection. With nothing selected and
		// nothing hovered, both pairs are null and -1, so this branch runs and only hides the
		// lines.
		if (m_selectedTr == m_pointingTr && m_selectedTriangleIndex == m_pointingTriangleIndex)
		{
			m_selectedTr = null;
			m_selectedTriangleIndex = -1;
			foreach (LineRenderer li in m_selectedLines)
			{
				li.gameObject.SetActive(false);
			}
		}
		else
		{
			m_selectedTr = m_pointingTr;
			m_selectedTriangleIndex = m_pointingTriangleIndex;

			if (m_selectedTr != null)
			{
				DrawTriangle(m_selectedTr, m_selectedTriangleIndex, m_selectedLines);
			}
		}
	}

	void MouseMoveForVertexSelection(Camera viewportCamera)
	{
		Transform pointingTr;
		int pointingTriangleIndex;
		Vector3 pointingPoint;
		if (FindPointingTr(viewportCamera, out pointingTr, out pointingTriangleIndex, out pointingPoint))
		{
			Vector3 vertexPosition;
			int vertexIndex;
			FindPointingVertex(pointingTr, pointingTriangleIndex, pointingPoint, out vertexPosition, out vertexIndex);

			// Compares the vertex rather than the triangle, so sliding across triangles that share
			// the nearest vertex keeps the marker still.
			if (pointingTr != m_pointingTr || vertexIndex != m_pointingVertexIndex)
			{
				m_pointingTr = pointingTr;
				m_pointingVertexIndex = vertexIndex;
				m_pointingTriangleIndex = pointingTriangleIndex;
				m_pointingVertex.localPosition = vertexPosition;
				m_pointingVertex.gameObject.SetActive(true);
			}
		}
		else
		{
			m_pointingTr = null;
			m_pointingVertexIndex = -1;
			m_pointingTriangleIndex = -1;
			m_pointingVertex.gameObject.SetActive(false);
		}
	}

	void OnClickForVertexSelection()
	{
		// Works like triangle selection, but only the first of the selected cubes is used for a
		// vertex.
		if (m_selectedTr == m_pointingTr && m_selectedVertexIndex == m_pointingVertexIndex)
		{
			m_selectedTr = null;
			m_selectedVertexIndex = -1;
			m_selectedVertices[0].gameObject.SetActive(false);
		}
		else
		{
			m_selectedTr = m_pointingTr;
			m_selectedVertexIndex = m_pointingVertexIndex;

			if (m_selectedTr != null)
			{
				m_selectedVertices[0].gameObject.SetActive(true);
				m_selectedVertices[0].localPosition = m_pointingVertex.localPosition;
			}
		}
	}

	void DrawTriangle(Transform tr, int triangleIndex, LineRenderer[] lineRenderers)
	{
		Mesh mesh = tr.GetComponent<MeshCollider>().sharedMesh;
		int[] triangles = mesh.triangles;
		Vector3[] vertices = mesh.vertices;

		// Starts from corner 2 so that line i runs from the previous corner to corner i: (c2,c0),
		// (c0,c1), (c1,c2), which closes the triangle.
		int vi = triangles[triangleIndex * 3 + 2];

		for (int i = 0; i < m_lineCount; i++)
		{
			int vi2 = triangles[triangleIndex * 3 + i];
			lineRenderers[i].SetPosition(0, tr.localToWorldMatrix.MultiplyPoint3x4(vertices[vi]));
			lineRenderers[i].SetPosition(1, tr.localToWorldMatrix.MultiplyPoint3x4(vertices[vi2]));
			lineRenderers[i].gameObject.SetActive(true);
			vi = vi2;
		}
	}

	/// <summary>
	/// Keeps ToolManager's detail in step with the phase, so that a later UpdatePhase restores it.
	/// </summary>
	void SetPhase(PhaseT phase)
	{
		m_phase = phase;
		ToolManager.Instance.SetDetail(m_mode, m_subMode, m_phase.ToString());
	}

	void Finish()
	{
	}

	public void FlipSelectedTriangle()
	{
		PEPart part;
		PEPart newPart;
		Mesh face;
		Mesh backFace;
		int meshTriangleIndex;
		if (!CopySelectedPart(out part, out newPart, out face, out backFace, out meshTriangleIndex))
		{
			return;
		}

		// Swapping the first and third index reverses the winding, which flips the face's normal:
		// (a,b,c) becomes (c,b,a).
		int[] triangles = face.triangles;
		int tmp = triangles[meshTriangleIndex];
		triangles[meshTriangleIndex] = triangles[meshTriangleIndex + 2];
		triangles[meshTriangleIndex + 2] = tmp;
		face.triangles = triangles;

		triangles = backFace.triangles;
		// The back mesh lists the triangles in reverse order. With 12 entries and a face start of
		// 3, the back triangle starts at 12 - 3 - 3 = 6.
		int bi = triangles.Length - meshTriangleIndex - 3;
		tmp = triangles[bi];
		triangles[bi] = triangles[bi + 2];
		triangles[bi + 2] = tmp;
		backFace.triangles = triangles;

		newPart.ModelModified();
		BLPartEditor.Instance.ReplacePart(part, newPart, true, false);
	}

	public void DeleteSelectedTriangle()
	{
		PEPart part;
		PEPart newPart;
		Mesh face;
		Mesh backFace;
		int meshTriangleIndex;
		if (!CopySelectedPart(out part, out newPart, out face, out backFace, out meshTriangleIndex))
		{
			return;
		}

		// The back mesh holds the same triangle at Length - t - 3, as FlipSelectedTriangle finds it.
		RemoveTriangle(backFace, backFace.triangles.Length - meshTriangleIndex - 3);
		RemoveTriangle(face, meshTriangleIndex);

		newPart.ModelModified();
		BLPartEditor.Instance.ReplacePart(part, newPart, true, false);
	}

	// Takes the three index entries from start on out of the mesh's triangles.
	static void RemoveTriangle(Mesh mesh, int start)
	{
		List<int> triangles = new List<int>(mesh.triangles);
		// RemoveRange throws if fewer than three entries remain from start.
		triangles.RemoveRange(start, 3);
		mesh.triangles = triangles.ToArray();
	}

	// The edit goes on a copy of the selected triangle's part with its own mesh, so the shared mesh
	// of the original part is left as it was; ReplacePart then swaps the copy in, as one undo step.
	// Gives the part, the copy, the copy's meshes and the triangle's start index in the face mesh;
	// false when no triangle is selected or it is not found.
	bool CopySelectedPart(out PEPart part, out PEPart newPart, out Mesh face, out Mesh backFace, out int meshTriangleIndex)
	{
		part = null;
		newPart = null;
		face = null;
		backFace = null;
		meshTriangleIndex = -1;
		// A triangle must be selected through a click; hovering alone is not enough.
		if (m_selectedTr == null || m_selectedTriangleIndex < 0)
		{
			return false;
		}
		Drawable selectedDrawable = m_selectedTr.GetComponent<Drawable>();
		if (selectedDrawable == null || selectedDrawable.Part == null)
		{
			return false;
		}
		part = selectedDrawable.Part;
		newPart = part.Copy(null);
		newPart.Model.CreateIndependentMesh();
		return FindMeshAndTriangle(newPart, m_selectedTriangleIndex, out face, out backFace, out meshTriangleIndex);
	}

	/// <summary>
	/// The collider's triangle numbers run through MeshFace's triangles first, then MeshColor's.
	/// With 10 face triangles, triangle 12 becomes MeshColor triangle 2. When MeshFace is null, the
	/// number is used on MeshColor as it is.
	/// </summary>
	bool FindMeshAndTriangle(PEPart part, int triangleIndex, out Mesh face, out Mesh backFace, out int meshTriangleIndex)
	{
		face = null;
		backFace = null;
		meshTriangleIndex = -1;
		PEModel model = part.Model;
		meshTriangleIndex = triangleIndex;
		if (model.MeshFace != null)
		{
			if (meshTriangleIndex < model.MeshFace.triangles.Length / 3)
			{
				face = model.MeshFace;
				backFace = model.MeshBackFace;
			}
			else
			{
				meshTriangleIndex = meshTriangleIndex - model.MeshFace.triangles.Length / 3;
			}
		}

		// This check also covers numbers past the end of both meshes, which fail here.
		if (face == null && model.MeshColor != null && meshTriangleIndex < model.MeshColor.triangles.Length / 3)
		{
			face = model.MeshColor;
			backFace = model.MeshColorBack;
		}

		if (face == null)
		{
			return false;
		}

		// Turns the triangle number into its start in the triangles array: triangle 2 starts at
		// entry 6.
		meshTriangleIndex = meshTriangleIndex * 3;
		return true;
	}
}
