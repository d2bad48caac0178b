/*
 * Parses and writes an LDraw type-2 line: a colour code and two points. z is negated on read and
 * again on write, so values round-trip.
 */
using System.Text;
using UnityEngine;

public class LDrawLine : LDrawPrimitive {
    public LDrawLine() : base() {
        vertices = new Vector3[2];
    }

    public LDrawLine(LDrawLine original) : base(original) {
    }

    public override void invert() {
    }

    public override bool initWithLine(string line) {
        if (line == null)
            return false;

        // Expects "2 colour x1 y1 z1 x2 y2 z2" separated by single spaces. For example, "2 24 0 0
        // 5 1 0 5" stores (0,0,-5) and (1,0,-5).
        string[] lineComponents = line.Split(' ');
        this.colorCode = StudioColor.parseColorCodeFromString (lineComponents [1]);

        Vector3 ver = new Vector3(parseFloat(lineComponents[2]), parseFloat(lineComponents[3]), -parseFloat(lineComponents[4]));
        vertices[0] = ver;
        ver = new Vector3(parseFloat(lineComponents[5]), parseFloat(lineComponents[6]), -parseFloat(lineComponents[7]));
        vertices[1] = ver;

        return true;
    }

    public override void writeToBuilder(bool withBLId, StringBuilder stringBuilder) {

        int color = colorCode;
        // With withBLId, the colour code is replaced by its ColorLibrary id.
        if (withBLId)
            color = ColorLibrary.Instance.GetBLColorIdFromLDrawId(colorCode);

        stringBuilder.AppendFormat("2 {0} {1:f3} {2:f3} {3:f3} {4:f3} {5:f3} {6:f3}",
            color, vertices[0].x, vertices[0].y, -vertices[0].z, vertices[1].x, vertices[1].y, -vertices[1].z);
    }
}
