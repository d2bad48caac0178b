/*
 * Removes the volume of an axis-aligned box from a list of parts and reports the outcome through a
 * callback instead of a return value. EraseWithWall sorts the parts with the inherited
 * CollectSrcParts and handles body parts first. When a body part is cut, it is first merged with a
 * wall-shaped fill of the empty space around the box, and then the box is subtracted from it. The
 * combined extent of the accepted fills widens the box used for non-body parts that reach into
 * that region. CreateResultPartList then turns the source-to-result map into the lists handed to
 * the callback.
 */
using BL.CSG;
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Tool for erasing the volume inside a bounding box from a list of existing parts.
/// Body parts are extended with a surrounding wall before the box is subtracted.
/// </summary>
public class PEBrickEraser : PEBooleanOperator
{
    /// <summary>
    /// Distance within which a box face is snapped to the matching face of a body part. It is also
    /// the tolerance for matching vertices against the corner points in CreateExtraNode.
    /// </summary>
    private const float Eps = 0.01f;
    /// <summary>
    /// How far, in world units, the wall region reaches beyond the box on both sides in X and Z. It
    /// also reaches this far upward in Y, before being clamped to the part's top.
    /// </summary>
    private const float WallLength = 4f;

    /// <summary>
    /// The callback gets null lists when there is nothing to do. In srcToClone, a null value marks
    /// a part to remove and a different part marks a replacement. Parts with no entry are left as
    /// they are.
    /// </summary>
    public static void EraseWithWall(List<PEPart> srcPartList, Bounds bounds,
        Action<List<PEPart>, List<PEPart>> onFinalize, MonoBehaviour anyActiveBehavior = null)
    {
        if (srcPartList == null || srcPartList.Count == 0 || onFinalize == null)
        {
            // Null input or an empty list still reports back through onFinalize, with both lists
            // null, whenever a callback exists.
            if (onFinalize != null) onFinalize(null, null);
            return;
        }

        // CollectSrcParts takes a list of boxes; only the one erase box is passed here.
        List<Bounds> outBounds = new List<Bounds>();
        outBounds.Add(bounds);
        List<PEPart> restList = new List<PEPart>();
        List<PEPart> srcBodyPartList = new List<PEPart>();
        List<PEPart> srcNonBodyPartList = new List<PEPart>();
        Dictionary<PEPart, List<PEPart>> srcPartToReservedParts = new Dictionary<PEPart, List<PEPart>>();
        // Filled by CollectSrcParts and read later with the indexer, which throws for any atlas
        // not registered there.
        Dictionary<PETextureAtlas, int> atlasToIndex = new Dictionary<PETextureAtlas, int>();

        CollectSrcParts(srcPartList, outBounds, srcBodyPartList, srcNonBodyPartList,
            srcPartToReservedParts, atlasToIndex, false);
        if (srcBodyPartList.Count == 0 && srcNonBodyPartList.Count == 0)
        {
            onFinalize(null, null);
            return;
        }

        Dictionary<PEPart, PEPart> srcToClone = new Dictionary<PEPart, PEPart>();
        // The infinities make the first Vector3.Min and Vector3.Max take a part's values directly.
        // They stay infinite if no body part gets a wall.
        Vector3 extraMin = Vector3.one * float.PositiveInfinity;      // extra erased region (used for filling wall)
        Vector3 extraMax = Vector3.one * float.NegativeInfinity;

        foreach (PEPart srcPart in srcBodyPartList)
        {
            // A body part inside the box, within a 0.1 tolerance, is removed whole.
            if (srcPart.IsContainedInBounds(bounds, 0.1f))
            {
                srcToClone.Add(srcPart, null);
            }
            else if (srcPart.RoughIntersect(bounds.min, bounds.max))
            {
                Vector3 tempMin;
                Vector3 tempMax;
                // A returned null also differs from srcPart, so it is recorded as a removal. Its
                // out values are infinities then, which leave extraMin and extraMax unchanged.
                PEPart clone = CreateErasedPartForBodyPart(srcPart, atlasToIndex, bounds, out tempMin, out tempMax);
                // Getting the source part itself back means nothing was cut, so it gets no entry
                // and is kept.
                if (clone != srcPart)
                {
                    extraMin = Vector3.Min(extraMin, tempMin);
                    extraMax = Vector3.Max(extraMax, tempMax);
                    srcToClone.Add(srcPart, clone);
                }
            }
        }

        // Box node shared by every non-body part that does not reach the extra region.
        CSGRoot boundsNode = CSGRoot.CreateBoundingBox(Matrix4x4.identity, bounds.min, bounds.max, false);

        CSGRoot expandedBoundsNode = null;
        // Checking x suffices because every update writes all three components at once. The region
        // is finite only after some body part got a wall; otherwise expandedBoundsNode stays null.
        if (!float.IsInfinity(extraMin.x) && !float.IsInfinity(extraMax.x))
        {
            // The expanded box covers the erase box and every wall region. For example, box x from
            // 0 to 2 with a wall from -4 to 6 gives x from -4 to 6.
            expandedBoundsNode = CSGRoot.CreateBoundingBox(Matrix4x4.identity,
                Vector3.Min(bounds.min, extraMin), Vector3.Max(bounds.max, extraMax), false);
        }

        foreach (PEPart srcPart in srcNonBodyPartList)
        {
            // Connectivity parts are dropped rather than cut, as are non-body parts inside the
            // box.
            if (srcPart.IsContainedInBounds(bounds, 0.1f) || srcPart.Model.IsConnectivity)
            {
                srcToClone.Add(srcPart, null);
            }
            else if (srcPart.RoughIntersect(bounds.min, bounds.max) ||
                     srcPart.RoughIntersect(extraMin, extraMax))
            {
                PEPart clone = CreateErasedPartForNonBodyPart(srcPart, atlasToIndex,
                    boundsNode, expandedBoundsNode, bounds, extraMin, extraMax);
                if (clone != srcPart)
                {
                    srcToClone.Add(srcPart, clone);
                }
            }
        }

        List<PEPart> resultPartTreeRootList;
        List<PEPart> removingPartList;
        // Builds the callback's lists from the source list and the map. The result roots come
        // first and the parts to remove second.
        CreateResultPartList(srcPartList, srcPartToReservedParts, srcToClone, null,
            out resultPartTreeRootList, out removingPartList);

        onFinalize(resultPartTreeRootList, removingPartList);
    }

    /// <summary>
    /// Erase the body part's volume that intersects the bounds. The part is first
    /// extended with a wall region around the bounds, then the bounds are subtracted.
    /// The extent of the added wall region is returned through the out parameters.
    /// </summary>
    private static PEPart CreateErasedPartForBodyPart(PEPart clone, Dictionary<PETextureAtlas, int> atlasToIndex,
        Bounds bounds, out Vector3 localExtraMin, out Vector3 localExtraMax)
    {
        // The outputs start infinite, so an early return leaves the caller's extra region
        // untouched.
        localExtraMin = Vector3.one * float.PositiveInfinity;
        localExtraMax = Vector3.one * float.NegativeInfinity;

        CSGRoot cloneNode = CSGRoot.CollectPolygons(clone);
        PETextureAtlas atlas = clone.Model.Atlas;
        int atlasIndex = -1;
        if (atlas != null)
        {
            atlasIndex = atlasToIndex[atlas];
            cloneNode.SetAtlasIndex(atlasIndex);
        }
        // An unusable polygon set keeps the part as it is, whereas the non-body path removes it.
        if (!IsValidRoot(cloneNode)) return clone;

        // The part's own MinPoint and MaxPoint are used to snap the box faces.
        CSGRoot erasedNode = CreateErasedNodeForBodyPart(cloneNode,
            clone.MinPoint, clone.MaxPoint, bounds, out localExtraMin, out localExtraMax);

        // Even when the shape is not cut, connectivities inside the box are removed. The part is
        // returned as is, so the caller records no change.
        if (erasedNode == cloneNode)
        {
            // Nothing to erase; the whole part stays.
            RemoveConnectivitiesInBounds(clone, bounds);
            return clone;
        }

        if (IsValidRoot(erasedNode))
        {
            // The cut node becomes a new part through CreatePartWithNodeAndSrcPart, with the
            // "_erased" suffix and the box passed along.
            return CreatePartWithNodeAndSrcPart(erasedNode, clone, atlasIndex, atlas, "_erased", bounds);
        }
        else
        {
            // Nothing valid remains, so the part is removed and its wall must not widen the region
            // for non-body parts.
            localExtraMin = Vector3.one * float.PositiveInfinity;
            localExtraMax = Vector3.one * float.NegativeInfinity;
            return null;
        }
    }

    /// <summary>
    /// Cuts a non-body part with either the plain box or the expanded box, without adding a wall.
    /// It reports the outcome the same way as the body path: null removes, the same part keeps, a
    /// new part replaces.
    /// </summary>
    private static PEPart CreateErasedPartForNonBodyPart(PEPart clone,
        Dictionary<PETextureAtlas, int> atlasToIndex,
        CSGRoot boundsNode, CSGRoot expandedBoundsNode, Bounds bounds, Vector3 extraMin, Vector3 extraMax)
    {
        CSGRoot cloneNode = CSGRoot.CollectPolygons(clone);
        PETextureAtlas atlas = clone.Model.Atlas;
        int atlasIndex = -1;
        if (atlas != null)
        {
            atlasIndex = atlasToIndex[atlas];
            cloneNode.SetAtlasIndex(atlasIndex);
        }
        // An invalid polygon set removes the part here.
        if (!IsValidRoot(cloneNode)) return null;

        // A box of the model's own extent, placed by the part's global transform, is passed to
        // PunchPrimitivePart.
        CSGRoot boundingNode = CSGRoot.CreateBoundingBox(clone.GlobalTransformMatrix,
            clone.Model.MinPoint, clone.Model.MaxPoint, true);
        CSGRoot erasedNode;
        // The expanded box is used whenever the part reaches into the wall region; otherwise the
        // shared plain box is used.
        if (clone.RoughIntersect(extraMin, extraMax))
        {
            erasedNode = PunchPrimitivePart(cloneNode, expandedBoundsNode, boundingNode, false, out _);
        }
        else
        {
            erasedNode = PunchPrimitivePart(cloneNode, boundsNode, boundingNode, false, out _);
        }

        // An invalid result removes the part. An unchanged node keeps it, after removing
        // connectivities inside the box.
        if (!IsValidRoot(erasedNode))
        {
            return null;
        }
        else if (erasedNode == cloneNode)
        {
            RemoveConnectivitiesInBounds(clone, bounds);
            return clone;
        }
        else
        {
            return CreatePartWithNodeAndSrcPart(erasedNode, clone, atlasIndex, atlas, "_erased", bounds);
        }
    }

    /// <summary>
    /// Given the target shape and the box, build the erased shape:
    ///   1. Union the target shape with a wall region around the box, as long as
    ///      the union does not shrink the target's extent.
    ///   2. Subtract the box from the result.
    /// Returns the target node unchanged when the box does not cut it.
    /// </summary>
    private static CSGRoot CreateErasedNodeForBodyPart(CSGRoot targetNode, Vector3 targetMin, Vector3 targetMax,
        Bounds bounds, out Vector3 extraMin, out Vector3 extraMax)
    {
        // Local copies, so snapping does not alter the caller's Bounds.
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;

        // Snap the bounds to the target faces when they are close, so that a
        // "remove everything" operation does not leave a thin residual.
        for (int i = 0; i < 3; i++)
        {
            // Example: box max.x 10.005 and part max.x 10 differ by 0.005, which is below Eps, so
            // max.x becomes 10. A gap of 0.02 is left alone.
            if (Mathf.Abs(max[i] - targetMax[i]) < Eps)
            {
                max[i] = targetMax[i];
            }
            if (Mathf.Abs(min[i] - targetMin[i]) < Eps)
            {
                min[i] = targetMin[i];
            }
        }

        // Without an accepted wall, the reported extra region is just the snapped box.
        extraMin = min;
        extraMax = max;

        CSGRoot boundsNode = CSGRoot.CreateBoundingBox(Matrix4x4.identity, min, max, false);

        // topPoint keeps min.y and bottomPoint gets max.y + WallLength. Example: min (0,2,0), max
        // (2,3,2) and a part top of 5 give (-4,2,-4) to (6,5,6) after clamping.
        Vector3 topPoint = min - new Vector3(WallLength, 0, WallLength);
        Vector3 bottomPoint = max + WallLength * Vector3.one;
        // Both y values are clamped to the part's vertical extent, so the wall never reaches above
        // or below it.
        if (bottomPoint.y > targetMax.y) bottomPoint.y = targetMax.y;
        if (topPoint.y < targetMin.y) topPoint.y = targetMin.y;
        CSGRoot wallNode = CSGRoot.CreateBoundingBox(Matrix4x4.identity, topPoint, bottomPoint, false);

        CSGRoot result = targetNode;
        // The extra node is the empty space of the wall box that the part does not fill.
        CSGRoot extraNode = CreateExtraNode(targetNode, wallNode, topPoint, bottomPoint);
        if (IsValidRoot(extraNode))
        {
            CSGRoot temp = CSGRoot.Union(result, extraNode);
            if (IsValidRoot(temp))
            {
                // The union is kept only if its vertex extent still covers the part's extent on
                // every axis. Otherwise the part is cut without a wall.
                GetMinMaxOfNode(result, out Vector3 srcMin, out Vector3 srcMax);
                GetMinMaxOfNode(temp, out Vector3 newMin, out Vector3 newMax);
                if (newMin.x <= srcMin.x && newMin.y <= srcMin.y && newMin.z <= srcMin.z &&
                    newMax.x >= srcMax.x && newMax.y >= srcMax.y && newMax.z >= srcMax.z)
                {
                    result = temp;
                    // With the wall kept, the reported extra region becomes the extent of the fill
                    // itself rather than the box.
                    GetMinMaxOfNode(extraNode, out extraMin, out extraMax);
                }
            }
        }

        // The intersection with the box comes back in sectionNode, which shows whether the box
        // touched the shape at all.
        result = CSGRoot.SubtractWithIntersection(result, boundsNode, out CSGRoot sectionNode);
        // A valid result with no section means the box missed the shape. The original node is
        // returned, dropping any wall, so the caller sees no change.
        if (IsValidRoot(result) && !IsValidRoot(sectionNode))
        {
            return targetNode;
        }

        // An invalid result here leads the caller to remove the part.
        return result;
    }

    /// <summary>
    /// Computes the axis-aligned extent over all polygon vertices. The node needs at least one
    /// polygon with one vertex, or the first index throws.
    /// </summary>
    private static void GetMinMaxOfNode(CSGRoot root, out Vector3 min, out Vector3 max)
    {
        min = root.PolygonList[0].vertices[0].Pos;
        max = min;
        foreach (var poly in root.PolygonList)
        {
            foreach (var vertex in poly.vertices)
            {
                min = Vector3.Min(min, vertex.Pos);
                max = Vector3.Max(max, vertex.Pos);
            }
        }
    }

    private static CSGRoot CreateExtraNode(CSGRoot targetNode, CSGRoot boundsNode, Vector3 min, Vector3 max)
    {
        // Cloning keeps the target intact. Inverting and then intersecting with the wall box
        // leaves only the space inside the box that the target does not occupy.
        CSGRoot newNode = targetNode.Clone();
        newNode.Invert();
        newNode = CSGRoot.Intersect(newNode, boundsNode);
        if (!IsValidRoot(newNode)) return null;

        float threshold = Eps;

        // RemoveConnectedPolygons is given a predicate that matches points within Eps of any
        // corner point on the lower face. If nothing valid is left, the upper face is tried next.
        Vector3[] topYVecotors = CreateRemovingPointsForExtraNode(min, max, true);
        var resultNode = RemoveConnectedPolygons(
            newNode, (v) => IsVectorNearToAnyVectors(v, topYVecotors, threshold));
        if (IsValidRoot(resultNode))
        {
            return resultNode;
        }

        // This runs on the untrimmed newNode, not on the first result, and its outcome is returned
        // even if invalid.
        Vector3[] bottomYVecotors = CreateRemovingPointsForExtraNode(min, max, false);
        resultNode = RemoveConnectedPolygons(
            newNode, (v) => IsVectorNearToAnyVectors(v, bottomYVecotors, threshold));

        return resultNode;
    }

    /// <summary>
    /// Builds twelve corner points on the min-Y (or max-Y) face of the box:
    /// the four outer corners, then the corners inset by the wall length along X,
    /// then along Z. Polygons connected to these points are removed.
    /// </summary>
    private static Vector3[] CreateRemovingPointsForExtraNode(Vector3 min, Vector3 max, bool useMinY)
    {
        // The index is i * 4 + j * 2 + k. Here i picks the outer box, the X inset or the Z inset;
        // j picks max or min x; k picks max or min z.
        Vector3[] result = new Vector3[12];

        for (int i = 0; i < 3; i++)
        {
            Vector3 roundMin = min;
            Vector3 roundMax = max;
            if (i == 1)
            {
                roundMin.x += WallLength;
                roundMax.x -= WallLength;
            }
            else if (i == 2)
            {
                roundMin.z += WallLength;
                roundMax.z -= WallLength;
            }
            for (int j = 0; j < 2; j++)
            {
                for (int k = 0; k < 2; k++)
                {
                    int index = i * 4 + j * 2 + k;
                    // Starting from min or max sets y for all twelve points.
                    if (useMinY)
                    {
                        result[index] = roundMin;
                    }
                    else
                    {
                        result[index] = roundMax;
                    }

                    // Example with min (-4,2,-4), max (6,5,6) and useMinY: index 4 (i 1, j 0, k 0)
                    // is (2,2,6), and index 9 (i 2, j 0, k 1) is (6,2,0).
                    if (j == 1)
                    {
                        result[index].x = roundMin.x;
                    }
                    else
                    {
                        result[index].x = roundMax.x;
                    }

                    if (k == 1)
                    {
                        result[index].z = roundMin.z;
                    }
                    else
                    {
                        result[index].z = roundMax.z;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// True when some point differs from v by at most threshold on every axis. A difference exactly
    /// equal to threshold still counts, and an empty array gives false.
    /// </summary>
    private static bool IsVectorNearToAnyVectors(Vector3 v, Vector3[] vectors, float threshold)
    {
        foreach (var temp in vectors)
        {
            bool isNear = true;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(v[i] - temp[i]) > threshold)
                {
                    isNear = false;
                    break;
                }
            }

            if (isNear) return true;
        }

        return false;
    }
}
