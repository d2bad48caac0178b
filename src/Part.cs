/*
 * Builds a part record from an LDD XML Part element: refID, designID, the comma-separated material
 * ids, optional decoration ids, and a Bone made from the element's first child node.
 */
using System.Xml;

public class Part {
    public int refID;
    public string designID;
    public int[] materials;
    public int[] decoration;
    public Bone bone;

    public Part(XmlNode node) {
        refID = int.Parse(node.Attributes.GetNamedItem("refID").InnerText);
        designID = node.Attributes.GetNamedItem("designID").InnerText;

        //materials
        string[] materialStrs = node.Attributes.GetNamedItem("materials").InnerText.Split(',');
        materials = new int[materialStrs.Length];
        for (int i = 0; i < materials.Length; i++) {
            materials[i] = int.Parse(materialStrs[i]);
        }

        // decoration
        if (node.Attributes.GetNamedItem("decoration") != null) {
            string decoStr = node.Attributes.GetNamedItem("decoration").InnerText;
            if (decoStr != null && decoStr.Length > 0) {
                string[] decorationStrs = decoStr.Split(',');
                decoration = new int[decorationStrs.Length];
                for (int i = 0; i < decoration.Length; i++) {
                    decoration[i] = int.Parse(decorationStrs[i]);
                }
            }
        }
        
        bone = new Bone(node.ChildNodes[0]);
    }


}
