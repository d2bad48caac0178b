using UnityEngine;

/// <summary>
/// A 2D segment whose endpoints are stored in a fixed order, larger x first and larger y on an x
/// tie, so the same two points always give the same v0 and v1.
/// </summary>
public class Edge2d
{
    public Vector2 v0;
    public Vector2 v1;

    // Below this sine of the angle between them, segments count as parallel.
    const float ParallelSine = 1e-5f;

    public Edge2d(Vector2 v0, Vector2 v1)
    {
        if (v0.x > v1.x || (v0.x == v1.x && v0.y > v1.y))
        {
            this.v0 = v0;
            this.v1 = v1;
        }
        else
        {
            this.v0 = v1;
            this.v1 = v0;
        }
    }

    public static float cross(Vector2 v0, Vector2 v1)
    {
        return v0.x * v1.y - v0.y * v1.x;
    }

    public static bool isZero(float f) {
        if (f > float.Epsilon || f < -float.Epsilon)
            return false;
        return true;
    }

    /// <summary>
    /// Returns true only for segments that are not parallel and meet within both spans, endpoints
    /// included; collinear or parallel pairs give false even when they overlap.
    /// </summary>
    public static bool isIntersecting(Edge2d e0, Edge2d e1) {
        Vector2 v1_0 = e0.v1 - e0.v0;
        Vector2 v1_1 = e1.v1 - e1.v0;
        float cross_v1_0_v1_1 = cross(v1_0, v1_1);
        float cross_v0_1_v1_0 = cross(e1.v0 - e0.v0, v1_0);
        // Rounding leaves collinear or parallel segments with fractional coordinates a tiny,
        // non-zero cross product, so it is measured against both lengths.
        bool parallel = Mathf.Abs(cross_v1_0_v1_1) <= ParallelSine * v1_0.magnitude * v1_1.magnitude;

        if (parallel && isZero(cross_v0_1_v1_0))
        {
            return false; // ignore collinear lines
        }

        if (parallel && !isZero(cross_v0_1_v1_0)) {
            return false; // parallel
        }

        // t0 and t1 are the crossing's positions along e0 and e1, within them from 0 to 1.
        float t0 = cross(e1.v0 - e0.v0, v1_1) / cross_v1_0_v1_1;
        float t1 = cross(e1.v0 - e0.v0, v1_0) / cross_v1_0_v1_1;

        if (!parallel && 0 <= t0 && t0 <= 1 && 0 <= t1 && t1 <= 1)
            return true;
        return false;
    }
}
