/*
 * Snaps parts that are being resized or placed in the editor so that they line up with reference
 * points on nearby parts or with grid multiples from them, and draws red guide lines on the axes
 * that line up exactly. GetAdjustedSize handles resizing and GetAdjustedGlobalMatrix handles
 * placing a part against a neighbor surface. Both first refresh the static GridUnit and
 * GridThreshold and clear guide group 3. They then gather moving and neighbor reference points in
 * one shared frame and pass them to CaculateDiffVector, which uses CanSnapIn to choose a
 * correction for each axis. The outcome is recorded in an AdjustedInfo, which DrawGuideLine later
 * reads to decide which guides to draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GridManager
{
	/// <summary>
	/// Holds a point in model space together with the same point in the shared reference frame
	/// where snapping compares coordinates; a null Part marks a point that belongs to no part, and
	/// DrawGuideLine never draws a guide for such a point.
	/// </summary>
	private class RefPoint
	{
		public Vector3 PositionInRefWorld;

		public Vector3 PositionInModel;

		public PEPart Part;

		public RefPoint()
		{
			this.PositionInModel = Vector3.zero;
			this.PositionInRefWorld = Vector3.zero;
			this.Part = null;
		}

		/// <summary>
		/// Maps the point with MultiplyPoint3x4, so any projective row of convertMatrix is ignored.
		/// </summary>
		public RefPoint(PEPart part, Vector3 positionInModel, Matrix4x4 convertMatrix)
		{
			this.PositionInModel = positionInModel;
			this.PositionInRefWorld = convertMatrix.MultiplyPoint3x4(positionInModel);
			this.Part = part;
		}
	}

	/// <summary>
	/// Holds the snap result for each axis: RefWorldPosition keeps the snapped coordinate in the
	/// reference frame, GlobalPosition is that point in world space, IsAdjusted is used as three
	/// flags (nonzero means the axis is settled or excluded), and RefPoints keeps the neighbor
	/// point that won each axis.
	/// </summary>
	private class AdjustedInfo
	{
		public Vector3 RefWorldPosition;

		public Vector3 GlobalPosition;

		public Vector3 IsAdjusted;

		public RefPoint[] RefPoints;

		public AdjustedInfo()
		{
			this.RefWorldPosition = Vector3.zero;
			this.GlobalPosition = Vector3.zero;
			this.RefPoints = new RefPoint[3];
			this.RefPoints[0] = null;
			this.RefPoints[1] = null;
			this.RefPoints[2] = null;
			this.IsAdjusted = Vector3.zero;
		}
	}

	/// <summary>
	/// Maximum distance at which a value snaps; UpdateGridUnit sets it to half of GridUnit.x, with
	/// 1 used when x is at most 1 (a unit of 10 gives 5, a unit of 0.5 gives 1).
	/// </summary>
	public static float GridThreshold = 5f;

	/// <summary>
	/// Grid spacing for each axis; UpdateGridUnit overwrites this starting value on every
	/// entry-point call.
	/// </summary>
	private static Vector3 GridUnit = new Vector3(10f, 8f, 10f);

	public static void ClearGuideLine()
	{
		// Group 3 is the guide-line group that DrawGuideLine fills through AddGlobalBoxes.
		BoundBoxes_drawLines.ClearGlobalBoxes(3);
	}

	public static void UpdateGridUnit()
	{
		GridUnit = KeyboardShortCutManager.MoveGrid.UnitValue();
		// Only the x unit sets the threshold, so y and z snap with the same tolerance as x.
		if (GridUnit.x > 1f)
		{
			GridThreshold = GridUnit.x * 0.5f;
		}
		else
		{
			GridThreshold = 1f;
		}
	}

	/// <summary>
	/// Snaps the moving corner, which is the corner opposite fixedVector, of a part being resized
	/// to neighbor points or their grid multiples, then clamps the result to minSize and draws
	/// guides; the result is the adjusted size.
	/// </summary>
	public static Vector3 GetAdjustedSize(PEPart part, Vector3 fixedVector, Vector3 sizeCandidate, Vector3 minSize, Vector3 offsetVector, bool forFreeScale)
	{
		UpdateGridUnit();
		BoundBoxes_drawLines.ClearGlobalBoxes(3);
		Vector3 result = sizeCandidate;
		// The frame combines the ancestor matrix with the part's own rotation, leaving out its
		// position and scale, so axis i of the frame follows the part's local axis i and sizes can
		// be compared axis by axis.
		Matrix4x4 refMatrix = part.AncestorMatrix * Matrix4x4.TRS(Vector3.zero, part.Rotation, Vector3.one);
		Matrix4x4 inverseRefMatrix = refMatrix.inverse;
		List<RefPoint> movingRefPoints = CreateRefPointInAncestorCoordinateList(inverseRefMatrix, part, fixedVector, sizeCandidate);
		List<PEPart> intersectingParts = CreeateIntersectingPartList(part);
		List<RefPoint> neighborRefPoints = new List<RefPoint>();
		// A punch part gets a Part-less point 4 units along its up direction from the fixed
		// corner; because this point has no Part, the fallback point below is still added.
		if (part.IsPunch)
		{
			neighborRefPoints.Add(new RefPoint());
			float punchOffset = 4f;
			Vector3 punchPoint = part.GlobalTransformMatrix.MultiplyPoint3x4(part.Model.GetPoint(fixedVector)) + part.GlobalRotation * (punchOffset * Vector3.up);
			neighborRefPoints[0].PositionInRefWorld = inverseRefMatrix.MultiplyPoint3x4(punchPoint);
		}
		foreach (PEPart intersectingPart in intersectingParts)
		{
			CollectRefPointList(neighborRefPoints, inverseRefMatrix * intersectingPart.GlobalTransformMatrix, intersectingPart, 0);
		}
		// When no neighbor point comes from a real part, the fixed corner is used as the anchor,
		// shifted by the difference between the original size and its rounding by GridUnit.
		if (neighborRefPoints.Count == 0 || (neighborRefPoints.Count == 1 && neighborRefPoints[0].Part == null))
		{
			neighborRefPoints.Add(new RefPoint());
			Vector3 sizeRemainder = part.OriginalModelSize - part.OriginalModelSize.Round(GridUnit);
			Vector3 fixedPoint = part.GlobalTransformMatrix.MultiplyPoint3x4(part.Model.GetPoint(fixedVector)) - refMatrix.MultiplyVector(sizeRemainder);
			neighborRefPoints[neighborRefPoints.Count - 1].PositionInRefWorld = inverseRefMatrix.MultiplyPoint3x4(fixedPoint);
		}
		AdjustedInfo adjustedInfo = new AdjustedInfo();
		// Axes the model cannot scale are marked as adjusted beforehand, so CaculateDiffVector
		// leaves their diff at zero.
		for (int i = 0; i < 3; i++)
		{
			if (!part.Model.CanBeScaledInAxis(i, forFreeScale))
			{
				adjustedInfo.IsAdjusted[i] = 1f;
			}
		}
		Vector3 diff = CaculateDiffVector(refMatrix, movingRefPoints, neighborRefPoints, adjustedInfo);
		// The diff is a movement of the moving corner, and AddDiffWithFixedVector turns it into a
		// size change; with fixedVector.x = 1 and diff.x = 2, size.x shrinks by 2.
		result = AddDiffWithFixedVector(result, diff, fixedVector);
		result += offsetVector;
		// The offset is also added to the recorded positions and RefPoints, which keeps the
		// exact-match test in DrawGuideLine working after the shift.
		adjustedInfo.RefWorldPosition += offsetVector;
		adjustedInfo.GlobalPosition = refMatrix.MultiplyPoint3x4(adjustedInfo.RefWorldPosition);
		foreach (RefPoint refPoint in adjustedInfo.RefPoints)
		{
			if (refPoint != null)
			{
				refPoint.PositionInRefWorld += offsetVector;
			}
		}
		for (int j = 0; j < 3; j++)
		{
			// Clamping drops that axis's RefPoint so that no guide is drawn for a position that
			// was overridden.
			if (result[j] < minSize[j])
			{
				result[j] = minSize[j];
				adjustedInfo.RefPoints[j] = null;
			}
		}
		// Rebuilds the fixed and moved corners in the reference frame to form a box, then widens
		// the box with the bounds of the intersecting parts so the guides span them.
		Vector3 fixedGlobalPoint = part.GlobalTransformMatrix.MultiplyPoint3x4(part.Model.GetPoint(fixedVector));
		Vector3 fixedRefPoint = inverseRefMatrix.MultiplyPoint3x4(fixedGlobalPoint);
		Vector3 movedRefPoint = AddDiffWithFixedVector(fixedRefPoint, result, fixedVector);
		Vector3 min = Vector3.Min(fixedRefPoint, movedRefPoint);
		Vector3 max = Vector3.Max(fixedRefPoint, movedRefPoint);
		Vector3 center = (min + max) * 0.5f;
		foreach (PEPart intersectingPart in intersectingParts)
		{
			UpdateMinMax(inverseRefMatrix, intersectingPart, min, max, out min, out max);
		}
		for (int k = 0; k < 3; k++)
		{
			if (part.Model.CanBeScaledInAxis(k, forFreeScale) && adjustedInfo.RefPoints[k] != null)
			{
				// The plane holds axis k and the next axis; for k = 0 the normal is x × y = z, and
				// the plane passes through the moved corner's k coordinate at the box center.
				int axis = (k + 1) % 3;
				Vector3 axisVector = Vector3.zero;
				axisVector[k] = 1f;
				Vector3 nextAxisVector = Vector3.zero;
				nextAxisVector[axis] = 1f;
				Vector3 normal = refMatrix.MultiplyVector(Vector3.Cross(axisVector, nextAxisVector));
				Vector3 planePoint = center;
				planePoint[k] = movedRefPoint[k];
				planePoint = refMatrix.MultiplyPoint3x4(planePoint);
				Vector3 guideOffset = refMatrix.MultiplyVector(axisVector);
				DrawGuideLine(new Plane(normal, planePoint), refMatrix, adjustedInfo, min, max, guideOffset, k);
			}
		}
		return result;
	}

	/// <summary>
	/// Returns a rotation-only matrix that turns the model's up vector toward up, choosing the
	/// method by the cosine between the current up and the target: a negative value without force
	/// keeps the current rotation, a value below 0.7 uses GetNormalMatrixOfUpVector, and otherwise
	/// FromToRotation is applied on top of the current rotation (for example at 0.9). The
	/// thresholds act as cosines only when up has unit length.
	/// </summary>
	public static Matrix4x4 GetMatrixForUp(PEPart part, Vector3 up, bool force = false)
	{
		Vector3 currentUp = part.GlobalTransformMatrix.MultiplyVector(part.Model.UpVector).normalized;
		Matrix4x4 result = Matrix4x4.identity;
		float dot = Vector3.Dot(currentUp, up);
		if (dot < 0f && !force)
		{
			result = Matrix4x4.TRS(Vector3.zero, part.GlobalRotation, Vector3.one);
		}
		else if ((double)dot < 0.7)
		{
			result = Matrix4x4Util.GetNormalMatrixOfUpVector(part.Model.UpVector, up);
		}
		else
		{
			Quaternion rotation = Quaternion.FromToRotation(currentUp, up) * part.GlobalRotation;
			result = Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one);
		}
		return result;
	}

	/// <summary>
	/// Returns the world matrix for movingPart touching the neighbor surface. The steps are:
	/// optionally align its up with the surface normal, position it at the hit point less the touch
	/// offset, optionally lift it by its thickness, snap it to the neighbor's reference points,
	/// sink texture models into the surface, and draw guides.
	/// </summary>
	public static Matrix4x4 GetAdjustedGlobalMatrix(PEPart movingPart, Vector3 movingPartTouchOffset, PEPart neighborPart, Vector3 neighborSurfacePoint, Vector3 neighborSurfaceVector, Vector3 rayDirection, bool ignoreGuide, bool autoRotate, bool bringUp, bool usingSecondAttachingPoint)
	{
		UpdateGridUnit();
		BoundBoxes_drawLines.ClearGlobalBoxes(3);
		Plane plane = new Plane(neighborSurfaceVector, neighborSurfacePoint);
		Matrix4x4 globalMatrix = movingPart.GlobalTransformMatrix;
		if (autoRotate)
		{
			Vector3 targetUp = neighborSurfaceVector;
			// GetMatrixForUp returns rotation only, so the part's global scale is multiplied back
			// in.
			globalMatrix = GetMatrixForUp(movingPart, targetUp) * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, movingPart.GlobalScale);
		}
		Vector3 position = neighborSurfacePoint - movingPartTouchOffset;
		if (bringUp)
		{
			float touchThickness = GetThickness(globalMatrix, movingPart, movingPartTouchOffset, neighborSurfaceVector);
			float cosine = Vector3.Dot(rayDirection.normalized, neighborSurfaceVector);
			// For steep hits (|cos| > 0.4) the part moves along the ray by thickness/cos. With a
			// unit ray this still gives exactly the thickness along the normal, so thickness 2 at
			// cos 0.5 means 4 along the ray. Shallow hits move along the normal to avoid dividing
			// by a small cosine.
			position = ((!((double)Mathf.Abs(cosine) > 0.4)) ? (position + touchThickness * neighborSurfaceVector) : (position + touchThickness / cosine * rayDirection));
		}
		globalMatrix = Matrix4x4Util.SetPosition(globalMatrix, position);
		AdjustedInfo adjustedInfo = null;
		if (!ignoreGuide)
		{
			adjustedInfo = new AdjustedInfo();
			globalMatrix = AdjustMatrix(globalMatrix, movingPart, neighborPart, neighborSurfaceVector, adjustedInfo, usingSecondAttachingPoint);
		}
		// The origin moves along the part's local down by the measured depth. SetColumn widens the
		// Vector3 to a Vector4 with w = 0, so element [3,3] is set back to 1.
		if (movingPart.Model is PEModelTexture && ThicknessForModelTexture(globalMatrix, movingPart.Model as PEModelTexture, neighborPart, out var thickness))
		{
			Vector3 origin = globalMatrix.GetColumn(3);
			origin += thickness * globalMatrix.MultiplyVector(Vector3.down).normalized;
			globalMatrix.SetColumn(3, origin);
			globalMatrix[3, 3] = 1f;
		}
		// Guides are drawn in the neighbor's local frame, over a box that joins the neighbor's
		// bounds with the moving part's bounds.
		if (!ignoreGuide && neighborPart != null)
		{
			Matrix4x4 neighborMatrix = neighborPart.GlobalTransformMatrix;
			Matrix4x4 inverseNeighborMatrix = neighborMatrix.inverse;
			Vector3 minPoint = neighborPart.Model.MinPoint;
			Vector3 maxPoint = neighborPart.Model.MaxPoint;
			UpdateMinMax(inverseNeighborMatrix, movingPart, minPoint, maxPoint, out minPoint, out maxPoint);
			DrawGuideLine(plane, neighborMatrix, adjustedInfo, minPoint, maxPoint, plane.normal);
		}
		return globalMatrix;
	}

	/// <summary>
	/// Walks the loaded model depth first from its top-level children and keeps parts that roughly
	/// intersect targetPart. A part is accepted if it is selectable in a group, has a mesh, or has
	/// a non-connectivity primitive child; otherwise the walk moves into its non-connectivity
	/// children. Connectivity parts are never visited. The result is sorted so that Body parts come
	/// first.
	/// </summary>
	private static List<PEPart> CreeateIntersectingPartList(PEPart targetPart)
	{
		List<PEPart> result = new List<PEPart>();
		List<PEPart> pending = new List<PEPart>(BLPartEditor.Instance.LoadedModel.ChildList);
		while (pending.Count > 0)
		{
			PEPart candidate = pending[pending.Count - 1];
			pending.RemoveAt(pending.Count - 1);
			if (candidate == targetPart || !PEPart.RoughIntersect(candidate, targetPart))
			{
				continue;
			}
			if (candidate.Model.IsSelectableInGroup)
			{
				result.Add(candidate);
				continue;
			}
			if (candidate.Model.Mesh != null)
			{
				result.Add(candidate);
				continue;
			}
			bool hasPrimitive = false;
			foreach (PEPart child in candidate.Model.ChildList)
			{
				if (child.Model.ModelType == PEModel.ModelTypeT.Primitive && !child.Model.IsConnectivity)
				{
					hasPrimitive = true;
					break;
				}
			}
			if (hasPrimitive)
			{
				result.Add(candidate);
				continue;
			}
			foreach (PEPart child2 in candidate.Model.ChildList)
			{
				if (!child2.Model.IsConnectivity)
				{
					pending.Add(child2);
				}
			}
		}
		result.Sort(CompareIntersectingParts);
		return result;
	}

	/// <summary>
	/// Measures how far the part reaches behind the touch point along the surface normal, first to
	/// its min corner and then to its max corner; values of 0.01 or less are rejected, and the
	/// result is 0 when both are rejected. Texture models always return 0.1.
	/// </summary>
	private static float GetThickness(Matrix4x4 globalMatrix, PEPart movingPart, Vector3 movingPartTouchOffset, Vector3 neighborSurfaceVector)
	{
		float minThickness = 0.01f;
		if (movingPart.Model is PEModelTexture)
		{
			return 0.1f;
		}
		Vector3 minPoint = movingPart.Model.MinPoint;
		Vector3 maxPoint = movingPart.Model.MaxPoint;
		if (ToolManager.Instance.SubMode == ToolSubModeT.Primitive && movingPart.ParentPart != null)
		{
			minPoint = movingPart.Model.MeshMinPoint;
			maxPoint = movingPart.Model.MeshMaxPoint;
		}
		float thickness = Vector3.Dot(movingPartTouchOffset - globalMatrix.MultiplyVector(minPoint), neighborSurfaceVector);
		if (thickness > minThickness)
		{
			return thickness;
		}
		thickness = Vector3.Dot(movingPartTouchOffset - globalMatrix.MultiplyVector(maxPoint), neighborSurfaceVector);
		if (thickness > minThickness)
		{
			return thickness;
		}
		return 0f;
	}

	/// <summary>
	/// Casts a ray upward from 40 units below each top point and counts only hits on parts that
	/// share the neighbor's top ancestor. The depth is the distance along the ray to the top point
	/// minus the hit distance; for example, a top point 40 away with a hit at 37 gives 3, meaning
	/// the top point is 3 above the surface. The largest depth is returned, and it must be
	/// positive.
	/// </summary>
	private static bool ThicknessForModelTexture(Matrix4x4 globalMatrix, PEModelTexture model, PEPart neighborPart, out float thickness)
	{
		Vector3[] topPoints = model.TopPoints;
		thickness = float.NegativeInfinity;
		Vector3 rayStartOffset = new Vector3(0f, -40f, 0f);
		Vector3 upDirection = globalMatrix.MultiplyVector(Vector3.up).normalized;
		PEPart neighborAncestor = null;
		if (neighborPart != null)
		{
			neighborAncestor = neighborPart.TopAncestor;
		}
		foreach (Vector3 point in topPoints)
		{
			Vector3 rayStart = globalMatrix.MultiplyPoint3x4(point + rayStartOffset);
			Vector3 topPoint = globalMatrix.MultiplyPoint3x4(point);
			if (Physics.Raycast(new Ray(rayStart, upDirection), out var hitInfo, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody))
			{
				PEPart part = Drawable.GetPart(hitInfo.collider.transform);
				if (part != null && part.TopAncestor == neighborAncestor)
				{
					float depth = Vector3.Dot(topPoint - rayStart, upDirection) - hitInfo.distance;
					if (depth > thickness)
					{
						thickness = depth;
					}
				}
			}
		}
		if (thickness > 0f)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Compares points along the neighbor's rotated axes, using rotation only so that positions
	/// cancel out. Axes within 60° of the surface normal are excluded so the part stays on the
	/// surface. The diff is then rotated back to world space and added to the translation.
	/// </summary>
	private static Matrix4x4 AdjustMatrix(Matrix4x4 globalMatrix, PEPart movingPart, PEPart neighborPart, Vector3 surfaceVector, AdjustedInfo adjustedInfo, bool usingSecondAttachingPoint)
	{
		Matrix4x4 neighborRotationMatrix = Matrix4x4.identity;
		Matrix4x4 neighborMatrix = Matrix4x4.identity;
		if (neighborPart != null)
		{
			neighborRotationMatrix = Matrix4x4.TRS(Vector3.zero, neighborPart.GlobalRotation, Vector3.one);
			neighborMatrix = neighborPart.GlobalTransformMatrix;
		}
		Matrix4x4 inverseRotationMatrix = neighborRotationMatrix.inverse;
		List<RefPoint> movingRefPoints = new List<RefPoint>();
		CollectRefPointList(movingRefPoints, inverseRotationMatrix * globalMatrix, movingPart, 0);
		int attachingTarget = movingPart.Model.AttachingTarget;
		// The second attaching point means falling back to attaching point 0 whenever the model
		// names a different target.
		if (usingSecondAttachingPoint && attachingTarget != 0)
		{
			attachingTarget = 0;
		}
		List<RefPoint> neighborRefPoints = new List<RefPoint>();
		CollectRefPointList(neighborRefPoints, inverseRotationMatrix * neighborMatrix, neighborPart, attachingTarget);
		Vector3 localSurfaceVector = inverseRotationMatrix.MultiplyVector(surfaceVector);
		for (int i = 0; i < 3; i++)
		{
			Vector3 axisVector = Vector3.zero;
			axisVector[i] = 1f;
			if (Mathf.Abs(Vector3.Dot(axisVector, localSurfaceVector)) > 0.5f)
			{
				adjustedInfo.IsAdjusted[i] = 1f;
			}
		}
		Vector3 diff = neighborRotationMatrix.MultiplyVector(CaculateDiffVector(neighborRotationMatrix, movingRefPoints, neighborRefPoints, adjustedInfo));
		if (diff != Vector3.zero)
		{
			Vector3 position = globalMatrix.GetColumn(3);
			globalMatrix = Matrix4x4Util.SetPosition(globalMatrix, position + diff);
		}
		return globalMatrix;
	}

	/// <summary>
	/// Adds a part's snap candidates to the list. A null part, meaning there is no neighbor, gives
	/// a Part-less origin, plus points at ±10 when the grid is coarser than 10. Connectivity parts
	/// and repeat containers give every attaching point. Other parts give the targetId attaching
	/// point, plus their min and max corners when their scaled x or z extent exceeds the grid unit.
	/// </summary>
	private static void CollectRefPointList(List<RefPoint> refPointList, Matrix4x4 convertMatrix, PEPart part, int targetId)
	{
		if (part == null)
		{
			// The parameterless RefPoint stays at the zero vector and is not passed through
			// convertMatrix.
			refPointList.Add(new RefPoint());
			if (GridUnit.x > 10f)
			{
				refPointList.Add(new RefPoint(null, new Vector3(10f, 0f, 10f), convertMatrix));
				refPointList.Add(new RefPoint(null, new Vector3(-10f, 0f, -10f), convertMatrix));
			}
			return;
		}
		bool additionalOriginOffset = false;
		bool additionalSizeOffset = false;
		if (part.Model.IsConnectivity || part.Model.IsConnectivityContainerForRepeat)
		{
			int attachingOffsetCount;
			if (part.Model.IsConnectivity)
			{
				attachingOffsetCount = part.Model.AttachingOffsetCount;
			}
			else
			{
				// For repeat containers, the count comes from the first child's model.
				PEPart firstChild = part.Model.ChildAt(0);
				attachingOffsetCount = firstChild.Model.AttachingOffsetCount;
			}
			if (attachingOffsetCount > 0)
			{
				for (int i = 0; i < attachingOffsetCount; i++)
				{
					refPointList.Add(new RefPoint(part, part.GetAttachingPoint(i, additionalOriginOffset, additionalSizeOffset), convertMatrix));
				}
				return;
			}
		}
		additionalSizeOffset = (ToolManager.Instance.SubMode == ToolSubModeT.Primitive && part.ParentPart != null);
		refPointList.Add(new RefPoint(part, part.GetAttachingPoint(targetId, additionalOriginOffset, additionalSizeOffset), convertMatrix));
		if (part.Scale.x * part.Model.Size.x > GridUnit.x || part.Scale.z * part.Model.Size.z > GridUnit.z)
		{
			Vector3 minPoint = part.Model.MinPoint;
			Vector3 maxPoint = part.Model.MaxPoint;
			if (ToolManager.Instance.SubMode == ToolSubModeT.Primitive && part.ParentPart != null)
			{
				minPoint = part.Model.MeshMinPoint;
				maxPoint = part.Model.MeshMaxPoint;
			}
			refPointList.Add(new RefPoint(part, minPoint, convertMatrix));
			refPointList.Add(new RefPoint(part, maxPoint, convertMatrix));
		}
	}

	/// <summary>
	/// Applies diff with a per-axis sign: axes whose fixedVector component exceeds 0.5 subtract it.
	/// Base (0,0,0), diff (2,3,4) and fixed (1,0,0) give (-2,3,4).
	/// </summary>
	private static Vector3 AddDiffWithFixedVector(Vector3 basePoint, Vector3 diff, Vector3 fixedVector)
	{
		Vector3 result = basePoint;
		for (int i = 0; i < 3; i++)
		{
			if (fixedVector[i] > 0.5f)
			{
				result[i] -= diff[i];
			}
			else
			{
				result[i] += diff[i];
			}
		}
		return result;
	}

	/// <summary>
	/// Builds the single moving point, which is the corner opposite the fixed corner after applying
	/// size. Its reference-frame position is found by translating it by the fixed corner's offset
	/// between model and reference coordinates, not by transforming it, so the two frames are
	/// assumed to share axes and scale.
	/// </summary>
	private static List<RefPoint> CreateRefPointInAncestorCoordinateList(Matrix4x4 inverseModelMatrix, PEPart part, Vector3 fixedVector, Vector3 size)
	{
		List<RefPoint> result = new List<RefPoint>();
		Vector3 fixedPoint = part.Model.GetPoint(fixedVector);
		Vector3 positionInModel = AddDiffWithFixedVector(fixedPoint, size, fixedVector);
		result.Add(new RefPoint(part, positionInModel, Matrix4x4.identity));
		Vector3 globalFixedPoint = part.GlobalTransformMatrix.MultiplyPoint3x4(fixedPoint);
		Vector3 offset = inverseModelMatrix.MultiplyPoint3x4(globalFixedPoint) - fixedPoint;
		foreach (RefPoint item in result)
		{
			item.PositionInRefWorld = item.PositionInModel + offset;
		}
		return result;
	}

	/// <summary>
	/// For each axis not yet settled, tries every pair of moving and neighbor points through
	/// CanSnapIn and keeps the best one. The diff needed to reach the winning value is returned for
	/// each axis, and the winner is recorded in adjustedInfo.
	/// </summary>
	private static Vector3 CaculateDiffVector(Matrix4x4 targetMatrix, List<RefPoint> movingPartRefPoints, List<RefPoint> neighborPartRefPoints, AdjustedInfo adjustedInfo)
	{
		Vector3 result = Vector3.zero;
		float minImprovement = 2f;
		int expansionLevel;
		for (int i = 0; i < 3; i++)
		{
			if (!(adjustedInfo.IsAdjusted[i] != 0f))
			{
				Vector3 axisVector = Vector3.zero;
				axisVector[i] = 1f;
				int bestExpansionLevel = int.MaxValue;
				float bestDistance = float.PositiveInfinity;
				float gridUnit = GridUnit[i];
				foreach (RefPoint movingPartRefPoint in movingPartRefPoints)
				{
					// When a punch part's axis turns away from the reference axis (dot below
					// 0.01), the rotated grid unit is used; it stays in effect for the later
					// moving points on the same axis.
					if (movingPartRefPoint.Part != null && movingPartRefPoint.Part.IsPunch && Vector3.Dot(movingPartRefPoint.Part.GlobalRotation * axisVector, axisVector) < 0.01f)
					{
						gridUnit = (movingPartRefPoint.Part.GlobalRotation * GridUnit)[i];
					}
					foreach (RefPoint neighborPartRefPoint in neighborPartRefPoints)
					{
						if (!CanSnapIn(movingPartRefPoint.PositionInRefWorld[i], neighborPartRefPoint.PositionInRefWorld[i], gridUnit, out expansionLevel, out var adjustedValue))
						{
							continue;
						}
						float diff = adjustedValue - movingPartRefPoint.PositionInRefWorld[i];
						float distance = Mathf.Abs(diff);
						// A candidate wins with a strictly lower level, or with the same level and a
						// distance at least minImprovement shorter than the current best, so a first
						// match always wins and later ones must clearly improve.
						if (expansionLevel < bestExpansionLevel || (expansionLevel == bestExpansionLevel && !(distance >= bestDistance - minImprovement)))
						{
							adjustedInfo.RefWorldPosition[i] = adjustedValue;
							adjustedInfo.RefPoints[i] = neighborPartRefPoint;
							adjustedInfo.IsAdjusted[i] = 1f;
							bestExpansionLevel = expansionLevel;
							result[i] = diff;
							bestDistance = distance;
						}
					}
				}
			}
		}
		// Unsettled axes keep their earlier RefWorldPosition values, which are zero in a new
		// AdjustedInfo.
		adjustedInfo.GlobalPosition = targetMatrix.MultiplyPoint3x4(adjustedInfo.RefWorldPosition);
		return result;
	}

	/// <summary>
	/// Returns whether movingValue lies within GridThreshold of targetValue or of a grid multiple
	/// away from it. expansionLevel counts the grid steps. With unit 10 and threshold 5, moving 23
	/// against target 0 gives round(2.3) = 2 steps, and |23 − 20| = 3 &lt; 5, so the result is 20
	/// at level 2. Moving 25 rounds to 2 (to even), and |5| is not &lt; 5, so it fails.
	/// </summary>
	private static bool CanSnapIn(float movingValue, float targetValue, float unitValue, out int expansionLevel, out float adjustedValue)
	{
		adjustedValue = movingValue;
		float diff = movingValue - targetValue;
		if (Mathf.Abs(diff) < GridThreshold)
		{
			adjustedValue = targetValue;
			expansionLevel = 0;
			return true;
		}
		int gridSteps = Mathf.RoundToInt(diff / unitValue);
		expansionLevel = Mathf.Abs(gridSteps);
		diff = (float)gridSteps * unitValue;
		if (Mathf.Abs(movingValue - targetValue - diff) < GridThreshold)
		{
			adjustedValue = targetValue + diff;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Draws a red guide for each axis, or only restrictAxis, whose winning point has a Part and
	/// whose snapped coordinate equals that point's coordinate exactly. That happens only for
	/// level-0 snaps, not for grid multiples.
	/// </summary>
	private static void DrawGuideLine(Plane plane, Matrix4x4 globalMatrix, AdjustedInfo adjustedInfo, Vector3 localMinPoint, Vector3 localMaxPoint, Vector3 offsetVector, int restrictAxis = -1)
	{
		Vector3[] longEndPoint = GetLongEndPoint(plane.normal, globalMatrix, localMinPoint, localMaxPoint);
		int firstAxis = 0;
		int lastAxis = 2;
		if (restrictAxis >= 0)
		{
			firstAxis = restrictAxis;
			lastAxis = restrictAxis;
		}
		for (int i = firstAxis; i <= lastAxis; i++)
		{
			if (adjustedInfo.RefPoints[i] != null && adjustedInfo.RefPoints[i].Part != null && adjustedInfo.RefWorldPosition[i] == adjustedInfo.RefPoints[i].PositionInRefWorld[i])
			{
				Vector3[] guideLine = GetGuideLine(plane, globalMatrix, adjustedInfo.GlobalPosition, i, longEndPoint, offsetVector);
				BoundBoxes_drawLines.AddGlobalBoxes(3, guideLine, Color.red);
			}
		}
	}

	/// <summary>
	/// Builds both guide ends from the long box diagonal: each end takes the adjusted point's local
	/// coordinate on axis, is mapped to world space, is projected onto the plane, and is then
	/// nudged by 0.2 × offsetVector.
	/// </summary>
	private static Vector3[] GetGuideLine(Plane plane, Matrix4x4 globalMatrix, Vector3 globalAdjustedPoint, int axis, Vector3[] localEndPoint, Vector3 offsetVector)
	{
		float offsetScale = 0.2f;
		Vector3[] endPoints = new Vector3[2];
		for (int i = 0; i < 2; i++)
		{
			endPoints[i] = localEndPoint[i];
			endPoints[i][axis] = globalMatrix.inverse.MultiplyPoint3x4(globalAdjustedPoint)[axis];
			endPoints[i] = globalMatrix.MultiplyPoint3x4(endPoints[i]);
			float distanceToPoint = plane.GetDistanceToPoint(endPoints[i]);
			endPoints[i] -= distanceToPoint * plane.normal;
			endPoints[i] += offsetScale * offsetVector;
		}
		return endPoints;
	}

	/// <summary>
	/// Widens the local box by 3/|M·(1,1,1)| on each side; for a rotation with uniform scale s this
	/// is 3/(s√3) local units, or about 1.73 world units. It then picks, from four box diagonals
	/// that differ in x and y direction, the one most nearly perpendicular to the surface normal.
	/// </summary>
	private static Vector3[] GetLongEndPoint(Vector3 globalSurfaceVector, Matrix4x4 globalMatrix, Vector3 localMinPoint, Vector3 localMaxPoint)
	{
		Vector3[] endPoints = new Vector3[2];
		float magnitude = globalMatrix.MultiplyVector(Vector3.one).magnitude;
		float margin = 3f / magnitude;
		localMinPoint -= margin * Vector3.one;
		localMaxPoint += margin * Vector3.one;
		endPoints[0] = localMinPoint;
		endPoints[1] = localMaxPoint;
		// Starting at 1 lets any diagonal with |dot| < 1 replace the initial min-to-max pair.
		float minDot = 1f;
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				Vector3 start = localMinPoint;
				Vector3 end = localMaxPoint;
				if (i == 0)
				{
					start.x = localMaxPoint.x;
					end.x = localMinPoint.x;
				}
				if (j == 0)
				{
					start.y = localMaxPoint.y;
					end.y = localMinPoint.y;
				}
				Vector3 direction = globalMatrix.MultiplyVector(end - start).normalized;
				float dot = Mathf.Abs(Vector3.Dot(direction, globalSurfaceVector));
				if (dot < minDot)
				{
					endPoints[0] = start;
					endPoints[1] = end;
					minDot = dot;
				}
			}
		}
		return endPoints;
	}

	/// <summary>
	/// Places Body models before all other types; every other pair compares as equal.
	/// </summary>
	private static int CompareIntersectingParts(PEPart a, PEPart b)
	{
		if (a.Model.ModelType == b.Model.ModelType)
		{
			return 0;
		}
		if (a.Model.ModelType == PEModel.ModelTypeT.Body)
		{
			return -1;
		}
		if (b.Model.ModelType == PEModel.ModelTypeT.Body)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Transforms only the model's two corner points into the target frame, reorders them per axis
	/// with Min and Max because a transform can swap them, and joins them with the previous box.
	/// </summary>
	private static void UpdateMinMax(Matrix4x4 inverseTargetMatrix, PEPart part, Vector3 prevMin, Vector3 prevMax, out Vector3 newMin, out Vector3 newMax)
	{
		Vector3 minPoint = part.GlobalTransformMatrix.MultiplyPoint3x4(part.Model.MinPoint);
		minPoint = inverseTargetMatrix.MultiplyPoint3x4(minPoint);
		Vector3 maxPoint = part.GlobalTransformMatrix.MultiplyPoint3x4(part.Model.MaxPoint);
		maxPoint = inverseTargetMatrix.MultiplyPoint3x4(maxPoint);
		Vector3 partMin = Vector3.Min(minPoint, maxPoint);
		Vector3 partMax = Vector3.Max(minPoint, maxPoint);
		newMin = Vector3.Min(partMin, prevMin);
		newMax = Vector3.Max(partMax, prevMax);
	}
}
