using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the set of mesh triangles one texture covers on a model, keyed by the offset of each
/// triangle's first index in the triangle array, with the normal stored per triangle.
/// </summary>
public class PETextureTrianglesInfo
{
    private PEModel m_model;
    private Matrix4x4 m_targetToTex;
    /// <summary>
    /// When true, every lookup reads the model's back-face mesh instead of its front mesh, so
    /// stored triangle offsets refer to that mesh.
    /// </summary>
    private bool m_isInverted;
    private Dictionary<int, Vector3> m_triangleToNormalDic;

    public bool IsInverted
    {
        get { return m_isInverted; }
    }

    public ICollection<int> TriangleIndices
    {
        get { return m_triangleToNormalDic.Keys; }
    }
    public Matrix4x4 TargetToTex
    {
        get { return m_targetToTex; }
    }

    public int Count
    {
        get { return m_triangleToNormalDic.Count; }
    }

    public PETextureTrianglesInfo(PEModel pModel, Matrix4x4 targetToTex, bool pIsInverted)
    {
        m_model = pModel;
        m_targetToTex = targetToTex;
        m_isInverted = pIsInverted;

        m_triangleToNormalDic = new Dictionary<int, Vector3>();
    }

    /// <summary>
    /// The triangle set is copied entry by entry, so later edits to either copy do not affect the
    /// other; only the model reference changes.
    /// </summary>
    public PETextureTrianglesInfo Copy(PEModel newModel)
    {
        PETextureTrianglesInfo newInfo = new PETextureTrianglesInfo(newModel, m_targetToTex, m_isInverted);
        foreach (KeyValuePair<int, Vector3> pair in m_triangleToNormalDic)
        {
            int index = pair.Key;
            Vector3 normal = pair.Value;
            newInfo.m_triangleToNormalDic.Add(index, normal);
        }
        return newInfo;
    }

    /// <summary>
    /// Multiplying on the right makes the matrix take points of the replacing model into the old
    /// model's space before the existing transform is applied.
    /// </summary>
    public void RebaseOntoReplacedModel(Matrix4x4 newModelToOldModel)
    {
        m_targetToTex *= newModelToOldModel;
    }

    /// <summary>
    /// Throws if the triangle offset is already present, so each triangle can be added only once.
    /// </summary>
    public void Add(int triangleIndex, Vector3 normal)
    {
        m_triangleToNormalDic.Add(triangleIndex, normal);
    }

    public bool IsTriangleContained(int triangleIndex)
    {
        return m_triangleToNormalDic.ContainsKey(triangleIndex);
    }

    public void CollectTriangleIndicesWithMinDot(Vector3 targetNormal, List<int> triangleList)
    {
        foreach (KeyValuePair<int, Vector3> pair in m_triangleToNormalDic)
        {
            int index = pair.Key;
            Vector3 normal = pair.Value;
            // The small negative margin also keeps triangles lying edge-on to the target normal,
            // where rounding can push the dot just below zero.
            float dot = Vector3.Dot(normal, targetNormal);
            if (dot > -0.001f)
            {
                triangleList.Add(index);
            }
        }
    }

    // Other の中に含まれる Triangle を削除する。
    public bool RemoveDuplicationOfOther(PETextureTrianglesInfo other)
    {
        bool ret = false;
        foreach (int index in m_triangleToNormalDic.Keys)
        {
            if (other.m_triangleToNormalDic.ContainsKey(index))
            {
                other.m_triangleToNormalDic.Remove(index);
                ret = true;
            }
        }
        return ret;
    }

    // Other の中に含まれる Triangle を削除する。
    // 削除する Triangle の中で、法線と TextNormal の dot が正の場合は移動リストにいれる
    public bool CollectAndRemoveDuplicationOfOther(PETextureTrianglesInfo other, Vector3 textureNormal, List<Vector3> vertexInTexList, List<int> indexList)
    {
        // Triangle offsets only match between infos that share a model, so with different models
        // nothing is removed and false is returned.
        if (m_model != other.m_model)
        {
            return false;
        }
        List<int> movedTriangleIndexList = new List<int>();
        Vector3 value;
        bool ret = false;
        foreach (int index in m_triangleToNormalDic.Keys)
        {
            if (other.m_triangleToNormalDic.TryGetValue(index, out value))
            {
                other.m_triangleToNormalDic.Remove(index);
                ret = true;
                float dot = Vector3.Dot(value, textureNormal);
                if (dot > -0.001f)
                {
                    movedTriangleIndexList.Add(index);
                }
            }
        }
        // Moved triangles are read from this info's mesh and transform, so they land in this
        // texture's space.
        if (movedTriangleIndexList.Count > 0)
        {
            CollectTriangles(vertexInTexList, indexList, movedTriangleIndexList);
            return true;
        }
        return ret;
    }

    /// <summary>
    /// Each key is an offset into the triangle array, so the three vertex indices sit at offset,
    /// offset + 1 and offset + 2.
    /// </summary>
    public void CollectVertexIndices(int[] triangles, HashSet<int> vertexIndexSet)
    {
        foreach (int index in m_triangleToNormalDic.Keys)
        {
            vertexIndexSet.Add(triangles[index]);
            vertexIndexSet.Add(triangles[index + 1]);
            vertexIndexSet.Add(triangles[index + 2]);
        }
    }

    public void CollectVertices(List<Vector3> vertexList)
    {
        Mesh mesh = m_isInverted ? m_model.MeshBackFace : m_model.Mesh;
        Vector3[] modelVertices = Vector3Util.CreateTransformedArray(mesh.vertices, m_targetToTex, -1f);
        int[] triangles = mesh.triangles;

        // The set drops vertices shared by several triangles, so each vertex is added once; the
        // output order follows the set's enumeration.
        HashSet<int> vertexIndexSet = new HashSet<int>();
        foreach (int index in m_triangleToNormalDic.Keys)
        {
            vertexIndexSet.Add(triangles[index]);
            vertexIndexSet.Add(triangles[index + 1]);
            vertexIndexSet.Add(triangles[index + 2]);
        }
        foreach (int index in vertexIndexSet)
        {
            vertexList.Add(modelVertices[index]);
        }
    }

    public void CollectTriangles(List<Vector3> vertexInTexList, List<int> indexList, IEnumerable<int> triangleList)
    {
        Mesh mesh = m_isInverted ? m_model.MeshBackFace : m_model.Mesh;
        Vector3[] modelVertices = Vector3Util.CreateTransformedArray(mesh.vertices, m_targetToTex, -1f);
        int[] triangles = mesh.triangles;

        // モデルの vertex index から テクスチャの vertex index への対応表
        Dictionary<int, int> vertexIndexDic = new Dictionary<int, int>();
        // テクスチャ用の vertex と indices を生成
        foreach (int index in triangleList)
        {
            int[] vertexIndices = new int[3] { triangles[index], triangles[index + 1], triangles[index + 2] };
            Vector3[] vertices = new Vector3[3] { modelVertices[vertexIndices[0]], modelVertices[vertexIndices[1]], modelVertices[vertexIndices[2]] };
            for (int i = 0; i < 3; ++i)
            {
                int newTriangle;
                if (!vertexIndexDic.TryGetValue(vertexIndices[i], out newTriangle))
                {
                    // The new index is the list length before the add, so indices stay valid when
                    // the list already holds vertices from earlier calls.
                    newTriangle = vertexInTexList.Count;
                    vertexInTexList.Add(vertices[i]);
                    vertexIndexDic.Add(vertexIndices[i], newTriangle);
                }
                indexList.Add(newTriangle);
            }
        }
    }

    /// <summary>
    /// Tests every triangle of the mesh and returns the first hit; the normal returned is the raw
    /// cross product, not normalised, and its length scales with triangle area.
    /// </summary>
    public static bool IsPointContained(Mesh mesh, Vector3 globalPoint, Matrix4x4 globalMatrix, out int triangleIndex, out Vector3 normal)
    {
        triangleIndex = -1;
        normal = Vector3.zero;
        Vector3[] vertices = Vector3Util.CreateTransformedArray(mesh.vertices, globalMatrix, -1f);
        int[] triangles = mesh.triangles;
        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3[] triVertices = new Vector3[3] { vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]] };
            if (IsInTriangles(globalPoint, triVertices))
            {
                triangleIndex = i;
                normal = Vector3.Cross(triVertices[1] - triVertices[0], triVertices[2] - triVertices[0]);
                return true;
            }
        }
        return false;
    }

    public bool IsPointContained(Vector3 globalPoint, Matrix4x4 globalMatrix, out int triangleIndex, out Vector3 normal)
    {
        triangleIndex = -1;
        normal = Vector3.zero;
        Mesh mesh = this.m_model.Mesh;
        if (m_isInverted)
        {
            mesh = this.m_model.MeshBackFace;
        }
        // The texture transform is applied first and the global matrix after it, matching the
        // order used when the triangles were collected.
        Vector3[] vertices = Vector3Util.CreateTransformedArray(mesh.vertices, globalMatrix * m_targetToTex, -1f);
        int[] triangles = mesh.triangles;

        foreach (KeyValuePair<int, Vector3> pair in m_triangleToNormalDic)
        {
            int i = pair.Key;
            Vector3 n = pair.Value;
            Vector3[] triVertices = new Vector3[3] { vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]] };
            if (IsInTriangles(globalPoint, triVertices))
            {
                triangleIndex = i;
                // Unlike the static overload, this returns the normal stored when the triangle was
                // added.
                normal = n;
                return true;
            }
        }
        return false;
    }

    private static bool IsInTriangles(Vector3 point, Vector3[] triangleVertices)
    {
        Vector3 e1 = triangleVertices[1] - triangleVertices[0];
        Vector3 e2 = triangleVertices[2] - triangleVertices[0];
        Vector3 normal = Vector3.Cross(e1, e2).normalized;
        Plane plane = new Plane(normal, triangleVertices[0]);
        // Points more than 0.1 units off the triangle's plane count as outside, so the test
        // tolerates small depth error from picking.
        if (Mathf.Abs(plane.GetDistanceToPoint(point)) > 0.1f)
        {
            return false;
        }
        Vector3 v = point - triangleVertices[0];
        float d00 = Vector3.Dot(e1, e1);
        float d01 = Vector3.Dot(e1, e2);
        float d02 = Vector3.Dot(e1, v);
        float d11 = Vector3.Dot(e2, e2);
        float d12 = Vector3.Dot(e2, v);

        // For a degenerate triangle the denominator is zero, giving an infinite or NaN inverse, so
        // u and v2 fail the range test and the point is not contained.
        float invDenom = 1f / (d00 * d11 - d01 * d01);
        float u = (d11 * d02 - d01 * d12) * invDenom;
        float v2 = (d00 * d12 - d01 * d02) * invDenom;
        // Points exactly on the edge opposite the first vertex are excluded, while points on the
        // other two edges count as inside.
        return u >= 0 && v2 >= 0 && (u + v2) < 1;
    }
}

/* TexCordinateConverter
 * 三角形内の 3D ポイント座標と UV 座標の相互変換機能を提供
 */
public class TexCordinateConverter
{
    private Vector3 m_posV1, m_posV2, m_posT0;
    private float m_posInverseDenominator, m_posV1V1, m_posV1V2, m_posV2V2;
    private Vector2 m_texV1, m_texV2, m_texT0;
    private float m_texInverseDenominator, m_texV1V1, m_texV1V2, m_texV2V2;

    /// <summary>
    /// Precomputes both triangles' edge vectors and dot products so each later conversion costs
    /// only two dot products.
    /// </summary>
    public static TexCordinateConverter Create(Mesh mesh, Vector2[] uvs, Matrix4x4 globalMatrix, int triangleIndex, int texWidth, int texHeight)
    {
        TexCordinateConverter converter = new TexCordinateConverter();

        int[] vertexIndices = new int[3] { mesh.triangles[triangleIndex], mesh.triangles[triangleIndex + 1], mesh.triangles[triangleIndex + 2] };

        converter.m_posT0 = globalMatrix.MultiplyPoint3x4(mesh.vertices[vertexIndices[0]]);
        Vector3 p1 = globalMatrix.MultiplyPoint3x4(mesh.vertices[vertexIndices[1]]);
        Vector3 p2 = globalMatrix.MultiplyPoint3x4(mesh.vertices[vertexIndices[2]]);

        converter.m_posV1 = p1 - converter.m_posT0;
        converter.m_posV2 = p2 - converter.m_posT0;
        converter.m_posV1V1 = converter.m_posV1.sqrMagnitude;
        converter.m_posV2V2 = converter.m_posV2.sqrMagnitude;
        converter.m_posV1V2 = Vector3.Dot(converter.m_posV1, converter.m_posV2);
        converter.m_posInverseDenominator = 1f / (converter.m_posV2V2 * converter.m_posV1V1 - converter.m_posV1V2 * converter.m_posV1V2);

        // UVs are scaled to pixels, so a UV of (0.5, 0.25) on a 512 by 256 texture becomes pixel
        // (256, 64).
        Vector2 textureSize = new Vector2(texWidth, texHeight);
        converter.m_texT0 = Vector2.Scale(textureSize, uvs[vertexIndices[0]]);
        Vector2 t1 = Vector2.Scale(textureSize, uvs[vertexIndices[1]]);
        Vector2 t2 = Vector2.Scale(textureSize, uvs[vertexIndices[2]]);
        converter.m_texV1 = t1 - converter.m_texT0;
        converter.m_texV2 = t2 - converter.m_texT0;
        converter.m_texV1V1 = converter.m_texV1.sqrMagnitude;
        converter.m_texV2V2 = converter.m_texV2.sqrMagnitude;
        converter.m_texV1V2 = Vector2.Dot(converter.m_texV1, converter.m_texV2);
        converter.m_texInverseDenominator = 1f / (converter.m_texV2V2 * converter.m_texV1V1 - converter.m_texV1V2 * converter.m_texV1V2);
        return converter;
    }

    public Vector2 GetTexFromPos(Vector3 pos)
    {
        // The barycentric weights are not clamped, so points outside the triangle extrapolate
        // linearly beyond it.
        Vector2 posBarycentric = GetPosBarycentric(pos);
        return m_texT0 + posBarycentric.x * m_texV1 + posBarycentric.y * m_texV2;
    }

    public Vector3 GetPosFromTex(float x, float y)
    {
        Vector2 texBarycentrix = GetTexBarycentrix(x, y);
        return m_posT0 + texBarycentrix.x * m_posV1 + texBarycentrix.y * m_posV2;
    }

    private Vector2 GetPosBarycentric(Vector3 point)
    {
        Vector3 v2 = point - m_posT0;
        Vector2 outVec = Vector2.zero;
        float d20 = Vector3.Dot(v2, m_posV1);
        float d21 = Vector3.Dot(v2, m_posV2);
        outVec.x = (m_posV2V2 * d20 - m_posV1V2 * d21) * m_posInverseDenominator;
        outVec.y = (m_posV1V1 * d21 - m_posV1V2 * d20) * m_posInverseDenominator;
        return outVec;
    }

    private Vector2 GetTexBarycentrix(float x, float y)
    {
        Vector2 v2 = new Vector2(x, y) - m_texT0;
        Vector2 outVec = Vector2.zero;
        float d20 = Vector2.Dot(v2, m_texV1);
        float d21 = Vector2.Dot(v2, m_texV2);
        outVec.x = (m_texV2V2 * d20 - m_texV1V2 * d21) * m_texInverseDenominator;
        outVec.y = (m_texV1V1 * d21 - m_texV1V2 * d20) * m_texInverseDenominator;
        return outVec;
    }
}
