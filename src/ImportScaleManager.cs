/*
 * Runs an interactive tool that places an imported part and lets the user drag out its size, then
 * commits a resized copy to the editor. StartTool begins a drag preview (Positioning), a press
 * calls StartScale (Scaling), drag events resize the part live through UpdateDrawBox, and a
 * release calls Finish. The scaling phase anchors a grid-snapped corner (m_nearPoint) and compares
 * the cursor's distance from it with the size the part had when the tool started. Cancel or
 * CancelDrag undo whatever the current phase added, so every exit path leaves no temporary part,
 * tooltip or box behind.
 */
using UnityEngine;

public class ImportScaleManager : ToolBase
{

	/// <summary>
	/// Extra height tried on the y axis during snapping, so a height of whole units plus this
	/// amount, or one unit less, can also snap.
	/// </summary>
	private const float StudHeight = 4f;

	private static ImportScaleManager s_instance = null;

	private static object s_syncRoot = new object();

	/// <summary>
	/// Idle before StartTool and after Finish or a cancel; Positioning while the drag preview
	/// follows the mouse; Scaling from press to release.
	/// </summary>
	private ImportScaleManager.PhaseT m_phase;

	/// <summary>
	/// Snap grid: coarse units on x and z and medium units on y, matching how StartScale rounds the
	/// anchor point.
	/// </summary>
	private Vector3 m_unitSize;

	/// <summary>
	/// Part size captured in StartTool, before any scaling, and the reference that every scale
	/// factor is measured against.
	/// </summary>
	private Vector3 m_origSize;

	private PEPart m_part;

	/// <summary>
	/// Grid-rounded corner where the press happened; the size box grows out from it toward the
	/// cursor.
	/// </summary>
	private Vector3 m_nearPoint;

	private bool m_generateOutlines;

	public event ImportScaleManager.VoidDelegate onStart;

	public override bool IsOn
	{
		get
		{
			return this.m_part != null;
		}
	}

	public override bool IsBaseState
	{
		get
		{
			return this.m_phase == ImportScaleManager.PhaseT.Positioning;
		}
	}

	/// <summary>
	/// True in both Positioning and Scaling, not only while the mouse button is held.
	/// </summary>
	public bool IsDragging
	{
		get
		{
			return this.m_phase != ImportScaleManager.PhaseT.Idle;
		}
	}

	public string FileName
	{
		get
		{
			if (this.m_part != null)
			{
				return this.m_part.FileName;
			}
			return null;
		}
	}

	private ImportScaleManager() : base(ToolModeT.Shape, ToolSubModeT.Scale)
	{
		this.m_phase = ImportScaleManager.PhaseT.Idle;
		// Starts from the coarse unit on every axis, then overrides y with the medium height.
		this.m_unitSize = Extenstions.UnitValue(GridType.Coarse);
		this.m_unitSize[1] = Extenstions.UnitValueY(GridType.Medium);
	}

	public static ImportScaleManager Instance
	{
		get
		{
			// Creates the instance lazily under a lock, so concurrent first calls get the same
			// object.
			lock (ImportScaleManager.s_syncRoot)
			{
				if (ImportScaleManager.s_instance == null)
				{
					ImportScaleManager.s_instance = new ImportScaleManager();
				}
			}
			return ImportScaleManager.s_instance;
		}
	}

	/// <summary>
	/// Restarts positioning with the current part, scaled up so its largest axis is at least one
	/// coarse unit. It does nothing further when no part is loaded.
	/// </summary>
	public void ResetTool()
	{
		this.CancelDrag();
		if (this.m_part == null)
		{
			return;
		}
		this.m_phase = ImportScaleManager.PhaseT.Positioning;
		float maxSize = Vector3Util.MaxAxisValue(this.m_origSize);
		float scale = 1f;
		if (maxSize < Extenstions.UnitValueXZ(GridType.Coarse))
		{
			// If the coarse unit is 20 and the largest axis is 5, the scale is 4.
			scale = Extenstions.UnitValueXZ(GridType.Coarse) / maxSize;
		}
		// Unlike StartTool, this scales m_part itself, not a copy.
		this.m_part.TransformMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale * Vector3.one);
		DragPart.StartMove(this.m_part, null, false, ToolModeT.Shape, ToolSubModeT.Scale, true, false, null);
		if (this.onStart != null)
		{
			this.onStart();
		}
	}

	/// <summary>
	/// Cancel runs first so a previous session's part and preview are removed before the new part
	/// is stored.
	/// </summary>
	public void StartTool(PEPart part, bool generateOutines)
	{
		this.Cancel();
		this.m_phase = ImportScaleManager.PhaseT.Positioning;
		this.m_part = part;
		this.m_origSize = part.Size;
		this.m_generateOutlines = generateOutines;
		PEPart dragPart = this.m_part;
		float maxSize = Vector3Util.MaxAxisValue(part.Size);
		// A part smaller than one coarse unit is previewed as an enlarged copy; m_part and
		// m_origSize keep the unscaled size for the scaling phase.
		if (maxSize < Extenstions.UnitValueXZ(GridType.Coarse))
		{
			float scale = Extenstions.UnitValueXZ(GridType.Coarse) / maxSize;
			dragPart = dragPart.Copy(null);
			dragPart.TransformMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale * Vector3.one);
		}
		DragPart.StartMove(dragPart, null, false, ToolModeT.Shape, ToolSubModeT.Scale, true, false, null);
		if (this.onStart != null)
		{
			this.onStart();
		}
	}

	/// <summary>
	/// Starts scaling from any phase except Scaling, so a repeated drag-start event cannot restart
	/// the anchor mid-drag.
	/// </summary>
	public void OnDragStart(Vector3 startPosition)
	{
		if (this.m_phase == ImportScaleManager.PhaseT.Scaling)
		{
			return;
		}
		this.StartScale(startPosition);
	}

	public void OnDrag(Camera camera)
	{
		if (this.m_phase != ImportScaleManager.PhaseT.Scaling)
		{
			return;
		}
		Vector3 targetPosition = this.GetTargetPosition(camera);
		this.UpdateDrawBox(targetPosition);
	}

	public void OnPress(bool isDown, Vector3 startPosition)
	{
		if (isDown && this.m_phase == ImportScaleManager.PhaseT.Positioning)
		{
			// The scale-mode preview is removed before the real part is added in StartScale, so
			// the part is not shown twice.
			if (DragPart.DraggingDragPart != null && DragPart.DraggingDragPart.ToolSubMode == ToolSubModeT.Scale)
			{
				DragPart.Clear();
			}
			this.StartScale(startPosition);
		}
		else if (!isDown && this.m_phase == ImportScaleManager.PhaseT.Scaling)
		{
			this.Finish();
		}
	}

	public void OnClick()
	{
	}

	/// <summary>
	/// Clearing m_part also turns IsOn off.
	/// </summary>
	public void Cancel()
	{
		this.CancelDrag();
		this.m_part = null;
	}

	private void CancelDrag()
	{
		// In Scaling, StartScale has already added the part to the editor, so it is removed. In
		// Positioning, only the drag preview exists.
		if (this.m_phase == ImportScaleManager.PhaseT.Scaling)
		{
			BLPartEditor.Instance.RemovePart(this.m_part, false, false);
		}
		else if (this.m_phase == ImportScaleManager.PhaseT.Positioning && DragPart.DraggingDragPart != null && DragPart.DraggingDragPart.ToolSubMode == ToolSubModeT.Scale)
		{
			DragPart.Clear();
		}
		this.m_phase = ImportScaleManager.PhaseT.Idle;
		UITooltip.Hide();
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
	}

	private void StartScale(Vector3 point)
	{
		this.m_phase = ImportScaleManager.PhaseT.Scaling;
		Vector3 roundUnit = Extenstions.UnitValue(GridType.Coarse);
		roundUnit.y = Extenstions.UnitValue(GridType.Medium).y;
		// The anchor is snapped to the same grid mix as m_unitSize, so box edges start on grid
		// lines.
		this.m_nearPoint = Vector3Util.Round(point, roundUnit);
		BLPartEditor.Instance.AddPart(this.m_part, false);
		this.UpdateDrawBox(point);
	}

	private void Finish()
	{
		PEPart newPart;
		// Texture models keep the dragged x and z scale, with y forced to 1. Other models get a
		// mesh with the transform built in, and outlines if requested.
		if (this.m_part.Model is PEModelTexture)
		{
			newPart = this.m_part.Copy(null);
			Vector3 scale = this.m_part.Scale;
			scale.y = 1f;
			newPart.TransformMatrix = Matrix4x4.TRS(this.m_part.Position, this.m_part.Rotation, scale);
		}
		else
		{
			newPart = this.m_part.CreateTransformedMeshPart();
			if (this.m_generateOutlines)
			{
				newPart = PEOutliner.GenerateOutlines(newPart);
			}
		}
		// The temporary scaled part is swapped for the committed one.
		BLPartEditor.Instance.RemovePart(this.m_part, false, false);
		BLPartEditor.Instance.AddPart(newPart, true);
		this.m_part = null;
		this.m_phase = ImportScaleManager.PhaseT.Idle;
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		UITooltip.Hide();
	}

	private Vector3 GetTargetPosition(Camera camera)
	{
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		Plane plane;
		// Parts with horizontal extent are dragged on the horizontal plane at the anchor's height
		// unless the ray is nearly parallel to it (|dot| ≤ 0.1). Otherwise a plane facing the
		// camera ray through the anchor is used.
		if ((this.m_origSize.x != 0f || this.m_origSize.z != 0f) && Mathf.Abs(Vector3.Dot(ray.direction, Vector3.up)) > 0.1f)
		{
			plane = new Plane(Vector3.up, new Vector3(0f, this.m_nearPoint.y, 0f));
		}
		else
		{
			plane = new Plane(ray.direction, this.m_nearPoint);
		}
		float distance;
		plane.Raycast(ray, out distance);
		return ray.GetPoint(distance);
	}

	/// <summary>
	/// Turns the cursor's distance from the anchor into a uniform scale factor. A part with no x or
	/// z extent scales by height, and a part with no extent at all keeps scale 1.
	/// </summary>
	private float GetScale(Vector3 point)
	{
		if (this.m_origSize.x == 0f && this.m_origSize.z == 0f)
		{
			if (this.m_origSize.y == 0f)
			{
				return 1f;
			}
			return Mathf.Abs(point.y - this.m_nearPoint.y) / this.m_origSize.y;
		}
		else
		{
			if (this.m_origSize.x == 0f)
			{
				return Mathf.Abs(point.z - this.m_nearPoint.z) / this.m_origSize.z;
			}
			if (this.m_origSize.z == 0f)
			{
				return Mathf.Abs(point.x - this.m_nearPoint.x) / this.m_origSize.x;
			}
			float scaleX = Mathf.Abs(point.x - this.m_nearPoint.x) / this.m_origSize.x;
			float scaleZ = Mathf.Abs(point.z - this.m_nearPoint.z) / this.m_origSize.z;
			// With the larger ratio, the box reaches the cursor on at least one axis. For orig
			// size (20, 8, 40), anchor at the origin and cursor at (30, y, 20): scaleX 1.5, scaleZ
			// 0.5, so 1.5 is used.
			if (scaleX > scaleZ)
			{
				return scaleX;
			}
			return scaleZ;
		}
	}

	/// <summary>
	/// Adjusts the scale so that the one axis closest to a whole grid size lands on it exactly,
	/// then reports which axes are whole counts. Axes that round to zero units are skipped. When no
	/// axis is within tolerance it returns false and newScale stays unchanged.
	/// </summary>
	private bool SnapSize(float scale, out float newScale, out int x, out int z, out int y, out bool hasYStudSize)
	{
		Vector3 size = scale * this.m_origSize;
		// The allowed snap distance is 3 on x and z but only 1 on y.
		Vector3 tolerance = 3f * Vector3.one;
		tolerance.y = 1f;
		newScale = scale;
		x = -1;
		y = -1;
		z = -1;
		hasYStudSize = false;
		float bestDiff = float.PositiveInfinity;
		int bestAxis = -1;
		float bestSize = 0f;
		for (int i = 0; i < 3; i++)
		{
			// If the x unit is 20 and size.x is 41, units is 2, snapped is 40 and diff is 1, which
			// is under 3, so x becomes the candidate.
			int units = Mathf.RoundToInt(size[i] / this.m_unitSize[i]);
			if (units != 0)
			{
				float snapped = (float)units * this.m_unitSize[i];
				float diff = Mathf.Abs(size[i] - snapped);
				if (diff < bestDiff && diff < tolerance[i])
				{
					bestDiff = diff;
					bestAxis = i;
					bestSize = snapped;
				}
				if (i == 1)
				{
					snapped += StudHeight;
					diff = Mathf.Abs(size[i] - snapped);
					if (diff < bestDiff && diff < tolerance[i])
					{
						bestDiff = diff;
						bestAxis = i;
						bestSize = snapped;
						hasYStudSize = true;
					}
					// This candidate is units * unit + StudHeight - unit.
					snapped -= this.m_unitSize[i];
					diff = Mathf.Abs(size[i] - snapped);
					if (diff < bestDiff && diff < tolerance[i])
					{
						bestDiff = diff;
						bestAxis = i;
						bestSize = snapped;
						hasYStudSize = true;
					}
				}
			}
		}
		if (bestAxis < 0)
		{
			return false;
		}
		// The whole part is rescaled by the winning axis. The other axes then get counts only if
		// they also land within 0.1 of the grid.
		newScale = bestSize / this.m_origSize[bestAxis];
		size = newScale * this.m_origSize;
		float epsilon = 0.1f;
		if (Mathf.Abs(Mathf.Round(size.x / this.m_unitSize.x) * this.m_unitSize.x - size.x) < epsilon)
		{
			x = Mathf.RoundToInt(size.x / this.m_unitSize.x);
		}
		if (Mathf.Abs(Mathf.Round(size.z / this.m_unitSize.z) * this.m_unitSize.z - size.z) < epsilon)
		{
			z = Mathf.RoundToInt(size.z / this.m_unitSize.z);
		}
		// On y, the plain grid height, the height plus StudHeight, and that height minus one unit
		// are tested in turn. The last case reports one unit fewer.
		float roundedY = Mathf.Round(size.y / this.m_unitSize.y) * this.m_unitSize.y;
		if (Mathf.Abs(roundedY - size.y) < epsilon)
		{
			y = Mathf.RoundToInt(size.y / this.m_unitSize.y);
			hasYStudSize = false;
		}
		else if (Mathf.Abs(roundedY + StudHeight - size.y) < epsilon)
		{
			y = Mathf.RoundToInt(size.y / this.m_unitSize.y);
			hasYStudSize = true;
		}
		else if (Mathf.Abs(roundedY + StudHeight - this.m_unitSize.y - size.y) < epsilon)
		{
			y = Mathf.RoundToInt(size.y / this.m_unitSize.y) - 1;
			hasYStudSize = true;
		}
		return true;
	}

	private void UpdateDrawBox(Vector3 point)
	{
		float scale = this.GetScale(point);
		Vector3 size = scale * this.m_origSize;
		int x;
		int y;
		int z;
		bool hasYStudSize;
		// The return value is ignored. When nothing snaps, scale comes back unchanged.
		this.SnapSize(scale, out scale, out x, out z, out y, out hasYStudSize);
		LengthUnitT lengthUnit = Preferences.Instance.BLPartEditorConfig.LengthUnit;
		size = scale * this.m_origSize;
		Vector3 unitFromLDU = LengthExtenstions.GetUnitFromLDU(lengthUnit, size);
		string format = "{0:f2}%    {1:#0.#} x {2:#0.#} x {3:#0.#} ";
		// Centimeters and inches get three decimals, and other units get one.
		if (lengthUnit == LengthUnitT.Centimeters || lengthUnit == LengthUnitT.Inches)
		{
			format = "{0:f2}%    {1:#0.###} x {2:#0.###} x {3:#0.###} ";
		}
		string text = string.Format(format, new object[]
		{
			scale * 100f,
			unitFromLDU.x,
			unitFromLDU.z,
			unitFromLDU.y
		});
		text += LengthExtenstions.UnitString(lengthUnit);
		UITooltip.Show(text);
		Vector3 farPoint = this.m_nearPoint;
		// The box extends from the anchor toward the cursor on x and z. On y it always extends
		// downward from the anchor.
		if (point.x > this.m_nearPoint.x)
		{
			farPoint.x += size.x;
		}
		else
		{
			farPoint.x -= size.x;
		}
		farPoint.y -= size.y;
		if (point.z > this.m_nearPoint.z)
		{
			farPoint.z += size.z;
		}
		else
		{
			farPoint.z -= size.z;
		}
		Vector3 min = Vector3.Min(this.m_nearPoint, farPoint);
		Vector3 max = Vector3.Max(this.m_nearPoint, farPoint);
		// The part is scaled uniformly with no rotation, then moved so its minimum corner sits on
		// the box's minimum corner.
		this.m_part.TransformMatrix = Matrix4x4.TRS(this.m_part.Position, Quaternion.identity, scale * Vector3.one);
		Vector3 offset = min - this.m_part.MinPoint;
		this.m_part.Position = this.m_part.Position + offset;
		Vector3[] drawBox = ToolBase.GetDrawBox(Matrix4x4.identity, min, max);
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		BoundBoxes_drawLines.AddGlobalBoxes(0, drawBox, Color.magenta);
		if (this.onSizeChange != null)
		{
			this.onSizeChange(max - min);
		}
	}

	/// <summary>
	/// Positioning and Scaling are the active phases, and IsBaseState is true only in Positioning.
	/// </summary>
	private enum PhaseT
	{
		Positioning,
		Scaling,
		Idle
	}

	public delegate void VoidDelegate();
}
