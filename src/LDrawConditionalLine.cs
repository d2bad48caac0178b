/*
 * Parses and writes an LDraw type-5 line holding a colour and two points. z is negated when read
 * and again when written, so coordinates round-trip.
 */
using System.Text;
using UnityEngine;

public class LDrawConditionalLine : LDrawPrimitive {
    public LDrawConditionalLine() : base() {
        vertices = new Vector3[2];
    }

    public LDrawConditionalLine(LDrawLine original) : base(original) {
    }

    public override void invert() {
    }

    public override bool initWithLine(string line) {
        if (line == null)
            return false;

        // Tokens must be separated by single spaces. Only tokens 1 to 7 are read, and int.Parse
        // throws on a non-numeric colour.
        string[] lineComponents = line.Split(' ');
        this.colorCode = int.Parse(lineComponents[1]);

        Vector3 ver = new Vector3(parseFloat(lineComponents[2]), parseFloat(lineComponents[3]), -parseFloat(lineComponents[4]));
        vertices[0] = ver;
        ver = new Vector3(parseFloat(lineComponents[5]), parseFloat(lineComponents[6]), -parseFloat(lineComponents[7]));
        vertices[1] = ver;

        return true;
    }

    public override void writeToBuilder(bool withBLId, StringBuilder stringBuilder) {

        int color = colorCode;
        // With withBLId, the colour code is mapped through ColorLibrary before writing.
        // Coordinates are written with three decimals.
        if (withBLId)
            color = ColorLibrary.Instance.GetBLColorIdFromLDrawId(colorCode);

        stringBuilder.AppendFormat("5 {0} {1:f3} {2:f3} {3:f3} {4:f3} {5:f3} {6:f3}",
            color, vertices[0].x, vertices[0].y, -vertices[0].z, vertices[1].x, vertices[1].y, -vertices[1].z);
    }
}
