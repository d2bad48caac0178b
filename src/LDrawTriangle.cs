/*
 * Parses one LDraw triangle line into three vertices and optional UVs, and writes the triangle
 * back in the same text form. Corners are stored in reverse order with z negated, and
 * writeToBuilder undoes both, so a line that is read and then written keeps its corner order and
 * coordinates.
 */
using System;
using UnityEngine;

public class LDrawTriangle : LDrawPrimitive
{
    private bool m_hasUV = false;

    private Vector2[] m_uvs;

    public Vector2[] UVs
    {
        get { return m_uvs; }
    }

    public bool HasUV
    {
        get { return m_hasUV; }
    }

    public LDrawTriangle() : base()
    {
        vertices = new Vector3[3];
    }

    public LDrawTriangle(LDrawTriangle original) : base(original)
    {
    }

    /// <summary>
    /// Expects space-separated fields: s[1] is the color, s[2..10] are three corners, and s[11..16]
    /// are optional UV pairs. A line with fewer than 11 fields throws IndexOutOfRangeException.
    /// With fewer than 17 fields the triangle has no UVs and m_uvs stays null.
    /// </summary>
    public override bool initWithLine(string line)
    {
        if (line == null)
        {
            return false;
        }

        var s = line.Split(' ');
        colorCode = StudioColor.parseColorCodeFromString(s[1]);

        var v = new Vector3(parseFloat(s[8], 0.00001f), parseFloat(s[9], 0.00001f), -parseFloat(s[10], 0.00001f));
        vertices[0] = v;
        v = new Vector3(parseFloat(s[5], 0.00001f), parseFloat(s[6], 0.00001f), -parseFloat(s[7], 0.00001f));
        vertices[1] = v;
        v = new Vector3(parseFloat(s[2], 0.00001f), parseFloat(s[3], 0.00001f), -parseFloat(s[4], 0.00001f));
        vertices[2] = v;

        if (s.Length < 17)
        {
            return true;
        }

        // UV pairs are reversed the same way as the corners, so each pair stays with its vertex.
        m_uvs = new Vector2[3];
        m_uvs[0] = new Vector2(parseFloat(s[15], 0.000001f), parseFloat(s[16], 0.000001f));
        m_uvs[1] = new Vector2(parseFloat(s[13], 0.000001f), parseFloat(s[14], 0.000001f));
        m_uvs[2] = new Vector2(parseFloat(s[11], 0.000001f), parseFloat(s[12], 0.000001f));
        m_hasUV = true;

        return true;
    }

    public override void invert()
    {
        // Swapping the first and last corners flips the winding and keeps vertices[1] in place.
        // UVs are swapped with them.
        var tmp = vertices[2];
        vertices[2] = vertices[0];
        vertices[0] = tmp;

        if (m_hasUV)
        {
            var tmpUV = m_uvs[2];
            m_uvs[2] = m_uvs[0];
            m_uvs[0] = tmpUV;
        }
    }

    /// <summary>
    /// When withBLId is set, the color is replaced by its BL id, which gives -1 for code 16 and -2
    /// for code 24. UVs are not written.
    /// </summary>
    public override void writeToBuilder(bool withBLId, System.Text.StringBuilder stringBuilder)
    {
        int colorID = colorCode;

        if (withBLId)
        {
            colorID = ColorLibrary.Instance.GetBLColorIdFromLDrawId(colorCode);
        }

        stringBuilder.AppendFormat("3 {0} {1:f3} {2:f3} {3:f3} {4:f3} {5:f3} {6:f3} {7:f3} {8:f3} {9:f3}",
            colorID, vertices[2].x, vertices[2].y, -vertices[2].z, vertices[1].x, vertices[1].y, -vertices[1].z, vertices[0].x, vertices[0].y, -vertices[0].z);
    }
}
