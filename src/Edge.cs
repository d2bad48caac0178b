/*
 * Holds one edge as two vertex indexes. Set overwrites both in place and returns the same
 * instance, which lets a pool reuse it.
 */
using UnityEngine;

public class Edge : IMesh {
    // two vertices
    public int[] vertexIndexes;

    public Edge() {
        vertexIndexes = new int[2];
    }

    public Edge(int vIndex0, int vIndex1) : this() {
        vertexIndexes[0] = vIndex0;
        vertexIndexes[1] = vIndex1;
    }

    public Edge Set(int vIndex0, int vIndex1) {
        vertexIndexes[0] = vIndex0;
        vertexIndexes[1] = vIndex1;

        return this;
    }

    /// <summary>
    /// Valid index values are 0 and 1.
    /// </summary>
    public void ChangeVertexIndex(int index, int newValue) {
        vertexIndexes[index] = newValue;
    }

}
