using UnityEngine;

/// <summary>
/// A 2D segment whose endpoints are stored in a fixed order, larger x first and larger y on an x
/// tie, so the same two points always give the same v0 and v1.
/// </summary>
public class Edge2d
{
    public Vector2 v0;
    public Vector2 v1;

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

        if (isZero(cross_v1_0_v1_1) && isZero(cross_v0_1_v1_0))
        {
            return false; // ignore collinear lines
        }

        if (isZero(cross_v1_0_v1_1) && !isZero(cross_v0_1_v1_0)) {
            return false; // parallel
        }

        // t0 and t1 are positions along e0 and e1 in the range 0 to 1; the divisor may be zero
        // here, which is why the check below tests it again before trusting them.
        float t0 = cross(e1.v0 - e0.v0, v1_1) / cross_v1_0_v1_1;
        float t1 = cross(e1.v0 - e0.v0, v1_0) / cross_v1_0_v1_1;

        if (!isZero(cross_v1_0_v1_1) && 0 <= t0 && t0 <= 1 && 0 <= t1 && t1 <= 1)
            return true;
        return false;
    }
}
