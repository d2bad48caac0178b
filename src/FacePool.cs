/*
 * Hands out Face objects from a static array in the same way as the edge pool. After a Reset,
 * faces returned earlier are overwritten by later calls.
 */
using UnityEngine;

public class FacePool {
    static Face[] m_pool = null;
    static long index = 0;
    static long initializedIndex = 0;
    static long maxSize = 40000;

    public static Face GenerateFace(int vIndex0, int vIndex1, int vIndex2) {
        if (m_pool == null) {
            m_pool = new Face[maxSize];
        }
        else if (index >= maxSize) {
            maxSize *= 2;
            m_pool = new Face[maxSize];
            initializedIndex = index = 0;

            Debug.Log("Increase FacePool Size: " + maxSize);
        }

        // A slot gets a new Face object only the first time the index reaches it.
        if (index >= initializedIndex) {
            m_pool[initializedIndex++] = new Face();
        }
        return m_pool[index++].Set(vIndex0, vIndex1, vIndex2);
    }

    public static void Reset() {
        index = 0;
    }
}
