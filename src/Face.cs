/*
 * Holds one triangle as three vertex indexes, reused by a pool through Set, and computes a
 * triangle's unit normal.
 */
using UnityEngine;

public class Face : IMesh {
    // three vertices
    public int[] vertexIndexes;

    public Face() {
        vertexIndexes = new int[3];
    }

    public Face(int vIndex0, int vIndex1, int vIndex2) : this() {
        vertexIndexes[0] = vIndex0;
        vertexIndexes[1] = vIndex1;
        vertexIndexes[2] = vIndex2;
    }

    /// <summary>
    /// Returns the normal of (v1 - v0) x (v2 - v0). For example, (0,0,0), (1,0,0), (0,1,0) gives
    /// (0,0,1), and swapping v1 and v2 flips it.
    /// </summary>
    public static Vector3 getNormal(ref Vector3 v0, ref Vector3 v1, ref Vector3 v2) {
        return Vector3.Cross(v1 - v0, v2 - v0).normalized;
    }

    public Face Set(int vIndex0, int vIndex1, int vIndex2) {
        vertexIndexes[0] = vIndex0;
        vertexIndexes[1] = vIndex1;
        vertexIndexes[2] = vIndex2;

        return this;
    }

    public void ChangeVertexIndex(int index, int newValue) {
        vertexIndexes[index] = newValue;
    }
}
