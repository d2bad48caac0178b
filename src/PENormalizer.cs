/*
 * Prepares a part tree for saving or persistent use by working on a copy of it.
 * CreateNormalizedPart runs a fixed order of steps. First, outside .pe output, it rewrites
 * textures. Next it collapses custom groups that hold one real part plus connectivity children,
 * and for .pe output it lifts temp parts to a modified or custom ancestor. Last, Normalize strips
 * connectivity children and resets scale outside .pe output, and swaps in a library model that
 * equals the part's model up to rotation and scale. CreateMatrixNormalizedPart separately moves a
 * copy's pivot to the top center of its bounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PENormalizer
{
    public static PEPart CreateNormalizedPart(PEPart part, bool toPEFile, bool toServer)
    {
        // Every later step changes this copy, and it is what the method returns.
        PEPart partToSave = part.Copy();

        // Textures are rewritten only when the result is not going to a .pe file; toServer picks
        // between the two texture paths.
        if (!toPEFile)
        {
            NormalizeTexture(partToSave, toServer);
        }

        // Normalize connectivity group for .pe serialization and persistent rendering.
        NormalizeConnectivityGroupRecursively(new List<PEPart> { partToSave });

        // Temp parts are moved only for .pe output, after connectivity groups have already been
        // collapsed above.
        if (toPEFile)
        {
            MoveTempParts(partToSave);
        }

        // Normalize runs last, so it sees the collapsed groups and the moved temp parts.
        Normalize(partToSave, toPEFile);
        return partToSave;
    }

    private static void NormalizeTexture(PEPart part, bool toServer)
    {
        if (!toServer)
        {
            PEPart topMultiNonRemainedTexturePart;
            // Only the out value is used here; the returned count is discarded.
            GetNonRemainedTexturePartNumber(part, out topMultiNonRemainedTexturePart);
            // If there're many non-remained parts which have their own texture, just make one model with UV mapping.
            // Scale can be un-normalized, and instancing information is all accepted.
            // Otherwise just add empty textures to all existing models.
            if (topMultiNonRemainedTexturePart != null)
            {
                PETextureAtlas.MakeUVMappedModel(topMultiNonRemainedTexturePart.Model);
            }
            else
            {
                PETextureAtlas.AddEmptyTextureToEmptyUVMappedModel(part.Model);

                // After converting models with texture,
                // normalize transform (apply instancing information if available and consider pivot).
                PETextureAtlas.NormalizeForShearedModel(part.Model);
            }
        }
        else
        {
            // On the server path every model first gets empty textures, then a UV-mapped model is
            // attempted; the sheared-model step runs only when MakeUVMappedModel returns false.
            PETextureAtlas.AddEmptyTextureToEmptyUVMappedModel(part.Model);
            if (!PETextureAtlas.MakeUVMappedModel(part.Model))
            {
                PETextureAtlas.NormalizeForShearedModel(part.Model);
            }
        }
    }

    /// <summary>
    /// Counts the parts in the subtree that are not remained as parts and carry an atlas, skipping
    /// tool children. The part itself counts as one branch when textured, and each child with a
    /// nonzero count adds another branch.
    /// </summary>
    private static int GetNonRemainedTexturePartNumber(PEPart part, out PEPart topMultiNonRemainedTexturePart)
    {
        int number = 0;
        int nonRemainedChildNum = 0;
        topMultiNonRemainedTexturePart = null;

        if (!LDrawFromPEFile.IsRemainedAsPart(part) && part.Model.Atlas != null)
        {
            number++;
            nonRemainedChildNum++;
        }

        // Primitive models stop the recursion; they return 0 or 1 and leave the out value null.
        if (part.Model.ModelType == PEModel.ModelTypeT.Primitive)
        {
            return number;
        }

        PEPart topPart;
        foreach (PEPart child in part.Model.ChildList)
        {
            if (child.Model.IsTool)
            {
                continue;
            }

            int childNum = GetNonRemainedTexturePartNumber(child, out topPart);
            if (childNum > 0)
            {
                number += childNum;
                nonRemainedChildNum++;
                // When several children have counts above one, the last of them wins. The current
                // part overrides that choice below if two or more branches contribute.
                if (childNum > 1)
                {
                    topMultiNonRemainedTexturePart = topPart;
                }
            }
        }

        // Example: an untextured group with two textured children gets nonRemainedChildNum 2, so
        // the group itself becomes the target. A textured part with one textured child also
        // reaches 2.
        if (nonRemainedChildNum > 1)
        {
            topMultiNonRemainedTexturePart = part;
        }

        return number;
    }

    /// <summary>
    /// Collapses connectivity groups among the model's children, walking down through their
    /// descendants.
    /// </summary>
    public static void NormalizeConnectivityGroupInModel(PEModel model)
    {
        NormalizeConnectivityGroupRecursively(model.ChildList);
    }

    /// <summary>
    /// Returns a copy whose transform is only a translation to the top center of the part's bounds.
    /// The rest of the old transform is baked into child transforms and mesh vertices, so the part
    /// keeps its place and shape.
    /// </summary>
    public static PEPart CreateMatrixNormalizedPart(PEPart part)
    {
        // Make offset matrix.
        //
        // Make the offset center top.
        Vector3 targetPointGlobal = part.Center;
        targetPointGlobal.y = part.MaxPoint.y; // for the pivot

        // target point global
        var ancestorInverse = part.AncestorMatrix;
        ancestorInverse = ancestorInverse.inverse;
        // Expresses the global target point in the space that TransformMatrix is relative to.
        var newGlobalPosition = ancestorInverse.MultiplyPoint3x4(targetPointGlobal);
        var offsetSRT = Matrix4x4.TRS(
            newGlobalPosition,
            Quaternion.identity,
            Vector3.one);

        // Make new transform matrix.
        var newTransform = offsetSRT.inverse * part.TransformMatrix;

        PEPart unitPart = part.Copy();
        // offsetSRT times newTransform equals the old TransformMatrix, so nothing moves once
        // newTransform is pushed below.
        unitPart.TransformMatrix = offsetSRT;

        // Convert children relative transform.
        foreach (PEPart childPart in unitPart.Model.ChildList)
        {
            // Pre-multiplying by newTransform keeps each child's global matrix unchanged under the
            // new parent transform.
            childPart.TransformMatrix = (newTransform) * childPart.TransformMatrix;
        }

        // Offset only mesh contents inside the model, not model size.
        float offsetEps = 1e-5f;
        // Meshes are cleared and rebuilt from the source model's temp vertex arrays. Only arrays
        // whose source mesh exists are transformed, and CreateMeshes then builds meshes from the
        // updated arrays.
        unitPart.Model.ClearMeshes();
        part.Model.CopyTempMeshInfo(unitPart.Model, true);
        if (part.Model.MeshFace != null)
        {
            unitPart.Model.m_tempFaceVertexArray = Vector3Util.CreateTransformedArray(unitPart.Model.m_tempFaceVertexArray, newTransform, offsetEps);
        }
        if (part.Model.MeshColor != null)
        {
            unitPart.Model.m_tempColorVertexArray = Vector3Util.CreateTransformedArray(unitPart.Model.m_tempColorVertexArray, newTransform, offsetEps);
        }
        if (part.Model.MeshEdge != null)
        {
            unitPart.Model.m_tempEdgeVertexArray = Vector3Util.CreateTransformedArray(unitPart.Model.m_tempEdgeVertexArray, newTransform, offsetEps);
        }
        unitPart.Model.CreateMeshes();

        return unitPart;
    }

    /// <summary>
    /// Flags every descendant model, recursively, but not the part's own model.
    /// </summary>
    private static void MakeDescendentsModified(PEPart part)
    {
        foreach (PEPart child in part.Model.ChildList)
        {
            child.Model.IsModified = true;
            MakeDescendentsModified(child);
        }
    }

    /// <summary>
    /// Walks the tree depth first. It returns without visiting children for a scaled part in .pe
    /// mode, for connectivity models, for LDraw models that need no rewrite, and for parts swapped
    /// to their library original.
    /// </summary>
    private static void Normalize(PEPart part, bool toPEFile)
    {
        if (!toPEFile)
        {
            // Remove all connectivity parts
            List<PEPart> connectivityList = new List<PEPart>();
            foreach (PEPart child in part.Model.ChildList)
            {
                if (child.Model.IsConnectivity)
                {
                    connectivityList.Add(child);
                }
            }
            // Removal happens after collecting, so ChildList is not changed while it is
            // enumerated. Only direct children go here; deeper levels are handled by the recursive
            // call at the end.
            foreach (PEPart conn in connectivityList)
            {
                part.Model.RemoveChild(conn);
            }
            connectivityList.Clear();
        }

        // Repeating parts are uninstantiated only for .pe output.
        if (toPEFile && part.Model != null && part.IsRepeating)
        {
            PERepeatInfo.UninstantiatePart(part);
        }
        // Outside .pe output a non-unit scale is reset to one and the models are flagged modified;
        // in .pe output a scaled part and its subtree are left as they are.
        if (part.PEScale != Vector3.one)
        {
            if (!toPEFile)
            {
                part.PEScale = Vector3.one;
                part.Model.IsModified = true;
                // All descendent models also will be modified, because bounding box values are multiplied by part.PEScale.
                MakeDescendentsModified(part);
            }
            else
            {
                return;
            }
        }

        if (part.Model.IsConnectivity)
        {
            return;
        }

        // LDraw models that need no model write are left as they are, together with their
        // children.
        if (!part.NeedToWriteModel() && part.Model.IsLDraw)
        {
            return;
        }

        // If the part is a group of primitives or user-made, whose model can be changed,
        // compare with original model.
        // If model offset and vertices are common, reuse the original model instead of user-made one.
        // This is to avoid unnecessary overwriting work when creating .pe file.
        if (!part.Model.IsCustom)
        {
            // When no library model exists for the file name, the method falls through to the
            // children.
            PEModel original = PEModelLibrary.Instance.GetModel(part.FileName, true);
            if (original != null)
            {
                PEModel modified = part.Model;

                // A swap needs equal edge counts and, for .pe output, also matching
                // connectivities.
                bool isModifiedFromOriginalModel = IsEdgeRemoved(part, original);
                if (toPEFile)
                {
                    isModifiedFromOriginalModel = IsConnModified(part, original) || isModifiedFromOriginalModel;
                }

                // Vertices are compared only when the counts match. Centering works on cloned
                // arrays, so the models' own vertices are not shifted.
                int vertexCount = original.AllVertices.Length;
                if (vertexCount == modified.AllVertices.Length && !isModifiedFromOriginalModel)
                {
                    Vector3[] originalVertices = (Vector3[])original.AllVertices.Clone();
                    Vector3[] modifiedVertices = (Vector3[])modified.AllVertices.Clone();

                    Vector3 originalOffset = original.Center;
                    Vector3 modifiedOffset = modified.Center;

                    // Subtracting each model's Center removes translation, so CanFindRSMatrix only
                    // has to find rotation and scale.
                    for (int i = 0; i < vertexCount; i++)
                    {
                        originalVertices[i] = originalVertices[i] - originalOffset;
                        modifiedVertices[i] = modifiedVertices[i] - modifiedOffset;
                    }

                    Matrix4x4 m;
                    if (Matrix4x4Util.CanFindRSMatrix(originalVertices, modifiedVertices, out m))
                    {
                        var tempGlobalTransform = part.GlobalTransformMatrix;
                        // Wrapping m as T(modifiedOffset) * m * T(-originalOffset) maps original
                        // model space to modified model space. Example: m identity with centers
                        // (0,0,0) and (1,0,0) gives a pure translation by (1,0,0).
                        m = Matrix4x4.TRS(modifiedOffset, Quaternion.identity, Vector3.one) * m
                            * Matrix4x4.TRS(-originalOffset, Quaternion.identity, Vector3.one);
                        Matrix4x4 tempTesv = tempGlobalTransform * m;
                        original = PETextureAtlas.CopyModelWithAtlas(modified, tempGlobalTransform, original, tempTesv);
                        // Appending m to the part transform keeps the part in place while it now
                        // shows the original model.
                        part.TransformMatrix = part.TransformMatrix * m;
                        part.Model = original;
                        // Shear state and the children's parent links are refreshed for the
                        // swapped model, and the children are not visited afterwards.
                        part.ResetShearedCheck();
                        part.SetParentPartOfChildren();
                        return;
                    }
                }
            }
        }

        // Reached only when the part was not swapped; each child is normalized in the same mode.
        foreach (PEPart child in part.Model.ChildList)
        {
            Normalize(child, toPEFile);
        }
    }

    // Edge count may decrease when vertices of the part is joined together.
    private static bool IsEdgeRemoved(PEPart part, PEModel oldModel)
    {
        // Any difference in the totals, larger or smaller, reports true.
        return !(CountEdgeOfModel(part.Model) == CountEdgeOfModel(oldModel));
    }

    /// <summary>
    /// Sums the index counts of submesh 0 of MeshEdge over the model and all child models
    /// recursively. A missing mesh or index array adds 0.
    /// </summary>
    private static int CountEdgeOfModel(PEModel model)
    {
        int edgeCount = 0;
        if (model.MeshEdge != null)
        {
            int[] indices = model.MeshEdge.GetIndices(0);
            if (indices != null)
            {
                edgeCount = indices.Length;
            }
        }
        foreach (PEPart child in model.ChildList)
        {
            edgeCount += CountEdgeOfModel(child.Model);
        }
        return edgeCount;
    }

    /// <summary>
    /// The original list comes from the library for LDraw part sources, and only when connectivity
    /// for that file name is loaded; otherwise it is collected from the old model. Both lists are
    /// gathered from an identity root, and any mismatch returns true.
    /// </summary>
    private static bool IsConnModified(PEPart part, PEModel oldModel)
    {
        var m = part.Model;

        List<Connectivity> cs1 = null;
        if (oldModel.SourceType == PEModel.SourceTypeT.LDrawPart)
        {
            if (ConnectivityLibrary.Instance.isConnectivityForModelLoaded(part.FileName))
            {
                var ccs = ConnectivityLibrary.Instance.getConnectivityForName(part.FileName);
                if (ccs != null && ccs.Count > 0)
                {
                    cs1 = new List<Connectivity>(ccs.Count);
                    foreach (var c in ccs)
                    {
                        cs1.Add(c as Connectivity);
                    }
                }
            }
        }
        else
        {
            cs1 = new List<Connectivity>();
            ConnFromPEFile.CollectConnectivity(oldModel, cs1, Matrix4x4.identity);
        }

        var cs2 = new List<Connectivity>();
        ConnFromPEFile.CollectConnectivity(m, cs2, Matrix4x4.identity);

        // Check if all original connectivities exist among modified ones.
        if (cs1 == null || cs1.Count == 0)
        {
            // No connectivity exists previously.
            if (cs2.Count != 0)
            {
                // Nothing before and something now counts as modified; nothing in both falls
                // through to false.
                return true;
            }
        }
        else
        {
            // Connectivities exist.

            // Quick check to assume modified if counts are different.
            if (cs1.Count != cs2.Count)
            {
                return true;
            }

            // Each original entry must match a distinct modified entry. Matches are removed from
            // cs2 so one cannot pair twice, and with equal counts this pairs the lists one to one.
            while (cs1.Count > 0)
            {
                var c1 = cs1[0];
                cs1.RemoveAt(0);
                Connectivity findResult = null;
                foreach (var c2 in cs2)
                {
                    if (c1.ConnType == c2.ConnType && c1.SubType == c2.SubType)
                    {
                        Vector3 p1, p2, s1, s2;
                        Quaternion r1, r2;
                        Matrix4x4Util.GetTRS(c2.TransformMatrix, out p1, out r1, out s1);
                        Matrix4x4Util.GetTRS(c1.TransformMatrix, out p2, out r2, out s2);
                        // Positions and Euler angles are compared by summed absolute axis
                        // difference. Example: (0,0,0) against (0.05,0.04,0.02) sums to 0.11,
                        // which exceeds 0.1 and fails.
                        float threshold = .1f;
                        if (Vector3Util.ManhattanDistance(p1, p2) > threshold)
                            continue;
                        if (Vector3Util.ManhattanDistance(r1.eulerAngles, r2.eulerAngles) > threshold)
                            continue;
                        // Scaled lengths are compared, so y scale 2 with Length 1 matches y scale
                        // 1 with Length 2.
                        if (Mathf.Abs((s1.y * c2.Length) - (s2.y * c1.Length)) > threshold)
                            continue;
                        findResult = c2;
                        break;
                    }
                }
                if (findResult == null)
                {
                    return true;
                }
                cs2.Remove(findResult);
            }
        }

        return false;
    }

    // Custom groups of one part with connectivities are converted into a single part here.
    private static void NormalizeConnectivityGroupRecursively(IEnumerable<PEPart> partList)
    {
        // Breadth-first walk. Non-custom LDraw models and divided models are skipped with their
        // subtrees, and a part that collapses is not descended into.
        Queue<PEPart> queue = new Queue<PEPart>();
        foreach (PEPart part in partList)
        {
            queue.Enqueue(part);
        }

        while (queue.Count > 0)
        {
            PEPart part = queue.Dequeue();
            if (part.Model.IsLDraw && !part.Model.IsCustom)
            {
                continue;
            }

            if (part.Model.IsDivided)
            {
                continue;
            }

            if (NormalizeConnectivityGroup(part))
            {
                continue;
            }

            foreach (PEPart child in part.Model.ChildList)
            {
                queue.Enqueue(child);
            }
        }
    }

    /// <summary>
    /// Collapses a custom part whose file name contains "_with_conn" and whose model has no face,
    /// color or edge mesh or temp array. The part must have exactly one non-connectivity child, and
    /// that child must need no model write. Returns true only when it collapses.
    /// </summary>
    private static bool NormalizeConnectivityGroup(PEPart part)
    {
        if (!part.Model.IsCustom)
        {
            return false;
        }

        if (!part.FileName.Contains("_with_conn"))
        {
            return false;
        }

        if (part.Model.MeshFace != null || part.Model.m_tempFaceVertexArray != null
            || part.Model.MeshColor != null || part.Model.m_tempColorVertexArray != null
            || part.Model.MeshEdge != null || part.Model.m_tempEdgeVertexArray != null)
        {
            return false;
        }

        PEPart childnonConn = null;
        foreach (PEPart child in part.Model.ChildList)
        {
            if (child.Model.IsConnectivity)
            {
                continue;
            }
            // A second non-connectivity child ends the check with false.
            if (childnonConn != null)
            {
                return false;
            }
            childnonConn = child;
        }

        if (childnonConn == null)
        {
            return false;
        }

        if (childnonConn.NeedToWriteModel())
        {
            return false;
        }

        childnonConn.CopyForGroupLayer(part);
        // Right-multiplying by the child's local matrix composes both transforms. Example: a group
        // translated by (1,0,0) with a child at (0,2,0) ends translated by (1,2,0).
        part.TransformMatrix = part.TransformMatrix * childnonConn.TransformMatrix;
        return true;
    }

    /// <summary>
    /// Breadth-first walk. A temp part whose parent model is neither modified nor custom moves to
    /// the nearest ancestor whose model is modified or custom. Such a part's children are not
    /// visited, and it stays put when no such ancestor exists.
    /// </summary>
    private static void MoveTempParts(PEPart root)
    {
        var q = new Queue<PEPart>();
        q.Enqueue(root);
        while (q.Count > 0)
        {
            var part = q.Dequeue();
            if (part.IsTemp && part.ParentPart != null &&
                !part.ParentPart.Model.IsModified && !part.ParentPart.Model.IsCustom)
            {
                var parent = part.ParentPart.ParentPart;
                for (; parent != null; parent = parent.ParentPart)
                {
                    if (parent.Model.IsModified || parent.Model.IsCustom)
                    {
                        break;
                    }
                }
                if (parent != null)
                {
                    // The local matrix is recomputed against the new parent before the move, so
                    // the global matrix stays the same.
                    part.TransformMatrix = parent.GlobalTransformMatrix.inverse * part.GlobalTransformMatrix;
                    part.ParentPart.Model.RemoveChild(part);
                    parent.Model.AddChild(part);
                }
            }
            else
            {
                foreach (PEPart child in part.Model.ChildList)
                {
                    q.Enqueue(child);
                }
            }
        }
    }
}
