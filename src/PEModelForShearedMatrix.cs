/*
 * Rebuilds a model so that its whole child hierarchy becomes one flat mesh with the shear matrix
 * baked into the vertices. ParseModel first parses the model's LDraw or OBJ source.
 * CollectFacesAndLines then walks the children depth-first, appending each model's temporary face,
 * colour and edge arrays to shared lists with indices rebased and vertices transformed. The
 * children are then cleared and the lists go to AssignFacesAndEdges.
 */
using System.Collections.Generic;

using UnityEngine;

using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class PEModelForShearedMatrix : PEModelFromList
{
    public static void ParseModel(PEModel model)
    {
        List<Vector3> faceVector3List = new List<Vector3>();
        List<int> faceIndexList = new List<int>();
        List<int> vertexColorCodeList = new List<int>();
        List<Vector3> edgeVector3List = new List<Vector3>();
        List<int> edgeIndexList = new List<int>();
        if (model.SourceLDrawModel != null)
        {
            PEModelFromLDraw.ParseModelWithLDrawModel(model);
        }
        else if (model.SourceObjStrs != null)
        {
            PEModelFromObj.ParseModel(model);
            model.IsParsed = true;
            model.SourceType = PEModel.SourceTypeT.External;
        }

        // Collection has to run before ClearChild, because it walks model.ChildList.
        CollectFacesAndLines(model, model.ShearMatrix, false, faceVector3List, faceIndexList, vertexColorCodeList, edgeVector3List, edgeIndexList);
        model.ClearChild();
        AssignFacesAndEdges(model, faceVector3List, faceIndexList, vertexColorCodeList, edgeVector3List, edgeIndexList, null);
    }

    /// <summary>
    /// Recursive: children are collected first, each with matrix * child.TransformMatrix and its
    /// own inversion flag xor the inherited one; children with a null Model are logged and skipped.
    /// </summary>
    private static void CollectFacesAndLines(PEModel model, Matrix4x4 matrix, bool isInverted, List<Vector3> faceVector3List, List<int> faceIndexList, List<int> vertexColorCodeList, List<Vector3> edgeVector3List, List<int> edgeIndexList)
    {
        bool inv;
        foreach (PEPart pemodel in model.ChildList) {
            bool ii = pemodel.IsInverted;
            if (isInverted) {
                ii = !ii;
            }
            if(pemodel.Model == null){
              Debug.LogError("!!!!");
              continue;
            }

            CollectFacesAndLines(pemodel.Model, matrix * pemodel.TransformMatrix, ii, faceVector3List, faceIndexList, vertexColorCodeList, edgeVector3List, edgeIndexList);
        }

        if (Matrix4x4Util.IsInverted(matrix)) {
            inv = !isInverted;
        }
        else {
            inv = isInverted;
        }

        // The base counts are taken after the recursion, so the rebasing and transforms below
        // touch only this model's data, and child vertices, which are already transformed, are not
        // transformed again.
        int oriFaceVector3Num = faceVector3List.Count;
        int oriFaceIndexNum = faceIndexList.Count;
        int oriEdgeVector3Num = edgeVector3List.Count;
        int oriEdgeIndexNum = edgeIndexList.Count;

        if (model.m_tempFaceIndexArray != null) {
            faceVector3List.AddRange(model.m_tempFaceVertexArray);
            faceIndexList.AddRange(model.m_tempFaceIndexArray);
            for (int i = 0; i < model.m_tempFaceVertexArray.Length; ++i) {
                // Plain face vertices get EmptyColorCode so vertexColorCodeList keeps one entry
                // per vertex in faceVector3List.
                vertexColorCodeList.Add(EmptyColorCode);
            }

            // Local indices are shifted by the vertex count that existed before this model; e.g.
            // with 10 vertices already present, local indices 0 to 3 become 10 to 13.
            for (int i = oriFaceIndexNum; i < faceIndexList.Count; ++i) {
                faceIndexList[i] = faceIndexList[i] + oriFaceVector3Num;
            }
        }

        if (model.m_tempColorVertexArray != null) {
            int curFaceVector3Num = faceVector3List.Count;
            int curFaceIndexNum = faceIndexList.Count;
            faceVector3List.AddRange(model.m_tempColorVertexArray);
            faceIndexList.AddRange(model.m_tempColorFaceIndexArray);
            foreach (int temp in model.m_tempColorCodeArray) {
                vertexColorCodeList.Add(temp);
            }

            for (int i = curFaceIndexNum; i < faceIndexList.Count; ++i) {
                faceIndexList[i] = faceIndexList[i] + curFaceVector3Num;
            }
        }

        if (model.m_tempEdgeIndexArray != null) {
            edgeVector3List.AddRange(model.m_tempEdgeVertexArray);
            edgeIndexList.AddRange(model.m_tempEdgeIndexArray);
        }

        //multiply matrix
        for (int i = oriFaceVector3Num; i < faceVector3List.Count; i++) {
            faceVector3List[i] = matrix.MultiplyPoint3x4(faceVector3List[i]);
        }

        // When the matrix or the inherited flag inverts, swapping the first and third index of
        // each new triangle reverses its winding, so (a, b, c) becomes (c, b, a).
        if (inv) {
            int triangleCount = faceIndexList.Count / 3;
            for (int i = oriFaceIndexNum / 3; i < triangleCount; i++) {
                int index = faceIndexList[3 * i];
                faceIndexList[3 * i] = faceIndexList[3 * i + 2];
                faceIndexList[3 * i + 2] = index;
            }
        }

        for (int i = oriEdgeVector3Num; i < edgeVector3List.Count; i++) {
            edgeVector3List[i] = matrix.MultiplyPoint3x4(edgeVector3List[i]);
        }

        // Edge indices are rebased in the same way, by the edge vertex count before this model.
        for (int i = oriEdgeIndexNum; i < edgeIndexList.Count; ++i) {
            edgeIndexList[i] = edgeIndexList[i] + oriEdgeVector3Num;
        }
    }
}
