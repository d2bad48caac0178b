/*
 * Hands out reusable Face objects from one static array. Slots are filled in order, and a Face is
 * created only the first time its slot is reached; Reset rewinds so that later calls overwrite
 * those same objects.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class PEFacePool
{
    private static long index = 0;
    private static long initializedIndex = 0;
    private static long maxSize = 40000;
    
    private static Face[] m_pool;

    public static Face GenerateFace(int vIndex0, int vIndex1, int vIndex2)
    {
        if (m_pool == null)
        {
            m_pool = new Face[maxSize];
        }
        else if (index >= maxSize)
        {
            // Face pool is exhausted, double the size
            maxSize = 2*maxSize;
            m_pool = new Face[maxSize];
            // Reset indexes
            initializedIndex = index = 0;
            Debug.Log("Increase FacePool Size: " + maxSize);
        }

        if (index >= initializedIndex)
        {
          m_pool[initializedIndex++] = new Face();
        }

        return m_pool[index++].Set(vIndex0, vIndex1, vIndex2);
    }
    public static void Reset()
    {
        index = 0;
    }
}
