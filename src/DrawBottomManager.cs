using System;
using System.Collections.Generic;
using UnityEngine;

public class DrawBottomManager : ToolBase
{
	private static DrawBottomManager s_instance = null;

	private static object s_syncRoot = new object();

	private DrawBottomManager.Element m_defaultElement;

	private DrawBottomManager.PhaseT m_phase;

	private Vector3 m_unitSize;

	private Vector3 m_unitSizeHalf;

	private Vector3 m_minSize;

	private Vector3 m_moveUnit;

	private Matrix4x4 m_matrix;

	private Matrix4x4 m_inverseMatrix;

	private Matrix4x4 m_baseMatrix;

	private PEPart m_targetPart;

	private PEPart m_bottomPart;

	private Vector3 m_topCenterInMatrix;

	private Vector3 m_farPoint;

	private Vector3 m_nearPoint;

	private Plane m_plane;

	private int m_normalAxis;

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

	private DrawBottomManager() : base(ToolModeT.Shape, ToolSubModeT.Bottom)
	{
		this.m_phase = DrawBottomManager.PhaseT.Idle;
		this.m_defaultElement = null;
		this.m_unitSize = Extenstions.UnitValue(GridType.Coarse);
		this.m_unitSize.y = Extenstions.UnitValueXZ(GridType.Coarse);
		this.m_unitSizeHalf = 0.5f * this.m_unitSize;
		this.m_baseMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(180f, Vector3.right), Vector3.one);
		this.AddElement(new DrawBottomManager.Element("Tube", "_draw_bottom_tube.part", "Drag to draw bottom tubes", "bot-tube", new Vector3(2f, 1f, 2f)));
		this.AddElement(new DrawBottomManager.Element("Post", "_draw_bottom_post.part", "Drag to draw bottom posts", "bot-post", new Vector3(1f, 1f, 0.5f)));
		this.AddElement(new DrawBottomManager.Element("Tooth", "_draw_bottom_tooth.part", "Drag to draw tooth bottoms", "bot-tooth", new Vector3(1f, 1f, 0.5f)));
		using (List<ToolElement>.Enumerator enumerator = this.m_elementList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				DrawBottomManager.Element current = (DrawBottomManager.Element)enumerator.Current;
				this.m_elementToLoadModelList.AddLast(current);
			}
		}
	}

	public static DrawBottomManager Instance
	{
		get
		{
			object obj = DrawBottomManager.s_syncRoot;
			lock (obj)
			{
				if (DrawBottomManager.s_instance == null)
				{
					DrawBottomManager.s_instance = new DrawBottomManager();
				}
			}
			return DrawBottomManager.s_instance;
		}
	}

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

	private void SetMoveUnit()
	{
		GridType moveGrid = KeyboardShortCutManager.MoveGrid;
		this.m_moveUnit = Extenstions.UnitValue(moveGrid);
		// The move step is capped at half the smaller footprint side, so snapping can still place
		// the feature in half-footprint steps; e.g. footprint 2 with a step of 4 gives a step of
		// 1.
		float num = Mathf.Min(this.m_minSize.x, this.m_minSize.z);
		if (num * 0.5f < this.m_moveUnit.x)
		{
			this.m_moveUnit.x = num * 0.5f;
			this.m_moveUnit.z = num * 0.5f;
		}
	}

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
		Matrix4x4 transformMatrix = this.m_bottomPart.TransformMatrix;
		Vector3 vector = Vector3.zero;
		Matrix4x4 matrix4x = Matrix4x4.identity;
		if (KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_AutoRotate))
		{
			// With auto-rotate held, each of the three axes is tried as the up direction and the
			// one needing the smallest adjustment distance wins; the transform is restored after
			// every trial.
			float num = float.PositiveInfinity;
			for (int i = 0; i < 3; i++)
			{
				Vector3 normalVector = this.GetNormalVector(i, direction);
				this.m_bottomPart.TransformMatrix = GridManager.GetMatrixForUp(this.m_bottomPart, normalVector, true);
				float num2;
				Vector3 topCenter = this.GetTopCenter(point, i, surfaceNormal, ray, out num2);
				if (num2 < num)
				{
					vector = topCenter;
					matrix4x = this.m_bottomPart.TransformMatrix;
					num = num2;
				}
				this.m_bottomPart.TransformMatrix = transformMatrix;
			}
		}
		else
		{
			Vector3 v = this.m_bottomPart.GlobalTransformMatrix.MultiplyVector(this.m_bottomPart.Model.UpVector).normalized;
			int normalAxis = Vector3Util.MaxAxis(v);
			float num3;
			vector = this.GetTopCenter(point, normalAxis, surfaceNormal, ray, out num3);
			matrix4x = this.m_bottomPart.TransformMatrix;
			this.m_bottomPart.TransformMatrix = transformMatrix;
		}
		// The chosen orientation is applied first so the top centre below is measured in that
		// orientation.
		this.m_bottomPart.TransformMatrix = matrix4x;
		Vector3 vector2 = this.m_bottomPart.Model.Center;
		vector2.y = this.m_bottomPart.Model.MaxPoint.y;
		vector2 = this.m_bottomPart.TransformMatrix.MultiplyPoint3x4(vector2);
		// The offset moves the preview's top-centre onto the chosen snapped point while keeping
		// its rotation.
		Vector3 vector3 = vector - vector2;
		Matrix4x4 transformMatrix2 = this.m_bottomPart.TransformMatrix;
		transformMatrix2.SetColumn(3, this.m_bottomPart.Position + vector3);
		// SetColumn writes the whole column, so w is forced back to 1 for a valid affine matrix.
		transformMatrix2[3, 3] = 1f;
		BLPartEditor.Instance.UpdatePartTransform(this.m_bottomPart, transformMatrix2, false);
	}

	private bool CheckNormalAxis(Vector3 point, Vector3 center, int normalAxis, Vector3 cameraDir)
	{
		if (this.m_targetPart == null)
		{
			return true;
		}
		Plane plane = new Plane(this.GetNormalVector(normalAxis, cameraDir), center);
		Ray ray = new Ray(point + cameraDir, -cameraDir);
		float num;
		plane.Raycast(ray, out num);
		Vector3 point2 = ray.GetPoint(num);
		int num2 = (normalAxis + 1) % 3;
		int num3 = (normalAxis + 2) % 3;
		// The point counts as on this axis only if its projection lies within one grid unit of the
		// centre on both other axes.
		return Mathf.Abs(center[num2] - point2[num2]) <= this.m_unitSize[num2] && Mathf.Abs(center[num3] - point2[num3]) <= this.m_unitSize[num3];
	}

	private void UpdatePart(PEPart part)
	{
		if (part != null)
		{
			// The target is tracked as the top ancestor, so hovering over different children of
			// one assembly does not change it.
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

	private void StartDragging()
	{
		SelectionManager.Instance.PointingPart = null;
		this.m_phase = DrawBottomManager.PhaseT.Dragging;
		this.m_matrix = this.m_bottomPart.TransformMatrix;
		this.m_inverseMatrix = this.m_matrix.inverse;
		this.m_topCenterInMatrix = this.m_bottomPart.Model.Center;
		this.m_topCenterInMatrix.y = this.m_bottomPart.Model.MaxPoint.y;
		// The box is computed in the preview's local space, where its up is the y axis (index 1),
		// so y is the axis left out of the drag rectangle.
		this.m_normalAxis = 1;
		Vector3 point = this.m_matrix.MultiplyPoint3x4(this.m_topCenterInMatrix);
		// The drag plane passes through the preview's top centre with the model up vector as
		// normal; later pointer rays are intersected with it.
		this.m_plane = new Plane(this.m_matrix.MultiplyVector(this.m_bottomPart.Model.UpVector), point);
		this.UpdateDrawBox(point);
	}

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

	private Vector3 GetTopCenter(Vector3 point, int normalAxis, Vector3 surfaceNormal, Ray cameraRay, out float adjustDistance)
	{
		Vector3 direction = cameraRay.direction;
		Vector3 vector = this.GetCenterWithoutTop(point, normalAxis);
		Vector3 normalAxis2 = this.GetNormalVector(normalAxis, direction);
		vector[normalAxis] = this.GetTopY(vector, normalAxis, normalAxis2);
		float num = point[normalAxis];
		Vector3 vector2 = point;
		// Only when the view is not close to edge-on to the face is the pointer ray re-projected
		// onto the face plane; otherwise the surface hit point is used as is.
		if (Mathf.Abs(Vector3.Dot(direction, normalAxis2)) > 0.2f)
		{
			Plane plane = new Plane(normalAxis2, vector);
			float num2;
			plane.Raycast(cameraRay, out num2);
			vector2 = cameraRay.GetPoint(num2);
		}
		Vector3 centerWithoutTop = this.GetCenterWithoutTop(vector2, normalAxis);
		point[normalAxis] = vector2[normalAxis];
		adjustDistance = Vector3.Distance(point, vector2);
		// A face pointing along the chosen up axis is preferred by lowering its distance by the
		// preview height.
		if (Vector3.Dot(surfaceNormal, normalAxis2) > 0.99f)
		{
			adjustDistance -= this.m_bottomPart.Model.Size.y;
		}
		if (this.m_targetPart != null)
		{
			for (int i = 0; i < 3; i++)
			{
				// Candidates whose snapped centre lies more than half a unit outside the target's
				// bounds on any axis are penalised by how far they overshoot.
				if (centerWithoutTop[i] > this.m_targetPart.MaxPoint[i] + this.m_unitSizeHalf[i] || centerWithoutTop[i] < this.m_targetPart.MinPoint[i] - this.m_unitSizeHalf[i])
				{
					adjustDistance += Mathf.Abs(centerWithoutTop[i] - this.m_targetPart.MaxPoint[i]) - this.m_unitSizeHalf[i];
				}
			}
		}
		// If the snapped top lies within 1 of the original hit height it is pushed one preview
		// height into the face, against its normal.
		if (Mathf.Abs(centerWithoutTop[normalAxis] - num) < 1f)
		{
			centerWithoutTop[normalAxis] -= this.m_bottomPart.Model.Size.y * normalAxis2[normalAxis];
		}
		return centerWithoutTop;
	}

	private float GetTopY(Vector3 center, int normalAxis, Vector3 normalVector)
	{
		if (this.m_targetPart == null)
		{
			return 0f;
		}
		float num = 1f;
		float num2 = 0.1f;
		for (int i = 0; i < 3; i++)
		{
			// Points within 0.1 of the target's bounds are moved 1 inward so the probe rays land
			// on the part rather than graze its edge.
			if (i != normalAxis)
			{
				if (Mathf.Abs(center[i] - this.m_targetPart.MinPoint[i]) < num2)
				{
					center[i] += num;
				}
				else if (Mathf.Abs(center[i] - this.m_targetPart.MaxPoint[i]) < num2)
				{
					center[i] -= num;
				}
			}
		}
		// Probe counts are the preview size in half units, giving a grid of (n+1) by (m+1) rays
		// across the footprint.
		int num3 = Mathf.RoundToInt(this.m_bottomPart.Model.Size.x / this.m_unitSizeHalf.x);
		int num4 = Mathf.RoundToInt(this.m_bottomPart.Model.Size.z / this.m_unitSizeHalf.z);
		Vector3 vector = new Vector3(this.m_unitSizeHalf.x - num, 0f, 0f);
		vector = this.m_bottomPart.GlobalTransformMatrix.MultiplyVector(vector);
		Vector3 vector2 = new Vector3(0f, 0f, this.m_unitSizeHalf.x - num);
		vector2 = this.m_bottomPart.GlobalTransformMatrix.MultiplyVector(vector2);
		Vector3 vector3 = center - 0.5f * (float)num3 * vector - 0.5f * (float)num4 * vector2;
		float num5 = float.PositiveInfinity;
		float result = center[normalAxis];
		for (int j = 0; j < num3 + 1; j++)
		{
			for (int k = 0; k < num4 + 1; k++)
			{
				// Each ray starts one target-size above along the normal and fires back down; the
				// nearest hit sets the top height, and with no hit the centre's own coordinate is
				// kept.
				Vector3 point = vector3 + (float)j * vector + (float)k * vector2 + normalVector * this.m_targetPart.Size[normalAxis];
				RaycastHit raycastHit;
				if (Physics.Raycast(new Ray(point, -normalVector), out raycastHit, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody) && raycastHit.distance < num5)
				{
					num5 = raycastHit.distance;
					result = raycastHit.point[normalAxis];
				}
			}
		}
		return result;
	}

	private Vector3 GetNormalVector(int normalAxis, Vector3 cameraDir)
	{
		Vector3 result = Vector3Util.AxisVector(normalAxis);
		// The axis is flipped to face the camera so the chosen side is the one being looked at.
		if (Vector3.Dot(result, cameraDir) > 0f)
		{
			result[normalAxis] = -1f;
		}
		return result;
	}

	private Vector3 GetTargetPosition(Camera camera)
	{
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		// When the view ray runs nearly parallel to the drag plane the hit point would shoot far
		// away, so the box keeps its start size instead.
		if (Mathf.Abs(Vector3.Dot(ray.direction, this.m_plane.normal)) < 0.1f)
		{
			return this.m_matrix.MultiplyPoint3x4(this.m_topCenterInMatrix);
		}
		float num;
		this.m_plane.Raycast(ray, out num);
		return ray.GetPoint(num);
	}

	private void UpdateDrawBox(Vector3 point)
	{
		this.m_farPoint = this.m_topCenterInMatrix;
		this.m_nearPoint = this.m_topCenterInMatrix;
		Vector3 vector = this.m_inverseMatrix.MultiplyPoint3x4(point);
		for (int i = 0; i < 3; i++)
		{
			if (i != this.m_normalAxis)
			{
				float num = vector[i];
				float num2 = 0f;
				// A minimum size that is an odd number of grid units is centred on a half unit, so
				// the snap is offset by half a unit; e.g. minSize 3 with unit 1 snaps to
				// ...,-0.5,0.5,1.5.
				if (Mathf.RoundToInt(this.m_minSize[i] / this.m_unitSize[i]) % 2 == 1)
				{
					num2 = this.m_unitSizeHalf[i];
				}
				float num3 = Mathf.Abs(Mathf.Round((num - num2) / this.m_unitSize[i]) * this.m_unitSize[i] + num2 - this.m_topCenterInMatrix[i]);
				// The box never shrinks below the preview footprint, so a drag back onto the start
				// point still yields one feature.
				num3 = Mathf.Max(num3, this.m_minSize[i] * 0.5f);
				// The near edge stays at the preview's own edge on the side opposite the drag, so
				// the box grows from the preview in the drag direction only.
				if (num > this.m_topCenterInMatrix[i])
				{
					this.m_farPoint[i] = this.m_topCenterInMatrix[i] + num3;
					this.m_nearPoint[i] = this.m_topCenterInMatrix[i] - this.m_minSize[i] * 0.5f;
				}
				else
				{
					this.m_farPoint[i] = this.m_topCenterInMatrix[i] - num3;
					this.m_nearPoint[i] = this.m_topCenterInMatrix[i] + this.m_minSize[i] * 0.5f;
				}
			}
		}
		// Both corners are lifted 0.1 along the plane normal so the outline is drawn just above
		// the surface rather than inside it.
		Vector3 vector2 = Vector3.Min(this.m_nearPoint, this.m_farPoint) + 0.1f * this.m_plane.normal;
		Vector3 vector3 = Vector3.Max(this.m_nearPoint, this.m_farPoint) + 0.1f * this.m_plane.normal;
		Vector3[] array = new Vector3[4];
		int num4 = (this.m_normalAxis + 1) % 3;
		int num5 = (this.m_normalAxis + 2) % 3;
		int num6 = 0;
		array[num6++] = this.m_matrix.MultiplyPoint3x4(vector2);
		Vector3 nearPoint = vector2;
		nearPoint[num4] = vector2[num4];
		nearPoint[num5] = vector3[num5];
		array[num6++] = this.m_matrix.MultiplyPoint3x4(nearPoint);
		array[num6++] = this.m_matrix.MultiplyPoint3x4(vector3);
		Vector3 nearPoint2 = vector2;
		nearPoint2[num4] = vector3[num4];
		nearPoint2[num5] = vector2[num5];
		array[num6++] = this.m_matrix.MultiplyPoint3x4(nearPoint2);
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		BoundBoxes_drawLines.AddGlobalBoxes(0, array, Color.magenta);
		if (this.onSizeChange != null)
		{
			this.onSizeChange(vector3 - vector2);
		}
	}

	private void Finish()
	{
		PEPart pEPart = this.CreateNewPart();
		PERepeatInfo.ReplaceRepeatingPart(pEPart);
		// With a non-default element, a result made only of connectivity children is dropped and
		// the tool returns to positioning without adding anything.
		if (this.m_bottomPart != this.m_defaultElement.Part)
		{
			bool flag = false;
			using (IEnumerator<PEPart> enumerator = pEPart.Model.ChildList.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					PEPart current = enumerator.Current;
					if (!current.Model.IsConnectivity)
					{
						flag = true;
						break;
					}
				}
			}
			if (!flag)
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
		PEStudHoleHandler.RemoveDuplicates(pEPart);
		// With no target the new part is added as a standalone part; otherwise its children are
		// split into connectivity items and geometry that is first fitted in height.
		if (this.m_targetPart == null)
		{
			BLPartEditor.Instance.AddPart(pEPart, true);
			pEPart.Model.ModelType = PEModel.ModelTypeT.Part;
		}
		else
		{
			List<PEPart> list = new List<PEPart>();
			List<PEPart> list2 = new List<PEPart>();
			foreach (PEPart current2 in pEPart.Model.ChildList)
			{
				if (current2.Model.IsConnectivity)
				{
					list.Add(current2);
				}
				else
				{
					this.ScaleHeight(current2);
					list2.Add(current2);
				}
			}
			this.AddParts(list, list2);
		}
		this.m_targetPart = null;
		this.m_phase = DrawBottomManager.PhaseT.Positioning;
		BoundBoxes_drawLines.ClearGlobalBoxes(0);
		if (this.onSizeChange != null)
		{
			this.onSizeChange(Vector3.zero);
		}
	}

	private PEPart CreateNewPart()
	{
		Vector3 vector = Vector3.Min(this.m_nearPoint, this.m_farPoint);
		Vector3 vector2 = Vector3.Max(this.m_nearPoint, this.m_farPoint);
		Vector3 vector3 = vector2 - vector;
		vector3.y = this.m_bottomPart.Model.Size.y;
		// The far corner is kept fixed: after scaling, the part is shifted so its max point lands
		// back on it.
		Vector3 vector4 = this.m_matrix.MultiplyPoint3x4(vector2);
		PEPart pEPart = this.m_bottomPart.Copy(null);
		pEPart.TransformMatrix = this.m_matrix;
		pEPart.Instantiate();
		PEScaler.PEScaleWithSize(pEPart, vector3);
		Vector3 vector5 = pEPart.TransformMatrix.MultiplyPoint3x4(pEPart.Model.MaxPoint);
		Vector3 vector6 = vector4 - vector5;
		pEPart.Position += vector6;
		return pEPart;
	}

	private void ScaleHeight(PEPart part)
	{
		// Top points are all set to the model's top height so every ray starts from the same
		// plane.
		Vector3[] array = part.Model.CreateTopPoints();
		for (int i = 0; i < array.Length; i++)
		{
			array[i].y = part.Model.MaxPoint.y;
		}
		Vector3 vector = part.Model.Size;
		Vector3 direction = part.GlobalTransformMatrix.MultiplyVector(-Vector3.up).normalized;
		float num = -1f;
		bool flag = true;
		bool flag2 = false;
		Vector3[] array2 = array;
		for (int j = 0; j < array2.Length; j++)
		{
			Vector3 vector2 = array2[j];
			Vector3 origin = part.GlobalTransformMatrix.MultiplyPoint3x4(vector2);
			RaycastHit raycastHit;
			// Rays start one unit behind the top point so geometry touching the top is still hit.
			if (Physics.Raycast(new Ray(origin - direction, direction), out raycastHit, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody))
			{
				flag2 = true;
				if (raycastHit.distance >= 1f + this.m_margin)
				{
					flag = false;
					// The geometry is stretched to the farthest hit beyond its height plus 1; if
					// every hit was closer than 1.1 and something was hit, it is shifted down by
					// its height instead.
					if (raycastHit.distance > vector.y + 1f && raycastHit.distance > num)
					{
						num = raycastHit.distance;
					}
				}
			}
		}
		flag &= flag2;
		if (num > 0f)
		{
			vector.y = num - 1f;
			Vector3 vector3 = part.Model.Center;
			vector3.y = part.Model.MaxPoint.y;
			// The top centre is recorded before and after scaling so the part can be moved back
			// and keep its top in place.
			Vector3 lhs = part.GlobalTransformMatrix.MultiplyPoint3x4(vector3);
			PEScaler.PEScaleWithSize(part, vector);
			vector3.y = part.Model.MaxPoint.y;
			Vector3 rhs = part.GlobalTransformMatrix.MultiplyPoint3x4(vector3);
			Vector3 vector4 = lhs - rhs;
			part.GlobalPosition += vector4;
		}
		else if (flag)
		{
			part.GlobalPosition -= direction * vector.y;
		}
	}

	private void AddParts(List<PEPart> connPartList, List<PEPart> noConnPartList)
	{
		bool flag = false;
		List<PEPart> list = PEStudHoleHandler.CollectAndCreateBodyList(this.m_targetPart);
		foreach (PEPart current in connPartList)
		{
			bool flag2 = false;
			foreach (PEPart current2 in list)
			{
				if (PEPart.RoughIntersect(current, current2))
				{
					// A connectivity item touching a body is re-parented under that body with its
					// world pose kept; items touching no body go to the target with the geometry.
					current.TransformMatrix = current2.GlobalTransformMatrix.inverse * current.GlobalTransformMatrix;
					current.IsTemp = true;
					current.ParentPart.Model.RemoveChild(current);
					// The flag is passed as false only for the first attachment and true
					// afterwards.
					BLPartEditor.Instance.AddPart(current2, current, true, flag);
					flag2 = true;
					flag = true;
				}
			}
			if (!flag2)
			{
				noConnPartList.Add(current);
			}
		}
		Matrix4x4 inverse = this.m_targetPart.GlobalTransformMatrix.inverse;
		foreach (PEPart current3 in noConnPartList)
		{
			// Children are re-expressed in the target's local space before being detached from the
			// temporary part, so their world pose is kept.
			current3.TransformMatrix = inverse * current3.GlobalTransformMatrix;
			current3.ParentPart.Model.RemoveChild(current3);
		}
		BLPartEditor.Instance.AddParts(this.m_targetPart, noConnPartList, true, flag);
	}

	public void Cancel()
	{
		// Only a drag started by this tool is cleared, leaving other tools' drags alone.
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

	public bool IsCurrentPart(int index)
	{
		DrawBottomManager.Element element = this.GetElement(index);
		if (element == null)
		{
			return false;
		}
		string detail = ToolManager.Instance.GetDetail(ToolModeT.Shape, ToolSubModeT.Bottom);
		// An empty tool detail means the first added element, which is the default.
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
				DrawBottomManager.Element current = (DrawBottomManager.Element)enumerator.Current;
				if (detail.Equals(current.Part.FileName))
				{
					return current;
				}
			}
		}
		return null;
	}

	public void SetToolDetail(string detail)
	{
		ToolManager.Instance.SetDetail(ToolModeT.Shape, ToolSubModeT.Bottom, detail);
	}

	private class Element : ToolElement
	{
		public Vector3 BasePEScale;

		public Element(string name, string partName, string desc, string iconSpriteName, Vector3 scale) : base(name, partName, desc, iconSpriteName, null, null)
		{
			this.BasePEScale = scale;
		}
	}

	private enum PhaseT
	{
		Positioning,
		Dragging,
		Idle
	}
}
