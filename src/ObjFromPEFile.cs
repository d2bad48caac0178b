/*
 * Writes the active model of a PEFile as Wavefront OBJ text, with an optional material. In
 * material mode it works on a copy that PETextureAtlas.MakeUVMappedModel makes UV-mapped, and
 * falls back to plain geometry if that fails. CollectVerticesAndFaces flattens every child into
 * one vertex list and one triangle index list (plus UV lists), which become v, vt and f lines.
 * WriteMaterialFile then writes a .mtl and a .png beside the target path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using UnityEngine;

using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class ObjFromPEFile : ExporterOfPEFile
{
// http://paulbourke.net/dataformats/obj/
// mtllib [external .mtl file name]
// usemtl [material name]
//
// newmtl [material name]
// Ka r g b # ambient color
// Kd r g b # diffuse color
// Ks r g b # specular color
// Tr (factor) or d (factor) 0.0 visible, 1.0 invisible
// map_Ka -s 1 1 1-o 0 0 0-mm 0 1 filename
    public static void WriteObjToBuilder(StringBuilder stringBuilder, PEFile file, string filePath, bool withMaterial, bool hasOneSelectedPart, bool preserveOrigin)
    {
        if(file == null || file.ActiveModel == null) {
            return;
        }

        string fileName = Path.GetFileName(filePath);
        string modelName = file.ActiveModel.ModelName;

        if(string.IsNullOrEmpty(modelName) || modelName == file.ActiveModel.FileName) {
            modelName = fileName;
        }

        string description = file.ActiveModel.Description;

        if(string.IsNullOrEmpty(description) || description == file.ActiveModel.FileName) {
            description = fileName;
        }

        stringBuilder.AppendFormat("# {0} {1}\r\n", "File", fileName);
        stringBuilder.AppendFormat("# {0} {1}\r\n", "Description: ", description);
        stringBuilder.AppendFormat("# {0} {1}\r\n", "Name: ", modelName);
        stringBuilder.AppendFormat("# {0} {1}\r\n", "Author: ", file.ActiveModel.Author);
        if(!string.IsNullOrEmpty(file.ActiveModel.BLItemNo)) {
            stringBuilder.AppendFormat("# {0} {1}\r\n", "BLItemNo: ", file.ActiveModel.BLItemNo);
        }

        PEModel model = file.ActiveModel;

        if (withMaterial) {
            // Working on the copy keeps the UV mapping off the file's own ActiveModel;
            // withMaterial is overwritten with the mapping result, so every later material step
            // depends on it.
            model = model.Copy();
            withMaterial = PETextureAtlas.MakeUVMappedModel(model);

            if (withMaterial) {
                // write material file name
                string mtlFileName = fileName.Substring(0, fileName.Length - 3) + "mtl";
                stringBuilder.AppendFormat("mtllib {0}\r\n", mtlFileName);
            }
        }

        List<Vector3> verticesCol = new List<Vector3>();
        List<int> trianglesCol = new List<int>();

        List<Vector2> uvCol = null;
        List<int> uvIndices = null;

        if (withMaterial) {
            uvCol = new List<Vector2>();
            uvIndices = new List<int>();
        }

        foreach (PEPart childPart in model.ChildList) {
          // NormalizeMatrix is evaluated again for each child, always with the same arguments.
          CollectVerticesAndFaces(
            childPart, 
            vertexList: verticesCol, indexList: trianglesCol, uvList: uvCol, uvIndexList: uvIndices, 
            ancestor: NormalizeMatrix(model, hasOneSelectedPart, preserveOrigin), isInverted: false
          );
        }

        int vertexNum = verticesCol.Count;
        for (int i = 0; i < vertexNum; i++) {
            // The y coordinate is negated on output.
            stringBuilder.AppendFormat("v {0:f3} {1:f3} {2:f3}\r\n", verticesCol[i].x, -verticesCol[i].y, verticesCol[i].z);
        }
        if (withMaterial) {
            vertexNum = uvCol.Count;
            for (int i = 0; i < vertexNum; i++) {
                stringBuilder.AppendFormat("vt {0:f5} {1:f5}\r\n", uvCol[i].x, uvCol[i].y);
            }

            // Add invalid uv
            stringBuilder.AppendFormat("vt {0:f5} {1:f5}\r\n", BLPartEditor.InvalidUV.x, BLPartEditor.InvalidUV.y);

            // Use default material/texture
            stringBuilder.Append("usemtl 0_material\r\n");

            // In case uvIndex == -1, use out of uv bound which has invalid uv
            int invalidUVIndex = uvCol.Count + 1;

            int triNum = trianglesCol.Count / 3;
            for (int i = 0; i < triNum; i++) {
                int uvIndex2 = (uvIndices[3 * i + 2] == -1 ? invalidUVIndex : uvIndices[3 * i + 2] + 1);
                int uvIndex1 = (uvIndices[3 * i + 1] == -1 ? invalidUVIndex : uvIndices[3 * i + 1] + 1);
                int uvIndex0 = (uvIndices[3 * i] == -1 ? invalidUVIndex : uvIndices[3 * i] + 1);
                // Corners are written in order 2, 1, 0, the same as in the plain branch.
                stringBuilder.AppendFormat("f {0}/{1} {2}/{3} {4}/{5}\r\n", 
                trianglesCol[3 * i + 2] + 1, uvIndex2, trianglesCol[3 * i + 1] + 1, uvIndex1, trianglesCol[3 * i] + 1, uvIndex0);
            }

            WriteMaterialFile(filePath, model, Color.white);
        } else {
            int triNum = trianglesCol.Count / 3;
            for (int i = 0; i < triNum; i++) {
                // Flip the model inside-out while keeping normals aligned
                stringBuilder.AppendFormat("f {0} {1} {2}\r\n", trianglesCol[3 * i + 2] + 1, trianglesCol[3 * i + 1] + 1, trianglesCol[3 * i] + 1);
            }
        }
    }


    /// <summary>
    /// Writes the .mtl and the .png for the export at path, both named by replacing its last three
    /// characters. The single material, 0_material, uses the PNG as its diffuse map. Atlas pixels
    /// are composited over baseColor by their alpha, so transparent areas take baseColor.
    /// </summary>
    private static void WriteMaterialFile(string path, PEModel model, Color baseColor) {
        // replace file extension with .mtl
        string mtlPath = path.Substring(0, path.Length - 3) + "mtl";
        string imgPath = path.Substring(0, path.Length - 3) + "png";
        string imgFileName = Path.GetFileName(imgPath);

        // make contents of .mtl file
        string materialData = "";
        materialData += "newmtl 0_material\r\n";
        materialData += "Ka 1.000000 1.000000 1.000000\r\n";
        materialData += "Kd 1.000000 1.000000 1.000000\r\n";
        materialData += "Ks 0.000000 0.000000 0.000000\r\n";
        materialData += "Tr 1.000000\r\n";
        materialData += "illum 1\r\n";
        materialData += "Ns 0.000000\r\n";
        materialData += string.Format("map_Kd {0}\r\n", imgFileName);

        // write .mtl file
        File.WriteAllText(mtlPath, materialData);

        // write .png file
        Texture2D atlasTex = model.Atlas.AtlasTexture;
        Debug.Log("out " + atlasTex.width);
        Texture2D tex = new Texture2D(atlasTex.width, atlasTex.height);
        Color[] colors = atlasTex.GetPixels();
        for(int i = 0; i < colors.Length; i++) {
          float a = colors[i].a;
          float inv_a = 1.0f - a;
          // Each channel is pixel * a + base * (1 - a), alpha included; e.g. a red pixel with
          // alpha 0.25 over white gives (1, 0.75, 0.75, 0.8125).
          Color c = new Color(
              colors[i].r * a + baseColor.r * inv_a,
              colors[i].g * a + baseColor.g * inv_a, 
              colors[i].b * a + baseColor.b * inv_a, 
              colors[i].a * a + baseColor.a * inv_a
          );
          colors[i] = c;
        }
        tex.SetPixels(colors);
        tex.Apply();
        File.WriteAllBytes(imgPath, tex.EncodeToPNG());
    }
}
