/*
 * Groups edges by the line they lie on, matched within m_eps, and tests whether a segment overlaps
 * a stored edge. AddEdge files each edge under the Line the set returns; IsEdge finds that Line
 * and compares parameter intervals along it.
 */
using BL;
using UnityEngine;

public class EdgeAssinger
{
    float m_eps;
    NearHashSet<Line> m_lineSet;
    public EdgeAssinger(float eps)
    {
        m_eps = eps;
        m_lineSet = new NearHashSet<Line>(m_eps);
    }

    public void Clear()
    {
        m_lineSet.Clear();
    }
    public void AddEdge(EdgeBase e)
    {
        Line line = new Line(e);
        line = m_lineSet.Add(line);
        line.Add(e);
    }
    public void AddEdge(Vector3 v0, Vector3 v1)
    {
        var e0 = new EdgeBase(v0, v1, m_eps);
        AddEdge(e0);
    }
    public bool IsEdge(Vector3 v0, Vector3 v1)
    {
        EdgeBase target = new EdgeBase(v0, v1, m_eps);
        Line line = new Line(target);
        Line existing;
        if(m_lineSet.TryGetValue(line, out existing))
        {
            existing.SetLineParameters(target);
            foreach (var e in existing.EdgeList)
            {
                // Overlap is strict, so segments that only meet at an endpoint, such as 0..1
                // against 1..2, do not count as an edge.
                if (target.LineParameters[0] < e.LineParameters[1] && target.LineParameters[1] > e.LineParameters[0])
                {
                    return true;
                }
            }
        }
        return false;
    }
}
