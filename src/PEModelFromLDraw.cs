/*
 * Converts LDraw primitives into a PEModel's geometry and child parts. The two Parse methods
 * differ only in where the primitives come from: the source model's steps, or SourcePList. Both
 * feed each primitive to CollectMashInfoFromLDrawPrimitive, threading the divided-model counter
 * and a running UV flag through, and then pass the lists to AssignFacesAndEdges. Lines go to the
 * edge lists, uncoloured triangles and quads to the face lists, coloured ones to the colour lists,
 * and sub-file references become child PEParts. Faces and edges come from the static pools.
 */
using System.Collections.Generic;

using UnityEngine;

using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Builds a PEModel from an LDraw model.
/// </summary>
public class PEModelFromLDraw : PEModelFromList
{
    public static void ParseModelWithLDrawModel(PEModel model)
    {
        List<Vertex> faceVertexList = new List<Vertex>();
        List<Face> faceList = new List<Face>();

        List<Vertex> colorVertexList = new List<Vertex>();
        List<Face> colorFaceList = new List<Face>();

        List<Vertex> edgeVertexList = new List<Vertex>();
        List<Edge> edgeList = new List<Edge>();

        int dividedModelCount = 0;
        bool modelHasUV = false;

        List<LDrawStep> stepList = model.SourceLDrawModel.Steps;
        int stepNum = stepList.Count;
        for (int i = 0; i < stepNum; ++i) {
            List<LDrawPrimitive> primitiveList = stepList[i].SubPrimitives;
            int primitiveNum = primitiveList.Count;
            for (int j = 0; j < primitiveNum; ++j) {
                LDrawPrimitive primitive = primitiveList[j];
                // modelHasUV is passed in as it stood before this primitive and the returned hasUV
                // is or-ed in afterwards, so once any triangle carries UVs the whole model is
                // treated as having them.
                dividedModelCount = CollectMashInfoFromLDrawPrimitive(model, dividedModelCount, faceVertexList, faceList, colorVertexList, colorFaceList, edgeVertexList, edgeList, primitive, modelHasUV, out var hasUV);
                modelHasUV = modelHasUV || hasUV;
            }
        }

        AssignFacesAndEdges(model, faceVertexList, faceList, colorVertexList, colorFaceList, edgeVertexList, edgeList, modelHasUV);
    }

    public static void ParseModelWithPrimitiveList(PEModel model)
    {
        List<Vertex> faceVertexList = new List<Vertex>();
        List<Face> faceList = new List<Face>();

        List<Vertex> colorVertexList = new List<Vertex>();
        List<Face> colorFaceList = new List<Face>();

        List<Vertex> edgeVertexList = new List<Vertex>();
        List<Edge> edgeList = new List<Edge>();


        int dividedModelCount = 0;
        bool modelHasUV = false;

        var pList = model.SourcePList;
        int pListNum = pList.Count;
        for (int i = 0; i < pListNum; ++i) {
            var primitive = pList[i].ldrawPrimitive;
            dividedModelCount = CollectMashInfoFromLDrawPrimitive(model, dividedModelCount, faceVertexList, faceList, colorVertexList, colorFaceList, edgeVertexList, edgeList, primitive, modelHasUV, out var hasUV);
            modelHasUV = modelHasUV || hasUV;
        }

        AssignFacesAndEdges(model, faceVertexList, faceList, colorVertexList, colorFaceList, edgeVertexList, edgeList, modelHasUV);
    }

    /// <summary>
    /// Adds one primitive to the lists and returns the updated divided-model counter. If the
    /// relevant list would pass MaxNumOfVertices, the lists first go to CreateDividedModel with the
    /// current UV flag, and the counter rises by one. Each primitive gets new vertices, shared with
    /// no other primitive. Each vertex records the mesh it belongs to and its corner position in
    /// that mesh.
    /// </summary>
    public static int CollectMashInfoFromLDrawPrimitive(PEModel model, int dividedModelCount, List<Vertex> faceVertexList, List<Face> faceList, List<Vertex> colorVertexList, 
      List<Face> colorFaceList, List<Vertex> edgeVertexList, List<Edge> edgeList, LDrawPrimitive primitive, bool modelHasUV, out bool hasUV) {
        Vector3[] vertices = primitive.Vertices;
        hasUV = false;
        int oldFaceVertexCount;

        if (primitive is LDrawLine) {
            if ((edgeVertexList.Count + 2) > MaxNumOfVertices) {
                CreateDividedModel(model, dividedModelCount, faceVertexList, faceList, colorVertexList, colorFaceList, edgeVertexList, edgeList, useNormal: false, modelHasUV);
                hasUV = false;
                dividedModelCount = dividedModelCount + 1;
            }

            // Edge indices are list positions: the two vertices land at oldEdgeVertexCount and the
            // slot after it.
            int oldEdgeVertexCount = edgeVertexList.Count;
            Vertex v0 = PEVertexPool.GenerateVertex(ref vertices[0], primitive.ColorCode);
            Vertex v1 = PEVertexPool.GenerateVertex(ref vertices[1], primitive.ColorCode);

            edgeVertexList.Add(v0);
            edgeVertexList.Add(v1);

            Edge edge = PEEdgePool.GenerateEdge(oldEdgeVertexCount, oldEdgeVertexCount + 1);
            edgeList.Add(edge);

            v0.refIMeshList.Add(edge);
            v0.refVertexIndexList.Add(0);

            v1.refIMeshList.Add(edge);
            v1.refVertexIndexList.Add(1);
        } else if (primitive is LDrawTriangle) {

            // The colour check counts vertices in colorVertexList.
            if ((faceVertexList.Count + 3) > MaxNumOfVertices || ((colorVertexList.Count + 3) > MaxNumOfVertices)) {
                CreateDividedModel(model, dividedModelCount, faceVertexList, faceList, colorVertexList, colorFaceList, edgeVertexList, edgeList, useNormal: false, modelHasUV);
                hasUV = false;
                dividedModelCount = dividedModelCount + 1;
            }

            Vertex v0 = PEVertexPool.GenerateVertex(ref vertices[0], primitive.ColorCode);
            Vertex v1 = PEVertexPool.GenerateVertex(ref vertices[1], primitive.ColorCode);
            Vertex v2 = PEVertexPool.GenerateVertex(ref vertices[2], primitive.ColorCode);

            // All three corners share the triangle's flat normal.
            var n = Face.getNormal(ref vertices[0], ref vertices[1], ref vertices[2]);

            v0.normal = n;
            v1.normal = n;
            v2.normal = n;
            
            LDrawTriangle triangle = primitive as LDrawTriangle;
            if (triangle.HasUV) {
                v0.uv = triangle.UVs[0];
                v1.uv = triangle.UVs[1];
                v2.uv = triangle.UVs[2];
                hasUV = true;
            }

            Face face;

            // The colour code picks the target list, and the face indices are positions within
            // whichever list receives the vertices.
            if (primitive.ColorCode == EmptyColorCode) {
                oldFaceVertexCount = faceVertexList.Count;
                faceVertexList.Add(v0);
                faceVertexList.Add(v1);
                faceVertexList.Add(v2);

                face = PEFacePool.GenerateFace(oldFaceVertexCount, oldFaceVertexCount + 1, oldFaceVertexCount + 2);
                faceList.Add(face);
            } else {
                oldFaceVertexCount = colorVertexList.Count;
                colorVertexList.Add(v0);
                colorVertexList.Add(v1);
                colorVertexList.Add(v2);

                face = PEFacePool.GenerateFace(oldFaceVertexCount, oldFaceVertexCount + 1, oldFaceVertexCount + 2);
                colorFaceList.Add(face);
            }

            v0.refIMeshList.Add(face);
            v0.refVertexIndexList.Add(0);

            v1.refIMeshList.Add(face);
            v1.refVertexIndexList.Add(1);

            v2.refIMeshList.Add(face);
            v2.refVertexIndexList.Add(2);
        }
        else if (primitive is LDrawQuad) {
            if ((faceVertexList.Count + 4) > MaxNumOfVertices || ((colorVertexList.Count + 4) > MaxNumOfVertices)) {
                CreateDividedModel(model, dividedModelCount, faceVertexList, faceList, colorVertexList, colorFaceList, edgeVertexList, edgeList, useNormal: false, modelHasUV);
                hasUV = false;
                dividedModelCount = dividedModelCount + 1;
            }

            Vertex v0 = PEVertexPool.GenerateVertex(ref vertices[0], primitive.ColorCode);
            Vertex v1 = PEVertexPool.GenerateVertex(ref vertices[1], primitive.ColorCode);
            Vertex v2 = PEVertexPool.GenerateVertex(ref vertices[2], primitive.ColorCode);
            Vertex v3 = PEVertexPool.GenerateVertex(ref vertices[3], primitive.ColorCode);

            // The quad is split along the 0-2 diagonal into (0,1,2) and (2,3,0). Corners 0 and 2
            // lie on both triangles and get the mean of the two normals; corners 1 and 3 keep
            // their own triangle's normal.
            var n1 = Face.getNormal(ref vertices[0], ref vertices[1], ref vertices[2]);
            var n2 = Face.getNormal(ref vertices[2], ref vertices[3], ref vertices[0]);

            v0.normal = (n1 + n2) / 2;
            v1.normal = n1;
            v2.normal = v0.normal;
            v3.normal = n2;

            Face f0, f1;

            if (primitive.ColorCode == EmptyColorCode) {
                oldFaceVertexCount = faceVertexList.Count;

                // The faces are built from the count taken before appending, so creating them
                // first still gives the right indices; e.g. with 6 vertices already listed, f0 is
                // (6,7,8) and f1 is (8,9,6).
                f0 = PEFacePool.GenerateFace(oldFaceVertexCount, oldFaceVertexCount + 1, oldFaceVertexCount + 2);
                f1 = PEFacePool.GenerateFace(oldFaceVertexCount + 2, oldFaceVertexCount + 3, oldFaceVertexCount);

                faceVertexList.Add(v0);
                faceVertexList.Add(v1);
                faceVertexList.Add(v2);
                faceVertexList.Add(v3);
                faceList.Add(f0);
                faceList.Add(f1);
            } else {
                oldFaceVertexCount = colorVertexList.Count;
                f0 = PEFacePool.GenerateFace(oldFaceVertexCount, oldFaceVertexCount + 1, oldFaceVertexCount + 2);

                f1 = PEFacePool.GenerateFace(oldFaceVertexCount + 2, oldFaceVertexCount + 3, oldFaceVertexCount);
                colorVertexList.Add(v0);
                colorVertexList.Add(v1);
                colorVertexList.Add(v2);
                colorVertexList.Add(v3);
                colorFaceList.Add(f0);
                colorFaceList.Add(f1);
            }

            // The shared corners get two references each: v0 is corner 0 of f0 and corner 2 of f1,
            // and v2 is corner 2 of f0 and corner 0 of f1.
            v0.refIMeshList.Add(f0);
            v0.refVertexIndexList.Add(0);

            v1.refIMeshList.Add(f0);
            v1.refVertexIndexList.Add(1);

            v2.refIMeshList.Add(f0);
            v2.refVertexIndexList.Add(2);
            v2.refIMeshList.Add(f1);
            v2.refVertexIndexList.Add(0);

            v3.refIMeshList.Add(f1);
            v3.refVertexIndexList.Add(1);
            v0.refIMeshList.Add(f1);
            v0.refVertexIndexList.Add(2);
        }
        else if (primitive is LDrawPart) {
            // A sub-file reference adds a child part carrying the same name, colour and matrix and
            // no geometry; its inversion is the reference's own flag, flipped when the matrix
            // itself inverts.
            LDrawPart part = primitive as LDrawPart;
            PEPart pePart = new PEPart();
            pePart.FileName = part.PartName;
            pePart.ColorCode = part.ColorCode;
            pePart.TransformMatrix = part.TransformMatrix;
            if (Matrix4x4Util.IsInverted(part.TransformMatrix)) {
                pePart.IsInverted = !part.IsInverted;
            } else {
                pePart.IsInverted = part.IsInverted;
            }
            model.AddChild(pePart);
        }

        return dividedModelCount;
    }
}
