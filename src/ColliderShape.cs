/*
 * An abstract base for collider shapes that holds a transform matrix and fills it from a
 * space-separated text line. parseString reads the rotation from fields 2 to 10 and the
 * translation from fields 11 to 13. It negates the entries that mix z with another axis (m02, m12,
 * m20, m21, m23), which flips the z axis of the stored transform.
 */
using System;
using UnityEngine;

public abstract class ColliderShape : ICollider
{
	public static ICollider copy(ICollider original)
	{
		ICollider newColl = null;
		switch(original.ColliderType)
        {
        	case PhysicalT.ColliderBox:
        		newColl = new ColliderBox(original as ColliderBox);
        		break;
        	case PhysicalT.ColliderSphere :
        		break;
        	case PhysicalT.ColliderCylinder :
        		break;
        }
        return newColl;
	}
	protected Matrix4x4 transformMatrix;

	private PhysicalT colliderType;
	public virtual PhysicalT PhysicsType { get { return PhysicalT.Collider; } }
	public virtual PhysicalT ColliderType {
		get { return colliderType; }
		set { colliderType = value; }
	}
	public Matrix4x4 TransformMatrix{
		get { return transformMatrix; }
		set { transformMatrix = value;}
	}

	public ColliderShape()
	{
		transformMatrix = Matrix4x4.identity;
	}
	
	public ColliderShape(string line)
		: this()
	{
	}
	
	/// <summary>
	/// Returns 13, the index of the last field read; a line with fewer than 14 fields throws on the
	/// array index.
	/// </summary>
	public int parseString(string line)
	{
		string[] sline = line.Split(' ');
		transformMatrix.m03 = parseFloat(sline[11]);
		transformMatrix.m13 = parseFloat(sline[12]);
		transformMatrix.m23 = -parseFloat(sline[13]);
		transformMatrix.m00 = float.Parse(sline[ 2]);
		transformMatrix.m01 = float.Parse(sline[ 5]);
		transformMatrix.m02 = -float.Parse(sline[ 8]);
		transformMatrix.m10 = float.Parse(sline[ 3]);
		transformMatrix.m11 = float.Parse(sline[ 6]);
		transformMatrix.m12 = -float.Parse(sline[ 9]);
		transformMatrix.m20 = -float.Parse(sline[ 4]);
		transformMatrix.m21 = -float.Parse(sline[ 7]);
		transformMatrix.m22 = float.Parse(sline[10]);
		return 13;
	}

    /// <summary>
    /// Rounds to two decimals, so 1.236 becomes 1.24. If float.Parse throws, double.Parse is tried
    /// and the result is rounded the same way.
    /// </summary>
    protected float parseFloat(string str)
    {
        try
        {
            return Mathf.Round(float.Parse(str) * 100f) / 100f;
        }
        catch
        {
            return Mathf.Round((float)double.Parse(str) * 100f) / 100f;
        }
    }
}
