using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary> 
///  The PEModelTexture is image part in Part Editor
/// </summary>
public class PEModelTexture : PEModel
{
    /// <summary>   Full pathname of the file.   </summary>
    private string m_path;
    /// <summary>   The texture.   </summary>
    private PETexture m_tex;
    /// <summary>   The top points.   </summary>
    private Vector3[] m_topPoints;

    /// <summary>   Gets the texture.   </summary>
    /// <value> The texture.   </value>
    public PETexture Tex { get { return m_tex; } }
    /// <summary>   Gets the top points.   </summary>
    /// <value> The top points.   </value>
    public Vector3[] TopPoints
    {
        get
        {
            if (m_topPoints == null)
                m_topPoints = CreateTopPoints();
            return m_topPoints;
        }
    }
    /// <summary>   Constructor.   </summary>
    private PEModelTexture()
    {
        Init();
    }
    /// <summary>   Initialises this object.   </summary>
    private void Init()
    {
        m_sourceType = SourceTypeT.PNG;
        m_modelType = ModelTypeT.Texture;
        IsParsed = false;
        IsMeshReady = false;
    }
    /// <summary>   Constructor.   </summary>
    /// <param name="path"> Full pathname of the file.   </param>
    public PEModelTexture(string path)
    {
        Init();
        m_path = path;
    }
    /// <summary>   Creates a texture model from the given model.   </summary>
    /// <param name="model">    The model.   </param>
    /// <returns>   null if it fails, else.   </returns>
    public static PEModelTexture Create(PEModel model)
    {
        if (model.ModelType != ModelTypeT.Texture)
            return null;
        PEModelTexture tex = new PEModelTexture(model.FileName);
        tex.FileName = model.FileName;
        tex.Parse();
        tex.m_tex = model.Atlas.GetFirstTex();
        tex.m_tex.PrepareTexture();
        tex.m_atlas = model.Atlas;
        tex.CreateMeshWithLoadedTexture();
        return tex;
    }
    /// <summary>   Gets a value indicating whether this object can part make texture.   </summary>
    /// <param name="texturePart">  The texture part.   </param>
    /// <param name="height">   [out] The height.   </param>
    /// <returns>   true if it succeeds, false if it fails.   </returns>
    public static bool CanPartMakeTexture(PEPart texturePart, out float height)
    {
        // This measures the distance from just below the decal's top corners upward to the nearest
        // body. A decal can be projected only when something lies within 3 units above it.
        PEModelTexture model = texturePart.Model as PEModelTexture;
        height = float.PositiveInfinity;
        if (model == null || texturePart.Drawable == null)
            return false;
        bool oldIgnore = texturePart.Drawable.GetIgnoreRayCast();
        // The decal's own collider is ignored during the casts so that rays do not hit the decal
        // itself. The old setting is restored afterwards.
        texturePart.Drawable.SetIgnoreRayCast(true, true);
        Vector3[] points = model.TopPoints;
        // Model X is called "forward" and model Z "right". Each ray start is pulled in by eps
        // along both, so corner rays start just inside the edges.
        Vector3 forward = texturePart.GlobalTransformMatrix.MultiplyVector(Vector3.right).normalized;
        Vector3 right = texturePart.GlobalTransformMatrix.MultiplyVector(Vector3.forward).normalized;
        Vector3 up = texturePart.GlobalTransformMatrix.MultiplyVector(Vector3.up).normalized;
        float eps = 0.1f;
        foreach (Vector3 p in points)
        {
            Vector3 point = texturePart.GlobalTransformMatrix.MultiplyPoint3x4(p) - eps * up;
            if (p.x == model.MaxPoint.x)
                point -= forward * eps;
            else if (p.x == model.MinPoint.x)
                point += forward * eps;
            if (p.z == model.MaxPoint.z)
                point -= right * eps;
            else if (p.z == model.MinPoint.z)
                point += right * eps;
            RaycastHit hit;
            if (Physics.Raycast(new Ray(point, up), out hit,
                float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody)
                && height > hit.distance)
                height = hit.distance;
        }
        texturePart.Drawable.SetIgnoreRayCast(oldIgnore, true);
        if (height < 3)
        {
            // The height is clamped to at least 2. For example, a hit at 0.5 becomes 2, and a hit
            // at 2.7 stays 2.7.
            height = Mathf.Max(height, 2.0f);
            return true;
        }
        return false;
    }
    /// <summary>   Gets a matrix for project texture.   </summary>
    /// <param name="texturePart">  The texture part.   </param>
    /// <returns>   The matrix for project texture.   </returns>
    public static Matrix4x4 GetMatrixForProjectTexture(PEPart texturePart)
    {
        Matrix4x4 m = texturePart.GlobalTransformMatrix;
        PEModelTexture model = texturePart.Model as PEModelTexture;
        float height;
        if (!CanPartMakeTexture(texturePart, out height))
            return m;
        // The decal is stretched in Y to reach the found height, then shifted so its bottom face
        // (MinPoint) stays where it was. For example, with Size.y 0.1 and height 2, the Y scale
        // becomes 20.
        if (height > model.Size.y)
        {
            Vector3 bottomPoint = m.MultiplyPoint3x4(model.MinPoint);
            Vector3 scale = texturePart.GlobalScale;
            scale.y = height / model.Size.y;
            Matrix4x4 m1 = Matrix4x4.TRS(texturePart.GlobalPosition, texturePart.GlobalRotation, scale);
            Vector3 newBottomPoint = m1.MultiplyPoint3x4(model.MinPoint);
            Vector3 delta = bottomPoint - newBottomPoint;
            m1 = Matrix4x4.TRS(texturePart.GlobalPosition + delta, texturePart.GlobalRotation, scale);
            m = m1;
        }
        return m;
    }
    /// <summary>   Copies the given replacing child dictionary.   </summary>
    /// <param name="replacingChildDic">    (Optional) A dictionary of replacing childs.   </param>
    /// <returns>   A PEModel.   </returns>
    public override PEModel Copy(Dictionary<PEPart, PEPart> replacingChildDic = null)
    {
        // The copy shares the same PETexture instance but rebuilds its own bounds vertices.
        PEModelTexture model = new PEModelTexture();
        CopyToOther(model, replacingChildDic);
        model.m_path = m_path;
        model.m_tex = m_tex;
        model.m_cachedMinPoint = m_cachedMinPoint;
        model.m_cachedMaxPoint = m_cachedMaxPoint;
        model.SetMeshMinMaxPoint(m_meshMinPoint, m_meshMaxPoint);
        model.m_cachedBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_cachedMinPoint, m_cachedMaxPoint);
        model.m_cachedAllVertices = model.m_cachedBoundsVertices;
        return model;
    }
    /// <summary>   Query if this object can be scaled in axis.   </summary>
    /// <param name="axis"> The axis.   </param>
    /// <param name="forFreeScale"> true to for free scale.   </param>
    /// <returns>   true if it succeeds, false if it fails.   </returns>
    public override bool CanBeScaledInAxis(int axis, bool forFreeScale)
    {
        // Y is the decal's thickness, so only X and Z may be scaled.
        return axis != 1; //Do not Scale thickness.
    }
    /// <summary>   Loads a texture.   </summary>
    private void LoadTexture()
    {
        if (!File.Exists(m_path))
            return;
        m_tex = PETexture.CreateWithPath(m_path);
        m_tex.PrepareTexture();
        m_atlas = PETextureAtlas.CreateWithTex(m_tex, false);
        m_atlas.IsTransparentMaterial = true;
        // PrepareTexture is called both before and after the atlas is created.
        m_tex.PrepareTexture();
    }
    /// <summary>   Creates a texture mesh.   </summary>
    /// <param name="globalMatrix"> The global matrix.   </param>
    /// <returns>   The new texture mesh.   </returns>
    public Mesh CreateTextureMesh(Matrix4x4 globalMatrix)
    {
        int vertexCount = 4;
        int indexCount = 6;
        Vector3[] verticesTmp = new Vector3[vertexCount];
        Vector2[] uvTmp = new Vector2[vertexCount];
        int[] indexArrayTmp = new int[indexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            // m_meshFace is indexed for four vertices and six indices only, which are the top-quad
            // entries written first in CreateMeshWithLoadedTexture. The side faces are left out.
            verticesTmp[i] = globalMatrix.MultiplyPoint3x4(m_meshFace.vertices[i]);
            uvTmp[i] = m_faceUVArray[i];
        }
        for (int i = 0; i < indexCount; i++)
            indexArrayTmp[i] = m_meshFace.triangles[i];
        Mesh mesh = new Mesh();
        mesh.vertices = verticesTmp;
        mesh.triangles = indexArrayTmp;
        // The texture coordinates go to uv2, the same channel that Flip and
        // CreateMeshWithLoadedTexture write.
        mesh.uv2 = uvTmp;
        mesh.RecalculateNormals();
        return mesh;
    }
    /// <summary>   Creates the meshes with the loaded texture.   </summary>
    private void CreateMeshWithLoadedTexture()
    {
        float minSize = 20.0f;
        Vector3 size = Extenstions.UnitValue(GridType.Medium);
        // One world unit covers 16 pixels, and the thickness is fixed at 0.1. For example, a
        // 256x128 image gives 16x8, which is below the 20 minimum, so it is scaled to 40x20 with
        // its aspect ratio kept.
        size.x = m_tex.Texture.width / 16.0f;
        size.z = m_tex.Texture.height / 16.0f;
        size.y = 0.1f;
        if (size.x < minSize || size.z < minSize)
        {
            if (m_tex.Texture.width < m_tex.Texture.height)
            {
                size.x = minSize;
                // This is integer math before the assignment: the product of height and width is
                // divided by the int width. For example, 20 * 100 / 30 gives 66.66 because size.x
                // is a float, so the multiplication happens in float.
                size.z = size.x * m_tex.Texture.height / m_tex.Texture.width;
            }
            else
            {
                size.z = minSize;
                size.x = size.z * m_tex.Texture.width / (float)m_tex.Texture.height;
            }
        }
        Vector3 minPoint = -0.5f * size;
        Vector3 maxPoint = 0.5f * size;
        List<Vector3> m_faceVertices = new List<Vector3>();
        List<Vector2> m_tempFaceUV = new List<Vector2>();
        List<int> m_faceTriangles = new List<int>();
        m_faceVertices.Add(new Vector3(minPoint.x, minPoint.y, minPoint.z));
        m_faceVertices.Add(new Vector3(minPoint.x, minPoint.y, maxPoint.z));
        m_faceVertices.Add(new Vector3(maxPoint.x, minPoint.y, maxPoint.z));
        m_faceVertices.Add(new Vector3(maxPoint.x, minPoint.y, minPoint.z));
        // The texture's min/max must be set before GetUV so that UVs map the quad's extent onto
        // the image.
        m_tex.SetPointMinMax(minPoint, maxPoint);        
        m_tempFaceUV.Add(m_tex.GetUV(m_faceVertices[0]));
        m_tempFaceUV.Add(m_tex.GetUV(m_faceVertices[1]));
        m_tempFaceUV.Add(m_tex.GetUV(m_faceVertices[2]));
        m_tempFaceUV.Add(m_tex.GetUV(m_faceVertices[3]));
        m_faceTriangles.Add(0);
        m_faceTriangles.Add(2);
        m_faceTriangles.Add(1);
        m_faceTriangles.Add(0);
        m_faceTriangles.Add(3);
        m_faceTriangles.Add(2);
        // The eight side-box vertices carry UV (-1, -1), outside the 0 to 1 range. This keeps the
        // image on the quad only.
        int offset = m_faceVertices.Count;
        m_faceVertices.Add(new Vector3(minPoint.x, minPoint.y, minPoint.z));
        m_faceVertices.Add(new Vector3(minPoint.x, minPoint.y, maxPoint.z));
        m_faceVertices.Add(new Vector3(minPoint.x, maxPoint.y, minPoint.z));
        m_faceVertices.Add(new Vector3(minPoint.x, maxPoint.y, maxPoint.z));
        m_faceVertices.Add(new Vector3(maxPoint.x, minPoint.y, minPoint.z));
        m_faceVertices.Add(new Vector3(maxPoint.x, minPoint.y, maxPoint.z));
        m_faceVertices.Add(new Vector3(maxPoint.x, maxPoint.y, minPoint.z));
        m_faceVertices.Add(new Vector3(maxPoint.x, maxPoint.y, maxPoint.z));
        int sideVertexCount = m_faceVertices.Count - offset;
        for (int i = 0; i < sideVertexCount; i++)
            m_tempFaceUV.Add(new Vector2(-1.0f, -1.0f));
        m_faceTriangles.Add(offset + 0);
        m_faceTriangles.Add(offset + 1);
        m_faceTriangles.Add(offset + 2);
        m_faceTriangles.Add(offset + 1);
        m_faceTriangles.Add(offset + 3);
        m_faceTriangles.Add(offset + 2);
        m_faceTriangles.Add(offset + 0);
        m_faceTriangles.Add(offset + 2);
        m_faceTriangles.Add(offset + 4);
        m_faceTriangles.Add(offset + 2);
        m_faceTriangles.Add(offset + 6);
        m_faceTriangles.Add(offset + 4);
        m_faceTriangles.Add(offset + 1);
        m_faceTriangles.Add(offset + 5);
        m_faceTriangles.Add(offset + 3);
        m_faceTriangles.Add(offset + 3);
        m_faceTriangles.Add(offset + 5);
        m_faceTriangles.Add(offset + 7);
        m_faceTriangles.Add(offset + 4);
        m_faceTriangles.Add(offset + 6);
        m_faceTriangles.Add(offset + 5);
        m_faceTriangles.Add(offset + 5);
        m_faceTriangles.Add(offset + 6);
        m_faceTriangles.Add(offset + 7);
        m_meshMinPoint = minPoint;
        m_meshMaxPoint = maxPoint;
        m_cachedMinPoint = minPoint;
        m_cachedMaxPoint = maxPoint;
        m_cachedBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_cachedMinPoint, m_cachedMaxPoint);
        m_cachedAllVertices = m_cachedBoundsVertices;
        m_meshBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(minPoint, maxPoint);
        m_tempFaceVertexArray = m_faceVertices.ToArray();
        m_tempFaceIndexArray = m_faceTriangles.ToArray();
        // The reversed index list winds every triangle the other way to form the back faces. It is
        // built after the front array has been copied.
        m_faceTriangles.Reverse();
        m_tempBackFaceIndexArray = m_faceTriangles.ToArray();
        base.CreateMeshes();
        // UVs are assigned after base.CreateMeshes, which builds m_meshFace, so the uv2 lands on
        // the new mesh.
        m_faceUVArray = m_tempFaceUV.ToArray();
        m_meshFace.uv2 = m_faceUVArray;
    }
    /// <summary>   Creates the meshes.   </summary>
    public override void CreateMeshes()
    {
        LoadTexture();
        if (m_tex == null)
            return;
        CreateMeshWithLoadedTexture();
    }
    /// <summary>   Writes to builder the given string builder.   </summary>
    /// <param name="stringBuilder">    The string builder.   </param>
    /// <param name="m">    A Matrix4x4 to process.   </param>
    /// <param name="withAtlas">    true to with atlas.   </param>
    public override void WriteToBuilder(StringBuilder stringBuilder, Matrix4x4 m, bool withAtlas)
    {
        WriteHeaderToBuilder(stringBuilder);
        m_tex.WriteToBuilder(stringBuilder);
        stringBuilder.AppendFormat("0 NOFILE\r\n");
    }
    public override void ClearCache() { }
    public override void NotifyModified() { }
    /// <summary>   Flips this object.   </summary>
    private void Flip()
    {
        Vector2[] m_uv = m_meshFace.uv2;
        for (int i = 0; i < m_uv.Length; i++)
            m_uv[i].x = 1.0f - m_uv[i].x;
        m_meshFace.uv2 = m_uv;
        m_tex.IsFlipped = !m_tex.IsFlipped;
    }
    /// <summary>   Check and flip.   </summary>
    /// <param name="texturePart">  The texture part.   </param>
    public static void CheckAndFlip(PEPart texturePart)
    {
        if (texturePart == null)
            return;
        PEModelTexture model = texturePart.Model as PEModelTexture;
        if (model == null)
            return;
        var viewportCamera = ViewportsManager.Instance.CurrentViewport;
        Vector3 lookVector = viewportCamera.CameraForward;
        Matrix4x4 oldMatrix = texturePart.GlobalTransformMatrix;
        Vector3 modelLook = oldMatrix.MultiplyVector(Vector3.down);
        // When the decal's face (model -Y) points with the camera's view, more than 0.1 by dot
        // product, it is rolled 180 degrees about its Z axis. Its UVs are then mirrored so the
        // image reads correctly from the front.
        if (Vector3.Dot(lookVector, modelLook) > 0.1f)
        {
            Quaternion roll = Quaternion.AngleAxis(180, oldMatrix.MultiplyVector(Vector3.forward));
            Matrix4x4 m = Matrix4x4.TRS(texturePart.GlobalPosition, roll * texturePart.GlobalRotation, texturePart.GlobalScale);
            BLPartEditor.Instance.UpdatePartTransform(texturePart, m, false);
            model.Flip();
        }
    }
    /// <summary>   Parse texture.   </summary>
    public void Parse()
    {
        IsParsed = true;
    }
}
