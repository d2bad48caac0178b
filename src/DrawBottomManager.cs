/*
 * A singleton tool that draws "bottom" parts in shape mode. In Positioning, a flipped preview part
 * follows the mouse: it is snapped to the move grid and set on the surface under the cursor of the
 * part being pointed at. A press moves it to Dragging, where the mouse ray meets the preview's
 * top-face plane and grows a unit-snapped rectangle from the anchored top center. Releasing builds
 * a scaled copy, adds it either as a standalone part or into the target part's hierarchy, and
 * returns to Positioning. StartDragging captures m_matrix, m_inverseMatrix, m_topCenterInMatrix
 * and m_plane, and UpdateDrawBox and CreateNewPart rely on them until the next drag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DrawBottomManager : ToolBase
{
	/// <summary>
	/// Created lazily on first access to Instance, under s_syncRoot.
	/// </summary>
	private static DrawBottomManager s_instance = null;

	private static object s_syncRoot = new object();

	/// <summary>
	/// The first element passed to AddElement; it is used whenever the tool detail string is empty.
	/// </summary>
	private DrawBottomManager.Element m_defaultElement;

	private DrawBottomManager.PhaseT m_phase;

	/// <summary>
	/// The coarse grid unit, with y replaced by the coarse XZ unit; the draw box extents snap to
	/// multiples of it.
	/// </summary>
	private Vector3 m_unitSize;

	private Vector3 m_unitSizeHalf;

	/// <summary>
	/// The preview's size after base scaling; on each in-plane axis the draw box never extends less
	/// than half of it to either side of the anchor.
	/// </summary>
	private Vector3 m_minSize;

	/// <summary>
	/// The step used to snap the preview's position; on x and z it is capped at half the smaller
	/// footprint side.
	/// </summary>
	private Vector3 m_moveUnit;

	/// <summary>
	/// The preview transform captured at drag start; draw box coordinates live in its local space,
	/// and m_inverseMatrix maps world points into that space.
	/// </summary>
	private Matrix4x4 m_matrix;

	private Matrix4x4 m_inverseMatrix;

	private Matrix4x4 m_baseMatrix;

	private PEPart m_targetPart;

	private PEPart m_bottomPart;

	/// <summary>
	/// The preview's top-face center in its own model space: the model center with y raised to the
	/// model's max. It anchors the draw box.
	/// </summary>
	private Vector3 m_topCenterInMatrix;

	/// <summary>
	/// m_farPoint and m_nearPoint are opposite draw box corners in local space; the near side stays
	/// at half the minimum size from the anchor, opposite the drag.
	/// </summary>
	private Vector3 m_farPoint;

	private Vector3 m_nearPoint;

	/// <summary>
	/// The plane through the top center, facing along the preview's up vector; during a drag the
	/// mouse ray is intersected with it.
	/// </summary>
	private Plane m_plane;

	/// <summary>
	/// The axis left out of box sizing; StartDragging always sets it to 1 (local y).
	/// </summary>
	private int m_normalAxis;

	/// <summary>
	/// ScaleHeight treats hits within 1 plus this value as already touching.
	/// </summary>
	private float m_margin = 0.1f;

	public bool IsDragging
	{
		get
		{
			return base.IsOn && this.m_phase == DrawBottomManager.PhaseT.Dragging;
		}
	}

	public override bool IsBaseState
	{
		get
		{
			return this.m_phase == DrawBottomManager.PhaseT.Positioning;
		}
	}

	/// <summary>
	/// Only reachable through Instance; the elements are registered in order, so Tube becomes the
	/// default.
	/// </summary>
	private DrawBottomManager() : base(ToolModeT.Shape, ToolSubModeT.Bottom)
	{
		this.m_phase = DrawBottomManager.PhaseT.Idle;
		this.m_defaultElement = null;
		this.m_unitSize = Extenstions.UnitValue(GridType.Coarse);
		this.m_unitSize.y = Extenstions.UnitValueXZ(GridType.Coarse);
		this.m_unitSizeHalf = 0.5f * this.m_unitSize;
		// A 180° turn about X, so the preview starts upside down.
		this.m_baseMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(180f, Vector3.right), Vector3.one);
		this.AddElement(new DrawBottomManager.Element("Tube", "_draw_bottom_tube.part", "Drag to draw bottom tubes", "bot-tube", new Vector3(2f, 1f, 2f)));
		this.AddElement(new DrawBottomManager.Element("Post", "_draw_bottom_post.part", "Drag to draw bottom posts", "bot-post", new Vector3(1f, 1f, 0.5f)));
		this.AddElement(new DrawBottomManager.Element("Tooth", "_draw_bottom_tooth.part", "Drag to draw tooth bottoms", "bot-tooth", new Vector3(1f, 1f, 0.5f)));
		// Every registered element is queued for model loading.
		using (List<ToolElement>.Enumerator enumerator = this.m_elementList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				DrawBottomManager.Element element = (DrawBottomManager.Element)enumerator.Current;
				this.m_elementToLoadModelList.AddLast(element);
			}
		}
	}

	public static DrawBottomManager Instance
	{
		get
		{
			lock (DrawBottomManager.s_syncRoot)
			{
				if (DrawBottomManager.s_instance == null)
				{
					DrawBottomManager.s_instance = new DrawBottomManager();
				}
			}
			return DrawBottomManager.s_instance;
		}
	}

	/// <summary>
	/// Cancel runs first and drops any earlier preview. If the detail names no element, the method
	/// returns and the phase stays Idle. m_minSize is recorded before SetMoveUnit because
	/// SetMoveUnit reads it.
	/// </summary>
	public override void StartTool()
	{
		this.Cancel();
		DrawBottomManager.Element currentElement = this.GetCurrentElement();
		if (currentElement == null)
		{
			return;
		}
		currentElement.Part.Instantiate();
		this.m_bottomPart = currentElement.Part.Copy(null);
		this.m_bottomPart.TransformMatrix = this.m_baseMatrix;
		PEScaler.PEScale(this.m_bottomPart, currentElement.BasePEScale);
		this.m_minSize = this.m_bottomPart.Size;
		this.SetMoveUnit();
		this.m_bottomPart.IsForTool = true;
		DragPart.StartMove(null, this.m_bottomPart, true, ToolModeT.Shape, ToolSubModeT.Bottom, false, false, null);
		this.m_phase = DrawBottomManager.PhaseT.Positioning;
	}

	/// <summary>
	/// Only x is compared, but x and z are both clamped, and y is left at the grid value. For
	/// example, a 2-wide footprint with a grid x unit of 4 gives a move unit of 1 on x and z.
	/// </summary>
	private void SetMoveUnit()
	{
		GridType moveGrid = KeyboardShortCutManager.MoveGrid;
		this.m_moveUnit = Extenstions.UnitValue(moveGrid);
		float minSide = Mathf.Min(this.m_minSize.x, this.m_minSize.z);
		if (minSide * 0.5f < this.m_moveUnit.x)
		{
			this.m_moveUnit.x = minSide * 0.5f;
			this.m_moveUnit.z = minSide * 0.5f;
		}
	}

	/// <summary>
	/// Behaves like a press-down: it only acts in Positioning.
	/// </summary>
	public void OnDragStart()
	{
		if (this.m_phase != DrawBottomManager.PhaseT.Positioning)
		{
			return;
		}
		this.StartDragging();
	}

	public void OnDrag(Camera camera)
	{
		if (this.m_phase != DrawBottomManager.PhaseT.Dragging)
		{
			return;
		}
		Vector3 targetPosition = this.GetTargetPosition(camera);
		this.UpdateDrawBox(targetPosition);
	}

	/// <summary>
	/// A press in Positioning starts the drag. A release while Dragging finishes the part, and
	/// Finish returns the phase to Positioning, so the OnMouseMove call right after places a fresh
	/// preview at once.
	/// </summary>
	public void OnPress(bool isDown, PEPart part, Vector3 point, Vector3 surfaceNormal, Camera camera)
	{
		if (this.m_phase == DrawBottomManager.PhaseT.Positioning)
		{
			if (isDown)
			{
				this.StartDragging();
				return;
			}
		}
		else if (this.m_phase == DrawBottomManager.PhaseT.Dragging && !isDown)
		{
			this.Finish();
			this.OnMouseMove(part, point, surfaceNormal, camera);
		}
	}

	public void OnClick()
	{
	}

	/// <summary>
	/// With the auto-rotate key held, each world axis is tried as the up direction, and the
	/// orientation whose GetTopCenter reports the smallest adjustDistance wins. Otherwise only the
	/// axis Vector3Util.MaxAxis picks from the preview's world up is used. In both cases the
	/// preview is then translated so its top-face center lands on the chosen point.
	/// </summary>
	public void OnMouseMove(PEPart part, Vector3 point, Vector3 surfaceNormal, Camera camera)
	{
		if (this.m_phase != DrawBottomManager.PhaseT.Positioning)
		{
			return;
		}
		this.SetMoveUnit();
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		Vector3 direction = ray.direction;
		this.UpdatePart(part);
		Matrix4x4 originalMatrix = this.m_bottomPart.TransformMatrix;
		Vector3 bestTopCenter = Vector3.zero;
		Matrix4x4 bestMatrix = Matrix4x4.identity;
		if (KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_AutoRotate))
		{
			float bestDistance = float.PositiveInfinity;
			for (int i = 0; i < 3; i++)
			{
				Vector3 normalVector = this.GetNormalVector(i, direction);
				this.m_bottomPart.TransformMatrix = GridManager.GetMatrixForUp(this.m_bottomPart, normalVector, true);
				float adjustDistance;
				Vector3 topCenter = this.GetTopCenter(point, i, surfaceNormal, ray, out adjustDistance);
				if (adjustDistance < bestDistance)
				{
					bestTopCenter = topCenter;
					bestMatrix = this.m_bottomPart.TransformMatrix;
					bestDistance = adjustDistance;
				}
				// Restoring the matrix after each trial makes every GetMatrixForUp call start from
				// the same orientation.
				this.m_bottomPart.TransformMatrix = originalMatrix;
			}
		}
		else
		{
			Vector3 upVector = this.m_bottomPart.GlobalTransformMatrix.MultiplyVector(this.m_bottomPart.Model.UpVector).normalized;
			int normalAxis = Vector3Util.MaxAxis(upVector);
			float adjustDistance;
			bestTopCenter = this.GetTopCenter(point, normalAxis, surfaceNormal, ray, out adjustDistance);
			bestMatrix = this.m_bottomPart.TransformMatrix;
			this.m_bottomPart.TransformMatrix = originalMatrix;
		}
		this.m_bottomPart.TransformMatrix = bestMatrix;
		// The top-face center is rebuilt in model space and moved to world space, and the
		// difference to the target becomes a translation.
		Vector3 currentTopCenter = this.m_bottomPart.Model.Center;
		currentTopCenter.y = this.m_bottomPart.Model.MaxPoint.y;
		currentTopCenter = this.m_bottomPart.TransformMatrix.MultiplyPoint3x4(currentTopCenter);
		Vector3 offset = bestTopCenter - currentTopCenter;
		Matrix4x4 newMatrix = this.m_bottomPart.TransformMatrix;
		newMatrix.SetColumn(3, this.m_bottomPart.Position + offset);
		// SetColumn turns the Vector3 into a Vector4 with w = 0, so the homogeneous 1 has to be
		// put back.
		newMatrix[3, 3] = 1f;
		BLPartEditor.Instance.UpdatePartTransform(this.m_bottomPart, newMatrix, false);
	}

	/// <summary>
	/// Returns true with no target. Otherwise the point is projected along the camera direction
	/// onto the plane through center that is normal to normalAxis, and the result is true only if
	/// the projection lies within one unit of center on both in-plane axes.
	/// </summary>
	private bool CheckNormalAxis(Vector3 point, Vector3 center, int normalAxis, Vector3 cameraDir)
	{
		if (this.m_targetPart == null)
		{
			return true;
		}
		Plane plane = new Plane(this.GetNormalVector(normalAxis, cameraDir), center);
		Ray ray = new Ray(point + cameraDir, -cameraDir);
		float enter;
		plane.Raycast(ray, out enter);
		Vector3 projectedPoint = ray.GetPoint(enter);
		int axis1 = (normalAxis + 1) % 3;
		int axis2 = (normalAxis + 2) % 3;
		return Mathf.Abs(center[axis1] - projectedPoint[axis1]) <= this.m_unitSize[axis1] && Mathf.Abs(center[axis2] - projectedPoint[axis2]) <= this.m_unitSize[axis2];
	}

	/// <summary>
	/// Keeps the top ancestor of the hovered part as the surface to draw on, or null when the
	/// cursor is over nothing.
	/// </summary>
	private void UpdatePart(PEPart part)
	{
		if (part != null)
		{
			if (this.m_targetPart == part.TopAncestor)
			{
				return;
			}
			this.m_targetPart = part.TopAncestor;
		}
		else
		{
			this.m_targetPart = null;
		}
	}

	/// <summary>
	/// Clearing PointingPart stops hover selection during the drag. Calling UpdateDrawBox at the
	/// anchor shows the minimum-size box right away.
	/// </summary>
	private void StartDragging()
	{
		SelectionManager.Instance.PointingPart = null;
		this.m_phase = DrawBottomManager.PhaseT.Dragging;
		this.m_matrix = this.m_bottomPart.TransformMatrix;
		this.m_inverseMatrix = this.m_matrix.inverse;
		this.m_topCenterInMatrix = this.m_bottomPart.Model.Center;
		this.m_topCenterInMatrix.y = this.m_bottomPart.Model.MaxPoint.y;
		this.m_normalAxis = 1;
		Vector3 point = this.m_matrix.MultiplyPoint3x4(this.m_topCenterInMatrix);
		this.m_plane = new Plane(this.m_matrix.MultiplyVector(this.m_bottomPart.Model.UpVector), point);
		this.UpdateDrawBox(point);
	}

	/// <summary>
	/// Rounds every coordinate except the normal one to the nearest multiple of the move unit. With
	/// a unit of 1, (3.4, 7.2, -0.6) on axis 1 becomes (3, 7.2, -1). Holding the ignore-guide key
	/// returns the point unsnapped.
	/// </summary>
	private Vector3 GetCenterWithoutTop(Vector3 point, int normalAxis)
	{
		if (KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_IgnoreGuide))
		{
			return point;
		}
		Vector3 result = point;
		for (int i = 0; i < 3; i++)
		{
			if (i != normalAxis)
			{
				result[i] = Mathf.Round(point[i] / this.m_moveUnit[i]) * this.m_moveUnit[i];
			}
		}
		return result;
	}

	/// <summary>
	/// The snapped hit is lifted to the surface height found by GetTopY. The camera ray is then
	/// intersected with the plane at that height, unless the ray is nearly parallel (|dot| ≤ 0.2),
	/// and the intersection is snapped again. adjustDistance ranks candidate axes: it measures
	/// in-plane drift, is reduced by the preview height when the hit surface faces the same way,
	/// and grows for each axis on which the result lies more than half a unit outside the target's
	/// bounds.
	/// </summary>
	private Vector3 GetTopCenter(Vector3 point, int normalAxis, Vector3 surfaceNormal, Ray cameraRay, out float adjustDistance)
	{
		Vector3 direction = cameraRay.direction;
		Vector3 center = this.GetCenterWithoutTop(point, normalAxis);
		Vector3 normalVector = this.GetNormalVector(normalAxis, direction);
		center[normalAxis] = this.GetTopY(center, normalAxis, normalVector);
		float hitHeight = point[normalAxis];
		Vector3 facePoint = point;
		if (Mathf.Abs(Vector3.Dot(direction, normalVector)) > 0.2f)
		{
			Plane plane = new Plane(normalVector, center);
			float enter;
			plane.Raycast(cameraRay, out enter);
			facePoint = cameraRay.GetPoint(enter);
		}
		Vector3 centerWithoutTop = this.GetCenterWithoutTop(facePoint, normalAxis);
		// point is a local copy; giving it the face point's normal coordinate makes the distance
		// count only in-plane drift.
		point[normalAxis] = facePoint[normalAxis];
		adjustDistance = Vector3.Distance(point, facePoint);
		if (Vector3.Dot(surfaceNormal, normalVector) > 0.99f)
		{
			adjustDistance -= this.m_bottomPart.Model.Size.y;
		}
		if (this.m_targetPart != null)
		{
			for (int i = 0; i < 3; i++)
			{
				if (centerWithoutTop[i] > this.m_targetPart.MaxPoint[i] + this.m_unitSizeHalf[i] || centerWithoutTop[i] < this.m_targetPart.MinPoint[i] - this.m_unitSizeHalf[i])
				{
					adjustDistance += Mathf.Abs(centerWithoutTop[i] - this.m_targetPart.MaxPoint[i]) - this.m_unitSizeHalf[i];
				}
			}
		}
		// If the snapped top lies within 1 of the original hit height it is pushed one preview
		// height into the face, against its normal.
		if (Mathf.Abs(centerWithoutTop[normalAxis] - hitHeight) < 1f)
		{
			centerWithoutTop[normalAxis] -= this.m_bottomPart.Model.Size.y * normalVector[normalAxis];
		}
		return centerWithoutTop;
	}

	/// <summary>
	/// Returns 0 with no target. Centers within 0.1 of the target's bounds are pulled in by 1. A
	/// grid of (countX+1)×(countZ+1) rays, laid out by the preview's transform, is cast back along
	/// the normal from one target size above. The nearest hit, which is the outermost surface,
	/// gives the height. If Model.Size.x equals two half units, countX is 2, so three samples run
	/// along x.
	/// </summary>
	private float GetTopY(Vector3 center, int normalAxis, Vector3 normalVector)
	{
		if (this.m_targetPart == null)
		{
			return 0f;
		}
		float inset = 1f;
		float edgeTolerance = 0.1f;
		for (int i = 0; i < 3; i++)
		{
			if (i != normalAxis)
			{
				if (Mathf.Abs(center[i] - this.m_targetPart.MinPoint[i]) < edgeTolerance)
				{
					center[i] += inset;
				}
				else if (Mathf.Abs(center[i] - this.m_targetPart.MaxPoint[i]) < edgeTolerance)
				{
					center[i] -= inset;
				}
			}
		}
		int countX = Mathf.RoundToInt(this.m_bottomPart.Model.Size.x / this.m_unitSizeHalf.x);
		int countZ = Mathf.RoundToInt(this.m_bottomPart.Model.Size.z / this.m_unitSizeHalf.z);
		Vector3 stepX = new Vector3(this.m_unitSizeHalf.x - inset, 0f, 0f);
		stepX = this.m_bottomPart.GlobalTransformMatrix.MultiplyVector(stepX);
		Vector3 stepZ = new Vector3(0f, 0f, this.m_unitSizeHalf.x - inset);
		stepZ = this.m_bottomPart.GlobalTransformMatrix.MultiplyVector(stepZ);
		Vector3 start = center - 0.5f * countX * stepX - 0.5f * countZ * stepZ;
		float nearestDistance = float.PositiveInfinity;
		float result = center[normalAxis];
		for (int j = 0; j < countX + 1; j++)
		{
			for (int k = 0; k < countZ + 1; k++)
			{
				Vector3 point = start + j * stepX + k * stepZ + normalVector * this.m_targetPart.Size[normalAxis];
				RaycastHit raycastHit;
				if (Physics.Raycast(new Ray(point, -normalVector), out raycastHit, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody) && raycastHit.distance < nearestDistance)
				{
					nearestDistance = raycastHit.distance;
					result = raycastHit.point[normalAxis];
				}
			}
		}
		return result;
	}

	/// <summary>
	/// The axis unit vector, flipped to point against the camera. For axis 1 with the camera
	/// looking down (dir.y &lt; 0), the dot product is negative and (0,1,0) stays; looking up gives
	/// (0,-1,0).
	/// </summary>
	private Vector3 GetNormalVector(int normalAxis, Vector3 cameraDir)
	{
		Vector3 result = Vector3Util.AxisVector(normalAxis);
		if (Vector3.Dot(result, cameraDir) > 0f)
		{
			result[normalAxis] = -1f;
		}
		return result;
	}

	/// <summary>
	/// If the ray is within about 0.1 of parallel to the plane, the intersection would be unstable
	/// or missing, so the anchor is returned instead.
	/// </summary>
	private Vector3 GetTargetPosition(Camera camera)
	{
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		if (Mathf.Abs(Vector3.Dot(ray.direction, this.m_plane.normal)) < 0.1f)
		{
			return this.m_matrix.MultiplyPoint3x4(this.m_topCenterInMatrix);
		}
		float enter;
		this.m_plane.Raycast(ray, out enter);
		return ray.GetPoint(enter);
	}

	/// <summary>
	/// For each in-plane axis, the far edge snaps to the unit grid, offset by half a unit when the
	/// minimum size is an odd number of units, and extends at least half the minimum size. Example:
	/// unit 1, minSize 3 (odd, so offset 0.5), anchor 0, coord 2.2: round(1.7)=2, giving an extent
	/// of 2.5; far=2.5, near=-1.5, width 4.
	/// </summary>
	private void UpdateDrawBox(Vector3 point)
	{
		this.m_farPoint = this.m_topCenterInMatrix;
		this.m_nearPoint = this.m_topCenterInMatrix;
		Vector3 localPoint = this.m_inverseMatrix.MultiplyPoint3x4(point);
		for (int i = 0; i < 3; i++)
		{
			if (i != this.m_normalAxis)
			{
				float coord = localPoint[i];
				float snapOffset = 0f;
				if (Mathf.RoundToInt(this.m_minSize[i] / this.m_unitSize[i]) % 2 == 1)
				{
					snapOffset = this.m_unitSizeHalf[i];
				}
				float extent = Mathf.Abs(Mathf.Round((coord - snapOffset) / this.m_unitSize[i]) * this.m_unitSize[i] + snapOffset - this.m_topCenterInMatrix[i]);
				extent = Mathf.Max(extent, this.m_minSize[i] * 0.5f);
				if (coord > this.m_topCenterInMatrix[i])
				{
					this.m_farPoint[i] = this.m_topCenterInMatrix[i] + extent;
					this.m_nearPoint[i] = this.m_topCenterInMatrix[i] - this.m_minSize[i] * 0.5f;
				}
				else
				{
					this.m_farPoint[i] = this.m_topCenterInMatrix[i] - extent;
					this.m_nearPoint[i] = this.m_topCenterInMatrix[i] + this.m_minSize[i] * 0.5f;
				}
			}
		}
		Vector3 min = Vector3.Min(this.m_nearPoint, this.m_farPoint) + 0.1f * this.m_plane.normal;
		Vector3 max = Vector3.Max(this.m_nearPoint, this.m_farPoint) + 0.1f * this.m_plane.normal;
		// The corners go min, (min, max), max, (max, min) over the two in-plane axes, so they form
		// a closed outline. onSizeChange receives the local-space size.
		Vector3[] corners = new Vector3[4];
		int axis1 = (this.m_normalAxis + 1) % 3;
		int axis2 = (this.m_normalAxis + 2) % 3;
		int index = 0;
		corners[index++] = this.m_matrix.MultiplyPoint3x4(min);
		Vector3 secondCorner = min;
		secondCorner[axis1] = min[axis1];
		secondCorner[axis2] = max[axis2];
		corners[index++] = this.m_matrix.MultiplyPoint3x4(secondCorner);
		corners[index++] = this.m_matrix.MultiplyPoint3x4(max);
		Vector3 fourthCorner = min;
		fourthCorner[axis1] = max[axis1];
		fourthCorner[axis2] = min[axis2];
		corners[index++] = this.m_matrix.MultiplyPoint3x4(fourthCorner);
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		BoundBoxes_drawLines.AddGlobalBoxes(0, corners, Color.magenta);
		if (this.onSizeChange != null)
		{
			this.onSizeChange(max - min);
		}
	}

	/// <summary>
	/// The draw box becomes a part. For non-default elements whose children are all connectivity
	/// parts, nothing is added and the state simply resets. Without a target the part is added on
	/// its own. With a target, the geometry children are stretched down by ScaleHeight and handed
	/// to AddParts together with the connectivity children.
	/// </summary>
	private void Finish()
	{
		PEPart newPart = this.CreateNewPart();
		PERepeatInfo.ReplaceRepeatingPart(newPart);
		if (this.m_bottomPart != this.m_defaultElement.Part)
		{
			bool hasGeometry = false;
			using (IEnumerator<PEPart> enumerator = newPart.Model.ChildList.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					PEPart child = enumerator.Current;
					if (!child.Model.IsConnectivity)
					{
						hasGeometry = true;
						break;
					}
				}
			}
			if (!hasGeometry)
			{
				this.m_targetPart = null;
				this.m_phase = DrawBottomManager.PhaseT.Positioning;
				BoundBoxes_drawLines.ClearGlobalBoxes(0);
				if (this.onSizeChange != null)
				{
					this.onSizeChange(Vector3.zero);
				}
				return;
			}
		}
		PEStudHoleHandler.RemoveDuplicates(newPart);
		if (this.m_targetPart == null)
		{
			BLPartEditor.Instance.AddPart(newPart, true);
			newPart.Model.ModelType = PEModel.ModelTypeT.Part;
		}
		else
		{
			List<PEPart> connPartList = new List<PEPart>();
			List<PEPart> noConnPartList = new List<PEPart>();
			foreach (PEPart child in newPart.Model.ChildList)
			{
				if (child.Model.IsConnectivity)
				{
					connPartList.Add(child);
				}
				else
				{
					this.ScaleHeight(child);
					noConnPartList.Add(child);
				}
			}
			this.AddParts(connPartList, noConnPartList);
		}
		this.m_targetPart = null;
		this.m_phase = DrawBottomManager.PhaseT.Positioning;
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		if (this.onSizeChange != null)
		{
			this.onSizeChange(Vector3.zero);
		}
	}

	/// <summary>
	/// The width comes from the draw box and the height from the preview. Scaling can move the part
	/// relative to its origin, so afterwards it is shifted until its scaled max corner sits on the
	/// world position of the box's max corner.
	/// </summary>
	private PEPart CreateNewPart()
	{
		Vector3 min = Vector3.Min(this.m_nearPoint, this.m_farPoint);
		Vector3 max = Vector3.Max(this.m_nearPoint, this.m_farPoint);
		Vector3 size = max - min;
		size.y = this.m_bottomPart.Model.Size.y;
		Vector3 farCorner = this.m_matrix.MultiplyPoint3x4(max);
		PEPart part = this.m_bottomPart.Copy(null);
		part.TransformMatrix = this.m_matrix;
		part.Instantiate();
		PEScaler.PEScaleWithSize(part, size);
		Vector3 scaledMax = part.TransformMatrix.MultiplyPoint3x4(part.Model.MaxPoint);
		Vector3 offset = farCorner - scaledMax;
		part.Position += offset;
		return part;
	}

	/// <summary>
	/// Rays go down the part's -up from each top point, starting one unit above it. A hit farther
	/// than the height plus 1 means a gap underneath: the farthest such hit sets the new height to
	/// the distance from the top, and the top is held in place. Example: height 2, hit at 5, so the
	/// height becomes 4. If at least one ray hits and every hit is within 1.1, the part is moved
	/// down by its own height.
	/// </summary>
	private void ScaleHeight(PEPart part)
	{
		Vector3[] topPoints = part.Model.CreateTopPoints();
		for (int i = 0; i < topPoints.Length; i++)
		{
			topPoints[i].y = part.Model.MaxPoint.y;
		}
		Vector3 size = part.Model.Size;
		Vector3 direction = part.GlobalTransformMatrix.MultiplyVector(-Vector3.up).normalized;
		float farthestDistance = -1f;
		bool allHitsNear = true;
		bool anyHit = false;
		for (int j = 0; j < topPoints.Length; j++)
		{
			Vector3 topPoint = topPoints[j];
			Vector3 origin = part.GlobalTransformMatrix.MultiplyPoint3x4(topPoint);
			RaycastHit raycastHit;
			if (Physics.Raycast(new Ray(origin - direction, direction), out raycastHit, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody))
			{
				anyHit = true;
				if (raycastHit.distance >= 1f + this.m_margin)
				{
					allHitsNear = false;
					if (raycastHit.distance > size.y + 1f && raycastHit.distance > farthestDistance)
					{
						farthestDistance = raycastHit.distance;
					}
				}
			}
		}
		allHitsNear &= anyHit;
		if (farthestDistance > 0f)
		{
			size.y = farthestDistance - 1f;
			Vector3 topCenter = part.Model.Center;
			topCenter.y = part.Model.MaxPoint.y;
			Vector3 topBefore = part.GlobalTransformMatrix.MultiplyPoint3x4(topCenter);
			PEScaler.PEScaleWithSize(part, size);
			topCenter.y = part.Model.MaxPoint.y;
			Vector3 topAfter = part.GlobalTransformMatrix.MultiplyPoint3x4(topCenter);
			Vector3 shift = topBefore - topAfter;
			part.GlobalPosition += shift;
		}
		else if (allHitsNear)
		{
			part.GlobalPosition -= direction * size.y;
		}
	}

	/// <summary>
	/// Each connectivity part is re-expressed in the frame of every body it roughly intersects,
	/// detached and added under that body; after the first add, withPrevious is passed as true.
	/// Unattached parts, together with the geometry parts, are moved into the target's local frame
	/// and added in a single call.
	/// </summary>
	private void AddParts(List<PEPart> connPartList, List<PEPart> noConnPartList)
	{
		bool withPrevious = false;
		List<PEPart> bodyList = PEStudHoleHandler.CollectAndCreateBodyList(this.m_targetPart);
		foreach (PEPart connPart in connPartList)
		{
			bool isAttached = false;
			foreach (PEPart body in bodyList)
			{
				if (PEPart.RoughIntersect(connPart, body))
				{
					connPart.TransformMatrix = body.GlobalTransformMatrix.inverse * connPart.GlobalTransformMatrix;
					connPart.IsTemp = true;
					connPart.ParentPart.Model.RemoveChild(connPart);
					BLPartEditor.Instance.AddPart(body, connPart, true, withPrevious);
					isAttached = true;
					withPrevious = true;
				}
			}
			if (!isAttached)
			{
				noConnPartList.Add(connPart);
			}
		}
		Matrix4x4 inverse = this.m_targetPart.GlobalTransformMatrix.inverse;
		foreach (PEPart part in noConnPartList)
		{
			part.TransformMatrix = inverse * part.GlobalTransformMatrix;
			part.ParentPart.Model.RemoveChild(part);
		}
		BLPartEditor.Instance.AddParts(this.m_targetPart, noConnPartList, true, withPrevious);
	}

	/// <summary>
	/// The active drag is cleared only if it belongs to this sub-mode, so other tools' drags are
	/// left alone.
	/// </summary>
	public void Cancel()
	{
		if (DragPart.DraggingDragPart != null && DragPart.DraggingDragPart.ToolSubMode == ToolSubModeT.Bottom)
		{
			DragPart.Clear();
		}
		this.m_bottomPart = null;
		this.m_phase = DrawBottomManager.PhaseT.Idle;
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		if (this.onSizeChange != null)
		{
			this.onSizeChange(Vector3.zero);
		}
	}

	/// <summary>
	/// An empty detail selects the default element; otherwise the element's part file name must
	/// match the detail.
	/// </summary>
	public bool IsCurrentPart(int index)
	{
		DrawBottomManager.Element element = this.GetElement(index);
		if (element == null)
		{
			return false;
		}
		string detail = ToolManager.Instance.GetDetail(ToolModeT.Shape, ToolSubModeT.Bottom);
		if (string.IsNullOrEmpty(detail))
		{
			return element == this.m_defaultElement;
		}
		return element.Part.FileName == detail;
	}

	private DrawBottomManager.Element GetElement(int index)
	{
		if (0 <= index && index < this.m_elementList.Count)
		{
			return (DrawBottomManager.Element)this.m_elementList[index];
		}
		return null;
	}

	private void AddElement(DrawBottomManager.Element elm)
	{
		this.m_elementList.Add(elm);
		if (this.m_defaultElement == null)
		{
			this.m_defaultElement = elm;
		}
	}

	/// <summary>
	/// Returns null when the detail matches no element's file name, and StartTool then does
	/// nothing.
	/// </summary>
	private DrawBottomManager.Element GetCurrentElement()
	{
		string detail = ToolManager.Instance.GetDetail(ToolModeT.Shape, ToolSubModeT.Bottom);
		if (string.IsNullOrEmpty(detail))
		{
			return this.m_defaultElement;
		}
		using (List<ToolElement>.Enumerator enumerator = this.m_elementList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				DrawBottomManager.Element element = (DrawBottomManager.Element)enumerator.Current;
				if (detail.Equals(element.Part.FileName))
				{
					return element;
				}
			}
		}
		return null;
	}

	public void SetToolDetail(string detail)
	{
		ToolManager.Instance.SetDetail(ToolModeT.Shape, ToolSubModeT.Bottom, detail);
	}

	/// <summary>
	/// BasePEScale is applied to the preview in StartTool, before the minimum size is measured.
	/// </summary>
	private class Element : ToolElement
	{
		public Vector3 BasePEScale;

		public Element(string name, string partName, string desc, string iconSpriteName, Vector3 scale) : base(name, partName, desc, iconSpriteName, null, null)
		{
			this.BasePEScale = scale;
		}
	}

	/// <summary>
	/// Idle is the state before StartTool and after Cancel; Positioning is the base state that
	/// Finish returns to.
	/// </summary>
	private enum PhaseT
	{
		Positioning,
		Dragging,
		Idle
	}
}
