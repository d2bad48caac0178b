/*
 * Serializes the active model of a PEFile into LDraw text inside a StringBuilder. The public
 * WriteLDrawToBuilder writes header meta lines and gets one root matrix from NormalizeMatrix, then
 * takes one of two routes. In assembly mode, WriteAssemblyToBuilder walks the raw child tree.
 * Otherwise the normalized model's atlas data is written, and the private WriteLDrawToBuilder
 * either emits a type-1 reference through WriteLDrawPartToBuilder or expands a model into type-3
 * and type-2 lines through WriteLDrawGeometryToBuilder. Each level passes down the accumulated
 * matrix, the inversion flag and the resolved colour, so inherit codes take the nearest explicit
 * ancestor colour.
 */
using System;
using System.IO;
using System.Text;

using UnityEngine;

using Mesh = UnityEngine.Mesh;

public class LDrawFromPEFile : ExporterOfPEFile
{
    public static void WriteLDrawToBuilder(StringBuilder stringBuilder, PEFile file, string filePath, bool hasOneSelectedPart, bool preserveOrigin, bool asAssembly, bool toServer)
    {
        // Returns without writing anything when the file or its active model is null, so the
        // caller is left with an unchanged builder; every line written ends in CRLF.
        if (file == null || file.ActiveModel == null) {
            return;
        }

        string fileName = Path.GetFileName(filePath);

        // model info
        string modelName = file.ActiveModel.ModelName;
        // Name and description fall back to the output file name when they are empty or equal the
        // model's own FileName; e.g. the path "models/car.ldr" gives "car.ldr".
        if (string.IsNullOrEmpty(modelName) || modelName == file.ActiveModel.FileName) {
            modelName = fileName;
        }

        string description = file.ActiveModel.Description;
        if (string.IsNullOrEmpty(description) || description == file.ActiveModel.FileName) {
            description = fileName;
        }

        stringBuilder.AppendFormat("0 FILE {0}\r\n", fileName);
        stringBuilder.AppendFormat("0 {0}\r\n", description);
        stringBuilder.AppendFormat("0 {0} {1}\r\n", "Name: ", modelName);
        stringBuilder.AppendFormat("0 {0} {1}\r\n", "Author: ", file.ActiveModel.Author);
        if (!string.IsNullOrEmpty(file.ActiveModel.BLItemNo)) {
            stringBuilder.AppendFormat("{0} {1}\r\n", "0 BL_Item_No", file.ActiveModel.BLItemNo);
        }

        // LDraw header
        stringBuilder.AppendFormat("{0}\r\n", "0 BFC CERTIFY CCW");

        // One root matrix is computed here and serves as the ancestor matrix for every top-level
        // child in both branches.
        var unifyMatrix = NormalizeMatrix(file.ActiveModel, hasOneSelectedPart, preserveOrigin);

        if (asAssembly) {
            foreach (var part in file.ActiveModel.ChildList) {
                // Top-level children start non-inverted with InheritColorCode as the parent
                // colour, so a child without its own colour keeps the inherit code in the output.
                WriteAssemblyToBuilder(stringBuilder, part, unifyMatrix, false, BLPartEditor.InheritColorCode);
            }
        }
        else {
            // The normalized model is fetched only in this branch, and its texture atlas lines are
            // written before any part lines; assembly mode reads ActiveModel's children directly.
            PEModel m = file.NormalizedModel(false, toServer);
            PETextureAtlas.WriteToBuilder(m, unifyMatrix, false, stringBuilder);

            foreach (var part in m.ChildList) {
                WriteLDrawToBuilder(stringBuilder, part, unifyMatrix, false, false, BLPartEditor.InheritColorCode);
            }
        }
    }


    /// <summary>
    /// Writes one LDraw type-1 line that references part.FileName, and nothing for a part with no
    /// file name or an empty model. With toPEFile, meta lines for repeating, scaled or converted
    /// parts come first. A BFC INVERTNEXT line is emitted when the inherited flag xor the part's
    /// own IsInverted is true.
    /// </summary>
    public static void WriteLDrawPartToBuilder(StringBuilder stringBuilder, PEPart part, Matrix4x4 ancestorMatrix, bool isInverted, bool toPEFile, int parentColorCode)
    {
        if (string.IsNullOrEmpty(part.FileName)) {
            return;
        }
        if (part.Model.IsEmptyModel()) {
            return;
        }
        if (toPEFile) 
        {
            if (part.IsRepeating) {
                stringBuilder.AppendFormat("{0}\r\n", "0 REPEATING");
            }
            if(part.PEScale != Vector3.one) {
              stringBuilder.AppendFormat("{0} {1:f4} {2:f4} {3:f4}\r\n",
                  "0 PE_SCALE", 
                  part.PEScale.x, part.PEScale.y, part.PEScale.z);
            }
            if (part.IsConvertedStudioPart) {
                stringBuilder.AppendFormat("{0}\r\n", "0 CONVERTED_STUDIO_PART");
            }
        }

        if (part.IsInverted) {
            isInverted = !isInverted;
        }

        if (isInverted) {
            stringBuilder.AppendFormat("{0}\r\n", "0 BFC INVERTNEXT");
        }

        var origin = ancestorMatrix * part.TransformMatrix;
        // For sheared models the ShearMatrix is folded into the written matrix, because the
        // reference line is the only place the transform is kept.
        if (part.Model.IsSheared) {
            origin *= part.Model.ShearMatrix;
        }

        var colorCode = part.ColorCode;
        if (colorCode == BLPartEditor.InheritColorCode) {
            colorCode = parentColorCode;
        }
        string colorCodeStr = colorCode.ToString();
        // Negative part colour codes are written as 0x2 followed by the RGB hex of the matching
        // studio colour, which is the LDraw direct-colour form, instead of as the number.
        if (part.ColorCode < 0) {
            colorCodeStr = "0x2" + ColorLibrary.Instance.GetStudioColorForLDrawCode(part.ColorCode).toRGBHexString();
        }

        // Unity and LDraw differ in handedness along z, so the matrix is conjugated by a z flip.
        // The z translation and the entries m02, m12, m20 and m21, which mix z with x or y, are
        // negated, while m22 keeps its sign because it is negated twice.
        stringBuilder.AppendFormat("1 {0} {1:f4} {2:f4} {3:f4} {4:f4} {5:f4} {6:f4} {7:f4} {8:f4} {9:f4} {10:f4} {11:f4} {12:f4} {13}\r\n", 
            colorCodeStr, origin.m03, origin.m13, -origin.m23, origin.m00, origin.m01, -origin.m02, origin.m10, origin.m11, -origin.m12, -origin.m20, -origin.m21, origin.m22, part.FileName);
    }

    /// <summary>
    /// Writes a model's own meshes under matrix m in two passes, then its edges. Pass 0 uses the
    /// plain face mesh with parentColorCode on every triangle; pass 1 uses the colour mesh and
    /// takes colours from its vertex colours. When the inversion flag xor the matrix's own
    /// inversion holds, the back-face variants of both meshes are used instead.
    /// </summary>
    public static void WriteLDrawGeometryToBuilder(StringBuilder stringBuilder, PEModel model, Matrix4x4 m, bool isInverted, int parentColorCode = BLPartEditor.InheritColorCode)
    {
        bool isInvertedForMainMesh = isInverted;

        if (Matrix4x4Util.IsInverted(m)) {
            isInvertedForMainMesh = !isInvertedForMainMesh;
        }

        for (int j = 0; j < 2; j++ )
        {
            Mesh mesh;
            if (j == 0) // MeshFace and MeshBackFace
            {
                if (isInvertedForMainMesh)
                {
                    mesh = model.MeshBackFace;
                }
                else
                {
                    mesh = model.MeshFace;
                }
            }
            else // MeshColor and MeshColorBack
            {
                if (isInvertedForMainMesh)
                {
                    mesh = model.MeshColorBack;
                }
                else
                {
                    mesh = model.MeshColor;
                }
            }
            if (mesh != null)
            {
                Vector3[] vetices = mesh.vertices;
                int[] indices = mesh.triangles;

                Vector2[] faceUVs = model.FaceUVArray;
                if (faceUVs == null) {
                    faceUVs = mesh.uv2;
                }

                var color_code = parentColorCode.ToString();

                int triNum = indices.Length / 3;

                Color[] colors = null;

                if (j == 1)
                {
                  colors = mesh.colors;
                }

                for (int i = 0; i < triNum; i++) // for each triangle
                {

                  Vector3 v0, v1, v2;
                  if (j == 1)
                  {
                      // Each triangle's colour comes from the vertex colour of its first corner
                      // only, mapped to an LDraw code by ColorLibrary.
                      int index = indices[3 * i];
                      int colID = -1;
                      if (colors != null && colors.Length > index)
                      {
                          int cID = ColorLibrary.Instance.GetLDrawCodeForColor(colors[index]);
                          if (colID < 0)
                          {
                              colID = cID;
                          }
                      }
                      if (colID < 0)
                      {
                          color_code = "0x2" + ColorLibrary.Instance.GetStudioColorForLDrawCode(colID).toRGBHexString();
                      }
                      else
                      {
                          color_code = colID.ToString();
                      }
                  }
                  // Corners are written in reverse order v2 v1 v0 with z negated; mirroring z
                  // flips the winding, so reversing the order keeps the facing under the BFC CCW
                  // header.
                  v0 = m.MultiplyPoint3x4(vetices[indices[3 * i]]);
                  v1 = m.MultiplyPoint3x4(vetices[indices[3 * i + 1]]);
                  v2 = m.MultiplyPoint3x4(vetices[indices[3 * i + 2]]);

                  // UV-mapped models append six UV numbers per triangle in the same reversed
                  // corner order as the positions; faceUVs comes from FaceUVArray, or from the
                  // mesh's uv2 when that is null.
                  if (model.IsUVMapped)
                  {
                        stringBuilder.AppendFormat("3 {0} {1:f3} {2:f3} {3:f3} {4:f3} {5:f3} {6:f3} {7:f3} {8:f3} {9:f3} ", 
                        color_code, v2.x, v2.y, -v2.z, v1.x, v1.y, -v1.z, v0.x, v0.y, -v0.z);

                        Vector2 uv0 = faceUVs[indices[3 * i]];
                        Vector2 uv1 = faceUVs[indices[3 * i + 1]];
                        Vector2 uv2 = faceUVs[indices[3 * i + 2]];

                        stringBuilder.AppendFormat("{0:f6} {1:f6} {2:f6} {3:f6} {4:f6} {5:f6}\r\n", 
                        uv2.x, uv2.y, uv1.x, uv1.y, uv0.x, uv0.y);
                  }
                  else
                  {
                        stringBuilder.AppendFormat("3 {0} {1:f3} {2:f3} {3:f3} {4:f3} {5:f3} {6:f3} {7:f3} {8:f3} {9:f3}\r\n", 
                        color_code, v2.x, v2.y, -v2.z, v1.x, v1.y, -v1.z, v0.x, v0.y, -v0.z);
                  }
                }
            }
        }

        if (model.MeshEdge != null)
        {
            Vector3[] vertices = model.MeshEdge.vertices;
            // Edges are read from submesh 0 as index pairs, e.g. 6 indices give 3 lines, and every
            // line uses the inherit-edge colour code.
            int[] indices = model.MeshEdge.GetIndices(0);

            int lineNum = indices.Length / 2;
            for (int i = 0; i < lineNum; i++)  // for each line
            {
                var v0 = m.MultiplyPoint3x4(vertices[indices[2 * i]]);
                var v1 = m.MultiplyPoint3x4(vertices[indices[2 * i + 1]]);
                
                var color_code = BLPartEditor.InheritEdgeCode;

                stringBuilder.AppendFormat("2 {0} {1:f3} {2:f3} {3:f3} {4:f3} {5:f3} {6:f3}\r\n", 
                color_code, v0.x, v0.y, -v0.z, v1.x, v1.y, -v1.z);
            }
        }
    }

    /// <summary>
    /// True when a part can stay a reference instead of being expanded: it needs no model written,
    /// is LDraw and not custom, and either its path type is not Parts or its scale is within 0.01
    /// of one. E.g. a Parts file scaled (1, 1, 1.005) is 0.005 away and stays a reference.
    /// </summary>
    public static bool IsRemainedAsPart(PEPart part)
    {
        if (!part.NeedToWriteModel() && part.Model.IsLDraw && !part.Model.IsCustom) {
            if (LDrawPathLibrary.Instance.getPathType(part.FileName) != LDrawPathLibrary.PathType.Parts || Vector3.Distance(part.Scale, Vector3.one) < 0.01f) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Recursive step for the normal export. Reference parts receive the ancestor matrix, so their
    /// own transform is applied once in WriteLDrawPartToBuilder. Expanded parts fold their
    /// transform into m here and pass m to both their geometry and their children.
    /// </summary>
    private static void WriteLDrawToBuilder(StringBuilder stringBuilder, PEPart part, Matrix4x4 ancestorMatrix, bool isInverted, bool toPEFile, int parentColorCode)
    {
        if (IsRemainedAsPart(part))
        {
            var thisColorCode = part.ColorCode;
            if(thisColorCode == BLPartEditor.InheritColorCode) {
              thisColorCode = parentColorCode;
            }
            WriteLDrawPartToBuilder(stringBuilder, part, ancestorMatrix, isInverted, toPEFile, thisColorCode);
        }
        else
        {
            Matrix4x4 m = ancestorMatrix * part.TransformMatrix;

            if (part.IsInverted) {
              isInverted = !isInverted;
            }

            var thisColorCode = part.ColorCode;
            if(thisColorCode == BLPartEditor.InheritColorCode) {
              thisColorCode = parentColorCode;
            }

            WriteLDrawGeometryToBuilder(stringBuilder, part.Model, m, isInverted, thisColorCode);

            foreach (var pp in part.Model.ChildList) {
                WriteLDrawToBuilder(stringBuilder, pp, m, isInverted, toPEFile, thisColorCode);
            }
        }
    }


    /// <summary>
    /// Assembly export: only file names ending in .dat become reference lines. Any other model
    /// writes no geometry of its own and is walked through its children with the accumulated
    /// matrix, inversion and colour; children with the inherit colour get this part's resolved
    /// colour.
    /// </summary>
    private static void WriteAssemblyToBuilder(StringBuilder stringBuilder, PEPart part, Matrix4x4 ancestorMatrix, bool isInverted, int parentColorCode)
    {
        int colorCode = part.ColorCode;
        if (colorCode == BLPartEditor.InheritColorCode) {
            colorCode = parentColorCode;
        }

        if (part.FileName.EndsWith(".dat"))
        {
            WriteLDrawPartToBuilder(stringBuilder, part, ancestorMatrix, isInverted, false, colorCode);
        }
        else
        {
            Matrix4x4 global_mat = ancestorMatrix * part.TransformMatrix;

            if (part.IsInverted) {
                isInverted = !isInverted;
            }

            foreach (PEPart child in part.Model.ChildList) {
                WriteAssemblyToBuilder(stringBuilder, child, global_mat, isInverted, colorCode);
            }
        }
    } // WriteAssemblyToBuilder

  public LDrawFromPEFile() {}
}
