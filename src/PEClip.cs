/*
 * Cuts an axis-aligned box out of a list of parts, working through each part's tree of children,
 * and reports removals and replacements through a callback. Clip builds the box node, and
 * CollectSrcPartsForClip clones each touched part and records an entry for parts within the
 * clone's tree. ClipWithPartToNodeDic then punches every recorded source node with the box.
 * CollectNewPartsWithPartToNodeDic rebuilds the trees from those results. The dictionaries created
 * in the private Clip are shared by all these steps, so collection must finish before the punch
 * and rebuild run.
 */
using BL.CSG;
using UnityEngine;
using System.Collections.Generic;
using System;

public class PEClip : PEPuncher
{
    /// <summary>
    /// The box is rejected when any side is no larger than EpsRound, and null lists are reported.
    /// </summary>
    public static void Clip(Bounds punchBounds, List<PEPart> srcPartList,
        Action<List<PEPart>, List<PEPart>> onFinalize, MonoBehaviour anyActiveBehavior = null)
    {
        if (srcPartList == null || srcPartList.Count <= 0 ||
            punchBounds.size.x <= PEBooleanOperator.EpsRound || punchBounds.size.y <= PEBooleanOperator.EpsRound || punchBounds.size.z <= PEBooleanOperator.EpsRound ||
            onFinalize == null)
        {
            if (onFinalize != null) onFinalize(null, null);
            return;
        }

        PunchInfo punchInfo = new PunchInfo();
        // The box is built with an identity matrix, and the same bounds later limit connectivity
        // handling during part creation.
        punchInfo.Matrix = UnityEngine.Matrix4x4.identity;
        punchInfo.Min = punchBounds.min;
        punchInfo.Max = punchBounds.max;
        punchInfo.SrcNode = CSGRoot.CreateBoundingBox(punchInfo.Matrix, punchInfo.Min, punchInfo.Max, false);
        Clip(punchInfo, srcPartList, punchBounds, onFinalize, anyActiveBehavior);
    }

    /// <summary>
    /// The callback gets the removal list first and the addition list second, the reverse of the
    /// order EraseWithWall uses.
    /// </summary>
    private static void Clip(PunchInfo punchInfo, List<PEPart> srcPartList, Bounds connExcludingBounds, Action<List<PEPart>, List<PEPart>> onFinalize, MonoBehaviour anyActiveBehavior = null)
    {
        if (srcPartList == null || srcPartList.Count <= 0 || punchInfo == null || onFinalize == null)
        {
            if (onFinalize != null) onFinalize(null, null);
            return;
        }

        // srcToClone is keyed by top-level source parts, while cloneToNodeDic is keyed by parts
        // within each clone's tree.
        Dictionary<PEPart, PEPart> srcToClone = new Dictionary<PEPart, PEPart>();
        Dictionary<PEPart, PunchInfo> cloneToNodeDic = new Dictionary<PEPart, PunchInfo>();
        Dictionary<PETextureAtlas, int> atlasToIndex = new Dictionary<PETextureAtlas, int>();

        CollectSrcPartsForClip(srcPartList, punchInfo.Min, punchInfo.Max, srcToClone, cloneToNodeDic, atlasToIndex);
        // No source part touched the box, so nothing changes.
        if (srcToClone.Count == 0)
        {
            onFinalize(null, null);
            return;
        }

        ClipWithPartToNodeDic(punchInfo, cloneToNodeDic);
        List<PEPart> partToAddList;
        List<PEPart> partToRemoveList;
        CollectNewPartsWithPartToNodeDic(srcPartList, connExcludingBounds, srcToClone, cloneToNodeDic, atlasToIndex, out partToAddList, out partToRemoveList);

        onFinalize(partToRemoveList, partToAddList);
    }

    /// <summary>
    /// Whether a part or any non-connectivity descendant has an edge mesh or a face mesh.
    /// </summary>
    private class MeshInfo
    {
        public bool hasFace = false;
        public bool hasEdge = false;
    }

    private static void CollectSrcPartsForClip(List<PEPart> srcPartList, Vector3 min, Vector3 max,
        Dictionary<PEPart, PEPart> srcToClone, Dictionary<PEPart, PunchInfo> cloneToNodeDic, Dictionary<PETextureAtlas, int> atlasToIndex)
    {
        Dictionary<PEPart, MeshInfo> partToMeshInfoDic = new Dictionary<PEPart, MeshInfo>();
        foreach (var part in srcPartList)
        {
            // Tool parts are never clipped. Parts missing the box are left out of srcToClone,
            // which keeps them unchanged.
            if (part.Model.IsTool) continue;
            if (!part.RoughIntersect(min, max)) continue;
            // Parts inside the box, within 0.1, are removed whole.
            if (part.IsContainedInMinMax(min, max, 0.1f))
            {
                srcToClone.Add(part, null);
            }
            else
            {
                int atlasIndex = -1;
                // A UV-mapped clone brings its own atlas, registered under the next index (0, 1,
                // 2, ...). Otherwise a plain copy is used, with atlas index -1.
                PEPart clone = PETextureAtlas.CreateUVMappedPart(part);
                if (clone != null)
                {
                    PETextureAtlas atlas = clone.Model.Atlas;
                    atlasIndex = atlasToIndex.Count;
                    atlasToIndex.Add(atlas, atlasIndex);
                }
                else
                {
                    clone = part.Copy();
                }
                srcToClone.Add(part, clone);

                // Mesh info must cover the whole clone tree before CollectSrcNodes reads it. It is
                // cleared for each part, since it is keyed by that clone's children.
                CollectMeshInfos(clone, partToMeshInfoDic);
                CollectSrcNodes(min, max, clone, partToMeshInfoDic, cloneToNodeDic, atlasIndex);
                partToMeshInfoDic.Clear();
            }
        }
    }

    /// <summary>
    /// Post-order walk that records every non-connectivity part of the tree and combines each
    /// child's flags into its parent's. Connectivity children are skipped, so childInfo is never
    /// null.
    /// </summary>
    private static MeshInfo CollectMeshInfos(PEPart part, Dictionary<PEPart, MeshInfo> partToMeshInfoDic)
    {
        if (part.Model.IsConnectivity) return null;
        MeshInfo result = new MeshInfo();
        foreach (var child in part.Model.ChildList)
        {
            if (child.Model.IsConnectivity) continue;
            MeshInfo childInfo = CollectMeshInfos(child, partToMeshInfoDic);
            result.hasEdge = result.hasEdge || childInfo.hasEdge;
            result.hasFace = result.hasFace || childInfo.hasFace;
        }
        if (part.Model.MeshEdge != null) result.hasEdge = true;
        if (part.Model.MeshFace != null) result.hasFace = true;

        partToMeshInfoDic.Add(part, result);

        return result;
    }

    /// <summary>
    /// Records an entry for a part and, by recursion, for its descendants. Parts missing the box
    /// get null, parts inside it get a PunchInfo without a source node, and the rest get a source
    /// node built from their polygons.
    /// </summary>
    private static void CollectSrcNodes(Vector3 min, Vector3 max,
        PEPart part, Dictionary<PEPart, MeshInfo> partToMeshInfoDic, Dictionary<PEPart, PunchInfo> partToNodeDic, int atlasIndex)
    {
        if (part.Model.IsConnectivity) return;

        if (!part.RoughIntersect(min, max))
        {
            partToNodeDic.Add(part, null);
            return;
        }

        PunchInfo punchInfo = new PunchInfo();
        if (part.IsContainedInMinMax(min, max, 0.1f))
        {
            punchInfo.SrcNode = null;
            punchInfo.ResultNode = null;
            partToNodeDic.Add(part, punchInfo);
            return;
        }

        List<PEPart> carvingChildList = new List<PEPart>();
        bool hasFloating = false;
        // Children that miss the box, lie inside it, or have both faces and edges get their own
        // entries; the rest become carving candidates.
        foreach (var child in part.Model.ChildList)
        {
            if (child.Model.IsConnectivity) continue;
            if (!child.RoughIntersect(min, max) || child.IsContainedInMinMax(min, max, 0.1f))
            {
                CollectSrcNodes(min, max, child, partToMeshInfoDic, partToNodeDic, atlasIndex);
            }
            else
            {
                MeshInfo meshInfo = partToMeshInfoDic[child];
                if (meshInfo.hasFace && meshInfo.hasEdge)
                {
                    CollectSrcNodes(min, max, child, partToMeshInfoDic, partToNodeDic, atlasIndex);
                }
                else
                {
                    // A candidate with edges but no faces marks the part as having floating
                    // children.
                    hasFloating = hasFloating || (meshInfo.hasEdge && !meshInfo.hasFace);
                    carvingChildList.Add(child);
                }
            }
        }

        // Without floating candidates, every candidate gets its own entry and none is passed to
        // CollectPolygons.
        if (!hasFloating)
        {
            // If all carving child doesn't have edge, we will merge carving with parent to make result better
            foreach (var carvingPart in carvingChildList)
            {
                CollectSrcNodes(min, max, carvingPart, partToMeshInfoDic, partToNodeDic, atlasIndex);
            }
            carvingChildList.Clear();
            carvingChildList = null;
        }

        // With floating candidates, they go to CollectPolygons together with the part and get no
        // entry of their own. The rebuild step therefore does not treat them as separate children.
        punchInfo.SrcNode = CSGRoot.CollectPolygons(part, true, carvingChildList);
        // The clone's atlas index is applied to the whole node; -1 means no atlas.
        if (atlasIndex >= 0) punchInfo.SrcNode.SetAtlasIndex(atlasIndex);
        partToNodeDic.Add(part, punchInfo);
    }

    /// <summary>
    /// Fills ResultNode for every entry that has a source node. Entries for parts outside or inside
    /// the box are skipped.
    /// </summary>
    private static void ClipWithPartToNodeDic(PunchInfo punchInfo, Dictionary<PEPart, PunchInfo> partToNodeDic)
    {
        foreach (var kv in partToNodeDic)
        {
            PunchInfo srcPunchInfo = kv.Value;
            if (srcPunchInfo == null || srcPunchInfo.SrcNode == null) continue;
            CSGRoot markerNode;
            // ResultNode is later compared by reference with SrcNode to tell whether the punch
            // changed anything.
            CSGRoot resultNode = PunchPrimitivePart(srcPunchInfo.SrcNode, punchInfo.SrcNode, null, true, out markerNode);
            srcPunchInfo.ResultNode = resultNode;
        }
    }

    private static void CollectNewPartsWithPartToNodeDic(List<PEPart> srcPartList, Bounds connExcludingBounds,
        Dictionary<PEPart, PEPart> srcToClone, Dictionary<PEPart, PunchInfo> cloneToNodeDic,
        Dictionary<PETextureAtlas, int> atlasToIndex, out List<PEPart> partToAddList, out List<PEPart> partToRemoveList)
    {
        // Every part with an entry in cloneToNodeDic goes into this set, which is passed to part
        // creation.
        HashSet<PEPart> connExcludingChildSet = new HashSet<PEPart>(cloneToNodeDic.Keys);
        partToRemoveList = new List<PEPart>();
        partToAddList = new List<PEPart>();
        foreach (var srcPart in srcPartList)
        {
            // Source parts absent from srcToClone are kept unchanged.
            if (!srcToClone.TryGetValue(srcPart, out PEPart clone)) continue;
            if (clone == null)
            {
                partToRemoveList.Add(srcPart);
                continue;
            }

            int atlasIndex = -1;
            PETextureAtlas atlas = clone.Model.Atlas;
            if (atlas != null)
            {
                atlasIndex = atlasToIndex[atlas];
            }

            // Getting the clone itself back means nothing changed, so the source part is neither
            // removed nor replaced.
            PEPart newPart = CreatePartWithPartToNodeDic(clone, connExcludingBounds, cloneToNodeDic, atlasIndex, atlas, connExcludingChildSet);
            if (newPart != clone)
            {
                partToRemoveList.Add(srcPart);
                // A null result removes the source part with no replacement.
                if (newPart != null)
                {
                    if (atlas != null)
                    {
                        ReorganizeAtlas(newPart, atlas);
                    }
                    partToAddList.Add(newPart);
                }
            }
        }
    }

    private static PEPart CreatePartWithPartToNodeDic(PEPart clone, Bounds connExcludingBounds,
        Dictionary<PEPart, PunchInfo> cloneToNodeDic, int atlasIndex, PETextureAtlas atlas, HashSet<PEPart> connExcludingChildSet)
    {
        string suffix = "_clip";

        PunchInfo punchInfo = null;
        // A missing key logs and yields null, which removes the part.
        if (!cloneToNodeDic.TryGetValue(clone, out punchInfo))
        {
            Debug.Log("this cannot happen");
            return null;
        }
        if (punchInfo == null)
        {
            // This part is not intersecting with the box, so we just clone it as result
            return clone;
        }
        if (punchInfo.SrcNode == null)
        {
            // This part is contained in the box, so we just remove it
            return null;
        }

        // Only children with entries are rebuilt, and a child whose result is null is dropped; any
        // changed child forces a new parent.
        bool childChanged = false;
        List<PEPart> resultChildList = new List<PEPart>();
        foreach (var part in clone.Model.ChildList)
        {
            if (cloneToNodeDic.ContainsKey(part))
            {
                PEPart newPart = CreatePartWithPartToNodeDic(part, connExcludingBounds, cloneToNodeDic, atlasIndex, atlas, connExcludingChildSet);
                if (newPart != part) childChanged = true;
                if (newPart != null) resultChildList.Add(newPart);
            }
        }
        // With no valid shape and no surviving children, the part is removed.
        if (!IsValidRoot(punchInfo.ResultNode) && resultChildList.Count == 0) return null;

        PEPart resultPart;
        // Reference equality, meaning the punch left this node untouched.
        if (punchInfo.ResultNode == punchInfo.SrcNode)
        {
            if (!childChanged) return clone;
            else
            {
                resultPart = clone.Copy();
                // Registered children are removed from the copy, walking from the last index so
                // earlier indices stay valid. The rebuilt ones are added back below.
                for (int i = clone.Model.ChildCount - 1; i >= 0; i--)
                {
                    if (cloneToNodeDic.ContainsKey(clone.Model.ChildAt(i)))
                    {
                        resultPart.Model.RemoveChildAt(i);
                    }
                }
            }
        }
        else
        {
            // The new part's local transform is reset to identity, and children are reparented
            // against it below.
            resultPart = CreatePartWithNodeAndSrcPart(punchInfo.ResultNode, clone, atlasIndex, atlas, suffix, connExcludingBounds, true, true, connExcludingChildSet);
            resultPart.TransformMatrix = Matrix4x4.identity;
        }

        foreach (var part in resultChildList)
        {
            // Each child keeps its world placement: its new local matrix is the inverse of the new
            // parent's global matrix times its current global matrix. That global matrix is read
            // before ParentPart is switched.
            part.TransformMatrix = resultPart.GlobalTransformMatrix.inverse * part.GlobalTransformMatrix;
            resultPart.Model.AddChild(part);
            part.ParentPart = resultPart;
        }

        // Size, transform and modifier state are refreshed only after all children are attached.
        // Attaching points are then copied over from the clone.
        resultPart.OriginalModelSize = resultPart.Model.Size;
        resultPart.TransformModified();
        resultPart.ModifiedByModifier();

        CopyAttachingPoint(clone, resultPart);

        return resultPart;
    }
}
