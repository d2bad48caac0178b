using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Repeats a just-placed part while the mouse is dragged: the part becomes a repeating group and
/// grows, one repeat unit at a time, from the tile it was placed on towards the mouse, along the
/// axes it can repeat on (e.g. a stud drawn out into a row or a grid). Start begins, SetPoint
/// follows the mouse, Finish keeps the result, Cancel takes the part away again.
/// </summary>
public class DragRepeatManager
{
	private static DragRepeatManager _instance = null;

	private static object syncRoot = new object();

	private PEPart m_part;

	private PEPart m_neighborPart;

	/// <summary>
	/// The axis (in the part's own frame) the part does not repeat on.
	/// </summary>
	private int m_fixedAxis;

	private Vector3 m_unitSize;

	/// <summary>
	/// The size of the single starting tile (with its margins).
	/// </summary>
	private Vector3 m_startSize;

	private Vector3 m_currentSize;

	/// <summary>
	/// The world centre of the starting tile; repeat counts are measured from it.
	/// </summary>
	private Vector3 m_startCenter;

	/// <summary>
	/// Per axis, +1 when the part grows towards the axis' positive side, -1 towards the negative.
	/// </summary>
	private Vector3 m_growSign;

	private bool m_isDragging;

	public static DragRepeatManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new DragRepeatManager();
				}
			}
			return _instance;
		}
	}

	private DragRepeatManager()
	{
		m_isDragging = false;
	}

	public bool IsDragging
	{
		get
		{
			return m_isDragging;
		}
	}

	/// <summary>
	/// Begins repeating a part that is already in the model. neighborPart is the part it was placed
	/// on, if any. size is the part's size now (one tile).
	/// </summary>
	public void Start(PEPart part, PEPart neighborPart, out Vector3 size)
	{
		Cancel();

		m_part = part;
		m_neighborPart = neighborPart;

		BLPartEditor.Instance.MakeRepeatingPart(part, Vector3.zero);
		// The repeating group's size (one tile with its margins) is the size its scale is taken from,
		// as when the group is read back from a file.
		part.OriginalModelSize = part.Model.Size;
		part.CollectRepeatInfo(out m_fixedAxis, out m_unitSize);

		m_startSize = part.Model.Size;
		m_currentSize = m_startSize;
		m_startCenter = part.Center;
		m_growSign = Vector3.one;
		m_isDragging = true;

		size = m_startSize;
	}

	/// <summary>
	/// Grows or shrinks the part to reach the mouse: on each repeating axis it covers the starting
	/// tile plus round(distance / unit) more tiles on the side of the mouse, the distance being
	/// measured from the starting tile's centre in the plane the part lies in. size is the new
	/// size.
	/// </summary>
	public void SetPoint(Camera camera, out Vector3 size)
	{
		size = Vector3.zero;
		if (!m_isDragging)
		{
			return;
		}

		Matrix4x4 matrix = m_part.GlobalTransformMatrix;
		Vector3 fixedAxisVector = Vector3.zero;
		fixedAxisVector[m_fixedAxis] = 1f;
		Plane plane = new Plane(matrix.MultiplyVector(fixedAxisVector).normalized, m_startCenter);

		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		float distance;
		if (!plane.Raycast(ray, out distance))
		{
			size = m_currentSize;
			return;
		}
		Vector3 delta = ray.GetPoint(distance) - m_startCenter;

		Vector3 newSize = m_startSize;
		Vector3 newSign = m_growSign;
		for (int axis = 0; axis < 3; axis++)
		{
			if (axis == m_fixedAxis || m_unitSize[axis] <= 0f)
			{
				continue;
			}
			Vector3 axisVector = Vector3.zero;
			axisVector[axis] = 1f;
			Vector3 worldAxis = matrix.MultiplyVector(axisVector);
			float worldLength = worldAxis.magnitude;
			if (worldLength <= 0f)
			{
				continue;
			}
			// Distance along the axis in the part's own units.
			float along = Vector3.Dot(delta, worldAxis / worldLength) / worldLength;
			int extraTiles = Mathf.RoundToInt(Mathf.Abs(along) / m_unitSize[axis]);
			newSize[axis] = m_startSize[axis] + extraTiles * m_unitSize[axis];
			if (extraTiles > 0)
			{
				newSign[axis] = along >= 0f ? 1f : -1f;
			}
		}

		if (newSign != m_growSign)
		{
			// Back to the starting tile, keeping the side it grew from, before growing the other
			// way.
			BLPartEditor.Instance.PEScalePartWithSize(m_part, m_startSize, FixedRatio(m_growSign), false);
			m_currentSize = m_startSize;
			m_growSign = newSign;
		}
		if (newSize != m_currentSize)
		{
			BLPartEditor.Instance.PEScalePartWithSize(m_part, newSize, FixedRatio(m_growSign), false);
			m_currentSize = newSize;
		}

		size = newSize;
	}

	/// <summary>
	/// Keeps the repeated part. With useBottom the part goes into the part it was drawn on (the
	/// neighbour given to Start, else the one its box meets most), as connectivity drawn on a
	/// part's top or bottom belongs to that part. With registerUndo the addition (and the move
	/// into the group) is one undo step.
	/// </summary>
	public void Finish(bool useBottom, bool registerUndo)
	{
		if (!m_isDragging)
		{
			return;
		}
		PEPart part = m_part;
		PEPart neighborPart = m_neighborPart;
		m_isDragging = false;
		m_part = null;
		m_neighborPart = null;

		if (part.IsRemoved)
		{
			return;
		}
		// The tool's preview part becomes a part of the model: selectable and drawn as one.
		part.IsForTool = false;
		List<PEPart> parts = new List<PEPart> { part };
		// A repeat made up for a part whose file holds none (an accessory) can't be read back from a
		// saved model, so its copies are kept as parts of their own.
		if (part.Model.RepeatInfo.IsAutoGenerated)
		{
			parts = BLPartEditor.Instance.UngroupRepeatingPart(part, false);
		}
		if (registerUndo)
		{
			BLPartEditor.Instance.RegisterAddPartsAction(parts[0].ParentPart, parts);
		}
		if (!useBottom)
		{
			return;
		}
		if (neighborPart == null || neighborPart.IsRemoved)
		{
			neighborPart = BLPartEditor.Instance.GetNeighborPartForConnectivities(parts);
		}
		if (neighborPart != null && neighborPart.TopAncestor != parts[0].TopAncestor)
		{
			BLPartEditor.Instance.ChangeGroup(parts, neighborPart, registerUndo, true);
		}
	}

	/// <summary>
	/// Ends the repeat and removes the part from the model; no undo step is left.
	/// </summary>
	public void Cancel()
	{
		if (!m_isDragging)
		{
			return;
		}
		PEPart part = m_part;
		m_isDragging = false;
		m_part = null;
		m_neighborPart = null;
		if (part != null && !part.IsRemoved)
		{
			BLPartEditor.Instance.RemovePart(part, false, false);
		}
	}

	/// <summary>
	/// The side that stays put: the low side (0) of an axis growing positive, the high side (1)
	/// of one growing negative; the fixed axis keeps its middle.
	/// </summary>
	private Vector3 FixedRatio(Vector3 growSign)
	{
		Vector3 ratio = new Vector3(0.5f, 0.5f, 0.5f);
		for (int axis = 0; axis < 3; axis++)
		{
			if (axis != m_fixedAxis)
			{
				ratio[axis] = growSign[axis] >= 0f ? 0f : 1f;
			}
		}
		return ratio;
	}
}
