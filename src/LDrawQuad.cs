/*
 * Parses an LDraw type 4 line into four points with z negated, stored in reverse file order. It
 * then reorders the points so they trace the quad's outline rather than a crossed bow-tie. invert
 * and writeToBuilder both rely on that reversed storage.
 */
using System;
using UnityEngine;
using System.Text;

public class LDrawQuad : LDrawPrimitive
{
	public LDrawQuad ()
	{
		this.vertices = new Vector3[4];
	}
	
	// copy constructor
    public LDrawQuad (LDrawQuad original) : base(original)
	{
	}
	
	// do initialization
    public override bool initWithLine (string line)
	{
		if (line == null) { return false; }
        string[] cmp = line.Split(' ');
        this.colorCode = StudioColor.parseColorCodeFromString(cmp[1]);
        Vector3 tmp = new Vector3(parseFloat(cmp[11]), parseFloat(cmp[12]), -parseFloat(cmp[13]));
        vertices[0] = tmp;
        tmp = new Vector3(parseFloat(cmp[8]), parseFloat(cmp[9]), -parseFloat(cmp[10]));
        vertices[1] = tmp;
        tmp = new Vector3(parseFloat(cmp[5]), parseFloat(cmp[6]), -parseFloat(cmp[7]));
        vertices[2] = tmp;
        tmp = new Vector3(parseFloat(cmp[2]), parseFloat(cmp[3]), -parseFloat(cmp[4]));
        vertices[3] = tmp;
		// LDraw quad vertices are stored in a weird order, which eventually will flip the quad face..
        // so we should fix that by hacky way..
		Vector3 fromZerotoOne = vertices[1] - vertices[0];
        Vector3 fromZeroToThree = vertices[3] - vertices[0];
        Vector3 fromTwoToThree = vertices[3] - vertices[2];
        Vector3 fromTwoToOne = vertices[1] - vertices[2];
        Vector3 fromThreeToZero = vertices[0] - vertices[3];
        Vector3 fromThreeToTwo = vertices[2] - vertices[3];
        Vector3 crossZeroOneThree = Vector3.Cross(fromZerotoOne, fromZeroToThree);
        Vector3 crossTwoThreeOne = Vector3.Cross(fromTwoToThree, fromTwoToOne);
        Vector3 crossThreeZeroTwo = Vector3.Cross(fromThreeToZero, fromThreeToTwo);
        if (Vector3.Dot(crossZeroOneThree, crossThreeZeroTwo) < 0)
        {
            Vector3 tmp2 = vertices[2];
            vertices[2] = vertices[3];
            vertices[3] = tmp2;
        }
        else if (Vector3.Dot(crossTwoThreeOne, crossThreeZeroTwo) < 0)
        {
            Vector3 tmp2 = vertices[1];
            vertices[1] = vertices[2];
            vertices[2] = tmp2;
        }
		return true;
	}
	
	// invert direction by flipping order
    public override void invert()
	{
        // Reversing the vertex order flips the winding and so the face direction.
        Vector3 tmp = vertices[3];
        vertices[3] = vertices[0];
        vertices[0] = tmp;
        tmp = vertices[2];
        vertices[2] = vertices[1];
        vertices[1] = tmp;
	}
	
	// write to file
    public override void writeToBuilder(bool withBLId, StringBuilder stringBuilder)
    {
        int newColorCode = this.colorCode;
        if (withBLId)
            newColorCode = ColorLibrary.Instance.GetBLColorIdFromLDrawId(this.colorCode);
        // Vertices are written from 3 down to 0 with z negated, undoing the reversal and axis flip
        // of parsing, at three decimals. After a reorder swap, the output order differs from the
        // input line.
        stringBuilder.AppendFormat("4 {0} {1:f3} {2:f3} {3:f3} {4:f3} {5:f3} {6:f3} {7:f3} {8:f3} {9:f3} {10:f3} {11:f3} {12:f3}", newColorCode, this.vertices[3].x, this.vertices[3].y, -this.vertices[3].z, this.vertices[2].x, this.vertices[2].y, -this.vertices[2].z, this.vertices[1].x, this.vertices[1].y, -this.vertices[1].z, this.vertices[0].x, this.vertices[0].y, -this.vertices[0].z);
    }
}
