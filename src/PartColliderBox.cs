/*
 * A box collider defined by a transform matrix and half extents, read from and written to one
 * space-separated text line. ParseString and Write both negate m02, m12, m20, m21 and m23, so a
 * parsed line written back keeps its z sign convention. Only the translation and size are rounded
 * to two decimals on parse. Size, Min, Center and MoveBy are all derived from the same two fields.
 */
using System;
using UnityEngine;

public class PartColliderBox
{
	protected Matrix4x4 m_transformMatrix;
	private Vector3 m_halfSize;
	private double _volume = -1;
	/// <summary>
	/// Volume uses the full extents; a half size of (1,2,3) gives 8*1*2*3 = 48.
	/// </summary>
	public double Volume
	{ 
		get 
		{
			if(_volume < 0)
				return 8*m_halfSize.x*m_halfSize.y*m_halfSize.z;
			else
				return _volume;
		} 
	}
	
	public Matrix4x4 TransformMatrix { 
		get { return m_transformMatrix; }
		set { m_transformMatrix = value;}
	}
	public Vector3 HalfSize { get { return m_halfSize; } set { m_halfSize = value; } }
	public Vector3 Size { get { return 2*m_halfSize; } set { m_halfSize = 0.5f*value; } }
	public Vector3 Center { get { return m_transformMatrix.GetColumn(3); } }
	public Vector3 Min {
		get {
			// Min maps the local corner at minus half size through the matrix, so under rotation
			// it is not the world-axis minimum.
			Vector3 localMin = -1 * m_halfSize;
			return m_transformMatrix.MultiplyPoint3x4(localMin);
		}
	}
	public Quaternion Rotation {
		get {
			Vector3 tempScale;
			Quaternion rotation;
			Matrix4x4Util.GetTRS(m_transformMatrix, out tempScale, out rotation, out tempScale);
			return rotation;
		}
	}
	
	public PartColliderBox()
	{
		m_transformMatrix = Matrix4x4.identity;
		m_halfSize = Vector3.zero;
	}
	
	public PartColliderBox(string line)
		: this()
	{
		ParseString(line);
	}

	public void MoveBy(Vector3 moveVector)
	{
		// Center converts to a Vector4 with w of 0, so w is set back to 1 to keep the matrix
		// affine.
		Vector4 newCenter = Center + moveVector;
		newCenter.w = 1;
		m_transformMatrix.SetColumn(3, newCenter);
	}
	
	public bool ParseString(string line)
	{
		string[] sline = line.Split(' ');

		// Fields 0 and 1 are not read. A line with fewer than 17 fields returns false and leaves
		// the box unchanged.
		if(sline.Length < 17)
			return false;
		
		m_transformMatrix.m00 = float.Parse(sline[ 2]);
		m_transformMatrix.m10 = float.Parse(sline[ 3]);
		m_transformMatrix.m20 = -float.Parse(sline[ 4]);
		m_transformMatrix.m01 = float.Parse(sline[ 5]);
		m_transformMatrix.m11 = float.Parse(sline[ 6]);
		m_transformMatrix.m21 = -float.Parse(sline[ 7]);
		m_transformMatrix.m02 = -float.Parse(sline[ 8]);
		m_transformMatrix.m12 = -float.Parse(sline[ 9]);
		m_transformMatrix.m22 = float.Parse(sline[10]);

        m_transformMatrix.m03 = ParseFloat(sline[11]);
        m_transformMatrix.m13 = ParseFloat(sline[12]);
        m_transformMatrix.m23 = -ParseFloat(sline[13]);

        m_halfSize.x = ParseFloat(sline[14]);
        m_halfSize.y = ParseFloat(sline[15]);
        m_halfSize.z = ParseFloat(sline[16]);

		return true;
	}
	
    protected float ParseFloat(string str)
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

	public string Write()
	{
		// The line starts with "9 0". The loops then emit the matrix column by column, rows 0 to
		// 2, which matches the field order ParseString reads: the columns fill fields 2 to 10 and
		// the translation fills fields 11 to 13.
		string line = "9 " + 0;
		Matrix4x4 matrix = m_transformMatrix;
		matrix.m20 *= -1;
		matrix.m21 *= -1;
		matrix.m02 *= -1;
		matrix.m12 *= -1;
		matrix.m23 *= -1;
		
		for(int j=0; j<4; j++)
		{
			for(int i=0; i<3; i++)
			{
				line += " ";
				line += matrix[i,j].ToString();
			}
		}
		for(int i=0; i<3; i++)
		{
			line += " ";
			line += m_halfSize[i].ToString(); // Sign matters for size
		}
		
		return line;
	}
}
