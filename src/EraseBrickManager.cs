/*
 * Drives the singleton box eraser of the Shape/Eraser tool. While positioning, each pointer move
 * snaps a box to the grid against the hovered surface. A press starts an XZ drag that stretches
 * the box from its base point with fixed height. Release erases the box's bounds through
 * BLPartEditor in the selected mode (Fill, Subtract or Clip), then resets. The near, far and base
 * points, the half size and the move unit form state shared by every step. UpdateDrawBox shows the
 * box with a cube, two line channels (0 and 2), a size tooltip while dragging, and onSizeChange.
 */
using UnityEngine;

public class EraseBrickManager : ToolBase
{
	private EraseBrickManager() : base(ToolModeT.Shape, ToolSubModeT.Eraser)
	{
		m_phase = PhaseT.Positioning;
		// The default box is one coarse unit wide in x and z and one medium unit tall. Assigning
		// Size also computes m_halfSizeUnit and m_moveUnit.
		Vector3 size = Extenstions.UnitValue( GridType.Coarse ).x * Vector3.one;
		size.y = Extenstions.UnitValue( GridType.Medium ).y;
		Size = size;
		
		ViewportsManager.Instance.onIsHoverViewportChanged += delegate
		{
			// When the pointer leaves every viewport while positioning, the preview is hidden. A
			// drag in progress is left visible.
			if (!ViewportsManager.Instance.IsHoverViewport && IsOn && m_phase == PhaseT.Positioning)
			{
				BoundBoxes_drawLines.ClearGlobalBoxes(0);
				BoundBoxes_drawLines.ClearGlobalBoxes(2);
				EraseCube.gameObject.SetActive(false);
				UITooltip.Hide();
			}
		};

		// Element names come from TypeT names, and Finish and GetEraseType match on them.
		m_elementList.Add( new ToolElement( TypeT.Fill.ToString(), "_eraser_fill.part", "Filling walls" ) );
		m_elementList.Add( new ToolElement( TypeT.Subtract.ToString(), "_eraser_subtract.part", "Subtracting" ) );
		m_elementList.Add( new ToolElement( TypeT.Clip.ToString(), "_eraser_clip.part", "Clipping" ) );
	}

	public static EraseBrickManager Instance
	{
		get
		{
			lock (s_syncRoot)
			{
				if (s_instance == null)
				{
					s_instance = new EraseBrickManager();
				}
			}

			return s_instance;
		}
	}

	public override bool IsBaseState
	{
		get
		{
			return m_phase == PhaseT.Positioning;
		}
	}

	public override void StartTool()
	{
		// Resets the normal to the y axis, negative side, before recomputing the move unit.
		m_normalAxis = 1;
		m_normalPositive = false;
		UpdateMoveUnit();

		Cancel();

		if (ViewportsManager.Instance.IsHoverViewport)
		{
			Vector3 point = ViewportsManager.Instance.CurrentViewport.GetComponent<Viewport_BrickControl>().LastHittedPos;
			// With part and camera null, OnMouseMove picks the y axis with a positive normal, so
			// the box is placed below the last hit point.
			OnMouseMove(null, point, Vector3.down, null);
		}
	}

	private bool IsIgnoreGuide
	{
		get
		{
			return KeyboardShortCutManager.Current == null ? false : KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_IgnoreGuide);
		}
	}

	public void OnDragStart(Vector3 startPosition)
	{
		if (m_phase != PhaseT.Positioning)
		{
			return;
		}

		StartDragging(startPosition);
	}

	public void OnDrag(Camera camera)
	{
		if (m_phase == PhaseT.Positioning)
		{
			return;
		}

		// drag for xz
		if (m_phase == PhaseT.DragXZ)
		{
			UpdateXZ(GetTargetPositionForXZ(camera));
		}
	}

	/// <summary>
	/// ポインター移動時に呼ばれることで、グリッドに溶け込むような追従の計算をする
	/// </summary>
	public void OnMouseMove(PEPart part, Vector3 point, Vector3 surfaceNormal, Camera camera)
	{
		if (m_phase != PhaseT.Positioning)
		{
			return;
		}

		UpdateMoveUnit();

		if (part == null)
		{
			m_normalAxis = 1;
			if (camera == null || camera.ScreenPointToRay(point).direction.y > 0)
			{
				m_normalPositive = true;
			}
			else
			{
				m_normalPositive = false;
			}
		}
		else
		{
			// Chooses the axis whose unit vector is most aligned with the normal. For example,
			// normal (0.3, 0.9, 0.1) gives axis 1 and a positive sign.
			float best = 0f;
			m_normalAxis = 1;
			m_normalPositive = false;
			for (int axis = 0; axis < 3; axis++)
			{
				Vector3 unitVector = Vector3.zero;
				unitVector[axis] = 1f;
				float maxCos = Vector3.Dot(unitVector, surfaceNormal);
				if (Mathf.Abs(maxCos) > best)
				{
					m_normalPositive = maxCos > 0;
					m_normalAxis = axis;
					best = Mathf.Abs(maxCos);
				}
			}
		}

		// With the ignore-guide key held, the box sits on the exact hit point with no grid
		// snapping.
		if (IsIgnoreGuide)
		{
			PositioningOnSurface(point, surfaceNormal);
		}
		else
		{
			Positioning(point);
		}
	}

	public void OnPress(bool isDown, Vector3 startPosition)
	{
		if (m_phase == PhaseT.Positioning)
		{
			if (isDown)
			{
				StartDragging(startPosition);
			}
		}
		else
		{
			if (!isDown)
			{
				// After erasing, the box is placed again at the release point so the preview
				// continues from there.
				Finish();
				Positioning(startPosition);
			}
		}
	}

	public void OnClick()
	{

	}

	public void Cancel()
	{
		m_phase = PhaseT.Positioning;
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		BoundBoxes_drawLines.ClearGlobalBoxes(2);
		UITooltip.Hide();
		if (EraseCube != null)
		{
			EraseCube.gameObject.SetActive(false);
		}
		if (onSizeChange != null)
		{
			onSizeChange(Vector3.zero);
		}
	}

	/// <summary>
	/// 当たり判定を取るための位置、サイズを決める
	/// </summary>
	private void PositioningOnSurface(Vector3 point, Vector3 normal)
	{
		normal.Normalize();
		for (int axis = 0; axis < 3; axis++)
		{
			// Moves the centre half a box against the normal so the box sits just inside the surface
			// rather than straddling it.
			m_basePoint[axis] = point[axis] - normal[axis] * m_halfSizeUnit[axis];
		}
		m_nearPoint = m_basePoint - m_halfSizeUnit;
		m_farPoint = m_basePoint + m_halfSizeUnit;
		
		// m_topY holds the smaller y and m_bottomY the larger; UpdateXZ copies them back so
		// dragging never changes height.
		m_topY = Mathf.Min(m_nearPoint.y, m_farPoint.y);
		m_bottomY = Mathf.Max(m_nearPoint.y, m_farPoint.y);

		UpdateDrawBox();
	}

	/// <summary>
	/// 当たり判定を取るための位置、サイズを決める
	/// </summary>
	private void Positioning(Vector3 point)
	{
		// The normal axis and y are placed face first against the point. Every other axis is
		// centred on the nearest grid step.
		for (int axis = 0; axis < 3; axis++)
		{
			if (m_normalAxis == axis || axis == 1)
			{
				// point[axis]が平面に位置すると仮定して、点から頂点までの距離を決め、それをグリッド移動量の倍数に補正
				// その頂点の面上にbaseを置く
				if (m_normalPositive)
				{
					// For example, point y 0, margin 0.1, half size 4 and move unit 8 give far =
					// ceil(-8.1/8)*8 = -8 and near = 0. A positive normal puts the box below the
					// point.
					m_farPoint[axis] = Mathf.Ceil( (point[axis] - m_margin - 2  * m_halfSizeUnit[axis]) / m_moveUnit[axis]) * m_moveUnit[axis];
					m_nearPoint[axis] = m_farPoint[axis] + 2 * m_halfSizeUnit[axis];
				}
				else
				{
					// With the same numbers, far = floor(8.1/8)*8 = 8 and near = 0, so the box
					// spans 0..8. The margin lets a point up to 0.1 under a grid line (-0.05)
					// still land on that line.
					m_farPoint[axis] = Mathf.Floor ((point[axis] + m_margin + 2 * m_halfSizeUnit[axis]) / m_moveUnit[axis]) * m_moveUnit[axis];
					m_nearPoint[axis] = m_farPoint[axis] - 2 * m_halfSizeUnit[axis];
				}
				m_basePoint[axis] = (m_farPoint[axis] + m_nearPoint[axis]) / 2;
			}
			else
			{
				// For example, x 5.3 with move unit 8 rounds to 8, giving a box from 8 minus half
				// size to 8 plus half size.
				m_basePoint[axis] = Mathf.Round(point[axis] / m_moveUnit[axis]) * m_moveUnit[axis];
				m_nearPoint[axis] = m_basePoint[axis] - m_halfSizeUnit[axis];
				m_farPoint[axis] = m_basePoint[axis] + m_halfSizeUnit[axis];
			}
		}

		m_topY = Mathf.Min(m_nearPoint.y, m_farPoint.y);
		m_bottomY = Mathf.Max(m_nearPoint.y, m_farPoint.y);

		UpdateDrawBox();
	}

	/// <summary>
	/// 始点からxz方向のドラッグを開始する
	/// </summary>
	private void StartDragging(Vector3 point)
	{
		m_phase = PhaseT.DragXZ;
		// The drag keeps y at the box's middle; only x and z change.
		m_basePoint.y = (m_farPoint.y + m_nearPoint.y) * 0.5f;

		UpdateXZ(point);
	}

	/// <summary>
	/// 確定する
	/// </summary>
	private void Finish()
	{
		Vector3 min = Vector3.Min(m_nearPoint, m_farPoint);
		Vector3 max = Vector3.Max(m_nearPoint, m_farPoint);

		Bounds bounds = new Bounds((min + max) * 0.5f, max - min);
		
		int selected = GetCurrentIndex();
		// A negative index falls back to the first element, Fill.
		if (selected < 0)
		{
			selected = 0;
		}
		string name = m_elementList[selected].Name;
		if (name == TypeT.Fill.ToString())
		{
			BLPartEditor.Instance.EraseWithWall(bounds, true);
		}
		else if (name == TypeT.Subtract.ToString())
		{
			BLPartEditor.Instance.EraseByBox(bounds, false, true);
		}
		else if (name == TypeT.Clip.ToString())
		{
			BLPartEditor.Instance.EraseByBox(bounds, true, true);
		}

		m_phase = PhaseT.Positioning;
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		BoundBoxes_drawLines.ClearGlobalBoxes(2);
		EraseCube.gameObject.SetActive(false);
		UITooltip.Hide();
		if (onSizeChange != null)
		{
			onSizeChange(Vector3.zero);
		}
	}

	private Vector3 GetTargetPositionForXZ(Camera camera)
	{
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);

		Plane plane;
		// Unless the ray is nearly horizontal, it hits the horizontal plane at the box's middle
		// height. Otherwise it hits a plane facing the ray through the base point.
		if (Mathf.Abs(Vector3.Dot(ray.direction, Vector3.up)) > 0.1f)
		{
			plane = new Plane(Vector3.up, new Vector3(0f, m_basePoint.y, 0f));
		}
		else
		{
			plane = new Plane(ray.direction, m_basePoint);
		}

		float distance;
		plane.Raycast(ray, out distance);
		Vector3 targetPoint = ray.GetPoint(distance);
		return targetPoint;
	}

	private void UpdateXZ(Vector3 point)
	{
		Vector3 rounded = point;
		if (!IsIgnoreGuide)
		{
			// Snapping is relative to the base point: one unit on the Fine grid, a quarter box on
			// Medium, half a box on Coarse.
			Vector3 unit = m_halfSizeUnit;
			switch (KeyboardShortCutManager.MoveGrid)
			{
				case GridType.Fine:
					unit = Vector3.one;
					break;
				case GridType.Medium:
					unit = 0.5f * unit;
					break;
				case GridType.Coarse:
					break;
			}
			rounded = Vector3Util.Round(point - m_basePoint, unit) + m_basePoint;
		}

		Vector3 dif = rounded - m_basePoint;
		for ( int axis = 0; axis < 3; axis++ )
		{
			if ( axis == 1 )
			{
				continue;
			}

			// Each of x and z extends at least half a box, on the side where the pointer is. For
			// example, base 0, half size 10 and a snapped offset of 30 give far 30 and near -10. A
			// snapped offset of 0 keeps just the start cell, -10..10.
			dif[axis] = Mathf.Max( Mathf.Abs(dif[axis]), m_halfSizeUnit[axis] );
			if ( point[axis] > m_basePoint[axis] )
			{
				m_farPoint[axis] = m_basePoint[axis] + dif[axis];
				m_nearPoint[axis] = m_basePoint[axis] - m_halfSizeUnit[axis];
			}
			else
			{
				m_farPoint[axis] = m_basePoint[axis] - dif[axis];
				m_nearPoint[axis] = m_basePoint[axis] + m_halfSizeUnit[axis];
			}
		}
		m_farPoint.y = m_bottomY;
		m_nearPoint.y = m_topY;

		UpdateDrawBox();
	}

	private Vector3 GetTargetPositionForY(Camera camera)
	{
		Vector3 forward = camera.transform.forward;
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		Vector3 targetPoint = m_basePoint;
		if (Mathf.Abs(Vector3.Dot(forward, Vector3.up)) < 0.98f)
		{
			Vector3 normal = Vector3.Cross(Vector3.Cross(forward, Vector3.up).normalized, Vector3.up);
			Plane plane = new Plane(normal, m_basePoint);

			float distance;
			plane.Raycast(ray, out distance);
			Vector3 sideView = ray.GetPoint(distance);

			targetPoint = m_basePoint + Vector3.Dot(sideView - m_basePoint, Vector3.up) * Vector3.up;
		}
		return targetPoint;
	}

	private void UpdateDrawBox()
	{
		Vector3 min = Vector3.Min(m_nearPoint, m_farPoint);
		Vector3 max = Vector3.Max(m_nearPoint, m_farPoint);
		Vector3 size = max - min;
		// The tooltip shows only while dragging, in the order x, z, y, in the user's preferred
		// length unit.
		if (m_phase != PhaseT.Positioning)
		{
			LengthUnitT unit = LengthUnitT.Stud;
			unit = Preferences.Instance.BLPartEditorConfig.LengthUnit;

			Vector3 sizeUnit = LengthExtenstions.GetUnitFromLDU(unit, size);
			UITooltip.Show(string.Format("{0:#0.#} x {1:#0.#} x {2:#0.#} ", sizeUnit.x, sizeUnit.z, sizeUnit.y) + LengthExtenstions.UnitString(unit));
		}

		ShowCube(min, max);

		// Boxやアウトラインがエッジだと見にくいので、少し広げて描画する
		Vector3 offset = Vector3.one * 0.1f;
		min -= offset;
		max += offset;

		Vector3[] lines = GetDrawBox(Matrix4x4.identity, min, max);
		// Both channels are cleared before adding, so only the current box is drawn.
		BoundBoxes_drawLines.ClearGlobalBoxes( 0 );
		BoundBoxes_drawLines.ClearGlobalBoxes( 2 );
		BoundBoxes_drawLines.AddGlobalBoxes( 0, lines, EraserColor );
		BoundBoxes_drawLines.AddGlobalBoxes( 2, lines, EraserDotColor );

		if (onSizeChange != null)
		{
			onSizeChange(size);
		}
	}

	public void SetEraseType(EraseBrickManager.TypeT type)
	{
		foreach (var element in m_elementList)
		{
			if (element.Name == type.ToString())
			{
				// The element's PartName is stored as the tool detail; a type with no element
				// leaves the detail unchanged.
				ToolManager.Instance.SetDetail( ToolModeT.Shape, ToolSubModeT.Eraser, element.PartName );
				break;
			}
		}
	}

	public EraseBrickManager.TypeT GetEraseType()
	{
		string partName = GetCurrentName();

		foreach ( TypeT type in System.Enum.GetValues(typeof(TypeT)) )
		{
			if ( partName == type.ToString() )
			{
				return type;
			}
		}

		// An unrecognised name counts as Fill.
		return TypeT.Fill;
	}

	public UnityEngine.Vector3 Size
	{
		get
		{
			return m_size;
		}

		set
		{
			// An equal value is a no-op. Otherwise half size and move unit are recomputed, and
			// while hovering the box is placed again around its base point.
			if (m_size == value)
			{
				return;
			}

			m_size = value;
			m_halfSizeUnit = 0.5f * value;

			UpdateMoveUnit();

			if (m_phase == PhaseT.Positioning && ViewportsManager.Instance.IsHoverViewport)
			{
				Positioning(m_basePoint);
			}
		}
	}

	private static EraseBrickManager s_instance = null;
	
	private static object s_syncRoot = new object();

	/// <summary>
	/// Caps the grid step so the box moves no farther than half its width in x and z, or its full
	/// height in y. For example, a step of 20 on every axis and size (20, 8, 20) give (10, 8, 10).
	/// </summary>
	private void UpdateMoveUnit()
	{
		m_moveUnit = KeyboardShortCutManager.MoveGrid.UnitValue();
		for ( int i = 0; i < 3; i++ )
		{
			float max = m_halfSizeUnit[i];
			if (i == 1)
			{
				max *= 2;
			}
			if ( max < m_moveUnit[i] )
			{
				m_moveUnit[i] = max;
			}
		}
	}

	public enum TypeT
	{
		Fill,
		Subtract,
		Clip,
	}

	private enum PhaseT
	{
		Positioning,
		DragXZ,
	}

	private PhaseT m_phase;
	private Vector3 m_halfSizeUnit;	// 半分にしたサイズ
	private Vector3 m_size;
	private Vector3 m_moveUnit;

	private Vector3 m_basePoint;	// drag時のxz決定を兼ねた中心点
	private float m_topY;
	private float m_bottomY;
	private Vector3 m_farPoint;
	private Vector3 m_nearPoint;
	/// <summary>
	/// Tolerance used by Positioning so a point slightly off a grid plane still snaps to it.
	/// </summary>
	private readonly float m_margin = 0.1f;

	/// <summary>
	/// Index 0..2 of the axis the surface normal mostly points along; m_normalPositive is its sign.
	/// </summary>
	private int m_normalAxis;
	private bool m_normalPositive;
}
