using System;
using System.Collections.Generic;
using BL;
using UnityEngine;

/// <summary>
/// This class has some functions to subtract(punch) parts from src parts.
/// </summary>
public class PEPuncher : PEBooleanOperator
{
    /// <summary>
    /// Per-cutter data: the CSG node to subtract and, for a box cut, its world-space min and max.
    /// </summary>
    protected class PunchInfo
    {
        public BL.CSG.CSGRoot SrcNode = null;
        public BL.CSG.CSGRoot ResultNode = null;
        public PETextureAtlas Atlas = null;
        public int AtlasIndex = -1;
        public Matrix4x4 Matrix = Matrix4x4.identity;
        public Vector3 Min = Vector3.zero;
        public Vector3 Max = Vector3.zero;
    }

    /// <summary>
    /// This method punches all the parts in srcPartList by all the parts in punchPartList in each combination.
    /// </summary>
    public static void Punch(List<PEPart> punchPartList, List<PEPart> srcPartList, bool createConn, bool isClip, string accName,
        Action<List<PEPart>, List<PEPart>> onFinalize, MonoBehaviour anyActiveBehavior = null)
    {
        // Every early exit still calls onFinalize with two nulls, so the caller always gets a
        // callback unless onFinalize itself is null.
        if (srcPartList == null || srcPartList.Count <= 0 || punchPartList == null || punchPartList.Count <= 0 || (onFinalize == null))
        {
            if (onFinalize != null)
            {
                onFinalize(null, null);
            }
            return;
        }

        // Keys are PunchInfo objects, so every cutter found, even two from the same part, is its
        // own entry.
        Dictionary<PunchInfo, PEPart> infoToPunchDic = new Dictionary<PunchInfo, PEPart>();
        CollectPunchParts(punchPartList, infoToPunchDic);
        PunchInternal(infoToPunchDic, srcPartList, createConn, isClip, accName, new Bounds(Vector3.zero, Vector3.zero),
            onFinalize, anyActiveBehavior);
    }

    /// <summary>
    /// Box cut: the bounds are in world space and pass through as connExcludingBounds; no
    /// connection parts are created for it.
    /// </summary>
    public static void Punch(Bounds punchBounds, List<PEPart> srcPartList, bool isClip,
        Action<List<PEPart>, List<PEPart>> onFinalize, MonoBehaviour anyActiveBehavior = null)
    {
        // A box that is flat or thinner than EpsRound on any axis would cut nothing, so it is
        // rejected up front.
        if (srcPartList == null || srcPartList.Count <= 0 ||
            punchBounds.size.x <= EpsRound || punchBounds.size.y <= EpsRound || punchBounds.size.z <= EpsRound ||
            (onFinalize == null))
        {
            if (onFinalize != null)
            {
                onFinalize(null, null);
            }
            return;
        }

        var infoToPunchDic = new Dictionary<PunchInfo, PEPart>();
        var punchInfo = new PunchInfo();
        // The identity matrix keeps Min and Max in world space, so the box node and the rough
        // tests in PunchPart share one frame.
        punchInfo.Matrix = Matrix4x4.identity;
        punchInfo.Min = punchBounds.min;
        punchInfo.Max = punchBounds.max;
        punchInfo.SrcNode = BL.CSG.CSGRoot.CreateBoundingBox(punchInfo.Matrix, punchInfo.Min, punchInfo.Max, false, 0f);
        // A null part value marks this entry as a box cut; PunchPart and PunchInternal branch on
        // that.
        infoToPunchDic.Add(punchInfo, null);
        PunchInternal(infoToPunchDic, srcPartList, false, isClip, null, punchBounds, onFinalize, anyActiveBehavior);
    }

    private static void PunchInternal(Dictionary<PunchInfo, PEPart> infoToPunchDic,
        List<PEPart> srcPartList, bool createConn, bool isClip, string accName, Bounds connExcludingBounds,
        Action<List<PEPart>, List<PEPart>> onFinalize, MonoBehaviour anyActiveBehavior = null)
    {
        // Shared by both Punch overloads; an empty cutter dictionary counts as nothing to do and
        // gets the same null callback.
        if (srcPartList == null || srcPartList.Count <= 0 || infoToPunchDic == null || infoToPunchDic.Count == 0 ||
            (onFinalize == null))
        {
            if (onFinalize != null)
            {
                onFinalize(null, null);
            }
            return;
        }

        // Collect info to punch.
        // Also collect bounds of each info which will be used to test if parts intersect with them or not,
        // so that we don't have to clone and operate every src part.
        List<Bounds> boundsListToPunch = new List<Bounds>(infoToPunchDic.Count);
        foreach (var pair in infoToPunchDic)
        {
            var info = pair.Key;
            var punchPart = pair.Value;
            if (punchPart != null)
            {
                // Part cutters use their own center and size; box cutters rebuild bounds from Min
                // and Max, e.g. Min (0,0,0) and Max (2,4,2) give center (1,2,1), size (2,4,2).
                boundsListToPunch.Add(new Bounds(punchPart.Center, punchPart.Size));
            }
            else
            {
                boundsListToPunch.Add(new Bounds(0.5f * (info.Min + info.Max), info.Max - info.Min));
            }
        }

        // Clone src parts.
        List<PEPart> cloneOfSrcList = new List<PEPart>();
        Dictionary<PEPart, List<PEPart>> srcToCloneList = new Dictionary<PEPart, List<PEPart>>();
        Dictionary<PETextureAtlas, int> atlasToIndexDic = new Dictionary<PETextureAtlas, int>();
        // cloneOfSrcList is passed twice, for two parameters of CollectSrcParts.
        CollectSrcParts(srcPartList, boundsListToPunch, cloneOfSrcList, cloneOfSrcList, srcToCloneList, atlasToIndexDic, false);
        // No source part came near any cutter bounds, so there is nothing to cut and the null
        // callback is sent.
        if (cloneOfSrcList.Count == 0)
        {
            if (onFinalize != null)
            {
                onFinalize(null, null);
            }
            return;
        }

        // Punch the parts that rough-intersect with the info.
        List<PEPart> connList = new List<PEPart>();
        var cloneToResultNodeDic = new Dictionary<PEPart, PEPart>();
        foreach (var clone in cloneOfSrcList)
        {
            BL.CSG.CSGRoot srcNode = BL.CSG.CSGRoot.CollectPolygons(clone);

            PETextureAtlas atlas = clone.Model.Atlas;
            int atlasIndex = -1;
            if (atlas != null)
            {
                // Every atlas on a clone must already be in atlasToIndexDic, or this lookup
                // throws.
                atlasIndex = atlasToIndexDic[atlas];
                srcNode.SetAtlasIndex(atlasIndex);
            }

            // Punch by each given info.
            BL.CSG.CSGRoot resultNode = PunchPart(clone, srcNode, infoToPunchDic, srcToCloneList,
                createConn, isClip, connList);

            PEPart newPart = null;
            if (!IsValidRoot(resultNode))
            {
                // An empty or invalid result maps the clone to null in the dictionary, which
                // CreateResultPartList gets.
                newPart = null;
            }
            else if (resultNode == srcNode)
            {
                // An unchanged node means no cutter touched the clone; it is left out of the
                // dictionary and connList stays empty.
                continue;
            }
            else
            {
                newPart = CreatePartWithNodeAndSrcPart(resultNode, clone, atlasIndex, atlas, "_punched",
                    connExcludingBounds, false);

                // Set conn.
                foreach (var conn in connList)
                {
                    // The connection parts collected for this clone move under the new part;
                    // connList is cleared after each clone so none leak to the next one.
                    conn.ParentPart = newPart;
                    newPart.Model.AddChild(conn);
                }
            }

            cloneToResultNodeDic.Add(clone, newPart);
            connList.Clear();
        }

        List<PEPart> rootList, notCombinedList;
        CreateResultPartList(srcPartList, srcToCloneList, cloneToResultNodeDic, accName,
            out rootList, out notCombinedList);
        onFinalize(rootList, notCombinedList);
    }

    /// <summary>
    /// Subtracts every cutter in turn from one clone. Returns srcNode when nothing touched it, and
    /// null when the clone is fully removed.
    /// </summary>
    private static BL.CSG.CSGRoot PunchPart(PEPart clone, BL.CSG.CSGRoot srcNode, Dictionary<PunchInfo, PEPart> infoToPunchDic,
        Dictionary<PEPart, List<PEPart>> srcToCloneList, bool createConn, bool isClip, List<PEPart> connList)
    {
        // Make bounding box of the part.
        BL.CSG.CSGRoot boundingBox = BL.CSG.CSGRoot.CreateBoundingBox(
            clone.GlobalTransformMatrix, clone.Model.MinPoint, clone.Model.MaxPoint, true, 0f);

        // Iterate all info.
        //
        // Because punching is processed while iterating, we can't set the result into src node.
        // For example, there are two info and info1 ∩ info2 = info1.
        // In this case, if result is set into src node while iterating, it loses info2 when processing info1.
        BL.CSG.CSGRoot resultNode = srcNode;

        // Holds pairs of distances along the cutter's center ray: flat min,max values for each
        // covered span.
        LinkedList<float> coverageList = new LinkedList<float>();

        foreach (var pair in infoToPunchDic)
        {
            PunchInfo info = pair.Key;
            PEPart punchPart = pair.Value;

            // Punching is skipped if this part and the info belong to a same part.
            List<PEPart> partListFromSrc = null;
            // A cutter that comes from the same top-level part as this clone is skipped, so a part
            // is never cut by itself.
            if (punchPart != null && srcToCloneList.TryGetValue(punchPart.TopAncestor, out partListFromSrc)
                && partListFromSrc.Contains(clone))
            {
                continue;
            }

            // Punch if the part may be intersected with the info corresponding node.
            Vector3 centerBottom = Vector3.zero;
            Vector3 centerBottomDir = Vector3.up;
            if (punchPart != null)
            {
                if (!PEPart.RoughIntersect(clone, punchPart))
                {
                    continue;
                }

                // Set centerBottom and centerBottomDir relative to punched part.
                centerBottom = punchPart.Model.Center;
                // The cutter's local bottom center, on its min y face, is moved to world space;
                // connections are placed along a ray from there.
                centerBottom.y = punchPart.Model.MinPoint.y;
                centerBottom = punchPart.GlobalTransformMatrix.MultiplyPoint3x4(centerBottom);

                // Transform centerBottomDir into punched part coordinate.
                centerBottomDir = punchPart.GlobalTransformMatrix.MultiplyVector(-punchPart.Model.UpVector);
            }
            else
            {
                // A clone that lies within 0.1 of the box on every side is deleted whole, which
                // ends the loop.
                if (!clone.RoughIntersect(info.Min, info.Max))
                {
                    continue;
                }
                else if (clone.IsContainedInMinMax(info.Min, info.Max, .1f))
                {
                    // Result should be null if info is completely larger than the part.
                    resultNode = null;
                    break;
                }
            }

            BL.CSG.CSGRoot punchNode;

            // Punch part with info.
            if (punchPart != null)
            {
                Ray centerRay = new Ray(centerBottom, centerBottomDir);
                // resultNode builds up over the loop, so each cutter acts on the output of the
                // ones before it.
                resultNode = PunchPrimitivePartWithCoverage(
                    resultNode, info.SrcNode, boundingBox, isClip, centerRay, coverageList);

                // Create connectivity parts if needed.
                if (resultNode != null && createConn)
                {
                    CollectConnOfPunch(connList, punchPart, centerRay, coverageList);
                    // Cleared after every cutter so each one's spans only make its own
                    // connections.
                    coverageList.Clear();
                }
            }
            else
            {
                resultNode = PEBooleanOperator.PunchPrimitivePart(resultNode, info.SrcNode, boundingBox, isClip, out punchNode);
            }

            // Once the clone is gone no later cutter can change it.
            if (resultNode == null)
            {
                break;
            }
        }

        return resultNode;
    }

    /// <summary>
    /// Walks the hierarchy depth first. Punch models, and parts with a mesh, selectable in a group
    /// or with a primitive child, become cutters; connection parts are dropped and plain groups are
    /// opened to their children.
    /// </summary>
    private static void CollectPunchParts(List<PEPart> punchPartList, Dictionary<PunchInfo, PEPart> infoToPunchDic)
    {
        Stack<PEPart> stack = new Stack<PEPart>();
        foreach (PEPart part in punchPartList)
        {
            stack.Push(part);
        }

        while (stack.Count > 0)
        {
            var part = stack.Pop();
            bool isInfoPart = false;
            if (part.Model.IsPunch)
            {
                isInfoPart = true;
            }
            else if (part.Model.IsConnectivity)
            {
                continue;
            }
            else if (part.Model.HasMesh || part.Model.IsSelectableInGroup || part.Model.HasPrimitiveChild)
            {
                isInfoPart = true;
            }

            if (isInfoPart)
            {
                PunchInfo info = new PunchInfo();
                info.SrcNode = BL.CSG.CSGRoot.CollectPolygons(part);

                if (!part.Model.IsPunch)
                {
                    // Non-punch cutters are clipped to their bounding box.
                    info.SrcNode = BL.CSG.CSGRoot.Intersect(info.SrcNode, BL.CSG.CSGRoot.CreateBoundingBox(part));
                }
                infoToPunchDic.Add(info, part);
            }
            else
            {
                // The part is a group of parts.
                // Iterate its children.
                foreach (PEPart child in part.Model.ChildList)
                {
                    stack.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// If the piece taken out is valid but has no span along the ray, src is returned unchanged, so
    /// this cutter counts as no cut.
    /// </summary>
    private static BL.CSG.CSGRoot PunchPrimitivePartWithCoverage(BL.CSG.CSGRoot src, BL.CSG.CSGRoot punch,
        BL.CSG.CSGRoot boundingBox, bool isClip, Ray centerRay, LinkedList<float> coverageList)
    {
        BL.CSG.CSGRoot temp;
        var new1 = PunchPrimitivePart(src, punch, boundingBox, isClip, out temp);

        // Coverage list should be collected from punch node, the center part for each connection.
        if (IsValidRoot(temp))
        {
            CollectCoverageListSimple(temp.PolygonList, centerRay, coverageList);
            // Return src if the temp is valid but coverageList is empty.
            if (coverageList.Count == 0)
            {
                return src;
            }
        }
        return new1;
    }

    /// <summary>
    /// This method just gets min and max value from polygons without checking if there is boundary.
    /// </summary>
    private static void CollectCoverageListSimple(List<Parabox.CSG.CSG_Polygon> polygonList, Ray centerRay, LinkedList<float> coverageList)
    {
        // Gives one span covering all vertices; when no polygon has a vertex it adds +Infinity,
        // -Infinity.
        float tempMin = float.PositiveInfinity;
        float tempMax = float.NegativeInfinity;
        foreach (var polygon in polygonList)
        {
            foreach (var vertex in polygon.vertices)
            {
                // Distance along the ray direction, e.g. origin (0,0,0), direction up and vertex
                // (1,3,0) give 3.
                float length = Vector3.Dot(vertex.Pos - centerRay.origin, centerRay.direction);
                tempMin = Mathf.Min(tempMin, length);
                tempMax = Mathf.Max(tempMax, length);
            }
        }
        coverageList.AddLast(tempMin);
        coverageList.AddLast(tempMax);
    }

    private static void CollectCoverageList(List<Parabox.CSG.CSG_Polygon> polygonList, Ray centerRay, LinkedList<float> coverageList)
    {
        foreach (var polygon in polygonList)
        {
            float tempMin = float.PositiveInfinity;
            float tempMax = float.NegativeInfinity;
            foreach (var vertex in polygon.vertices)
            {
                float length = Vector3.Dot(vertex.Pos - centerRay.origin, centerRay.direction);
                tempMin = Mathf.Min(tempMin, length);
                tempMax = Mathf.Max(tempMax, length);
            }
            AddCoverage(coverageList, tempMin, tempMax);
        }
    }

    /// <summary>
    /// Merges span [newMin,newMax] into a sorted flat list of min,max pairs and joins any it
    /// overlaps. An empty list first takes the span as its only pair.
    /// </summary>
    private static void AddCoverage(LinkedList<float> coverageList, float newMin, float newMax)
    {
        if (coverageList.Count == 0)
        {
            coverageList.AddLast(newMin);
            coverageList.AddLast(newMax);
        }

        // This method assumes that newMin < newMax.
        // Early termination logic is implemented to avoid redundant operations, assuming that coverageList is sorted in ascending order.
        LinkedListNode<float> node1 = coverageList.First;
        LinkedListNode<float> node2 = node1.Next;
        while (node1 != null)
        {
            node2 = node1.Next;
            if (newMin < node1.Value)
            {
                // newMin is smaller than node1.
                // In other words, it means node1 is second of a new group.
                coverageList.AddBefore(node1, newMin);
                break;
            }
            else if (newMin == node1.Value || newMin < node2.Value)
            {
                // newMin is inside the group of node1 and node2.
                break;
            }

            // Iterate the next group.
            node1 = node2.Next;
        }

        // newMin lies past every pair, or exactly on the last max.
        if (node1 == null)
        {
            if (node2 == null || newMin > node2.Value)
            {
                // If newMin is larger than all groups, it means a new group, so add nodes.
                coverageList.AddLast(newMin);
                coverageList.AddLast(newMax);
                return;
            }

            // If newMin is equal to the last value, then continue to newMax processing from the last group.
            node1 = node2.Previous;
        }

        while (node1 != null)
        {
            node2 = node1.Next;
            // newMax lands in the gap before node1, so it becomes the end of the merged pair.
            if (newMax < node1.Value)
            {
                // newMax is smaller than node1.
                // In other words, it means node1 is first of a new group.
                coverageList.AddBefore(node1, newMax);
                return;
            }
            else if (newMax >= node1.Value && newMax <= node2.Value)
            {
                // Remove node1 if newMin is smaller than it, because node1 is dummy.
                // In other words, node1 is really second of the group,
                // and the first of the group is newMin which was added in the previous phase.
                // (See "if (newMin < node1.Value)".)
                if (newMin < node1.Value)
                {
                    coverageList.Remove(node1);
                }
                return;
            }
            else
            {
                // Iterate. Explicit scoping is implemented for debugging.
                {
                    // Store temporary value because node1 and node2 will be removed.
                    LinkedListNode<float> last = node2.Next;
                    // Pairs that sit wholly inside the new span are taken out.
                    if (newMin < node1.Value)
                    {
                        coverageList.Remove(node1);
                    }
                    coverageList.Remove(node2);
                    node1 = last;
                }
            }
        }
        coverageList.AddLast(newMax);
    }

    /// <summary>
    /// Makes one scaled copy of the cutter for each covered span, e.g. span 2..5 gives a copy with
    /// height 3 whose bottom is 2 along the ray.
    /// </summary>
    private static void CollectConnOfPunch(List<PEPart> connList, PEPart punchPart, Ray centerRay, LinkedList<float> coverageList)
    {
        if (coverageList.Count == 0)
        {
            return;
        }

        LinkedListNode<float> node = coverageList.First;
        while (node != null)
        {
            LinkedListNode<float> node2 = node.Next;
            PEPart newConn = punchPart.Copy();
            Vector3 size = newConn.OriginalModelSize;
            // This reads pairs, so the list must hold an even count.
            size.y = node2.Value - node.Value;
            BLPartEditor.Instance.PEScalePartWithSize(newConn, size, Vector3.one, false);

            // Assume pivot of BrickLayer builtin connectivity part is always (0, 0, 0).
            Vector3 tempConnCenterBottom = newConn.Model.Center;
            tempConnCenterBottom.y = newConn.Model.MinPoint.y;
            Vector3 connCenterBottom = newConn.GlobalTransformMatrix.MultiplyPoint3x4(tempConnCenterBottom);
            Vector3 punchCenterBottom = centerRay.GetPoint(node.Value);

            // Move conn to punched position.
            newConn.GlobalPosition += punchCenterBottom - connCenterBottom;

            // Separate all children from conn.
            foreach (var child in newConn.Model.ChildList)
            {
                // Transform conn into connectivity part if possible.
                PEPart connPart = GetChildConnPart(child);
                if (connPart != null)
                {
                    connList.Add(connPart);
                }
            }

            node = node2.Next;
        }
    }

    /// <summary>
    /// This method converts a child connectivity part of part into a connectivity part if it is possible.
    /// </summary>
    private static PEPart GetChildConnPart(PEPart child)
    {
        var connModel = child.Model as PEModelConnectivity;
        if (connModel == null)
        {
            return null;
        }

        // Types other than Fixed and Slider are detached and kept with their world transform.
        if (connModel.Connectivity.ConnType != PhysicalT.Fixed && connModel.Connectivity.ConnType != PhysicalT.Slider)
        {
            // Otherwise make the connectivity part into a normal part in global space.
            var matrix = child.GlobalTransformMatrix;
            child.ParentPart = null;
            child.TransformMatrix = matrix;
            return child;
        }

        // Calculate the global length of the connectivity part.
        Vector3 minWorldPoint = child.Model.Center;
        minWorldPoint.y = child.Model.MinPoint.y;
        minWorldPoint = child.GlobalTransformMatrix.MultiplyPoint3x4(minWorldPoint);

        Vector3 maxWorldPoint = child.Model.Center;
        maxWorldPoint.y = child.Model.MaxPoint.y;
        maxWorldPoint = child.GlobalTransformMatrix.MultiplyPoint3x4(maxWorldPoint);

        // World length from bottom to top center, so the scale of the parent copy goes into
        // Length.
        float localPunchingScale = Vector3.Distance(minWorldPoint, maxWorldPoint);
        // The model connectivity is set to its global length.
        var connectivityWithWorldScale = connModel.Connectivity;
        connectivityWithWorldScale.Length = localPunchingScale;
        connModel = new PEModelConnectivity(connectivityWithWorldScale);
        connModel.UpdateMinMaxByMesh();

        // Create a new connectivity part with global transform of the original one.
        PEPart newPart = new PEPart();
        newPart.FileName = child.FileName;
        newPart.Model = connModel;
        newPart.TransformMatrix = Matrix4x4.TRS(child.GlobalPosition, child.GlobalRotation, Vector3.one);

        // Move the new part so that its min point matches the one of child.
        var diff = child.MinPoint - newPart.MinPoint;
        newPart.Position += diff;

        return newPart;
    }
}
