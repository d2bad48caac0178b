/*
 * Reads assembly descriptions from XML nodes into plain objects. Assembly.insert takes an
 * element's ldraw, lego and tx/ty/tz attributes and turns each Part child into an AssemblyPart,
 * which holds a lower-cased ldraw name, a color and twelve matrix numbers. Bone separately reads a
 * refID and a comma-separated transformation into a Unity Matrix4x4. Callers read the public
 * fields after construction.
 */
using System.Collections.Generic;

using System.Xml;


public class Assembly
{
    public string ldraw;
    public string lego;
    public UnityEngine.Vector3 trans;

    public List<AssemblyPart> listParts;

    public Assembly()
    {
        listParts = new List<AssemblyPart>();
    }

    /// <summary>
    /// The ldraw, lego, tx, ty and tz attributes are read with GetNamedItem, so a missing one
    /// yields null and throws on InnerText. tx/ty/tz are parsed as floats into trans. Calling
    /// insert again overwrites the scalar fields but appends to listParts.
    /// </summary>
    public void insert(XmlNode node)
    {
        ldraw = node.Attributes.GetNamedItem("ldraw").InnerText.ToLower();
        lego = node.Attributes.GetNamedItem("lego").InnerText.ToLower();

        string tx = node.Attributes.GetNamedItem("tx").InnerText.ToLower();
        string ty = node.Attributes.GetNamedItem("ty").InnerText.ToLower();
        string tz = node.Attributes.GetNamedItem("tz").InnerText.ToLower();
        trans = new UnityEngine.Vector3(float.Parse(tx), float.Parse(ty), float.Parse(tz));

        // Only direct children named Part are matched, and they are added in document order.
        XmlNodeList nodeList = node.SelectNodes("Part");
        for (int i = 0; i < nodeList.Count; i++)
        {
            XmlNode child = nodeList[i];
            if (child.NodeType == XmlNodeType.Element)
            {
                AssemblyPart part = new AssemblyPart(child);
                listParts.Add(part);
            }
        }
    }

}

public class AssemblyPart
{
    public string ldraw;
    public int color;
    public double[] m;

    public AssemblyPart(XmlNode node)
    {
        ldraw = node.Attributes.GetNamedItem("ldraw").InnerText.ToLower();
        // Color stays 0 when the attribute is absent.
        color = 0;
        if (node.Attributes.GetNamedItem("color") != null)
        {
            string colorvalue = node.Attributes.GetNamedItem("color").InnerText;
            color = int.Parse(colorvalue);
        }

        // Attributes m0 through m11 fill m by index, and any that is absent stays 0.
        m = new double[12];
        for (int i = 0; i < 12; i++)
        {
            string tag = "m" + i.ToString();
            if (node.Attributes.GetNamedItem(tag) == null)
            {
                m[i] = 0;
            }
            else
            {
                string value = node.Attributes.GetNamedItem(tag).InnerText;
                m[i] = double.Parse(value);
            }

        }

    }

}


public class Bone
{
    public int refID;
    public UnityEngine.Matrix4x4 transformation;
    public Bone(XmlNode node)
    {
        refID = int.Parse(node.Attributes.GetNamedItem("refID").InnerText);

        // Expects at least twelve comma-separated values. The first nine fill the upper-left 3x3
        // block row by row and the last three fill the translation column, so
        // "1,0,0,0,1,0,0,0,1,5,6,7" gives an identity rotation with translation (5,6,7). The
        // bottom row stays 0,0,0 from the zeroed struct, and m33 is then set to 1.
        string[] transforms = node.Attributes.GetNamedItem("transformation").InnerText.Split(',');
        transformation = new UnityEngine.Matrix4x4();
        transformation.m00 = float.Parse(transforms[0]);
        transformation.m01 = float.Parse(transforms[1]);
        transformation.m02 = float.Parse(transforms[2]);
        transformation.m10 = float.Parse(transforms[3]);
        transformation.m11 = float.Parse(transforms[4]);
        transformation.m12 = float.Parse(transforms[5]);
        transformation.m20 = float.Parse(transforms[6]);
        transformation.m21 = float.Parse(transforms[7]);
        transformation.m22 = float.Parse(transforms[8]);
        transformation.m03 = float.Parse(transforms[9]);
        transformation.m13 = float.Parse(transforms[10]);
        transformation.m23 = float.Parse(transforms[11]);
        transformation.m33 = 1;
    }
}
