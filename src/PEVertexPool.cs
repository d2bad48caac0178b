/*
 * Hands out reusable Vertex objects from a static array. index is the next slot, and
 * initializedIndex counts the slots already holding an object. Reset only rewinds index, so later
 * calls reinitialize earlier vertices through Set.
 */
using UnityEngine;

public class PEVertexPool
{
    private static Vertex[] m_pool;
    private static long index = 0;
    private static long initializedIndex = 0;
    private static long maxSize = 40000;

    public static Vertex GenerateVertex(ref Vector3 v, int colorCode)
    {
        if (m_pool == null)
        {
            m_pool = new Vertex[maxSize];
        }
        else
        {
            if (index >= maxSize)
            {
                // When the array is full, its size doubles and a new, empty array replaces it, so
                // objects handed out earlier are no longer reused.
                maxSize *= 2;
                m_pool = new Vertex[maxSize];
                index = initializedIndex = 0;
                Debug.Log("Increase VertexPool Size: " + maxSize);
            }
        }

        if (index >= initializedIndex)
        {
            m_pool[initializedIndex++] = new Vertex();
        }
        if (index >= maxSize) {
            Debug.LogError(index + " _i_m_ " + maxSize);
        }
        if (index >= m_pool.Length)
        {
            Debug.LogError(index + " _i_l_ " + m_pool.Length);
        }
        return m_pool[index++].Set(ref v, colorCode);
    }

    public static void Reset()
    {
        index = 0;
    }
}
