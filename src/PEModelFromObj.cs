/*
 * Parses Wavefront OBJ text held in model.SourceObjStrs into a PEModel. ParseModel gathers
 * positions and normals (with y negated), UVs and faces, gives every face corner its own FaceData
 * entry, and triangulates each face into triples of FaceData positions. An mtllib line loads a
 * diffuse texture through AddTexture. If any corner names a normal, AssignFacesAndEdgesForObj
 * splits the faces into chunks under the vertex cap and keeps the file's normals; otherwise the
 * corners are flattened into lists for the inherited index-list path, which computes and welds
 * normals.
 */
using System;
using UnityEngine;
using System.IO;
using System.Collections.Generic;

//[Note] ModelFromObj always use normal
public class PEModelFromObj : PEModelFromList
{
    /// <summary>
    /// Describes one face corner: 0-based indices into the position, UV and normal lists (-1 when
    /// absent), plus where its face's triangles start in faceIndexList. Corners of the same face
    /// share startTriangleIndex.
    /// </summary>
    private class FaceData
    {
        public int tempVertexIndex;
        public int tempNormalIndex;
        public int tempUVIndex;
        public int startTriangleIndex;

        public FaceData(int pTempVertexIndex, int pTempUVIndex, int pTempNormalIndex, int pStartTriangleIndex)
        {
            this.tempVertexIndex = pTempVertexIndex;
            this.tempUVIndex = pTempUVIndex;
            this.tempNormalIndex = pTempNormalIndex;
            this.startTriangleIndex = pStartTriangleIndex;
        }
    }

    public static void ParseModel(PEModel model)
    {
        List<FaceData> faceDataList = new List<FaceData>();
        List<Vector3> tempFaceVector3List = new List<Vector3>();
        List<Vector3> tempFaceNormalList = new List<Vector3>();
        List<Vector2> tempFaceUVList = new List<Vector2>();
        List<int> faceIndexList = new List<int>();
        List<Vector3> faceDataVector3List = new List<Vector3>();
        bool hasNormal = false;
        bool hasUV = false;

        foreach (string strLine in model.SourceObjStrs)
        {
            // Lowercasing makes keywords match in any case; the splits below drop empty entries,
            // so extra spaces do not matter.
            string currentLine = strLine.Replace("  ", " ").ToLower();

            if (currentLine.StartsWith("v ") || currentLine.StartsWith("vn "))
            {
                string[] tempStrs = currentLine.Trim().Split((new char[] { ' ' }), StringSplitOptions.RemoveEmptyEntries);
                if (tempStrs.Length >= 4)
                {
                    Vector3 v;
                    v.x = float.Parse(tempStrs[1]);
                    // y is negated for positions and normals alike, so both stay in the same
                    // mirrored space.
                    v.y = -float.Parse(tempStrs[2]);
                    v.z = float.Parse(tempStrs[3]);
                    if(tempStrs[0] == "vn")
                        tempFaceNormalList.Add(v);
                    else
                        tempFaceVector3List.Add(v);
                }
            }
            else if (currentLine.StartsWith("vt "))
            {
                string[] tempStrs = currentLine.Trim().Split((new char[] { ' ' }), StringSplitOptions.RemoveEmptyEntries);
                if (tempStrs.Length >= 3)
                {
                    Vector2 uv;
                    uv.x = float.Parse(tempStrs[1]);
                    uv.y = float.Parse(tempStrs[2]);
                    tempFaceUVList.Add(uv);
                }
            }
            else if (currentLine.StartsWith("f "))
            {
                string[] tempStrs = currentLine.Trim().Split((new char[] { ' ' }), StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than three corners are ignored.
                if (tempStrs.Length >= 4)
                {
                    int cornerCount = tempStrs.Length - 1;
                    int[] tempVector3Indexes = new int[cornerCount];
                    bool hasParseError = false;
                    for (int i = 0; i < cornerCount; i++)
                    {
                        int tempVIndex, tempUVIndex, tempNormalIndex;
                        if (!ParseFaceIndex(tempStrs[i + 1], out tempVIndex, out tempUVIndex, out tempNormalIndex))
                        {
                            hasParseError = true;
                            break;
                        }
                        // ParseFaceIndex has already subtracted 1, so an OBJ relative index -1
                        // arrives as -2, and adding Count + 1 turns it into an absolute index.
                        // Example: with 8 positions read so far, "-1" becomes -2 + 9 = 7, the
                        // latest one. A value of -1 means absent and is left alone.
                        if (tempVIndex < -1)
                        {
                            tempVIndex += tempFaceVector3List.Count + 1;
                        }
                        if (tempUVIndex < -1)
                        {
                            tempUVIndex += tempFaceUVList.Count + 1;
                        }
                        if (tempNormalIndex < -1)
                        {
                            tempNormalIndex += tempFaceNormalList.Count + 1;
                        }
                        // The face is recorded by FaceData positions, not position indices, so
                        // each corner can carry its own UV and normal. faceDataVector3List stays
                        // parallel to faceDataList for triangulation.
                        tempVector3Indexes[i] = faceDataList.Count;
                        faceDataList.Add(new FaceData(tempVIndex, tempUVIndex, tempNormalIndex, faceIndexList.Count));
                        faceDataVector3List.Add(tempFaceVector3List[tempVIndex]);
                        if (tempUVIndex >= 0)
                        {
                            hasUV = true;
                        }
                        if (tempNormalIndex >= 0)
                        {
                            hasNormal = true;
                        }
                    }
                    if (!hasParseError)
                    {
                        // Triangulated in the face's plane, so a concave face is covered right.
                        AssignFaceIndex(faceIndexList, faceDataVector3List, tempVector3Indexes);
                    }
                }
            }
            else if (currentLine.StartsWith("mtllib "))
            {
                AddTexture(model, currentLine);
                model.NeedCalculatingMarginUV = true;
            }
        }

        // One corner with a normal is enough to send the whole file down the normal-keeping path.
        if (hasNormal)
        {
            AssignFacesAndEdgesForObj(
                model,
                faceDataList,
                tempFaceVector3List,
                tempFaceUVList,
                tempFaceNormalList,
                faceIndexList);
            return;
        }

        // Without normals, each corner becomes one list entry and its FaceData position doubles as
        // its index, so faceIndexList can be passed on unchanged.
        List<Vector3> faceVector3List = new List<Vector3>(faceDataList.Count);
        List<Vector2> faceUVList = null;
        if (hasUV)
        {
            faceUVList = new List<Vector2>(faceDataList.Count);
        }
        List<int> vertexColorCodeList = new List<int>(faceDataList.Count);
        for (int i = 0; i < faceDataList.Count; i++)
        {
            faceVector3List.Add(tempFaceVector3List[faceDataList[i].tempVertexIndex]);
            vertexColorCodeList.Add(EmptyColorCode);
            if (hasUV)
            {
                if (faceDataList[i].tempUVIndex < 0)
                {
                    // Corners without a UV get BLPartEditor.InvalidUV so that the UV list stays as
                    // long as the position list.
                    faceUVList.Add(BLPartEditor.InvalidUV);
                }
                else
                {
                    faceUVList.Add(tempFaceUVList[faceDataList[i].tempUVIndex]);
                }
            }
        } // for faceDataList

        // OBJ input yields no edges here, so the edge lists stay empty.
        List<Vector3> edgeVector3List = new List<Vector3>();
        List<int> edgeIndexList = new List<int>();

        AssignFacesAndEdges(model,
                            faceVector3List, faceIndexList, vertexColorCodeList,
                            edgeVector3List, edgeIndexList, faceUVList);
    }

    /// <summary>
    /// Copies corners face by face into faceVertexList, keeping the file's normals and UVs, and
    /// builds Faces from the triangle triples. A face is never split across chunks: if its corners
    /// would pass the cap, the current lists are flushed into a divided child first. No welding
    /// happens here, and indices are shifted from global FaceData positions to chunk-local
    /// positions.
    /// </summary>
    private static void AssignFacesAndEdgesForObj(
        PEModel model,
        List<FaceData> faceDataList,
        List<Vector3> tempFaceVector3List,
        List<Vector2> tempFaceUVList,
        List<Vector3> tempFaceNormalList,
        List<int> faceIndexList)
    {
        List<Vertex> faceVertexList = new List<Vertex>();
        List<Face> faceList = new List<Face>();
        List<Vertex> colorVertexList = new List<Vertex>();
        List<Face> colorFaceList = new List<Face>();
        List<Vertex> edgeVertexList = new List<Vertex>();
        List<Edge> edgeList = new List<Edge>();

        bool useNormal = true;
        bool hasUV = false;

        int dividedIndex = 0;
        for (int i = 0; i < faceDataList.Count; )
        {
            int k = faceDataList[i].startTriangleIndex;
            int j = i + 1;
            // Corners sharing startTriangleIndex form one face. A face whose corners failed to
            // parse added no triangles, so its corners share the next face's start and join that
            // group.
            for (; j < faceDataList.Count; j++)
            {
                if (faceDataList[j].startTriangleIndex != k)
                {
                    break;
                }
            }
            int triangleNum = (j - i);

            if (faceVertexList.Count + triangleNum > MaxNumOfVertices)
            {
                CreateDividedModel(
                    model,
                    dividedIndex,
                    faceVertexList, faceList,
                    colorVertexList, colorFaceList,
                    edgeVertexList, edgeList,
                    useNormal, hasUV);
                // hasUV is tracked per chunk, so it starts false again after a flush.
                hasUV = false;
                dividedIndex++;
            }

            // Maps a global FaceData position to its place in the current chunk. Example: a flush
            // at i = 60010 leaves the list empty, so adjustIndex is 60010 and position 60012
            // becomes local index 2.
            int adjustIndex = i - faceVertexList.Count;
            for (int l = i; l < j; l++)
            {
                FaceData fd = faceDataList[l];
                Vector3 tempVertex = tempFaceVector3List[fd.tempVertexIndex];
                Vertex v = PEVertexPool.GenerateVertex(ref tempVertex, EmptyColorCode);
                if (fd.tempNormalIndex >= 0)
                {
                    v.normal = tempFaceNormalList[fd.tempNormalIndex];
                }
                if (fd.tempUVIndex >= 0)
                {
                    v.uv = tempFaceUVList[fd.tempUVIndex];
                    hasUV = true;
                }

                faceVertexList.Add(v);
            }

            // This face's triangles run from its own start to the next face's start, or to the end
            // of faceIndexList for the last face.
            int maxTriangleIndex = faceIndexList.Count;
            if (j < faceDataList.Count)
                maxTriangleIndex = faceDataList[j].startTriangleIndex;

            for (int l = k; l < maxTriangleIndex; l += 3)
            {
                int i1 = faceIndexList[l] - adjustIndex, i2 = faceIndexList[l + 1] - adjustIndex, i3 = faceIndexList[l + 2] - adjustIndex;
                Face f1 = PEFacePool.GenerateFace(i1, i2, i3);
                faceVertexList[i1].refIMeshList.Add(f1);
                faceVertexList[i1].refVertexIndexList.Add(0);
                faceVertexList[i2].refIMeshList.Add(f1);
                faceVertexList[i2].refVertexIndexList.Add(1);
                faceVertexList[i3].refIMeshList.Add(f1);
                faceVertexList[i3].refVertexIndexList.Add(2);

                faceList.Add(f1);
            }
            i = j;
        }
        // Whatever remains after the last flush goes into model itself.
        AssignFacesWithUsingNormal(model, faceVertexList, faceList, hasUV);
    }

    //caution! fileIndex_1based > 0
    private static bool ParseFaceIndex(
        string strValue,
        out int vertexIndex,
        out int uvIndex,
        out int normalIndex)
    {
        // Each index stays -1 when its part is missing or empty; for example, "5//2" gives 4, -1
        // and 1.
        vertexIndex = -1;
        uvIndex = -1;
        normalIndex = -1;
        
        // Backslashes are accepted as separators too.
        strValue = strValue.Replace('\\', '/');
        string[] temp1 = strValue.Split('/');
        if (temp1.Length < 1)
        {
            return false;
        }
        if (!int.TryParse(temp1[0], out vertexIndex))
        {
            vertexIndex = -1;
            return false;
        }
        // OBJ indices are 1-based, so this makes them 0-based; negative relative indices are
        // resolved by the caller.
        vertexIndex--;

        if (temp1.Length < 2)
        {
            return true;
        }
        if (!int.TryParse(temp1[1], out uvIndex))
        {
            uvIndex = -1;
        }
        else
        {
            uvIndex--;
        }

        if (temp1.Length < 3)
        {
            return true;
        }
        if (!int.TryParse(temp1[2], out normalIndex))
        {
            normalIndex = -1;
            return true;
        }
        normalIndex--;

        return true;
    }

    /// <summary>
    /// Appends the triangles of one face to faceIndexList as index triples. The corner order is
    /// reversed first, which flips the winding to match the y negation applied to positions.
    /// Triangles, and faces with any index outside faceVector3List, are fan-split; larger valid
    /// faces go to PolygonToTriangles. Example: corners 0,1,2,3 reverse to 3,2,1,0 and fan into
    /// (3,2,1) and (3,1,0).
    /// </summary>
    private static void AssignFaceIndex(
        List<int> faceIndexList,
        List<Vector3> faceVector3List,
        int[] newFaceIndices)
    {
        int newNum = newFaceIndices.Length;
        if (newNum < 3)
        {
            return;
        }
        bool hasError = (newNum < 4);
        if (!hasError)
        {
            for (int j = 0; j < newNum; j++)
            {
                if (newFaceIndices[j] >= faceVector3List.Count)
                {
                    hasError = true;
                    break;
                }
            }
        }

        int[] tempFaceIndices = new int[newNum];
        for (int j = 0; j < newNum; j++)
        {
            tempFaceIndices[j] = newFaceIndices[newNum - 1 - j];
        }
        newFaceIndices = tempFaceIndices;

        if (hasError)
        {
            for (int j = 1; j < newNum - 1; j++)
            {
                faceIndexList.Add(newFaceIndices[0]);
                faceIndexList.Add(newFaceIndices[j]);
                faceIndexList.Add(newFaceIndices[j + 1]);
            }
            return;
        }
        PolygonToTriangles ptt = new PolygonToTriangles(faceVector3List, newFaceIndices);
        int[] triangle = null;
        while (ptt.HasTriangle())
        {
            triangle = ptt.PopTriangle();
            faceIndexList.Add(triangle[0]);
            faceIndexList.Add(triangle[1]);
            faceIndexList.Add(triangle[2]);
        }
    }

    /// <summary>
    /// Loads the texture named by the first map_Kd line of the material file given on an mtllib
    /// line and sets it as the model's atlas. Both the material file and the texture path are
    /// resolved against the library's current path, and are skipped without error if missing or if
    /// they resolve outside that folder.
    /// </summary>
    private static void AddTexture(PEModel model, string currentLine)
    {
        string[] temp1 = currentLine.Trim().Split((new char[] { ' ' }), StringSplitOptions.RemoveEmptyEntries);
        if (temp1.Length < 2)
        {
            return;
        }

        string basePath = PEModelLibrary.Instance.GetCurrentPath();
        string filename = basePath + temp1[1];

        if (!IsUnderFolder(basePath, filename) || !File.Exists(filename))
        {
            return;
        }
        string[] materialStrings = File.ReadAllLines(filename);

        string texPath = null;
        foreach (string m_materialLine in materialStrings)
        {
            if (m_materialLine.StartsWith("map_Kd "))
            {
                string[] temp2 = m_materialLine.Trim().Split((new char[] { ' ' }), StringSplitOptions.RemoveEmptyEntries);
                if (temp2.Length >= 2)
                {
                    texPath = temp2[1];
                    break;
                }
                
            }
        }
        if (string.IsNullOrEmpty(texPath))
        {
            return;
        }

        string texFileName = basePath + texPath;

        if (!IsUnderFolder(basePath, texFileName) || !File.Exists(texFileName))
        {
            return;
        }
        PETexture texture = PETexture.CreateWithPath(texFileName);
        model.Atlas = PETextureAtlas.CreateWithTex(texture, true);
    }

    private static bool IsUnderFolder(string basePath, string fileName)
    {
        try
        {
            // Appending "_" makes GetDirectoryName return basePath itself when it ends with a
            // separator; for example, "/lib/" gives "/lib". GetFullPath resolves ".." segments, so
            // "/lib/../x" is compared as "/x" and fails.
            string root = Path.GetDirectoryName(Path.GetFullPath(basePath + "_"));
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops "/lib" from matching a sibling such as
                // "/library/x".
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(fileName).StartsWith(root, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
