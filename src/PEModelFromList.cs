/*
 * Turns flat lists of triangle and edge corner data into a PEModel's vertex and index arrays, and
 * splits the input into child models whenever a vertex list would pass MaxNumOfVertices. The
 * public AssignFacesAndEdges builds one pooled Vertex per corner and one Face or Edge per
 * primitive, and sends each triangle to the plain or the colored list by its corners' color codes.
 * CreateDividedModel flushes the current lists into a child PEPart. The protected
 * AssignFacesAndEdges welds near-equal vertices, rewrites indices and fills the arrays, while
 * AssignFacesWithUsingNormal skips welding and copies normals as given. Both assign methods clear
 * the lists and reset the three pools, so no pooled object may be used after they return.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

//Faces doesn't care about edges.
//But edges care about faces
//Edges only care about edges
//[Note] An edge is an object decorating faces
//[Note] An object can only have faces, or only edges, or faces+edges(with the same part)

public class PEModelFromList
{
    /// <summary>
    /// Cap checked on each vertex list before a triangle or edge is added. The counts are taken
    /// before welding, so a finished chunk may hold fewer vertices than this.
    /// </summary>
    protected const int MaxNumOfVertices = 60000;
    /// <summary>
    /// Triangles whose three corners all carry this code go to the plain face list, and any other
    /// code on any corner sends the triangle to the colored list. Edge vertices always get it.
    /// </summary>
    protected const int EmptyColorCode = 16;

    /// <summary>
    /// Packs the lists gathered so far into a new child model and attaches it to model through a
    /// PEPart. The assign methods called here empty the lists and reset the pools, so the caller
    /// can keep filling the same lists for the next chunk. Example: FileName "car" with
    /// dividedIndex 0 gives "car_divided_0".
    /// </summary>
    protected static void CreateDividedModel(
        PEModel model,
        int dividedIndex,
        List<Vertex> faceVertexList,
        List<Face> faceList,
        List<Vertex> colorVertexList,
        List<Face> colorFaceList,
        List<Vertex> edgeVertexList,
        List<Edge> edgeList,
        bool useNormal,
        bool hasUV)
    {
        PEModel dividedModel = new PEModel();
        dividedModel.FileName = model.FileName + "_divided_" + dividedIndex;
        dividedModel.ModelName = dividedModel.FileName;
        dividedModel.SourceType = PEModel.SourceTypeT.Divided;
        dividedModel.NeedCalculatingMarginUV = model.NeedCalculatingMarginUV;

        // useNormal picks the path that keeps per-vertex normals and ignores the color and edge
        // lists.
        if (useNormal)
        {
            AssignFacesWithUsingNormal(dividedModel, faceVertexList, faceList, hasUV);
        }
        else
        {
            AssignFacesAndEdges(
                dividedModel,
                faceVertexList, faceList,
                colorVertexList, colorFaceList,
                edgeVertexList, edgeList,
                hasUV);
        }

        PEPart filePart = new PEPart();
        filePart.Model = dividedModel;
        model.AddChild(filePart);
    }

    /// <summary>
    /// Welds the face, color and edge vertex lists in place, repoints every Face and Edge at the
    /// surviving vertices, then copies positions, UVs, color codes and index triples into the
    /// model's temp arrays. The sorts must run first: each weld pass only compares a vertex with
    /// the run of following entries that isEqual accepts, so near-equal vertices have to sit next
    /// to each other. Because the vertices come from the pool, the arrays are filled before the
    /// lists are cleared and the pools reset.
    /// </summary>
    protected static void AssignFacesAndEdges(
        PEModel model,
        List<Vertex> faceVertexList, List<Face> faceList,
        List<Vertex> colorVertexList, List<Face> colorFaceList,
        List<Vertex> edgeVertexList, List<Edge> edgeList,
        bool hasUV)
    {
        faceVertexList.Sort(delegate(Vertex x, Vertex y)
        {
            return x.compare(ref y, 0.001f);
        });
        colorVertexList.Sort(delegate(Vertex x, Vertex y)
        {
            return x.compare(ref y, 0.001f);
        });
        edgeVertexList.Sort(delegate(Vertex x, Vertex y)
        {
            return x.compare(ref y, 0.001f);
        });
        int i;

        Vertex v1 = null;
        Vector3 normal;
        bool isModified = false;
        int count = faceVertexList.Count;

        //First, merge near enough faceVertex.
        for (i = 0; i < count; i++)
        {
            v1 = faceVertexList[i];
            // A vertex emptied by an earlier merge has no references left and is skipped;
            // RemoveAll drops it below.
            if (v1.refVertexIndexList.Count == 0)
            {
                continue;
            }
            //Selecting vertices has modified.
            normal = v1.normal;
            isModified = false;
            for (int j = i + 1; j < count; j++)
            {
                // The list is sorted, so the first entry isEqual rejects ends the run of
                // candidates for v1.
                if (!faceVertexList[j].isEqual(ref v1, 0.001f))
                {
                    break;
                }
                if (faceVertexList[j].refVertexIndexList.Count == 0)
                {
                    continue;
                }
                // Only vertices whose normals lie within about 26.5 degrees merge, so corners on a
                // sharp fold stay separate. Example: (0,0,1) and (0,0.6,0.8) give 0.8 and stay
                // apart, while (0,0,1) and (0,0.4,0.917) give 0.917 and merge.
                if (Vector3.Dot(v1.normal, faceVertexList[j].normal) > 0.895f)
                {
                    normal += faceVertexList[j].normal;
                    // The two reference lists are parallel: entry n names a Face or Edge and the
                    // corner slot (0, 1 or 2) in it that points at this vertex. Moving both keeps
                    // them aligned, and clearing the source marks it for removal.
                    v1.refIMeshList.AddRange(faceVertexList[j].refIMeshList);
                    v1.refVertexIndexList.AddRange(faceVertexList[j].refVertexIndexList);
                    faceVertexList[j].refIMeshList.Clear();
                    faceVertexList[j].refVertexIndexList.Clear();
                    isModified = true;
                }
            }

            if (isModified)
            {
                // v1 keeps its own normal when nothing merged; otherwise it gets the normalized
                // sum, the average direction of the group.
                v1.normal = normal.normalized;
            }
        }
        //Remove unused vertices.
        faceVertexList.RemoveAll(delegate(Vertex item)
        {
            return item.refVertexIndexList.Count == 0;
        });
        count = faceVertexList.Count;
        //Update indexes to refer to the right vertex.
        for (i = 0; i < count; i++)
        {
            for (int j = 0; j < faceVertexList[i].refIMeshList.Count; j++)
            {
                // After RemoveAll a vertex's list position is its final index, so each referenced
                // Face or Edge has the recorded slot rewritten to i. Example: a vertex now at 7
                // with references (f1, 2) and (f5, 0) sets corner 2 of f1 and corner 0 of f5 to 7.
                faceVertexList[i].refIMeshList[j].ChangeVertexIndex(faceVertexList[i].refVertexIndexList[j], i);
            }
        }

        count = colorVertexList.Count;
        //Second, merge near enough colorVertex.
        for (i = 0; i < count; i++)
        {
            v1 = colorVertexList[i];
            if (v1.refVertexIndexList.Count == 0)
            {
                continue;
            }

            normal = v1.normal;
            isModified = false;
            for (int j = i + 1; j < count; j++)
            {
                if (!colorVertexList[j].isEqual(ref v1, 0.001f))
                {
                    break;
                }
                if (colorVertexList[j].refVertexIndexList.Count == 0)
                {
                    continue;
                }
                // Colored vertices at one spot but with different codes stay apart. Using continue
                // rather than break means a different code does not end the scan of the run.
                if (colorVertexList[j].colorCode != v1.colorCode)
                {
                    continue;
                }

                if (Vector3.Dot(v1.normal, colorVertexList[j].normal) > 0.895f)
                {
                    normal += colorVertexList[j].normal;
                    v1.refIMeshList.AddRange(colorVertexList[j].refIMeshList);
                    v1.refVertexIndexList.AddRange(colorVertexList[j].refVertexIndexList);
                    colorVertexList[j].refIMeshList.Clear();
                    colorVertexList[j].refVertexIndexList.Clear();
                    isModified = true;
                }
            }
            if (isModified)
            {
                v1.normal = normal.normalized;
            }
        }
        //Remove unused vertices.
        colorVertexList.RemoveAll(delegate(Vertex item)
        {
            return item.refVertexIndexList.Count == 0;
        });
        count = colorVertexList.Count;
        //Update indexes to refer to the right vertex.
        for (i = 0; i < count; i++)
        {
            for (int j = 0; j < colorVertexList[i].refIMeshList.Count; j++)
            {
                colorVertexList[i].refIMeshList[j].ChangeVertexIndex(colorVertexList[i].refVertexIndexList[j], i);
            }
        }

        count = edgeVertexList.Count;
        //Third, merge near enough edgeVertex.
        for (i = 0; i < count; i++)
        {
            v1 = edgeVertexList[i];
            if (v1.refVertexIndexList.Count == 0)
            {
                continue;
            }

            // Edge vertices merge on position alone, with no normal or color test.
            for (int j = i + 1; j < count; j++)
            {
                if (!edgeVertexList[j].isEqual(ref v1, 0.001f))
                {
                    break;
                }

                v1.refIMeshList.AddRange(edgeVertexList[j].refIMeshList);
                v1.refVertexIndexList.AddRange(edgeVertexList[j].refVertexIndexList);
                edgeVertexList[j].refIMeshList.Clear();
                edgeVertexList[j].refVertexIndexList.Clear();
                // Moves the outer scan to the end of the merged run. Example: equal vertices at 3,
                // 4 and 5 leave i at 4 after the last merge; the outer i++ gives 5, which is now
                // empty and skipped, so scanning resumes at 6.
                i = j - 1;
            }
        }
        //Remove unused vertices.
        edgeVertexList.RemoveAll(delegate(Vertex item)
        {
            return item.refVertexIndexList.Count == 0;
        });
        count = edgeVertexList.Count;
        //Update indexes to refer to the right vertex.
        for (i = 0; i < count; i++)
        {
            for (int j = 0; j < edgeVertexList[i].refIMeshList.Count; j++)
            {
                edgeVertexList[i].refIMeshList[j].ChangeVertexIndex(edgeVertexList[i].refVertexIndexList[j], i);
            }
        }

        // Arrays are only allocated when there are faces; with none, the model's face arrays are
        // not assigned here.
        if (faceList.Count > 0)
        {
            model.m_tempFaceVertexArray = new Vector3[faceVertexList.Count];
            model.m_tempFaceIndexArray = new int[faceList.Count * 3];
            // Back-face indices hold each triangle with its first and third corners swapped, which
            // reverses its winding. For example, face (4,9,2) is stored as 4,9,2 in front and
            // 2,9,4 in back.
            model.m_tempBackFaceIndexArray = new int[faceList.Count * 3];
            if (hasUV)
            {
                model.FaceUVArray = new Vector2[faceVertexList.Count];
            }
            count = faceVertexList.Count;
            for (i = 0; i < count; i++)
            {
                model.m_tempFaceVertexArray[i] = faceVertexList[i].v;
                if (hasUV)
                {
                    model.FaceUVArray[i] = faceVertexList[i].uv;
                }
            }
            count = faceList.Count;
            for (i = 0; i < count; i++)
            {
                model.m_tempFaceIndexArray[i * 3] = faceList[i].vertexIndexes[0];
                model.m_tempFaceIndexArray[i * 3 + 1] = faceList[i].vertexIndexes[1];
                model.m_tempFaceIndexArray[i * 3 + 2] = faceList[i].vertexIndexes[2];
                model.m_tempBackFaceIndexArray[i * 3] = faceList[i].vertexIndexes[2];
                model.m_tempBackFaceIndexArray[i * 3 + 1] = faceList[i].vertexIndexes[1];
                model.m_tempBackFaceIndexArray[i * 3 + 2] = faceList[i].vertexIndexes[0];
            }
        }
        if (colorFaceList.Count > 0)
        {
            model.m_tempColorVertexArray = new Vector3[colorVertexList.Count];
            model.m_tempColorCodeArray = new int[colorVertexList.Count];
            model.m_tempColorFaceIndexArray = new int[colorFaceList.Count * 3];
            model.m_tempColorBackFaceIndexArray = new int[colorFaceList.Count * 3];
            count = colorVertexList.Count;
            for (i = 0; i < count; i++)
            {
                model.m_tempColorVertexArray[i] = colorVertexList[i].v;
                model.m_tempColorCodeArray[i] = colorVertexList[i].colorCode;
            }
            count = colorFaceList.Count;
            for (i = 0; i < count; i++)
            {
                model.m_tempColorFaceIndexArray[i * 3] = colorFaceList[i].vertexIndexes[0];
                model.m_tempColorFaceIndexArray[i * 3 + 1] = colorFaceList[i].vertexIndexes[1];
                model.m_tempColorFaceIndexArray[i * 3 + 2] = colorFaceList[i].vertexIndexes[2];
                model.m_tempColorBackFaceIndexArray[i * 3] = colorFaceList[i].vertexIndexes[2];
                model.m_tempColorBackFaceIndexArray[i * 3 + 1] = colorFaceList[i].vertexIndexes[1];
                model.m_tempColorBackFaceIndexArray[i * 3 + 2] = colorFaceList[i].vertexIndexes[0];
            }
        }

        if (edgeList.Count > 0)
        {
            model.m_tempEdgeVertexArray = new Vector3[edgeVertexList.Count];
            model.m_tempEdgeIndexArray = new int[edgeList.Count * 2];
            count = edgeVertexList.Count;
            for (i = 0; i < count; i++)
            {
                model.m_tempEdgeVertexArray[i] = edgeVertexList[i].v;
            }
            count = edgeList.Count;
            for (i = 0; i < count; i++)
            {
                model.m_tempEdgeIndexArray[i * 2] = edgeList[i].vertexIndexes[0];
                model.m_tempEdgeIndexArray[i * 2 + 1] = edgeList[i].vertexIndexes[1];
            }
        }

        // Once the arrays exist the source references are nulled, and IsParsed marks the model as
        // built.
        model.SourceLDrawModel = null;
        model.SourceObjStrs = null;
        model.SourcePList = null;

        model.IsParsed = true;
        model.IsUVMapped = hasUV;

        // Clearing before the pool resets matters: after Reset, later GenerateVertex calls
        // reinitialize these same Vertex objects, so no list may still hold them.
        faceVertexList.Clear();
        faceList.Clear();
        colorVertexList.Clear();
        colorFaceList.Clear();
        edgeVertexList.Clear();
        edgeList.Clear();

        PEFacePool.Reset();
        PEVertexPool.Reset();
        PEEdgePool.Reset();
    }

    /// <summary>
    /// Copies vertices, their stored normals and optional UVs straight into the model's arrays with
    /// no welding, so each list position is already the final index that faceList refers to. It
    /// ignores colors and edges and, like the other assign method, empties both lists and resets
    /// the pools.
    /// </summary>
    protected static void AssignFacesWithUsingNormal(
        PEModel model,
        List<Vertex> faceVertexList, List<Face> faceList,
        bool hasUV)
    {
        if (faceList.Count > 0)
        {
            model.m_tempFaceVertexArray = new Vector3[faceVertexList.Count];
            model.m_tempFaceIndexArray = new int[faceList.Count * 3];
            model.m_tempFaceNormalArray = new Vector3[faceVertexList.Count];
            model.m_tempBackFaceIndexArray = new int[faceList.Count * 3];
            if (hasUV)
            {
                model.FaceUVArray = new Vector2[faceVertexList.Count];
                // Set only when hasUV is true. With hasUV false, IsUVMapped keeps its earlier
                // value, unlike the other assign method, which always writes it.
                model.IsUVMapped = true;
            }
            int count = faceVertexList.Count;
            for (int i = 0; i < count; i++)
            {
                model.m_tempFaceVertexArray[i] = faceVertexList[i].v;
                model.m_tempFaceNormalArray[i] = faceVertexList[i].normal;
                if (hasUV)
                {
                    model.FaceUVArray[i] = faceVertexList[i].uv;
                }
            }
            count = faceList.Count;
            for (int i = 0; i < count; i++)
            {
                model.m_tempFaceIndexArray[i * 3] = faceList[i].vertexIndexes[0];
                model.m_tempFaceIndexArray[i * 3 + 1] = faceList[i].vertexIndexes[1];
                model.m_tempFaceIndexArray[i * 3 + 2] = faceList[i].vertexIndexes[2];
                model.m_tempBackFaceIndexArray[i * 3] = faceList[i].vertexIndexes[2];
                model.m_tempBackFaceIndexArray[i * 3 + 1] = faceList[i].vertexIndexes[1];
                model.m_tempBackFaceIndexArray[i * 3 + 2] = faceList[i].vertexIndexes[0];
            }
        }

        model.SourceLDrawModel = null;
        model.SourceObjStrs = null;
        model.SourcePList = null;

        model.IsParsed = true;

        faceVertexList.Clear();
        faceList.Clear();

        PEFacePool.Reset();
        PEVertexPool.Reset();
        PEEdgePool.Reset();
    }

    /// <summary>
    /// Entry point for index-list input. It walks triangles and edges side by side, at most one of
    /// each per iteration, and builds a fresh pooled Vertex for every corner so that welding can
    /// later decide which corners to share. Before each addition it flushes the lists into a
    /// divided child if a list would pass the cap. A null faceUVList means no UVs; otherwise it and
    /// vertexColorCodeList need an entry for every index used in faceIndexList.
    /// </summary>
    public static void AssignFacesAndEdges(
        PEModel model,
        List<Vector3> faceVector3List, List<int> faceIndexList, List<int> vertexColorCodeList,
        List<Vector3> edgeVector3List, List<int> edgeIndexList,
        List<Vector2> faceUVList)
    {
        List<Vertex> faceVertexList = new List<Vertex>();
        List<Face> faceList = new List<Face>();
        List<Vertex> colorVertexList = new List<Vertex>();
        List<Face> colorFaceList = new List<Face>();
        List<Vertex> edgeVertexList = new List<Vertex>();
        List<Edge> edgeList = new List<Edge>();

        bool useNormal = false;
        bool hasUV = faceUVList != null;

        int dividedIndex = 0;

        // Example: 10 face indices and 5 edge indices give max(3, 2) = 3 iterations; trailing
        // indices that do not fill a whole triangle or edge are ignored.
        int maxLoopCount = Mathf.Max(faceIndexList.Count / 3, edgeIndexList.Count / 2);
        Vector3[] tempVector3Array;
        Vertex v1, v2, v3;
        Vector3 normal;
        int index;
        Face f1;
        Edge e1;
        for (int i = 0; i < maxLoopCount; i++)
        {
            bool needToParseModel = false;
            // Both face lists are tested because the triangle's destination is not known yet, and
            // a flush also empties the edge lists. The edge test only runs when the face test did
            // not fire.
            if (i * 3 + 2 < faceIndexList.Count && (faceVertexList.Count + 3 > MaxNumOfVertices || colorVertexList.Count + 3 > MaxNumOfVertices))
            {
                needToParseModel = true;
            }
            else if (i * 2 + 1 < edgeIndexList.Count && edgeVertexList.Count + 2 > MaxNumOfVertices)
            {
                needToParseModel = true;
            }

            if (needToParseModel)
            {
                CreateDividedModel(
                    model,
                    dividedIndex,
                    faceVertexList, faceList,
                    colorVertexList, colorFaceList,
                    edgeVertexList, edgeList,
                    useNormal, hasUV);
                dividedIndex++;
            }
            //Create triangle if there is such a face.
            if (i * 3 + 2 < faceIndexList.Count)
            {
                int i1 = faceIndexList[i * 3], i2 = faceIndexList[i * 3 + 1], i3 = faceIndexList[i * 3 + 2];
                // Every corner becomes its own Vertex even when two triangles share an index, so a
                // flush never leaves a Face pointing at a vertex in another chunk.
                tempVector3Array = new Vector3[3];
                tempVector3Array[0] = faceVector3List[i1];
                tempVector3Array[1] = faceVector3List[i2];
                tempVector3Array[2] = faceVector3List[i3];
                v1 = PEVertexPool.GenerateVertex(ref tempVector3Array[0], vertexColorCodeList[i1]);
                v2 = PEVertexPool.GenerateVertex(ref tempVector3Array[1], vertexColorCodeList[i2]);
                v3 = PEVertexPool.GenerateVertex(ref tempVector3Array[2], vertexColorCodeList[i3]);
                // All three corners take the flat triangle normal; smooth normals only arise
                // later, from welding with the 0.895 dot test.
                normal = Face.getNormal(ref tempVector3Array[0], ref tempVector3Array[1], ref tempVector3Array[2]);
                v1.normal = normal;
                v2.normal = normal;
                v3.normal = normal;
                if (hasUV)
                {
                    v1.uv = faceUVList[i1];
                    v2.uv = faceUVList[i2];
                    v3.uv = faceUVList[i3];
                }
                if (v1.colorCode == EmptyColorCode && v2.colorCode == EmptyColorCode && v3.colorCode == EmptyColorCode)
                {
                    index = faceVertexList.Count;
                    faceVertexList.Add(v1);
                    faceVertexList.Add(v2);
                    faceVertexList.Add(v3);
                    f1 = PEFacePool.GenerateFace(index, index + 1, index + 2);
                    faceList.Add(f1);
                }
                else
                {
                    index = colorVertexList.Count;
                    colorVertexList.Add(v1);
                    colorVertexList.Add(v2);
                    colorVertexList.Add(v3);
                    f1 = PEFacePool.GenerateFace(index, index + 1, index + 2);
                    colorFaceList.Add(f1);
                }
                // Registers slots 0, 1 and 2 of f1 so that the weld pass can rewrite this corner's
                // index later.
                v1.refIMeshList.Add(f1);
                v2.refIMeshList.Add(f1);
                v3.refIMeshList.Add(f1);
                v1.refVertexIndexList.Add(0);
                v2.refVertexIndexList.Add(1);
                v3.refVertexIndexList.Add(2);
            }
            //Create lines if there is such a edge.
            if (i * 2 + 1 < edgeIndexList.Count)
            {
                index = edgeVertexList.Count;
                tempVector3Array = new Vector3[2];
                tempVector3Array[0] = edgeVector3List[edgeIndexList[i * 2]];
                tempVector3Array[1] = edgeVector3List[edgeIndexList[i * 2 + 1]];

                // Edge corners get EmptyColorCode and are given no normal or UV here.
                v1 = PEVertexPool.GenerateVertex(ref tempVector3Array[0], EmptyColorCode);
                v2 = PEVertexPool.GenerateVertex(ref tempVector3Array[1], EmptyColorCode);
                edgeVertexList.Add(v1);
                edgeVertexList.Add(v2);
                e1 = PEEdgePool.GenerateEdge(index, index + 1);
                edgeList.Add(e1);
                v1.refIMeshList.Add(e1);
                v2.refIMeshList.Add(e1);
                v1.refVertexIndexList.Add(0);
                v2.refVertexIndexList.Add(1);
            }
        } // for maxLoopCount

        // Welds and writes whatever is left after the last flush into model itself. With a split
        // model, the parent holds the final chunk and its children hold the earlier ones.
        AssignFacesAndEdges(
            model,
            faceVertexList, faceList,
            colorVertexList, colorFaceList,
            edgeVertexList, edgeList,
            hasUV);
    }

}
