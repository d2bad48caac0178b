/*
 * Hands out reusable Edge objects from a static array, one slot per call. Reset rewinds the index,
 * so later calls overwrite edges that were returned earlier.
 */
using UnityEngine;

public class EdgePool {
    static Edge[] m_pool = null;
    static long index = 0;
    static long initializedIndex = 0;
    static long maxSize = 40000;

    public static Edge GenerateEdge(int vIndex0, int vIndex1) {
        if (m_pool == null) {
            m_pool = new Edge[maxSize];
        }
        else if (index >= maxSize) {
            maxSize *= 2;
            m_pool = new Edge[maxSize];
            initializedIndex = index = 0;

            Debug.Log("Increase EdgePool Size: " + maxSize);
        }

        if (index >= initializedIndex) {
            m_pool[initializedIndex++] = new Edge();
        }
        return m_pool[index++].Set(vIndex0, vIndex1);
    }

    public static void Reset() {
        index = 0;
    }
}
