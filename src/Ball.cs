/*
 * Describes a ball connector that is built from a text line, a binary record or another ball, and
 * tests and places connections against other ball connectors. The rotation check only needs the
 * shared type and paired subtype rule. The transform checks also reject a target more than one
 * fine grid unit ahead along the connector's direction. Placement keeps the parent part's rotation
 * and only moves the part.
 */
using UnityEngine;
using System;
using System.IO;

public class Ball : Connectivity
{
	private float[] flexAttributes;

    public Ball()
    {
        ConnType = PhysicalT.Ball;
    }

    public Ball(string line)
        : this()
    {
        parseString(line);
    }

    public Ball(Ball original)
        : base(original)
	{
		// Copies the values one by one so the copy owns its own array; a null array stays null.
		if (original.flexAttributes != null)
		{
			flexAttributes = new float[original.flexAttributes.Length];
			for (int i=0; i<flexAttributes.Length; ++i)
			{
				flexAttributes[i] = original.flexAttributes[i];
			}
		}
	}

	public Ball(BinaryReader br)
	{
		ConnType = PhysicalT.Ball;
		parseBytes(br);
	}

	private void parseBytes(BinaryReader br)
	{
		base.parseBytes(br);
	}

	private int parseString(string line)
	{
		int offset = base.parseString(line);
		string[] data = line.Split(' ');
		// Tokens after the matrix belong to the ball: with more than fifteen tokens, the token at
		// index 14 is read as a comma-separated float list, e.g. "0.5,1" gives two values.
		if (data.Length > offset+2)
		{
			string[] values = data[offset+1].Split(',');
			flexAttributes = new float[values.Length];
			for (int i=0; i<values.Length; ++i)
			{
				flexAttributes[i] = float.Parse(values[i]);
			}
		}

		return 0;
	}
    public override bool isConnectableWithRotation(IConnectivity toConn)
    {
        if (!this.isConnectable(toConn))
		{
            return false;
		}
		return true;
	}
    public override bool isConnectableWithRotation(Quaternion testQuaternionOfPart,IConnectivity toConn)
    {
        return isConnectableWithRotation(toConn);
    }
	public override bool isConnectableWithTransform(IConnectivity toConn)
	{
		if (!this.isConnectable(toConn))
        {
			return false;
        }

		// Only distance ahead of the connector counts; a target behind it gives a negative
		// projection and passes.
		if (Vector3.Dot(toConn.Position - this.Position, this.DirectionVector) >
			Extenstions.UnitValueXZ(GridType.Fine))
			return false;
		return true;
	}
	public override bool isConnectableWithTransform(Matrix4x4 testTransformOfPart, IConnectivity toConn)
	{

		if (!isConnectableWithRotation(toConn))
        {
			return false;
        }

		if (Vector3.Dot(toConn.Position - testTransformOfPart.MultiplyPoint3x4(this.LocalPosition),
			testTransformOfPart.MultiplyVector(this.LocalDirectionVector)) > Extenstions.UnitValueXZ(GridType.Fine))
			return false;
		return true;
    }
	public override ConnectivityTestResult getTransformMatrixForConnection(
		Camera camera, float screenDepthOfToConn, Matrix4x4 parentPartTransform, IConnectivity toConn)
    {
        ConnectivityTestResult result = new ConnectivityTestResult();
        result.ConnFrom = this;
        result.ConnTo = toConn;

		result.IsSuccess = true;

		Ball tball = toConn as Ball;

		Quaternion rot = Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartTransform);
        // Keeps the rotation of the current parent transform and moves the part so this
        // connector's world position lands on the target ball.
        Vector3 newPosition = tball.Position - rot * this.LocalPosition;
		result.NewTransform = Matrix4x4.TRS(newPosition, rot, Vector3.one);

		// With the position chosen this way the projected distance is about zero, so success rests
		// on the type and subtype match.
		if (!isConnectableWithTransform(result.NewTransform, toConn))
		{
			result.IsSuccess = false;
		}
        else 
        {
			// Stores the change relative to the current parent transform rather than the absolute
			// transform.
			result.NewTransform *= parentPartTransform.inverse;
        }
        return result;
	}

	public override string write()
	{
		string hingeParameter = null;
		return write(hingeParameter);
	}

	public override byte[] writeBytes()
	{
		return writeBytes(null);
	}
}
