/*
 * Projects a flat texture, defined by a box in its own texture space, onto the triangles of target
 * models, and keeps the image, the matching UVs and the saved text form in step. Instances come
 * from the Create overloads (from a texture part and a target part, or from a saved line) or from
 * Copy. CollectTrianglesInModelMesh then fills a per-model triangle table, CreateTexture renders
 * into the texture, and the atlas and UV methods place the image and write uv2. The methods share
 * the texture-to-target matrix and its inverse, the box half-extents, the texture and the table;
 * WriteToBuilder and the parse methods carry these through text lines.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class PETextureInfo {
  /// <summary>
  /// Margin in target units: it is added to the box half-extents, used as the minimum volume side,
  /// and used to grow the quad in the undistorted drawing path.
  /// </summary>
  public const float EpsLength = 0.1f;
  /// <summary>
  /// Minimum dot between a triangle normal and TextureNormal for the first, box-tested pass; the
  /// connected-triangle pass only needs a positive dot.
  /// </summary>
  public const float EpsDot = 0.001f;
  /// <summary>
  /// Fraction of the texture width or height used as atlas padding on each side; see PaddingX.
  /// </summary>
  const float PaddingRate = 0.05f;
  /// <summary>
  /// Longest side allowed for a texture made by CreateTex; LimitSize scales down to it and keeps
  /// the aspect ratio.
  /// </summary>
  const int k_MaxTextureSize = 2048;
  /// <summary>
  /// Maps texture space, where the projection box is centred at the origin, into target-part space.
  /// Each method that changes it also sets m_targetToTex to its inverse before returning.
  /// </summary>
  Matrix4x4 m_texToTarget;
  Matrix4x4 m_targetToTex;
  /// <summary>
  /// Half-size of the projection box in texture space; triangles are tested against the range from
  /// -m_boxExtents to +m_boxExtents on each axis.
  /// </summary>
  Vector3 m_boxExtents;
  /// <summary>
  /// True when the texture maps through a model's existing UVs instead of by projection; Copy then
  /// carries no triangle table, and WriteToBuilder writes only the image.
  /// </summary>
  bool m_isForUVMapped;
  /// <summary>
  /// For each target model, the triangles the projection covers. CollectTrianglesInModelMesh and
  /// Copy fill it; the drawing, UV and duplication methods read it.
  /// </summary>
  Dictionary<PEModel, PETextureTrianglesInfo> m_modelToInfoDic;
  PETexture m_tex;
  /// <summary>
  /// Atlas pixel origin of this texture's padded block. ApplyToAtlas sets it and UpdateMinMaxUV
  /// resets it; UpdateAtlasColors adds the padding to it.
  /// </summary>
  int m_startX;           // included
  int m_startY;           // included
  /// <summary>
  /// Set by AdjustMatrixForShearedModel when the model shear has been taken out of the matrix.
  /// InitMatrixWithTargetPartMatrix folds the shear back in and clears it, and WriteToBuilder emits
  /// PE_TEX_NEXT_SHEAR while it is set.
  /// </summary>
  bool m_includeShear;
  /// <summary>
  /// Volume read from a PE_TEX_NEXT_VOLUME line, which VerifyFileVolume checks against a rebuilt
  /// one; null when there was none.
  /// </summary>
  Matrix4x4? m_fileVolume;
  float m_pixelFactor = 16f;  // 16 pixels per unity unit
  /// <summary>
  /// Padding is 0 when padding is off and 1 before a texture exists. Otherwise it is 5% of the
  /// width, rounded but at least 1: width 200 gives 10, and width 8 gives 0.4, which rounds to 0
  /// and is raised to 1.
  /// </summary>
  int PaddingX {
    get {
      if (m_withoutPadding) {
        return 0;
      }
      if (m_tex == null || m_tex.Texture == null) {
        return 1;
      }
      return Mathf.Max(1, Mathf.RoundToInt(m_tex.Texture.width * PaddingRate));
    }
  }
  int PaddingY {
    get {
      if (m_withoutPadding) {
        return 0;
      }
      if (m_tex == null || m_tex.Texture == null) {
        return 1;
      }
      return Mathf.Max(1, Mathf.RoundToInt(m_tex.Texture.height * PaddingRate));
    }
  }
  /// <summary>
  /// Set only through Create(tex, forUVMapped, withoutPadding); makes both padding properties
  /// return 0.
  /// </summary>
  bool m_withoutPadding;

  /// <summary>
  /// Private, so instances come only from the Create overloads and Copy; each starts with an empty
  /// table and no texture.
  /// </summary>
  PETextureInfo() {
    m_modelToInfoDic = new Dictionary<PEModel, PETextureTrianglesInfo>();
    m_tex = null;
  }

  public bool IsForUVMapped {
    get { return m_isForUVMapped; }
  }

  public bool IncludeShear {
    get { return m_includeShear; }
  }

  public PETexture Tex {
    get { return m_tex; }
  }

  public int ModelCount {
    get { return m_modelToInfoDic.Count; }
  }

  /// <summary>
  /// Wraps an existing texture only; the matrices and the box keep their default zero values here.
  /// </summary>
  public static PETextureInfo Create(PETexture tex, bool forUVMapped, bool withoutPadding = false) {
    return new PETextureInfo {
      m_tex = tex,
      m_isForUVMapped = forUVMapped,
      m_withoutPadding = withoutPadding,
    };
  }

  /// <summary>
  /// Builds an instance from a PE_TEX_INFO line, plus the shear flag and volume carried in meta
  /// from the lines written before it.
  /// </summary>
  public static PETextureInfo Create(string line, PETexInfoMeta meta) {
    PETextureInfo textureInfo = new PETextureInfo();
    textureInfo.InitWithLine(line);
    textureInfo.m_includeShear = meta.IncludeShear;
    textureInfo.m_fileVolume = meta.Volume;
    return textureInfo;
  }

  /// <summary>
  /// Returns null unless the texture part's model is a PEModelTexture.
  /// </summary>
  public static PETextureInfo Create(PEPart texturePart, PEPart targetPart) {
    if (!(texturePart.Model is PEModelTexture)) {
      return null;
    }

    PETextureInfo textureInfo = new PETextureInfo();

    // texture to tar
    Matrix4x4 texToRoot = Matrix4x4.TRS(texturePart.GlobalPosition, texturePart.GlobalRotation, Vector3.one);
    // Combines the texture part's unscaled pose with the inverse of the target's global matrix.
    // Texture space therefore keeps unit scale, and the part's scale goes into the box extents
    // instead.
    textureInfo.m_texToTarget = targetPart.GlobalTransformMatrix.inverse * texToRoot;
    textureInfo.m_targetToTex = textureInfo.m_texToTarget.inverse;

    // box max.abs in texToTarget
    // T adds box offset but R and S don't so it's not localScale
    Vector3 boxExtents = texturePart.Model.Size;
    Vector3 localScale = texturePart.GlobalScale;
    boxExtents.x *= localScale.x;
    boxExtents.y *= localScale.y;
    boxExtents.z *= localScale.z;
    // Half the scaled model size plus EpsLength on each axis. For Size (2, 0.2, 4) and scale (1,
    // 1, 2) this is (1, 0.1, 4) + 0.1 = (1.1, 0.2, 4.1).
    textureInfo.m_boxExtents = 0.5f * boxExtents + EpsLength * Vector3.one;

    return textureInfo;
  }

  /// <summary>
  /// Copies the matrices, box, flags and volume, and copies the texture through PETexture.Copy.
  /// Triangle tables carry over only when a model map is given and the instance is not UV-mapped,
  /// and only for models in the map, each re-keyed to its new model.
  /// </summary>
  public PETextureInfo Copy(Dictionary<PEModel, PEModel> oldToNewDic) {
    PETextureInfo ret = new PETextureInfo();
    ret.m_pixelFactor = m_pixelFactor;
    ret.m_texToTarget = m_texToTarget;
    ret.m_targetToTex = m_targetToTex;
    ret.m_boxExtents = m_boxExtents;
    ret.m_isForUVMapped = m_isForUVMapped;
    ret.m_includeShear = m_includeShear;
    ret.m_fileVolume = m_fileVolume;
    if (m_tex != null) {
      ret.m_tex = m_tex.Copy();
    }
    if (oldToNewDic != null && !m_isForUVMapped) {
      foreach (KeyValuePair<PEModel, PETextureTrianglesInfo> pair in m_modelToInfoDic) {
        PEModel oldModel = pair.Key;
        PETextureTrianglesInfo info = pair.Value;
        if (oldToNewDic.ContainsKey(oldModel)) {
          PEModel newModel = oldToNewDic[oldModel];
          ret.m_modelToInfoDic.Add(newModel, info.Copy(newModel));
        }
      }
    }
    return ret;
  }

  /// <summary>
  /// Cheap pre-test: moves the model's bounding-box corners into texture space, takes their
  /// axis-aligned bounds and checks them for overlap with the box. It can return true when no
  /// triangle actually hits.
  /// </summary>
  public bool RoughIntersect(PEModel model, Matrix4x4 transformMatrix) {
    Matrix4x4 _targetToTransformed = m_targetToTex * transformMatrix;
    Vector3[] boundsVertices = Vector3Util.CreateTransformedArray(model.BoundsVertices, _targetToTransformed, -1);
    Vector3 boundsMin = boundsVertices[0];
    Vector3 boundsMax = boundsVertices[0];
    for (int i = 1; i < boundsVertices.Length; ++i) {
      boundsMin = Vector3.Min(boundsMin, boundsVertices[i]);
      boundsMax = Vector3.Max(boundsMax, boundsVertices[i]);
    }
    // Strict comparisons mean that touching counts as overlap.
    for (int i = 0; i < 3; ++i) {
      if (boundsMax[i] < -m_boxExtents[i] || boundsMin[i] > m_boxExtents[i]) {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Adds every triangle that faces along TextureNormal and overlaps the box, then grows that set
  /// through connected facing triangles. Returns true only when at least one triangle passed the
  /// box test; a model without a mesh returns false.
  /// </summary>
  public bool CollectTrianglesInModelMesh(PEModel model, bool isInverted, Matrix4x4 transformMatrix) {
    if (model.Mesh == null) {
      return false;
    }

    // A mirroring transform reverses winding, so it toggles which of the face and back-face meshes
    // is read.
    if (Matrix4x4Util.IsInverted(transformMatrix)) {
      isInverted = !isInverted;
    }
    Mesh mesh = isInverted ? model.MeshBackFace : model.Mesh;

    Matrix4x4 targetToTransformed = m_targetToTex * transformMatrix;
    // Vertices move into texture space so that the box test works on an origin-centred,
    // axis-aligned box.
    Vector3[] vertices = Vector3Util.CreateTransformedArray(mesh.vertices, targetToTransformed, -1);
    int[] triangles = mesh.triangles;

    PETextureTrianglesInfo textureTrianglesInfo = null;
    Vector3[] triangle = new Vector3[3];
    for (int i = 0; i < triangles.Length; i += 3) {
      Vector3 normal;
      CollectTriangleAndNormal(vertices, triangles, i, ref triangle, out normal);
      // Drops triangles that face away from the projection direction or are nearly edge-on to it.
      if (Vector3.Dot(normal, TextureNormal) < EpsDot) {
        continue;
      }
      if (!IsIntersecting(triangle)) {
        continue;
      }

      // The entry is found or created only on the first accepted triangle. Models with no hits get
      // no entry, and CreateIndependentMesh is not called for them.
      if (textureTrianglesInfo == null) {
        if (!m_modelToInfoDic.TryGetValue(model, out textureTrianglesInfo)) {
          textureTrianglesInfo = new PETextureTrianglesInfo(model, targetToTransformed, isInverted);
          model.CreateIndependentMesh();
          m_modelToInfoDic.Add(model, textureTrianglesInfo);
        }
      }

      textureTrianglesInfo.Add(i, normal);
    }

    if (textureTrianglesInfo != null) {
      // Connected triangles are gathered once, after the whole mesh is scanned, starting from
      // every triangle accepted above.
      CollectConnectedTriangles(textureTrianglesInfo, triangles, vertices);
      return true;
    }

    return false;
  }

  /// <summary>
  /// Considers the model's table triangles whose UVs lie wholly within 0 to 1. Returns the start
  /// index of the one with the largest UV bounding-box area, and widens minUV and maxUV around all
  /// of them. Returns -1 when the model has no entry or no triangle has nonzero area; minUV then
  /// stays at (1,1), above maxUV at (0,0).
  /// </summary>
  public int GetMaxUVDiffTriangleIndex(PEModel model, out Vector2 minUV, out Vector2 maxUV) {
    // 'uv != null' means the texture is UVMapped
    int maxUVDiffIndex = -1;
    float maxUVDiff = 0;
    minUV = Vector2.one;
    maxUV = Vector2.zero;
    PETextureTrianglesInfo info;
    if (!m_modelToInfoDic.TryGetValue(model, out info)) {
      return -1;
    }
    // FaceUVArray is preferred, and the mesh's uv2 is the fallback.
    Vector2[] uvs = model.FaceUVArray;
    if (uvs == null) {
      uvs = model.Mesh.uv2;
    }
    int[] triangles = model.Mesh.triangles;
    foreach (var triangleIndex in info.TriangleIndices) {
      Vector2[] triangleUVs = new Vector2[3] {
        uvs[triangles[triangleIndex]],
        uvs[triangles[triangleIndex + 1]],
        uvs[triangles[triangleIndex + 2]],
      };
      Vector2 maxInTriangle = Vector2.Max(triangleUVs[0], Vector2.Max(triangleUVs[1], triangleUVs[2]));
      Vector2 minInTriangle = Vector2.Min(triangleUVs[0], Vector2.Min(triangleUVs[1], triangleUVs[2]));
      if (minInTriangle.x < 0 || minInTriangle.y < 0 || maxInTriangle.x > 1 || maxInTriangle.y > 1) {
        continue;
      }
      minUV = Vector2.Min(minUV, minInTriangle);
      maxUV = Vector2.Max(maxUV, maxInTriangle);
      float diff = (maxInTriangle.x - minInTriangle.x) * (maxInTriangle.y - minInTriangle.y);
      if (diff > maxUVDiff) {
        maxUVDiff = diff;
        maxUVDiffIndex = triangleIndex;
      }
    }

    return maxUVDiffIndex;
  }

  /// <summary>
  /// Erases only when the start point hits the target mesh; the hit triangle and its UVs define how
  /// pixels map to positions. On a miss the out bounds stay -1.
  /// </summary>
  public bool EraseForUVMapped(Matrix4x4 globalMatrix, PEModel targetModel, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, float hardness, out int fromX, out int toX, out int fromY, out int toY) {
    fromX = fromY = toX = toY = -1;

    int triangleIndex;
    Vector3 hitNormal;
    if (PETextureTrianglesInfo.IsPointContained(targetModel.Mesh, globalStartPoint, globalMatrix, out triangleIndex, out hitNormal)) {
      Vector2[] uvs = targetModel.FaceUVArray;
      if (uvs == null) {
        uvs = targetModel.Mesh.uv2;
      }

      EraseTextureForUVMapped(globalMatrix, targetModel.Mesh, uvs, globalStartPoint, globalEndPoint, radius, hardness, triangleIndex, hitNormal, out fromX, out toX, out fromY, out toY);
      return true;
    }
    return false;
  }

  /// <summary>
  /// Projective counterpart: only models with a table entry can be erased, and the start point must
  /// fall on one of their collected triangles.
  /// </summary>
  public bool Erase(Matrix4x4 targetPartMatrix, PEModel targetModel, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, float hardness, out int fromX, out int toX, out int fromY, out int toY) {
    fromX = fromY = toX = toY = -1;

    PETextureTrianglesInfo info;
    if (!m_modelToInfoDic.TryGetValue(targetModel, out info)) {
      return false;
    }

    int triangleIndex;
    Vector3 hitNormal;
    Matrix4x4 toTargetPartLocal = targetPartMatrix * m_texToTarget;
    if (info.IsPointContained(globalStartPoint, toTargetPartLocal, out triangleIndex, out hitNormal)) {
      EraseTexture(targetPartMatrix, globalStartPoint, globalEndPoint, radius, hardness, hitNormal, out fromX, out toX, out fromY, out toY);
      return true;
    }

    return false;
  }

  /// <summary>
  /// Fades the alpha of pixels near the stroke segment, measuring distance in global space through
  /// the converter, and returns the tight rectangle of changed pixels.
  /// </summary>
  void EraseTextureForUVMapped(Matrix4x4 globalMatrix, Mesh modelMesh, Vector2[] uvs, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, float hardness, int triangleIndex, Vector3 planeNormal, out int fromX, out int toX, out int fromY, out int toY) {
    TexCordinateConverter conv = TexCordinateConverter.Create(modelMesh, uvs, globalMatrix, triangleIndex, m_tex.Texture.width, m_tex.Texture.height);

    CalculatePixelBoundsForEraseUVMapped(conv, globalStartPoint, globalEndPoint, radius, out fromX, out toX, out fromY, out toY);
    Vector3 lineDir = globalEndPoint - globalStartPoint;
    float lineLength = lineDir.magnitude;
    lineDir.Normalize();

    // erase
    int minFromX = toX, maxToX = fromX, minFromY = toY, maxToY = fromY;
    // Works on a full copy of the pixels and writes them back with one SetPixels call. Unity's
    // row-major, bottom-up pixel order makes y * width + x the index.
    Color[] colors = m_tex.Texture.GetPixels();
    for (int y = fromY; y <= toY; ++y) {
      int pixelIndex = y * m_tex.Texture.width + fromX;
      for (int x = fromX; x <= toX; ++x) {
        Color pixelColor = colors[pixelIndex];
        // An already transparent pixel cannot change, so it is skipped without measuring distance.
        if (pixelColor.a == 0) {
          ++pixelIndex;
          continue;
        }

        Vector3 pointAtTargetRTexCoord = conv.GetPosFromTex(x, y);
        float distance = CalculateDistance(pointAtTargetRTexCoord, globalStartPoint, lineLength, lineDir);
        if (distance <= radius) {
          // Within hardness × radius the alpha becomes 0; beyond that it scales linearly. With
          // hardness 0.5, a pixel at 0.75 of the radius keeps alpha × 0.25 / 0.5, half its value.
          // Hardness 1 zeroes every pixel in range, so the division is never reached.
          float power = distance / radius;
          if (power <= hardness) {
            pixelColor.a = 0;
          } else {
            pixelColor.a = pixelColor.a * (power - hardness) / (1 - hardness);
          }
          colors[pixelIndex] = pixelColor;
          minFromX = Mathf.Min(minFromX, x);
          maxToX = Mathf.Max(maxToX, x);
          minFromY = Mathf.Min(minFromY, y);
          maxToY = Mathf.Max(maxToY, y);
        }

        ++pixelIndex;
      }
    }
    m_tex.Texture.SetPixels(colors);

    // Returns only the rectangle that changed. The bounds started inverted, so with no change
    // fromX ends above toX and fromY above toY.
    fromX = minFromX;
    toX = maxToX;
    fromY = minFromY;
    toY = maxToY;
  }

  /// <summary>
  /// Uses the same falloff as the UV-mapped path, but takes positions from the projection. The
  /// stroke is moved into texture space, and the nearest offset is measured there before being
  /// turned into a global length.
  /// </summary>
  void EraseTexture(Matrix4x4 targetPartMatrix, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, float hardness, Vector3 planeNormal, out int fromX, out int toX, out int fromY, out int toY) {
    Matrix4x4 pointToTarget = targetPartMatrix * m_texToTarget;
    Matrix4x4 targetToTex = pointToTarget.inverse;
    Vector3 texStartPoint = targetToTex.MultiplyPoint3x4(globalStartPoint);
    Vector3 texEndPoint = targetToTex.MultiplyPoint3x4(globalEndPoint);
    // Flattening onto y = 0 makes the distance run across the texture plane and ignores depth
    // within the box.
    texStartPoint.y = 0;
    texEndPoint.y = 0;
    Vector3 texLine = texEndPoint - texStartPoint;
    float texLineLength = texLine.magnitude;
    // A zero-length stroke keeps a zero direction, and CalculateGlobalDistance then measures from
    // the start point.
    Vector3 texLineDir = texLineLength == 0 ? Vector3.zero : texLine.normalized;
    Vector3 planeUnitX, planeUnitZ;
    CalculatePlaneTransformVectors(planeNormal, out planeUnitX, out planeUnitZ);

    CalculatePixelBoundsForErase(targetToTex, globalStartPoint, globalEndPoint, radius, out fromX, out toX, out fromY, out toY);

    // erase
    int minFromX = toX, maxToX = fromX, minFromY = toY, maxToY = fromY;
    Color[] colors = m_tex.Texture.GetPixels();
    for (int y = fromY; y <= toY; ++y) {
      int pixelIndex = y * m_tex.Texture.width + fromX;
      for (int x = fromX; x <= toX; ++x) {
        Color pixelColor = colors[pixelIndex];
        if (pixelColor.a == 0) {
          ++pixelIndex;
          continue;
        }

        Vector3 pointAtTargetRTexCoord = m_tex.GetPosition(x, y);
        float distance = CalculateGlobalDistance(pointAtTargetRTexCoord, pointToTarget, texStartPoint, texLineLength, texLineDir, planeUnitX, planeUnitZ);
        if (distance <= radius) {
          float power = distance / radius;
          if (power <= hardness) {
            pixelColor.a = 0;
          } else {
            pixelColor.a = pixelColor.a * (power - hardness) / (1 - hardness);
          }
          colors[pixelIndex] = pixelColor;
          minFromX = Mathf.Min(minFromX, x);
          maxToX = Mathf.Max(maxToX, x);
          minFromY = Mathf.Min(minFromY, y);
          maxToY = Mathf.Max(maxToY, y);
        }

        ++pixelIndex;
      }
    }
    m_tex.Texture.SetPixels(colors);

    fromX = minFromX;
    toX = maxToX;
    fromY = minFromY;
    toY = maxToY;
  }

  /// <summary>
  /// Projects the 8 corners of the stroke's global bounding box, grown by radius plus 1, into pixel
  /// coordinates and clamps the range to the texture. Starting from width-1 and 0 lets the first
  /// corner set both ends.
  /// </summary>
  void CalculatePixelBoundsForErase(Matrix4x4 globalToTex, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, out int fromX, out int toX, out int fromY, out int toY) {
    float tolerance = 1;
    Vector3 boxMin = Vector3.Min(globalStartPoint, globalEndPoint) - (radius + tolerance) * Vector3.one;
    Vector3 boxMax = Vector3.Max(globalStartPoint, globalEndPoint) + (radius + tolerance) * Vector3.one;
    fromX = m_tex.Texture.width - 1;
    toX = 0;
    fromY = m_tex.Texture.height - 1;
    toY = 0;
    for (int i = 0; i < 2; ++i) {
      for (int j = 0; j < 2; ++j) {
        for (int k = 0; k < 2; ++k) {
          Vector3 edgePoint = new Vector3(i == 0 ? boxMin.x : boxMax.x, j == 0 ? boxMin.y : boxMax.y, k == 0 ? boxMin.z : boxMax.z);
          Vector3 texPoint = globalToTex.MultiplyPoint3x4(edgePoint);
          int x, y;
          m_tex.GetPixel(texPoint, out x, out y);
          fromX = Mathf.Min(fromX, x);
          toX = Mathf.Max(toX, x);
          fromY = Mathf.Min(fromY, y);
          toY = Mathf.Max(toY, y);
        }
      }
    }
    fromX = Mathf.Max(fromX, 0);
    toX = Mathf.Min(toX, m_tex.Texture.width - 1);
    fromY = Mathf.Max(fromY, 0);
    toY = Mathf.Min(toY, m_tex.Texture.height - 1);
  }

  /// <summary>
  /// Same corner projection as CalculatePixelBoundsForErase, but through the UV converter, rounding
  /// each texel coordinate.
  /// </summary>
  void CalculatePixelBoundsForEraseUVMapped(TexCordinateConverter conv, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, out int fromX, out int toX, out int fromY, out int toY) {
    float tolerance = 1;
    Vector3 boxMin = Vector3.Min(globalStartPoint, globalEndPoint) - (radius + tolerance) * Vector3.one;
    Vector3 boxMax = Vector3.Max(globalStartPoint, globalEndPoint) + (radius + tolerance) * Vector3.one;
    fromX = m_tex.Texture.width - 1;
    toX = 0;
    fromY = m_tex.Texture.height - 1;
    toY = 0;
    for (int i = 0; i < 2; ++i) {
      for (int j = 0; j < 2; ++j) {
        for (int k = 0; k < 2; ++k) {
          Vector3 edgePoint = new Vector3(i == 0 ? boxMin.x : boxMax.x, j == 0 ? boxMin.y : boxMax.y, k == 0 ? boxMin.z : boxMax.z);
          Vector2 texPoint = conv.GetTexFromPos(edgePoint);
          int x = Mathf.RoundToInt(texPoint.x);
          int y = Mathf.RoundToInt(texPoint.y);
          fromX = Mathf.Min(fromX, x);
          toX = Mathf.Max(toX, x);
          fromY = Mathf.Min(fromY, y);
          toY = Mathf.Max(toY, y);
        }
      }
    }
    fromX = Mathf.Max(fromX, 0);
    toX = Mathf.Min(toX, m_tex.Texture.width - 1);
    fromY = Mathf.Max(fromY, 0);
    toY = Mathf.Min(toY, m_tex.Texture.height - 1);
  }

  /// <summary>
  /// Distance from a point to the stroke segment. For a segment from the origin along (1,0,0) with
  /// length 2 and the point (3,1,0), the projection 3 exceeds 2, so the vector from the end,
  /// (1,1,0), gives about 1.414. A zero length gives the distance to the start.
  /// </summary>
  float CalculateDistance(Vector3 targetPoint, Vector3 globalStartPoint, float lineLength, Vector3 lineDir) {
    Vector3 toTargetPoint = targetPoint - globalStartPoint;
    Vector3 nearestVec = toTargetPoint;
    if (lineLength != 0) {
      float projDistance = Vector3.Dot(nearestVec, lineDir);
      if (projDistance < 0) {
        nearestVec = toTargetPoint;
      } else if (projDistance > lineLength) {
        nearestVec = toTargetPoint - lineLength * lineDir;
      } else {
        nearestVec = toTargetPoint - projDistance * lineDir;
      }
    }
    return nearestVec.magnitude;
  }

  /// <summary>
  /// Finds the nearest offset to the flattened segment in texture space. Its X and Z are then
  /// rebuilt along the plane vectors so the offset lies on the surface, and texToGlobal turns that
  /// into a global length.
  /// </summary>
  float CalculateGlobalDistance(Vector3 texPoint, Matrix4x4 texToGlobal, Vector3 texStartPoint, float texLineLength, Vector3 texLineDir, Vector3 planeUnitX, Vector3 planeUnitZ) {
    Vector3 toTargetPoint = texPoint - texStartPoint;
    Vector3 nearestVec = toTargetPoint;
    if (texLineLength != 0) {
      float projDistance = Vector3.Dot(nearestVec, texLineDir);
      if (projDistance < 0) {
        nearestVec = toTargetPoint;
      } else if (projDistance > texLineLength) {
        nearestVec = toTargetPoint - texLineLength * texLineDir;
      } else {
        nearestVec = toTargetPoint - projDistance * texLineDir;
      }
    }
    Vector3 globalVec = planeUnitX * nearestVec.x + planeUnitZ * nearestVec.z;
    Vector3 nearestTranslationVecInGlobal = texToGlobal.MultiplyVector(globalVec);
    return nearestTranslationVecInGlobal.magnitude;
  }

  /// <summary>
  /// Projects the texture X and Z unit axes straight down onto the plane through the origin with
  /// the given normal, using rays cast down from far above (1,0) and (0,1). For normal (0,1,0) the
  /// results are (1,0,0) and (0,0,1); on a tilted plane they gain a y part.
  /// </summary>
  void CalculatePlaneTransformVectors(Vector3 normal, out Vector3 planeUnitX, out Vector3 planeUnitZ) {
    Plane plane = new Plane(normal, Vector3.zero);
    float dist;
    const float yBias = 10000;
    Ray rayX = new Ray(new Vector3(1, yBias, 0), Vector3.down);
    plane.Raycast(rayX, out dist);
    planeUnitX = rayX.GetPoint(dist);
    Ray rayZ = new Ray(new Vector3(0, yBias, 1), Vector3.down);
    plane.Raycast(rayZ, out dist);
    planeUnitZ = rayZ.GetPoint(dist);
  }

  /// <summary>
  /// The normal is the normalized cross product of the first two edges in index order, so it
  /// follows the mesh winding. A degenerate triangle gives a zero normal, which fails both facing
  /// tests.
  /// </summary>
  void CollectTriangleAndNormal(Vector3[] vertices, int[] triangles, int triangleIndex, ref Vector3[] triangle, out Vector3 normal) {
    triangle[0] = vertices[triangles[triangleIndex]];
    triangle[1] = vertices[triangles[triangleIndex + 1]];
    triangle[2] = vertices[triangles[triangleIndex + 2]];
    normal = Vector3.Cross(triangle[1] - triangle[0], triangle[2] - triangle[1]);
    normal.Normalize();
  }

  /// <summary>
  /// Removes each just-added triangle from the adjacency sets of its three vertices, so later
  /// frontier vertices do not add it again.
  /// </summary>
  void RemoveTriangleFromVertexToTriangleDic(List<int> addedTriangleIndexList, Dictionary<int, HashSet<int>> verIndexToTriIndexSet, int[] triangles) {
    HashSet<int> set;
    foreach (int addedIndex in addedTriangleIndexList) {
      for (int i = 0; i < 3; ++i) {
        int verIndex = triangles[addedIndex + i];
        if (verIndexToTriIndexSet.TryGetValue(verIndex, out set)) {
          set.Remove(addedIndex);
        }
      }
    }
  }

  /// <summary>
  /// Breadth-first growth over shared vertices. The frontier starts as the vertices of the
  /// collected triangles, and each round adds every untaken triangle that touches a frontier vertex
  /// and has a positive dot with TextureNormal; there is no box test. The added triangles' other
  /// vertices form the next frontier, and growth stops when a round adds nothing.
  /// </summary>
  void CollectConnectedTriangles(PETextureTrianglesInfo trianglesInfo, int[] triangles, Vector3[] vertices) {
    HashSet<int> prevHashSet = new HashSet<int>(); // VerIndex
    trianglesInfo.CollectVertexIndices(triangles, prevHashSet);
    // build verIndex to set<triIndex> table
    Dictionary<int, HashSet<int>> verIndexToTriIndexSet = new Dictionary<int, HashSet<int>>();
    // Maps each vertex index to the triangles that use it and are not yet in the table.
    for (int i = 0; i < triangles.Length; i += 3) {
      if (trianglesInfo.IsTriangleContained(i)) {
        continue;
      }
      for (int j = 0; j < 3; ++j) {
        int verIndex = triangles[i + j];
        HashSet<int> triIndexSet;
        if (!verIndexToTriIndexSet.TryGetValue(verIndex, out triIndexSet)) {
          triIndexSet = new HashSet<int>();
          verIndexToTriIndexSet.Add(verIndex, triIndexSet);
        }
        triIndexSet.Add(i);
      }
    }
    Vector3[] triangle = new Vector3[3];
    HashSet<int> nextHashSet = new HashSet<int>();
    List<int> addedTriangleIndexList = new List<int>();
    while (prevHashSet.Count > 0) {
      // The two sets swap roles each round, so no new sets are allocated: nextHashSet is the
      // frontier being read, and prevHashSet collects the next one.
      HashSet<int> tempHashSet = prevHashSet;
      prevHashSet = nextHashSet;
      nextHashSet = tempHashSet;
      foreach (int verIndex in nextHashSet) {
        HashSet<int> triIndexSet;
        if (!verIndexToTriIndexSet.TryGetValue(verIndex, out triIndexSet)) {
          continue;
        }
        foreach (int triIndex in triIndexSet) {
          Vector3 normal;
          CollectTriangleAndNormal(vertices, triangles, triIndex, ref triangle, out normal);
          if (Vector3.Dot(normal, TextureNormal) <= 0) {
            continue;
          }
          trianglesInfo.Add(triIndex, normal);
          addedTriangleIndexList.Add(triIndex);
          for (int i = 0; i < 3; ++i) {
            if (triangles[triIndex + i] != verIndex) {
              prevHashSet.Add(triangles[triIndex + i]);
            }
          }
        }
        // Removal waits until the foreach over triIndexSet ends, because changing a HashSet while
        // enumerating it throws.
        RemoveTriangleFromVertexToTriangleDic(addedTriangleIndexList, verIndexToTriIndexSet, triangles);
        addedTriangleIndexList.Clear();
      }
      nextHashSet.Clear();
    }
  }

  /// <summary>
  /// Gathers the table's facing triangles in texture space and renders the texture part's image
  /// onto them. Returns false when nothing was collected or no texture could be made.
  /// </summary>
  public bool CreateTexture(PEPart texturePart, PEPart targetPart) {
    List<Vector3> vertexInTexList = new List<Vector3>();
    List<int> indexList = new List<int>();
    CollectTriangles(vertexInTexList, indexList);
    if (vertexInTexList.Count == 0) {
      return false;
    }
    return DrawTexture(texturePart, targetPart.GlobalTransformMatrix, vertexInTexList, indexList);
  }

  /// <summary>
  /// Creates the target texture on first use, sized from the table's vertex bounds, then passes the
  /// mesh and source image to RenderTextureWorld with view direction -z and up +y.
  /// </summary>
  bool DrawTexture(PEPart texturePart, Matrix4x4 targetPartGlobalMatrix, List<Vector3> vertexInTexList, List<int> indexList) {
    if (m_tex == null) {
      m_tex = CreateTex();
      if (m_tex == null) {
        return false;
      }
    }

    Texture2D drawingTexture;
    Mesh mesh;
    CreateDrawingTextureAndMesh(texturePart, targetPartGlobalMatrix, vertexInTexList, indexList, out drawingTexture, out mesh);

    Vector3 renderUp = Vector3.up;
    Vector3 renderDir = Vector3.back;
    RenderTextureWorld.current.RenderMeshWithOverwriting(mesh, drawingTexture, m_tex.Texture, m_tex.PointSize.y, m_tex.CameraOrigin, renderDir, renderUp);

    return true;
  }

  /// <summary>
  /// Clears a rectangle given in normalized coordinates, with y measured from the top. For height
  /// 100, y 0 and h 0.5 give rows 50 to 100, clamped to 99. Floor and ceiling widen the inclusive
  /// bounds outward.
  /// </summary>
  public void Erase(Vector4 targetXywh) {
    int fromX = Mathf.FloorToInt(targetXywh.x * m_tex.Texture.width);
    int toX = Mathf.CeilToInt((targetXywh.x + targetXywh.z) * m_tex.Texture.width);
    int fromY = Mathf.FloorToInt((1 - targetXywh.y - targetXywh.w) * m_tex.Texture.height);
    int toY = Mathf.CeilToInt((1 - targetXywh.y) * m_tex.Texture.height);

    if (fromX < 0) {
      fromX = 0;
    }
    if (toX >= m_tex.Texture.width) {
      toX = m_tex.Texture.width - 1;
    }
    if (fromY < 0) {
      fromY = 0;
    }
    if (toY >= m_tex.Texture.height) {
      toY = m_tex.Texture.height - 1;
    }

    for (int x = fromX; x <= toX; ++x) {
      for (int y = fromY; y <= toY; ++y) {
        m_tex.Texture.SetPixel(x, y, Color.clear);
      }
    }
  }

  /// <summary>
  /// Renders a texture onto a quad covering targetXywh of this texture, with the shorter side set
  /// to 1 unit: width 200 and height 100 give sizeX 2 and sizeZ 1. In uvMinMax, x and z give u at
  /// the min and max corners, and w and y give v.
  /// </summary>
  public void DrawTextureOverTexture(Texture2D texture, Vector4 uvMinMax, Vector4 targetXywh) {
    float sizeX, sizeZ;
    if (m_tex.Texture.width > m_tex.Texture.height) {
      sizeZ = 1;
      sizeX = (float)m_tex.Texture.width / (float)m_tex.Texture.height;
    } else {
      sizeX = 1;
      sizeZ = (float)m_tex.Texture.height / (float)m_tex.Texture.width;
    }
    Vector3 worldPointMin = new Vector3(sizeX * targetXywh.x, 0, sizeZ * targetXywh.y);
    Vector3 worldPointMax = new Vector3(worldPointMin.x + sizeX * targetXywh.z, 0, worldPointMin.z + sizeZ * targetXywh.w);
    // The quad and its UVs both grow by 1% of their span on each side, so the render slightly
    // overlaps the target rectangle's edges.
    float expansionRate = 0.01f;
    Vector3 pointVec = worldPointMax - worldPointMin;
    worldPointMin -= expansionRate * pointVec;
    worldPointMax += expansionRate * pointVec;

    Vector2 uvMin = new Vector2(uvMinMax.x, uvMinMax.w);
    Vector2 uvMax = new Vector2(uvMinMax.z, uvMinMax.y);
    Vector2 uvVec = uvMax - uvMin;
    uvMin -= expansionRate * uvVec;
    uvMax += expansionRate * uvVec;

    Mesh mesh = CreateMesh(worldPointMin, worldPointMax, uvMin, uvMax);

    Vector3 renderUp = Vector3.up;
    Vector3 renderDir = Vector3.back;
    RenderTextureWorld.current.RenderMeshWithOverwriting(mesh, texture, m_tex.Texture, sizeZ, new Vector3(0.5f * sizeX, -10f, 0.5f * sizeZ), renderDir, renderUp);
  }

  /// <summary>
  /// Builds a flat quad in the XZ plane at pointMin.y from two triangles, with matching corner UVs
  /// stored in uv2.
  /// </summary>
  Mesh CreateMesh(Vector3 pointMin, Vector3 pointMax, Vector2 uvMin, Vector2 uvMax) {
    Vector3[] vertices = new Vector3[4];
    int pIndex = 0;
    vertices[pIndex++] = new Vector3(pointMin.x, pointMin.y, pointMin.z);
    vertices[pIndex++] = new Vector3(pointMin.x, pointMin.y, pointMax.z);
    vertices[pIndex++] = new Vector3(pointMax.x, pointMin.y, pointMax.z);
    vertices[pIndex++] = new Vector3(pointMax.x, pointMin.y, pointMin.z);

    int[] triangles = new int[6];
    pIndex = 0;
    triangles[pIndex++] = 0;
    triangles[pIndex++] = 2;
    triangles[pIndex++] = 1;
    triangles[pIndex++] = 0;
    triangles[pIndex++] = 3;
    triangles[pIndex++] = 2;

    Vector2[] uv = new Vector2[4];
    pIndex = 0;
    uv[pIndex++] = new Vector2(uvMin.x, uvMin.y);
    uv[pIndex++] = new Vector2(uvMin.x, uvMax.y);
    uv[pIndex++] = new Vector2(uvMax.x, uvMax.y);
    uv[pIndex++] = new Vector2(uvMax.x, uvMin.y);

    Mesh mesh = new Mesh();
    mesh.vertices = vertices;
    mesh.triangles = triangles;
    mesh.uv2 = uv;
    mesh.RecalculateNormals();
    return mesh;
  }

  /// <summary>
  /// Bounds of the vertices of every table entry. CreateTex treats a false result from
  /// GetMinMaxPoint as failure.
  /// </summary>
  bool GetMinMax(out Vector3 min, out Vector3 max) {
    List<Vector3> allVertices = new List<Vector3>();
    foreach (KeyValuePair<PEModel, PETextureTrianglesInfo> pair in m_modelToInfoDic) {
      PETextureTrianglesInfo info = pair.Value;
      info.CollectVertices(allVertices);
    }
    return Vector3Util.GetMinMaxPoint(allVertices.ToArray(), out min, out max);
  }

  /// <summary>
  /// Sizes a new transparent texture at m_pixelFactor pixels per unit over the XZ extent of the
  /// collected vertices, so 10 by 5 units gives 160 by 80 pixels. Returns null when there are no
  /// bounds or when either side is under 1 unit.
  /// </summary>
  PETexture CreateTex() {
    Vector3 min, max;
    if (!GetMinMax(out min, out max)) {
      return null;
    }

    Vector3 size = max - min;
    Vector2 size2d = new Vector2(size.x, size.z);
    if (size2d.x < 1 || size2d.y < 1) {
      return null;  // not needed to make a new tex
    }

    Vector2Int textureSize = new Vector2Int(Mathf.RoundToInt(m_pixelFactor * size2d.x), Mathf.RoundToInt(m_pixelFactor * size2d.y));
    textureSize = LimitSize(textureSize, k_MaxTextureSize);
    Texture2D texture = new Texture2D(textureSize.x, textureSize.y);

    // Every pixel starts clear, so areas the render does not cover stay transparent.
    for (int i = 0; i < texture.width; ++i) {
      for (int j = 0; j < texture.height; ++j) {
        texture.SetPixel(i, j, Color.clear);
      }
    }

    PETexture ret = PETexture.CreateWithTexture(texture);
    ret.SetPointMinMax(min, max);

    return ret;
  }

  /// <summary>
  /// Returns the size unchanged when both sides are below maxSize. Otherwise it sets the longer
  /// side to maxSize and scales the other by the aspect ratio, so 4096 by 1024 becomes 2048 by 512.
  /// Equal sides take the else branch.
  /// </summary>
  Vector2Int LimitSize(Vector2Int size, int maxSize) {
    if (size.x < maxSize && size.y < maxSize) {
      return size;
    }
    if (size.x > size.y) {
      float rate = (float)size.y / (float)size.x;
      size.x = maxSize;
      size.y = Mathf.RoundToInt(size.x * rate);
    } else {
      float rate = (float)size.x / (float)size.y;
      size.y = maxSize;
      size.x = Mathf.RoundToInt(size.y * rate);
    }
    return size;
  }

  /// <summary>
  /// Vertices stay in this instance's texture space, where the render happens, while the UVs come
  /// from the same points mapped into the source image's space.
  /// </summary>
  Mesh CreateMesh(List<Vector3> vertexInTexList, List<int> indexList, Vector3[] verticesInNewTex, PETexture drawingTex) {
    Vector2[] uv = new Vector2[verticesInNewTex.Length];
    for (int i = 0; i < verticesInNewTex.Length; ++i) {
      uv[i] = drawingTex.GetUV(verticesInNewTex[i]);
    }

    Mesh mesh = new Mesh();
    mesh.vertices = vertexInTexList.ToArray();
    mesh.triangles = indexList.ToArray();
    mesh.uv2 = uv;
    mesh.RecalculateNormals();
    return mesh;
  }

  /// <summary>
  /// Prepares a padded copy of the source image and a mesh to render. Vertices are mapped into the
  /// texture part's local space, and the copy's padding grows to cover all of them.
  /// </summary>
  void CreateDrawingTextureAndMesh(PEPart texturePart, Matrix4x4 targetPartGlobalMatrix, List<Vector3> vertexInTexList, List<int> indexList, out Texture2D drawingTexture, out Mesh mesh) {
    PETexture drawingTex = (texturePart.Model as PEModelTexture).Tex.Copy();

    Matrix4x4 texInvMatrix = texturePart.GlobalTransformMatrix.inverse;
    // Goes from texture space to target local space, then to global space, then to the texture
    // part's local space.
    Matrix4x4 targetToPlayTexShortMatrix = texInvMatrix * targetPartGlobalMatrix * m_texToTarget;
    Vector3[] shortVerticesInTexTex = Vector3Util.CreateTransformedArray(vertexInTexList.ToArray(), targetToPlayTexShortMatrix, -1);

    Vector3 pointMin = float.PositiveInfinity * Vector3.one;
    Vector3 pointMax = float.NegativeInfinity * Vector3.one;
    for (int i = 0; i < vertexInTexList.Count; ++i) {
      drawingTex.ExpandPadding(shortVerticesInTexTex[i]);
      pointMin = Vector3.Min(vertexInTexList[i], pointMin);
      pointMax = Vector3.Max(vertexInTexList[i], pointMax);
    }

    Vector3 drawingTexNormal = targetToPlayTexShortMatrix.MultiplyVector(TextureNormal).normalized;
    // When the two projection directions differ (a dot below 0.999 in magnitude, about 2.6
    // degrees), each vertex gets its own UV, so the image follows the slanted geometry.
    if (Mathf.Abs(Vector3.Dot(TextureNormal, drawingTexNormal)) < 0.999f) {
      drawingTex.CalculateMinMaxUV();
      drawingTexture = drawingTex.CreateTexture2DWithPadding();
      mesh = CreateMesh(vertexInTexList, indexList, shortVerticesInTexTex, drawingTex);
      return;
    }

    // to keep as is
    float eps = EpsLength;
    pointMin -= eps * Vector3.one;
    pointMax += eps * Vector3.one;

    Vector3 worldPointMin = targetToPlayTexShortMatrix.MultiplyPoint3x4(pointMin);
    Vector3 worldPointMax = targetToPlayTexShortMatrix.MultiplyPoint3x4(pointMax);

    drawingTex.ExpandPadding(worldPointMin);
    drawingTex.ExpandPadding(worldPointMax);

    drawingTex.CalculateMinMaxUV();
    Vector2 uvMin = drawingTex.GetUV(worldPointMin);
    Vector2 uvMax = drawingTex.GetUV(worldPointMax);

    drawingTexture = drawingTex.CreateTexture2DWithPadding();

    mesh = CreateMesh(pointMin, pointMax, uvMin, uvMax);
  }

  /// <summary>
  /// Sets uv2 of every vertex to BLPartEditor.InvalidUV for each table model. The existing array is
  /// reused when it is long enough, and the same array goes to both face meshes.
  /// </summary>
  public void ClearUV() {
    foreach (KeyValuePair<PEModel, PETextureTrianglesInfo> pair in m_modelToInfoDic) {
      PEModel model = pair.Key;
      PETextureTrianglesInfo textureInfo = pair.Value;
      Mesh mesh = model.MeshFace;
      if (textureInfo.IsInverted) {
        mesh = model.MeshBackFace;
      }

      Vector2[] uvs = mesh.uv2;
      if (uvs == null || uvs.Length < mesh.vertices.Length) {
        uvs = new Vector2[mesh.vertices.Length];
      }
      for (int i = 0; i < mesh.vertices.Length; ++i) {
        uvs[i] = BLPartEditor.InvalidUV;
      }
      model.MeshFace.uv2 = uvs;
      model.MeshBackFace.uv2 = uvs;
    }
  }

  /// <summary>
  /// For each table model, computes UVs for the collected vertices from their texture-space
  /// positions and isolates those vertices from untextured triangles. It then writes the UVs and
  /// triangle lists to both the face and back-face meshes.
  /// </summary>
  public void ApplyUVMaps(PETextureAtlas atlas) {
    // Reused across models and cleared after each one.
    HashSet<int> textureVertexSet = new HashSet<int>();
    foreach (KeyValuePair<PEModel, PETextureTrianglesInfo> pair in m_modelToInfoDic) {
      PEModel model = pair.Key;
      model.AncestorAtlas = atlas;
      PETextureTrianglesInfo textureInfo = pair.Value;
      Mesh mesh = model.MeshFace;
      if (textureInfo.IsInverted) {
        mesh = model.MeshBackFace;
      }

      // The mesh chosen by IsInverted is the one the triangle indices were collected from.
      Vector3[] vertices = Vector3Util.CreateTransformedArray(mesh.vertices, textureInfo.TargetToTex, -1);
      Vector2[] uv = mesh.uv2;
      int[] triangles = mesh.triangles;
      textureInfo.CollectVertexIndices(triangles, textureVertexSet);
      foreach (int i in textureVertexSet) {
        uv[i] = m_tex.GetUV(vertices[i]);
      }

      // resolve error red line
      List<Vector3> newVertexList;
      List<int> newTriangleList;
      Vector2[] newUV;
      // When a triangle mixes textured and untextured vertices, its textured corners are replaced
      // by copies with invalid UVs, and both meshes get the longer vertex list.
      if (SeparateNonTextureVertices(mesh.vertices, triangles, uv, textureVertexSet, out newVertexList, out newTriangleList, out newUV)) {
        model.MeshFace.vertices = newVertexList.ToArray();
        model.MeshBackFace.vertices = newVertexList.ToArray();
        uv = newUV;
        if (textureInfo.IsInverted) {
          model.MeshBackFace.triangles = newTriangleList.ToArray();
          // Reversing the whole flat index list reverses each triangle's winding, which gives the
          // opposite-facing mesh.
          newTriangleList.Reverse();
          model.MeshFace.triangles = newTriangleList.ToArray();
        } else {
          model.MeshFace.triangles = newTriangleList.ToArray();
          newTriangleList.Reverse();
          model.MeshBackFace.triangles = newTriangleList.ToArray();
        }
      }

      textureVertexSet.Clear();

      model.MeshFace.uv2 = uv;
      model.MeshFace.RecalculateNormals();
      model.MeshBackFace.uv2 = uv;
      model.MeshBackFace.RecalculateNormals();
    }
  }

  /// <summary>
  /// Flags every table model as UV-mapped and, when asked, stores its face uv2 as the model's
  /// FaceUVArray.
  /// </summary>
  void MakeModelUVMapped(bool updateFaceUVArray) {
    foreach (PEModel model in m_modelToInfoDic.Keys) {
      model.IsUVMapped = true;
      if (updateFaceUVArray && model.MeshFace != null) {
        model.FaceUVArray = model.MeshFace.uv2;
      }
    }
  }

  /// <summary>
  /// Remaps the model's 0-to-1 face UVs into this texture's atlas rectangle. With AtlasMinUV (0.5,
  /// 0) and AtlasMaxUV (1, 0.5), a UV of (0.5, 0.5) becomes (0.75, 0.25).
  /// </summary>
  public void ApplyUVMapsForUVMappedModel(PETextureAtlas atlas, PEModel model, bool updateFaceUVArray) {
    // here m_isForUVMapped must be true
    Vector2 offset = m_tex.AtlasMinUV;
    Vector2 extents = m_tex.AtlasMaxUV - m_tex.AtlasMinUV;
    model.AncestorAtlas = atlas;
    if (model.MeshFace != null) {
      Vector2[] uv = new Vector2[model.FaceUVArray.Length];
      for (int i = 0; i < uv.Length; ++i) {
        uv[i] = Vector2.Scale(model.FaceUVArray[i], extents) + offset;
      }
      model.MeshFace.uv2 = uv;
      model.MeshFace.RecalculateNormals();
      model.MeshBackFace.uv2 = uv;
      model.MeshBackFace.RecalculateNormals();
    }
  }

  /// <summary>
  /// A projected texture runs ApplyUVMaps and then marks its models as UV-mapped. A UV-mapped
  /// texture walks the hierarchy breadth-first from rootModel, skipping tool parts, and remaps each
  /// model flagged IsUVMapped.
  /// </summary>
  public void ApplyUVMapsForMakingUVMappedModel(PETextureAtlas atlas, PEModel rootModel, bool updateFaceUVArray) {
    if (!m_isForUVMapped) {
      ApplyUVMaps(atlas);
      MakeModelUVMapped(updateFaceUVArray);
      return;
    }

    Queue<PEModel> modelQueue = new Queue<PEModel>();
    modelQueue.Enqueue(rootModel);
    while (modelQueue.Count > 0) {
      PEModel model = modelQueue.Dequeue();
      if (model.IsUVMapped) {
        ApplyUVMapsForUVMappedModel(atlas, model, updateFaceUVArray);
      }

      foreach (PEPart part in model.ChildList) {
        if (part.Model.IsTool) {
          continue;
        }
        modelQueue.Enqueue(part.Model);
      }
    }
  }

  /// <summary>
  /// Reads the space-separated integers after the prefix, so "0 PE_TEX_PATH 3 1 4" gives {3, 1, 4}.
  /// Empty input returns null and an empty remainder returns an empty array. Any token that does
  /// not parse, including an empty one from doubled spaces, logs and returns null.
  /// </summary>
  public static int[] ParsePath(string line) {
    if (string.IsNullOrEmpty(line)) {
      return null;
    }

    const string prefix = "0 PE_TEX_PATH";
    if (line.StartsWith(prefix, System.StringComparison.Ordinal)) {
      // Skips the prefix; Trim removes the following space. A line that lacks the prefix is parsed whole.
      line = line.Substring(prefix.Length);
    }
    line = line.Trim();
    if (line.Length == 0) {
      return new int[0];
    }
    try {
      string[] pathStrArray = line.Split(' ');
      int[] path = new int[pathStrArray.Length];
      for (int i = 0; i < pathStrArray.Length; ++i) {
        path[i] = int.Parse(pathStrArray[i]);
      }
      return path;
    } catch {
      Debug.Log("PE_TEX_PATH parse error");
      return null;
    }
  }

  /// <summary>
  /// Reads the translation and then the 3×3 rows, in the order WriteToBuilder writes them. The z
  /// translation and the entries linking z with x or y are negated; this flips the z axis and is
  /// its own inverse, so writing and reading agree. Fewer than 12 tokens or a bad number returns
  /// null.
  /// </summary>
  public static Matrix4x4? ParseNextVolume(string line) {
    if (string.IsNullOrEmpty(line)) {
      return null;
    }

    const string prefix = "0 PE_TEX_NEXT_VOLUME";
    if (line.StartsWith(prefix, System.StringComparison.Ordinal)) {
      line = line.Substring(prefix.Length);
    }
    line = line.Trim();
    try {
      const float eps = 0.00001f;
      string[] strArray = line.Split(' ');
      if (strArray.Length < 12) {
        Debug.Log("PE_TEX_NEXT_VOLUME parse error");
        return null;
      }
      return new Matrix4x4 {
        m03 = LDrawPrimitive.parseFloat(strArray[0], eps),
        m13 = LDrawPrimitive.parseFloat(strArray[1], eps),
        m23 = -LDrawPrimitive.parseFloat(strArray[2], eps),
        m00 = LDrawPrimitive.parseFloat(strArray[3], eps),
        m01 = LDrawPrimitive.parseFloat(strArray[4], eps),
        m02 = -LDrawPrimitive.parseFloat(strArray[5], eps),
        m10 = LDrawPrimitive.parseFloat(strArray[6], eps),
        m11 = LDrawPrimitive.parseFloat(strArray[7], eps),
        m12 = -LDrawPrimitive.parseFloat(strArray[8], eps),
        m20 = -LDrawPrimitive.parseFloat(strArray[9], eps),
        m21 = -LDrawPrimitive.parseFloat(strArray[10], eps),
        m22 = LDrawPrimitive.parseFloat(strArray[11], eps),
        m30 = 0, m31 = 0, m32 = 0, m33 = 1,
      };

    } catch {
      Debug.Log("PE_TEX_NEXT_VOLUME parse error");
      return null;
    }
  }

  /// <summary>
  /// Fewer than 17 tokens means only an image token, and the texture is treated as UV-mapped.
  /// Otherwise 12 tokens form the matrix with the same z flip, 4 give the texture's XZ bounds, and
  /// token 16 is the image. Returns false on empty input or a parse error.
  /// </summary>
  bool InitWithLine(string line) {
    if (string.IsNullOrEmpty(line)) {
      return false;
    }

    const string prefix = "0 PE_TEX_INFO";
    if (line.StartsWith(prefix)) {
      line = line.Substring(prefix.Length + 1);
    }
    line = line.Trim();
    try {
      string[] strArray = line.Split(' ');
      if (strArray.Length < 17) {
        // 2019 versions. texToRoot is identity (or TR was discarded)
        if (strArray.Length == 0) {
          return false;
        }

        m_tex = PETexture.CreateWithLine(strArray[0]);
        m_isForUVMapped = true;

      } else {
        const float eps = 0.00001f;
        Matrix4x4 texToTarget;
        texToTarget.m03 = LDrawPrimitive.parseFloat(strArray[0], eps);
        texToTarget.m13 = LDrawPrimitive.parseFloat(strArray[1], eps);
        texToTarget.m23 = -LDrawPrimitive.parseFloat(strArray[2], eps);
        texToTarget.m00 = float.Parse(strArray[3]);
        texToTarget.m01 = float.Parse(strArray[4]);
        texToTarget.m02 = -float.Parse(strArray[5]);
        texToTarget.m10 = float.Parse(strArray[6]);
        texToTarget.m11 = float.Parse(strArray[7]);
        texToTarget.m12 = -float.Parse(strArray[8]);
        texToTarget.m20 = -float.Parse(strArray[9]);
        texToTarget.m21 = -float.Parse(strArray[10]);
        texToTarget.m22 = float.Parse(strArray[11]);
        texToTarget.m30 = 0;
        texToTarget.m31 = 0;
        texToTarget.m32 = 0;
        texToTarget.m33 = 1;
        Vector2 minXZ = Vector2.zero;
        Vector2 maxXZ = Vector2.zero;
        minXZ.x = LDrawPrimitive.parseFloat(strArray[12], eps);
        minXZ.y = LDrawPrimitive.parseFloat(strArray[13], eps);
        maxXZ.x = LDrawPrimitive.parseFloat(strArray[14], eps);
        maxXZ.y = LDrawPrimitive.parseFloat(strArray[15], eps);
        // The written matrix already carries the box size, so the box here is the unit cube until
        // InitMatrixWithTargetPartMatrix takes the scale back out.
        m_boxExtents = 0.5f * Vector3.one;
        m_texToTarget = texToTarget;
        m_targetToTex = texToTarget.inverse;
        m_tex = PETexture.CreateWithLine(strArray[16]);
        m_tex.SetPointMinMaxVector2(minXZ, maxXZ, -m_boxExtents.y);
      }

    } catch {
      Debug.Log("PE_TEX_INFO parse error");
      return false;
    }

    return true;
  }

  /// <summary>
  /// Splits the texture's global transform into position, rotation and scale, keeps only the sign
  /// of the scale in the matrix, and moves its magnitude into the box. A lossy scale of (4, -2, 6)
  /// gives extents (2, 1, 3) and kept scale (1, -1, 1), so mirroring survives while texture space
  /// stays unit-sized.
  /// </summary>
  public void InitMatrixWithTargetPartMatrix(PEPart targetPart) {
    if (m_includeShear && targetPart.Model.IsSheared) {
      // m_targetPartLocal to m_tex.point = v
      // m_tex.point = shearMatrix * (m_tex.point + offset)
      // m_targetPartLocal to m_tex.point = shearMatrix * offset + shearMatrix * m_targetPartLocal to m_tex.point
      m_texToTarget = targetPart.Model.ShearMatrix * m_texToTarget;
      // Clearing the flag keeps the shear from being folded in twice if this runs again.
      m_includeShear = false;
    }

    Matrix4x4 globalMatrix = targetPart.GlobalTransformMatrix;
    Vector3 pos;
    Quaternion rot;
    Vector3 lossyScale;
    Matrix4x4Util.GetTRS(globalMatrix * m_texToTarget, out pos, out rot, out lossyScale);
    m_boxExtents = Vector3Util.Abs(0.5f * lossyScale);
    Vector3 boxScale = Vector3.one;
    if (lossyScale.x < 0) {
      boxScale.x = -1;
    }
    if (lossyScale.y < 0) {
      boxScale.y = -1;
    }
    if (lossyScale.z < 0) {
      boxScale.z = -1;
    }
    // A TRS matrix cannot hold shear, so any shear left in the product is dropped here.
    Matrix4x4 consistentMatrix = Matrix4x4.TRS(pos, rot, boxScale);
    m_texToTarget = globalMatrix.inverse * consistentMatrix;
    m_targetToTex = m_texToTarget.inverse;

    // Moves the texture's plane to the new bottom of the box and keeps its XZ bounds.
    if (m_tex != null) {
      m_tex.SetPointMinMaxVector2(m_tex.PointMin, m_tex.PointMax, -m_boxExtents.y);
    }
  }

  /// <summary>
  /// Rebuilds the volume from the current matrix and the collected vertices, and only logs when it
  /// differs from the file's by more than 0.01; nothing is changed. It is skipped when there is no
  /// file volume or no vertices.
  /// </summary>
  public void VerifyFileVolume(Matrix4x4 partToRoot, string partName) {
    if (!m_fileVolume.HasValue) {
      return;
    }

    Vector3 hitMin, hitMax;
    if (!GetMinMax(out hitMin, out hitMax)) {
      return;
    }

    Matrix4x4 volumeMatrix = CalculateVolumeMatrix(partToRoot, m_texToTarget, hitMin, hitMax);
    if (!Matrix4x4Util.EqualsWithinEps(volumeMatrix, m_fileVolume.Value, 0.01f)) {
      Debug.Log(
          string.Format("PE_TEX_NEXT_VOLUME mismatch on {0}\nin file: {1}rebuilt from PE_TEX_PATH: {2}",
            partName, m_fileVolume.Value, volumeMatrix));
    }
  }

  /// <summary>
  /// Reverse of the shear fold in InitMatrixWithTargetPartMatrix: takes the model shear out of the
  /// matrix and sets the flag so the shear can be written and restored.
  /// </summary>
  public void AdjustMatrixForShearedModel(Matrix4x4 shearMatrix) {
    m_includeShear = true;
    m_texToTarget = shearMatrix.inverse * m_texToTarget;
    m_targetToTex = m_texToTarget.inverse;
  }

  public void RebaseTrianglesOntoReplacedModel(PEModel model, Matrix4x4 newModelToOldModel) {
    PETextureTrianglesInfo info;
    if (m_modelToInfoDic.TryGetValue(model, out info)) {
      info.RebaseOntoReplacedModel(newModelToOldModel);
    }
  }

  /// <summary>
  /// Keeps the texture fixed in global space when the target matrix changes, by mapping texture
  /// space to the old target, then to global space, then into the new target.
  /// </summary>
  public void AdjustMatrixWithAncestor(Matrix4x4 oldTargetPartMatrix, Matrix4x4 newTargetPartMatrix) {
    m_texToTarget = newTargetPartMatrix.inverse * oldTargetPartMatrix * m_texToTarget;
    m_targetToTex = m_texToTarget.inverse;
  }

  /// <summary>
  /// Box around the collected vertices, with each side at least EpsLength, mapped to root space.
  /// hitMin (0,0,0) and hitMax (2,0,4) give centre (1,0,2) and size (2, 0.1, 4).
  /// </summary>
  public static Matrix4x4 CalculateVolumeMatrix(Matrix4x4 partToRoot, Matrix4x4 texToTarget, Vector3 hitMin, Vector3 hitMax) {
    // shear and mirror surely restrained here
    Vector3 pos = 0.5f * (hitMin + hitMax);
    Vector3 size = hitMax - hitMin;
    size.x = Mathf.Max(size.x, EpsLength);
    size.y = Mathf.Max(size.y, EpsLength);
    size.z = Mathf.Max(size.z, EpsLength);
    return partToRoot * texToTarget * Matrix4x4.TRS(pos, Quaternion.identity, size);
  }

  /// <summary>
  /// Writes nothing without a texture. A UV-mapped texture writes one PE_TEX_INFO line. A projected
  /// texture writes an optional shear line and an optional volume line first, matching the meta
  /// that Create(line, meta) takes.
  /// </summary>
  public void WriteToBuilder(StringBuilder stringBuilder, Matrix4x4 rootMatrix, Matrix4x4 partToRoot) {
    if (m_tex == null) {
      return;
    }

    // Scaling by twice the half-extents makes the written matrix map the unit cube onto the box.
    Matrix4x4 texToRoot = rootMatrix * m_texToTarget * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, 2 * m_boxExtents);
    // The image is stored as base64 PNG at the end of the line.
    string base64 = System.Convert.ToBase64String(m_tex.Texture.EncodeToPNG());

    if (m_isForUVMapped) {
      stringBuilder.AppendFormat("{0} {1}\r\n", "0 PE_TEX_INFO", base64);
      // don't have to write volume
    } else {
      // 1) shear
      if (m_includeShear) {
        stringBuilder.AppendFormat("{0}\r\n", "0 PE_TEX_NEXT_SHEAR");
      }

      // 2) volume. but skip making volume if no triangles are contained
      Vector3 hitMin, hitMax;
      // Without collected vertices no volume line is written.
      if (GetMinMax(out hitMin, out hitMax)) {
        Matrix4x4 volume = CalculateVolumeMatrix(partToRoot, m_texToTarget, hitMin, hitMax);
        stringBuilder.AppendFormat(
          "{0} {1:f4} {2:f4} {3:f4} {4:f4} {5:f4} {6:f4} {7:f4} {8:f4} {9:f4} {10:f4} {11:f4} {12:f4}\r\n",
          "0 PE_TEX_NEXT_VOLUME",
          volume.m03, volume.m13, -volume.m23,
          volume.m00, volume.m01, -volume.m02,
          volume.m10, volume.m11, -volume.m12,
          -volume.m20, -volume.m21, volume.m22);
      }

      // 3) texInfo
      stringBuilder.AppendFormat(
        "{0} {1:f4} {2:f4} {3:f4} {4:f4} {5:f4} {6:f4} {7:f4} {8:f4} {9:f4} {10:f4} {11:f4} {12:f4} {13:f4} {14:f4} {15:f4} {16:f4} {17}\r\n",
        "0 PE_TEX_INFO",
        texToRoot.m03, texToRoot.m13, -texToRoot.m23,
        texToRoot.m00, texToRoot.m01, -texToRoot.m02,
        texToRoot.m10, texToRoot.m11, -texToRoot.m12,
        -texToRoot.m20, -texToRoot.m21, texToRoot.m22,
        m_tex.PointMin.x, m_tex.PointMin.y, m_tex.PointMax.x, m_tex.PointMax.y,
        base64);
    }
  }

  /// <summary>
  /// Writes the path in the form ParsePath reads: the prefix, each index after a space, then CRLF.
  /// </summary>
  public static void WritePathToStringBuilder(int[] path, StringBuilder stringBuilder) {
    stringBuilder.AppendFormat("{0}", "0 PE_TEX_PATH");
    foreach (int i in path) {
      stringBuilder.AppendFormat(" {0}", i);
    }
    stringBuilder.Append("\r\n");
  }

  /// <summary>
  /// Size including padding on both sides: width 200 with padding 10 gives 220. Without a texture
  /// the size is 0 by 0.
  /// </summary>
  public void CalculateTotalTextureSize(out int width, out int height) {
    if (m_tex == null) {
      width = 0;
      height = 0;
      return;
    }
    width = m_tex.Texture.width + 2 * PaddingX;
    height = m_tex.Texture.height + 2 * PaddingY;
  }

  /// <summary>
  /// Passes the changed rectangle to PETexture.UpdateColors, offset to this texture's atlas origin
  /// plus padding.
  /// </summary>
  public void UpdateAtlasColors(Color[] atlasColors, int atlasWidth, int fromX, int toX, int fromY, int toY) {
    m_tex.UpdateColors(atlasColors, atlasWidth, m_startX + PaddingX, m_startY + PaddingY, fromX, toX, fromY, toY);
  }

  // hits of all 3D model renderers are copied to total atlas
  // colors may be modified here
  public void ApplyToAtlas(Color[] colors, int startX, int startY, int totalWidth, int totalHeight) {
    if (m_tex == null) {
      return;
    }
    // The origin is kept for UpdateAtlasColors.
    m_startX = startX;
    m_startY = startY;
    m_tex.CopyTexture(colors, totalWidth, startX, startY, new int[,] { { PaddingX, PaddingX }, { PaddingY, PaddingY } }, true);
    // The UVs point at the centres of the first and last texels. Start 0, padding 10, width 200
    // and atlas width 220 give u from 10.5/220 to 209.5/220.
    Vector2 uvMin = new Vector2((startX + PaddingX + 0.5f) / totalWidth, (startY + PaddingY + 0.5f) / totalHeight);
    Vector2 uvMax = new Vector2((startX + PaddingX + m_tex.Texture.width - 0.5f) / totalWidth, (startY + PaddingY + m_tex.Texture.height - 0.5f) / totalHeight);
    m_tex.SetAtlasUVs(uvMin, uvMax);
  }

  /// <summary>
  /// Treats the texture as its own atlas: origin 0 and UVs spanning 0 to 1.
  /// </summary>
  public void UpdateMinMaxUV() {
    m_startX = 0;
    m_startY = 0;
    m_tex.SetAtlasUVs(Vector2.zero, Vector2.one);
  }

  // for texture scan bug in ROBLOX (2019.12)
  bool SeparateNonTextureVertices(Vector3[] vertices, int[] triangles, Vector2[] uv, HashSet<int> textureVertexSet, out List<Vector3> newVertexList, out List<int> newTriangleList, out Vector2[] newUV) {
    newVertexList = null;
    newTriangleList = null;
    newUV = null;
    Dictionary<int, int> oldToNew = new Dictionary<int, int>();
    for (int i = 0; i < triangles.Length; i += 3) {
      bool[] contains = new bool[3] {
        textureVertexSet.Contains(triangles[i]),
        textureVertexSet.Contains(triangles[i + 1]),
        textureVertexSet.Contains(triangles[i + 2])
      };
      // All three corners in, or all three out, needs no change.
      if (contains[0] == contains[1] && contains[0] == contains[2]) {
        continue;
      }

      // partially contained
      if (newVertexList == null) {
        newVertexList = new List<Vector3>(vertices);
        newTriangleList = new List<int>(triangles);
      }
      for (int j = 0; j < 3; ++j) {
        if (!contains[j]) {
          continue;
        }
        int oldIndex = triangles[i + j];
        int newIndex;
        if (!oldToNew.TryGetValue(oldIndex, out newIndex)) {
          newIndex = newVertexList.Count;
          newVertexList.Add(vertices[oldIndex]);
          oldToNew.Add(oldIndex, newIndex);
        }
        newTriangleList[i + j] = newIndex;
      }
    }
    if (newVertexList == null) {
      return false;
    }
    newUV = new Vector2[newVertexList.Count];
    uv.CopyTo(newUV, 0);
    for (int i = vertices.Length; i < newVertexList.Count; ++i) {
      newUV[i] = BLPartEditor.InvalidUV;
    }
    return true;
  }

  /// <summary>
  /// Separating-axis test of a texture-space triangle against the origin-centred box. The axes are
  /// each box axis crossed with each edge (nine in all), the three box axes, and the triangle's
  /// normal. Any axis on which the projections do not overlap rejects the triangle.
  /// </summary>
  bool IsIntersecting(Vector3[] triangle) {
    Vector3 v0 = triangle[0];
    Vector3 v1 = triangle[1];
    Vector3 v2 = triangle[2];
    Vector3[] e = new Vector3[3] { v1 - v0, v2 - v1, v0 - v2 };
    Vector3 n = Vector3.Cross(e[0], e[1]);

    Vector3 axis;
    float r;
    for (int i = 0; i < 3; ++i) {
      for (int j = 0; j < 3; ++j) {
        // The axis is box axis i crossed with edge j, and r is the box's projected radius on that
        // axis.
        if (i == 0) {
          axis = new Vector3(0, -e[j].z, e[j].y);
          r = m_boxExtents.y * Mathf.Abs(e[j].z) + m_boxExtents.z * Mathf.Abs(e[j].y);
        } else if (i == 1) {
          axis = new Vector3(e[j].z, 0, -e[j].x);
          r = m_boxExtents.x * Mathf.Abs(e[j].z) + m_boxExtents.z * Mathf.Abs(e[j].x);
        } else {
          axis = new Vector3(-e[j].y, e[j].x, 0);
          r = m_boxExtents.x * Mathf.Abs(e[j].y) + m_boxExtents.y * Mathf.Abs(e[j].x);
        }
        float d0 = Vector3.Dot(v0, axis);
        float d1 = Vector3.Dot(v1, axis);
        float d2 = Vector3.Dot(v2, axis);
        // This is true when the projected minimum exceeds r or the projected maximum is below -r.
        if (Mathf.Max(-Mathf.Max(d0, d1, d2), Mathf.Min(d0, d1, d2)) > r) {
          return false;
        }
      }
    }
    for (int i = 0; i < 3; ++i) {
      if (Mathf.Max(v0[i], v1[i], v2[i]) < -m_boxExtents[i] || Mathf.Min(v0[i], v1[i], v2[i]) > m_boxExtents[i]) {
        return false;
      }
    }
    // Compares the offset of the triangle's plane along n with the box's projected radius on n.
    float planeDist = Vector3.Dot(n, v0);
    r = m_boxExtents.x * Mathf.Abs(n.x) + m_boxExtents.y * Mathf.Abs(n.y) + m_boxExtents.z * Mathf.Abs(n.z);
    if (planeDist > r) {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Collects triangles through CollectAndRemoveDuplicationOfOther and draws them into this texture
  /// with the texture part's image; when nothing is collected, nothing is drawn.
  /// </summary>
  public void CheckAndApplyDuplication(PETextureInfo other, PEPart texturePart, Matrix4x4 targetPartGlobalMatrix) {
    List<Vector3> vertexInTexList = new List<Vector3>();
    List<int> indexList = new List<int>();
    CollectAndRemoveDuplicationOfOther(other, vertexInTexList, indexList);
    if (vertexInTexList.Count == 0) {
      return;  // nothing to do
    }
    DrawTexture(texturePart, targetPartGlobalMatrix, vertexInTexList, indexList);
  }

  /// <summary>
  /// For each model, selects triangles through CollectTriangleIndicesWithMinDot against
  /// TextureNormal and appends their texture-space vertices and indices. The index list is reused
  /// for each model.
  /// </summary>
  void CollectTriangles(List<Vector3> vertexInTexList, List<int> indexList) {
    List<int> airacContainedIndexList = new List<int>();
    foreach (KeyValuePair<PEModel, PETextureTrianglesInfo> pair in m_modelToInfoDic) {
      PETextureTrianglesInfo info = pair.Value;
      info.CollectTriangleIndicesWithMinDot(TextureNormal, airacContainedIndexList);
      info.CollectTriangles(vertexInTexList, indexList, airacContainedIndexList);
      airacContainedIndexList.Clear();
    }
  }

  /// <summary>
  /// Only models found in both tables are compared; other loses a model's entry when its triangle
  /// set ends up empty.
  /// </summary>
  void CollectAndRemoveDuplicationOfOther(PETextureInfo other, List<Vector3> vertexInTexList, List<int> indexList) {
    foreach (KeyValuePair<PEModel, PETextureTrianglesInfo> pair in m_modelToInfoDic) {
      PEModel model = pair.Key;
      PETextureTrianglesInfo info = pair.Value;
      PETextureTrianglesInfo otherInfo;
      if (!other.m_modelToInfoDic.TryGetValue(model, out otherInfo)) {
        continue;
      }
      if (info.CollectAndRemoveDuplicationOfOther(otherInfo, TextureNormal, vertexInTexList, indexList) && otherInfo.Count == 0) {
        other.m_modelToInfoDic.Remove(model);
      }
    }
  }

  /// <summary>
  /// Same pruning without drawing: other's entry for a model is removed when
  /// RemoveDuplicationOfOther returns true and leaves it empty.
  /// </summary>
  public void RemoveDuplication(PETextureInfo other) {
    foreach (KeyValuePair<PEModel, PETextureTrianglesInfo> pair in m_modelToInfoDic) {
      PEModel model = pair.Key;
      PETextureTrianglesInfo info = pair.Value;
      PETextureTrianglesInfo otherInfo;
      if (!other.m_modelToInfoDic.TryGetValue(model, out otherInfo)) {
        continue;
      }
      if (info.RemoveDuplicationOfOther(otherInfo) && otherInfo.Count == 0) {
        other.m_modelToInfoDic.Remove(model);
      }
    }
  }

  /// <summary>
  /// Projection direction shared by every instance: texture space looks down -y. Because it is a
  /// mutable static, changing it affects every facing test and the drawing path at once.
  /// </summary>
  public static Vector3 TextureNormal = Vector3.down;
}
