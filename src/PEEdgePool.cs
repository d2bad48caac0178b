/*
 * Hands out reusable Edge objects from one static array. Slots are filled in order, and an Edge is
 * created only the first time its slot is reached; Reset rewinds so that later calls overwrite
 * those same objects.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class PEEdgePool
{
    private static long index = 0;
    private static long initializedIndex = 0;
    private static long maxSize = 40000;
    
    private static Edge[] m_pool;

    public static Edge GenerateEdge(int vIndex0, int vIndex1)
    {
        if (m_pool == null)
        {
            m_pool = new Edge[maxSize];
        }
        else if (index >= maxSize)
        {
            // Edge pool is exhausted, double the size
            maxSize = 2*maxSize;
            m_pool = new Edge[maxSize];
            // Reset indexes
            initializedIndex = index = 0;
            Debug.Log("Increase EdgePool Size: " + maxSize);
        }

        if (index >= initializedIndex)
        {
            m_pool[initializedIndex++] = new Edge();
        }

        return m_pool[index++].Set(vIndex0, vIndex1);
    }

    public static void Reset()
    {
        index = 0;
    }
}
