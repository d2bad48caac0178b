using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Outlines drawn over a camera's view: the selection boxes each viewport camera adds every frame,
/// and the guide boxes the tools share through the static "global" lists. Lines are kept in
/// numbered lists (0 selection and tool boxes, 1 and 3 guides, 2 punch and eraser boxes) so
/// that each can be cleared on its own.
/// </summary>
public class BoundBoxes_drawLines : MonoBehaviour
{
	private struct Line
	{
		public Vector3 Start;
		public Vector3 End;
		public Color Color;

		public Line(Vector3 start, Vector3 end, Color color)
		{
			Start = start;
			End = end;
			Color = color;
		}
	}

	/// <summary>
	/// A faint camera draws its lines at this share of their alpha.
	/// </summary>
	private const float FaintAlpha = 0.35f;

	private static Dictionary<int, List<Line>> s_globalLines = new Dictionary<int, List<Line>>();

	private Dictionary<int, List<Line>> m_lines = new Dictionary<int, List<Line>>();

	private bool m_isFaint = false;

	private bool m_isShowingGlobalBoxes = false;

	/// <summary>
	/// Faint outlines, for a camera drawing over other widgets (the action palette overlay).
	/// </summary>
	public bool IsFaint
	{
		get
		{
			return m_isFaint;
		}
		set
		{
			m_isFaint = value;
		}
	}

	/// <summary>
	/// Removes the global lines of one list, or of every list when no index is given.
	/// </summary>
	public static void ClearGlobalBoxes(int index = -1)
	{
		if (index < 0)
		{
			s_globalLines.Clear();
			return;
		}
		s_globalLines.Remove(index);
	}

	/// <summary>
	/// Adds the outline of the given points to a global list, seen by every camera that shows the
	/// global boxes.
	/// </summary>
	public static void AddGlobalBoxes(int index, Vector3[] vertices, Color color)
	{
		AddOutlines(s_globalLines, index, vertices, color);
	}

	/// <summary>
	/// This camera shows the global lists as well as its own.
	/// </summary>
	public void AddGlobalBoxes()
	{
		m_isShowingGlobalBoxes = true;
	}

	public void ClearLines(int index)
	{
		m_lines.Remove(index);
	}

	public void addOutlinesForVertices(int index, Vector3[] vertices, Color color)
	{
		if (m_isFaint)
		{
			color.a *= FaintAlpha;
		}
		AddOutlines(m_lines, index, vertices, color);
	}

	/// <summary>
	/// The outline of a point set: the 12 edges of a box for 8 corners (bottom face 0-3, top face
	/// 4-7, corner i above corner i+4 as ToolBase.GetDrawBox orders them), one segment for 2 points,
	/// and a closed loop through the points otherwise.
	/// </summary>
	private static void AddOutlines(Dictionary<int, List<Line>> lists, int index, Vector3[] vertices, Color color)
	{
		if (vertices == null || vertices.Length < 2)
		{
			return;
		}
		List<Line> list;
		if (!lists.TryGetValue(index, out list))
		{
			list = new List<Line>();
			lists.Add(index, list);
		}

		if (vertices.Length == 8)
		{
			for (int i = 0; i < 4; i++)
			{
				int next = (i + 1) % 4;
				list.Add(new Line(vertices[i], vertices[next], color));
				list.Add(new Line(vertices[4 + i], vertices[4 + next], color));
				list.Add(new Line(vertices[i], vertices[4 + i], color));
			}
		}
		else if (vertices.Length == 2)
		{
			list.Add(new Line(vertices[0], vertices[1], color));
		}
		else
		{
			for (int i = 0; i < vertices.Length; i++)
			{
				list.Add(new Line(vertices[i], vertices[(i + 1) % vertices.Length], color));
			}
		}
	}
}
