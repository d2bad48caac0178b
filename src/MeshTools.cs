/*
 * Provides a vertex record for mesh building, with tolerance-based equality and ordering, and a
 * static pool that recycles vertex objects. VertexPool hands out Vertex instances from a shared
 * array, and Reset rewinds it, so later calls reuse and overwrite vertices handed out earlier.
 * Callers must be done with those vertices before resetting. Vertex.Set clears the reference lists
 * and UV, so a reused object carries nothing from its last use.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class Vertex
{
    public Vector3 v;
    public Vector3 normal;
    public int colorCode;
    public Vector2 uv;

    /// <summary>
    /// Set empties both lists when the pool reuses the object.
    /// </summary>
    public List<IMesh> refIMeshList;
    public List<int> refVertexIndexList;

    public Vertex() : base()
    {
        refIMeshList = new List<IMesh>();
        refVertexIndexList = new List<int>();
        uv = BLPartEditor.InvalidUV;
    }

    public Vertex(ref Vector3 v, int colorCode) : this()
    {
        this.v = v;
        this.colorCode = colorCode;
    }

    public Vertex Set(ref Vector3 v, int colorCode)
    {
        this.v = v;
        this.colorCode = colorCode;
        this.uv = BLPartEditor.InvalidUV;
        this.refVertexIndexList.Clear();
        this.refIMeshList.Clear();
        return this;
    }

    /// <summary>
    /// Compares position within the given tolerance and UV within a hundredth of it, ignoring color
    /// and normal; with the default 0.001 the UV tolerance is 0.00001.
    /// </summary>
    public bool isEqual(ref Vertex other, float precision = 0.001f)
    {
        if (FastApproximately(v.x, other.v.x, precision) == false)
        {
            return false;
        }
        if (FastApproximately(v.y, other.v.y, precision) == false)
        {
            return false;
        }
        if (FastApproximately(v.z, other.v.z, precision) == false)
        {
            return false;
        }
        if (FastApproximately(uv.x, other.uv.x, precision * 0.01f) == false)
        {
            return false;
        }
        if (FastApproximately(uv.y, other.uv.y, precision * 0.01f) == false)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when |a - b| &lt;= threshold, computed without Math.Abs; for example, 1.0 and 1.0005
    /// match at 0.001.
    /// </summary>
    public static bool FastApproximately(float a, float b, float threshold = 0.001f)
    {
        return ((a - b) < 0.0f ? (b - a) : (a - b)) <= threshold;
    }

    /// <summary>
    /// Returns 0 within the threshold, otherwise the sign of a - b; for example, (1.0, 1.002,
    /// 0.001) gives -1.
    /// </summary>
    public static int FastCompare(float a, float b, float threshold)
    {
        if (((a - b) < 0.0f ? (b - a) : (a - b)) <= threshold)
        {
            return 0;
        }
        return ((a - b) < 0.0f) ? -1 : 1;
    }

    /// <summary>
    /// Orders by color code first, then x, y, z, then UV at a hundredth of the position tolerance.
    /// The color difference is returned as is, so only its sign carries meaning.
    /// </summary>
    public int compare(ref Vertex other, float precision = 0.001f)
    {
        int result = colorCode - other.colorCode;

        if (result != 0)
        {
            return result;
        }

        result = FastCompare(v.x, other.v.x, precision);
        if (result != 0)
        {
            return result;
        }
        result = FastCompare(v.y, other.v.y, precision);
        if (result != 0)
        {
            return result;
        }
        result = FastCompare(v.z, other.v.z, precision);
        if (result != 0)
        {
            return result;
        }
        result = FastCompare(uv.x, other.uv.x, precision * 0.01f);
        if (result != 0)
        {
            return result;
        }
        result = FastCompare(uv.y, other.uv.y, precision * 0.01f);
        if (result != 0)
        {
            return result;
        }

        return 0;
    }

    /// <summary>
    /// Negates the normal; uv is left unchanged.
    /// </summary>
    public void InvertUV()
    {
        normal = -1f * normal;
    }

    public string stringInDetail()
    {
        return String.Format("({0:f4}, {1:f4}, {2:f4})", v.x, v.y, v.z);
    }

    public static string stringInDetail(ref Vector3 v)
    {
        return String.Format("({0:f4}, {1:f4}, {2:f4})", v.x, v.y, v.z);
    }
}

public class VertexIndex
{
    public int index = -1;
    public VertexIndex(int index)
    {
        this.index = index;
    }
}

public class VertexPool
{
    private static Vertex[] m_pool;
    private static long index = 0;
    private static long initializedIndex = 0;

    private static long maxSize = 40000;

    /// <summary>
    /// Allocates the pool on first use. When index reaches the array size, the size doubles and a
    /// fresh empty array replaces the old one, so vertices already handed out stay with their
    /// holders and are not reused. Slots get new objects only up to initializedIndex; below it, Set
    /// reinitializes the existing object. For example, after 10 calls and a Reset, the next call
    /// reuses the object in slot 0.
    /// </summary>
    public static Vertex GenerateVertex(ref Vector3 v, int colorCode)
    {
        if (m_pool == null)
        {
            m_pool = new Vertex[maxSize];
        }
        else if (index >= maxSize)
        {
            maxSize *= 2;
            m_pool = new Vertex[maxSize];
            index = initializedIndex = 0;
            Debug.Log("Increase VertexPool Size: " + maxSize.ToString());
        }

        if (index >= initializedIndex)
        {
            m_pool[initializedIndex++] = new Vertex();
        }
        return m_pool[index++].Set(ref v, colorCode);
    }

    /// <summary>
    /// Only rewinds the cursor; created vertices stay in the array for reuse.
    /// </summary>
    public static void Reset()
    {
        index = 0;
    }
}
