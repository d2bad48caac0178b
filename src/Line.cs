/*
 * An infinite line built from one edge, to which collinear edges are added. Each added edge gets
 * its endpoints as signed positions along the line, so edges can be ordered by them.
 */
using System.Collections.Generic;
using UnityEngine;

public class Line : INearable
{
    public Vector3 Direction;

    public Vector3 BasePoint;

    public List<EdgeBase> EdgeList;

    float m_eps3 = 0.001732f;

    /// <summary>
    /// BasePoint is the point on the line nearest the origin, so edges on the same line and with
    /// the same vertex order give the same KeyArray. The constructor does not add the edge; call
    /// Add.
    /// </summary>
    public Line(EdgeBase edge)
    {
        Direction = (edge.Vertices[1] - edge.Vertices[0]).normalized;

        float param = Vector3.Dot(Vector3.zero - edge.Vertices[0], Direction);
        BasePoint = edge.Vertices[0] + param * Direction;
        EdgeList = new List<EdgeBase>();
    }

    public void Add(EdgeBase edge)
    {
        EdgeList.Add(edge);
        SetLineParameters(edge);
    }

    /// <summary>
    /// Writes into edge.LineParameters, which needs two slots.
    /// </summary>
    public void SetLineParameters(EdgeBase edge)
    {
        edge.LineParameters[0] = Vector3.Dot(edge.Vertices[0] - BasePoint, Direction);
        edge.LineParameters[1] = Vector3.Dot(edge.Vertices[1] - BasePoint, Direction);
    }

    public void Sort()
    {
        EdgeList.Sort(EdgeCompare);
    }

    public float[] KeyArray()
    {
        return new float[] { Direction.x, Direction.y, Direction.z, BasePoint.x, BasePoint.y, BasePoint.z };
    }

    public void SetEps3(float eps3)
    {
        m_eps3 = eps3;
    }

    /// <summary>
    /// Orders by start position, then by end. Differences within m_eps3 count as equal.
    /// </summary>
    int EdgeCompare(EdgeBase e0, EdgeBase e1)
    {
        for (int i = 0; i < 2; i++)
        {
            float diff = e0.LineParameters[i] - e1.LineParameters[i];
            if (diff > m_eps3) return 1;
            if (diff < -m_eps3) return -1;
        }
        return 0;
    }
}
