/*
 * Keeps a type-0 line's text without its first two characters and writes it back behind "0 ".
 * invert does nothing.
 */
using System.Text;
using UnityEngine;

public class LDrawComment : LDrawPrimitive {
    public string strValue;

    public LDrawComment() : base() {
    }

    public LDrawComment(LDrawComment original) : this() {
        strValue = original.strValue;
    }

    public override void invert() {
    }

    public override bool initWithLine(string line) {
        // For example, "0 Name: car" stores "Name: car". Lines of two characters or fewer store an
        // empty string.
        if (line.Length > 2)
            strValue = line.Substring(2, line.Length - 2);
        else
            strValue = "";
        return true;
    }

    public override void writeToBuilder(bool withBLId, StringBuilder stringBuilder) {
        stringBuilder.Append("0 " + strValue);
    }
}
