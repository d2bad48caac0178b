/*
 * Export helpers: one picks the matrix that places a model in the export frame, and the other
 * flattens a part tree into one mesh. The flattening walks parts depth first, multiplying
 * transforms down the tree. It appends face and color meshes to shared lists and re-bases triangle
 * indices. It can also fill a list giving each triangle index a UV slot, or -1.
 */
using System.Collections.Generic;
using UnityEngine;

public class ExporterOfPEFile
{
    public const int InvalidUVIndex = -1;
    /// <summary>
    /// A single selected part takes precedence, and its scale is ignored. Otherwise, unless
    /// preserveOrigin is set, X and Z move by -Center and Y moves down by the rounded top. For
    /// MaxPoint.y = 12.4, pos.y is -12.
    /// </summary>
    public static Matrix4x4 NormalizeMatrix(PEModel model, bool hasOneSelectedPart, bool preserveOrigin)
    {
        if (hasOneSelectedPart)
        {
            var part = model.ChildAt(0);
            var rotation = part.Rotation;
            return (Matrix4x4.TRS(part.Position, rotation, Vector3.one)).inverse;
        }
        if (preserveOrigin)
        {
            return Matrix4x4.identity;
        }

        // 归一化坐标系
        var center = model.Center;

        // 将Y坐标更新为当前模型最高位置
        var bounds = model.MaxPoint;
        var pos = -center;
        pos.y = -Mathf.Round(bounds.y);
        return Matrix4x4Util.SetPosition(Matrix4x4.identity, pos);
    }

    protected static void CollectVerticesAndFaces(PEPart part, List<Vector3> vertexList,
        List<int> indexList, List<Vector2> uvList, List<int> uvIndexList, Matrix4x4 ancestor, bool isInverted)
    {
        // isInverted is inherited from inverted ancestors and passed on. invertCull also flips for
        // a matrix that IsInverted reports, but applies to this part only and selects the
        // back-face meshes.
        var matrix = ancestor * part.TransformMatrix;

        if (part.IsInverted)
        {
            isInverted = !isInverted;
        }

        bool invertCull = isInverted;
        if (Matrix4x4Util.IsInverted(matrix))
        {
            invertCull = !invertCull;
        }

        // Pass 0 adds the face mesh and pass 1 the color mesh; a null mesh is skipped.
        for (int t = 0; t < 2; ++t)
        {
            Mesh mesh;

            if (t == 0)
            {
                if (invertCull)
                {
                    mesh = part.Model.MeshBackFace;
                }
                else
                {
                    mesh = part.Model.MeshFace;
                }
            }
            else
            {
                if (invertCull)
                {
                    mesh = part.Model.MeshColorBack;
                }
                else
                {
                    mesh = part.Model.MeshColor;
                }
            }

            if (mesh != null)
            {
                // 顶点索引偏移起始位置
                int vertexStart = vertexList.Count;
                // 面片索引偏移起始位置
                int indexStart = indexList.Count;

                vertexList.AddRange(mesh.vertices);
                indexList.AddRange(mesh.triangles);

                // 转换坐标
                int end = vertexList.Count;
                for (int i = vertexStart; i < end; ++i)
                {
                    vertexList[i] = matrix.MultiplyPoint3x4(vertexList[i]);
                }
                end = indexList.Count;
                for (int i = indexStart; i < end; ++i)
                {
                    // Indices become global: after 100 earlier vertices, index 3 becomes 103.
                    indexList[i] = indexList[i] + vertexStart;
                }

                if (uvList != null && uvIndexList != null)
                {
                    // A uv2 value with a negative component, or a vertex past the uv2 array, maps
                    // to InvalidUVIndex. One entry is added per mesh-local triangle index, so
                    // uvIndexList grows in step with indexList.
                    var uvs = mesh.uv2;
                    Dictionary<int, int> oldIndex2NewIndex = new Dictionary<int, int>();
                    var uvStart = 0;
                    if (uvs != null)
                    {
                        for (int i = 0; i < uvs.Length; ++i)
                        {
                            int? newIndex = null;
                            if (uvs[i].x >= 0 && uvs[i].y >= 0)
                            {
                                newIndex = uvList.Count;
                                uvList.Add(uvs[i]);
                            }
                            oldIndex2NewIndex.Add(i, newIndex != null ? (int)newIndex : InvalidUVIndex);
                        }
                        uvStart = uvs.Length;
                    }
                    end = vertexList.Count - vertexStart;
                    for (int i = uvStart; i < end; ++i)
                    {
                        oldIndex2NewIndex.Add(i, InvalidUVIndex);
                    }
                    foreach (int index in mesh.triangles)
                    {
                        uvIndexList.Add(oldIndex2NewIndex[index]);
                    }
                }
            }
        }

        //child
        foreach (var childPart in part.Model.ChildList)
        {
            // Children receive the accumulated matrix and isInverted, not invertCull.
            CollectVerticesAndFaces(childPart, vertexList, indexList, uvList, uvIndexList, matrix, isInverted);
        }
    }
}
