/*
 * Converts an LDD model, either a zipped .lxf or a plain .lxfml, into LDraw text. The singleton's
 * constructor loads the brick, material, transformation and assembly mapping tables from ldraw.xml
 * once. convertLxfToLdr then reads every Part element, maps its design id to an LDraw file name
 * and its first material to an LDraw colour, picks a correction transform, and turns the part's
 * bone transform into an LDraw position and rotation. Progress goes through onProgressChanged, and
 * Cancel stops the loop at the next part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Ionic.Zip;

public class LDDToLDrawConverter {
    public delegate void StringLongLongDelegate(string text, long a, long b);

    public StringLongLongDelegate onProgressChanged;

    static LDDToLDrawConverter _instance = null;
    StudioArchiveManager m_archiveManager;

    /// <summary>
    /// Maps a lowercased lego design id to a lowercased LDraw file name.
    /// </summary>
    Dictionary<string, string> brickMapFromLDD;
    Dictionary<int, int> materialMapFromLDD;
    Dictionary<string, Assembly> assemplyMapFromLDD;
    /// <summary>
    /// Correction transforms keyed by LDraw file name alone, from entries without a lego attribute.
    /// </summary>
    Dictionary<string, UnityEngine.Matrix4x4> transformaionMapFromLDD;
    /// <summary>
    /// Correction transforms keyed by (lego id, LDraw file name). These are checked before the
    /// name-only map.
    /// </summary>
    Dictionary<KeyValuePair<string, string>, UnityEngine.Matrix4x4> transformaionMapFromLDDToLDraw;

    /// <summary>
    /// Set by Cancel, cleared at the start of each conversion and checked before each part.
    /// </summary>
    bool m_isCanceld = false;

    public static LDDToLDrawConverter Instacne {
        // The first access builds the instance, which loads ldraw.xml. Later accesses reuse the
        // same tables.
        get {
            if (_instance == null)
                _instance = new LDDToLDrawConverter();
            return _instance;
        }
    }

    LDDToLDrawConverter() {
        m_archiveManager = StudioArchiveManager.Instance;
        loadLdrawXml();
    }

    /// <summary>
    /// Takes effect at the next part boundary. A call made before convertLxfToLdr starts is lost,
    /// because the flag is cleared on entry.
    /// </summary>
    public void Cancel() {
        m_isCanceld = true;
    }

    /// <summary>
    /// Reads a zipped ".lxf" or a plain ".lxfml". Returns "" for any other path, null when cancelled
    /// mid-way, and otherwise the LDraw text with one type-1 line per part.
    /// </summary>
    public string convertLxfToLdr(string filePath) {
        m_isCanceld = false;
        MemoryStream outStream = new MemoryStream();
        // The extension check is case-sensitive. From a .lxf archive only the entry named
        // IMAGE100.LXFML is extracted; without that entry the stream stays empty.
        if (filePath.EndsWith(".lxf")) {
            ZipFile zip = new ZipFile(filePath);
            foreach (ZipEntry e in zip) {
                if (e.FileName == "IMAGE100.LXFML") {
                    e.Extract(outStream);
                }
            }
            zip.Dispose();
        }
        else if (filePath.EndsWith(".lxfml"))
            outStream = new MemoryStream(File.ReadAllBytes(filePath));
        else
            return "";

        if (onProgressChanged != null) {
            onProgressChanged("Parsing lxf...", 0, 1);
        }

        XmlDocument lddFile = new XmlDocument();
        // With no resolver, external DTDs and entities are not fetched while loading.
        lddFile.XmlResolver = null;
        try {
            // ToArray copies the whole buffer whatever the stream position, so loading reads from
            // the start even though Extract leaves the stream at its end.
            lddFile.Load(new MemoryStream(outStream.ToArray()));
        }
        catch {
            UnityEngine.Debug.Log("exception");
        }

        // Part elements are collected from anywhere in the document, in document order.
        XmlNodeList partNodeList = lddFile.GetElementsByTagName("Part");

        string ldrStr = "";
        //add ldr comments
        ldrStr +=
    "0 FILE UntitledModel.ldr\r\n" +
    "0 Untitled Model\r\n" +
    "0 Name:  UntitledModel\r\n" +
    "0 Author:  \r\n";

        int partCount = partNodeList.Count;
        for (int i = 0; i < partCount; i++) {
            if (m_isCanceld) return null;
            Part part = new Part(partNodeList[i]);
            string brickFileName;
            int colorCode = 0;
            // An unmapped design id falls back to the id plus ".dat", so 3001 becomes 3001.dat.
            if (brickMapFromLDD.ContainsKey(part.designID))
                brickFileName = brickMapFromLDD[part.designID];
            else
                brickFileName = part.designID + ".dat";

            // Only the first material is used. TryGetValue resets colorCode to 0 on a miss, so
            // unmapped materials are written with colour 0.
            int lddColorCode = part.materials[0];
            colorCode = 0;
            if (!materialMapFromLDD.TryGetValue(lddColorCode, out colorCode))
                UnityEngine.Debug.Log("No mapping Info. for material ID: " + lddColorCode);

            UnityEngine.Matrix4x4 ldrTransformation = UnityEngine.Matrix4x4.identity;
            // Lookup order is the (design id, file name) pair, then the file name alone, else the
            // identity matrix.
            if (transformaionMapFromLDDToLDraw.ContainsKey(new KeyValuePair<string, string>(part.designID, brickFileName)))
                ldrTransformation = transformaionMapFromLDDToLDraw[new KeyValuePair<string, string>(part.designID, brickFileName)];
            else if (transformaionMapFromLDD.ContainsKey(brickFileName))
                ldrTransformation = transformaionMapFromLDD[brickFileName];


            UnityEngine.Matrix4x4 t_newRot = UnityEngine.Matrix4x4.identity;
            UnityEngine.Matrix4x4 t_newRotInv = UnityEngine.Matrix4x4.identity;
            UnityEngine.Matrix4x4 boneTransf = part.bone.transformation;
            UnityEngine.Matrix4x4 boneTransfInv = boneTransf.inverse;

            t_newRot *= ldrTransformation;
            t_newRotInv = t_newRot.inverse;

            // The translation columns are zeroed in both inverses, so their product is a pure
            // rotation.
            UnityEngine.Matrix4x4 t_newRotFixed = boneTransfInv;
            t_newRotFixed.m03 = 0;
            t_newRotFixed.m13 = 0;
            t_newRotFixed.m23 = 0;   //only use rotation to fix reflection

            UnityEngine.Matrix4x4 t_newRotInvFixed = t_newRotInv;
            t_newRotInvFixed.m03 = 0;
            t_newRotInvFixed.m13 = 0;
            t_newRotInvFixed.m23 = 0;

            // pos2 is the correction transform's offset and pos1 the bone's position.
            UnityEngine.Vector4 pos2 = t_newRot.GetColumn(3);
            UnityEngine.Vector4 pos1 = boneTransf.GetColumn(3);

            // mr mirrors x. Wrapping the combined rotation in mr on both sides converts it to the
            // other handedness; an identity rotation stays identity, because mr times mr is
            // identity.
            UnityEngine.Matrix4x4 mr = UnityEngine.Matrix4x4.identity;
            mr.m00 = -1;
            UnityEngine.Matrix4x4 t_rot = mr * t_newRotFixed * t_newRotInvFixed * mr;

            UnityEngine.Matrix4x4 t_newRotInvPos = t_newRotFixed * t_newRotInvFixed;

            // The correction offset, rotated by the combined rotation, is subtracted from the bone
            // position.
            UnityEngine.Vector4 posOffset = t_newRotInvPos.MultiplyPoint(pos2);
            // Coordinates are scaled by 25, with y and z negated. For example, pos1 (0.8, 0.96,
            // 0.4) with zero offset gives (20, -24, -10).
            UnityEngine.Vector4 pos = new UnityEngine.Vector4((pos1.x - posOffset.x) * 25f,
                    -(pos1.y - posOffset.y) * 25f,
                    -(pos1.z - posOffset.z) * 25f, 1);

            // Emits "1 colour x y z", then the rotation matrix row by row, then the file name,
            // each number with six decimals.
            string partStr = "1 " + colorCode.ToString() + " " + //part color
       string.Format("{0:f6}", pos.x) + " " + string.Format("{0:f6}", pos.y) + " " + string.Format("{0:f6}", pos.z) //pos
       + " " + string.Format("{0:f6}", t_rot.m00) + " " + string.Format("{0:f6}", t_rot.m01) + " " + string.Format("{0:f6}", t_rot.m02) + //rot
             " " + string.Format("{0:f6}", t_rot.m10) + " " + string.Format("{0:f6}", t_rot.m11) + " " + string.Format("{0:f6}", t_rot.m12) +
             " " + string.Format("{0:f6}", t_rot.m20) + " " + string.Format("{0:f6}", t_rot.m21) + " " + string.Format("{0:f6}", t_rot.m22) +
             " " + brickFileName;
            ldrStr += partStr + "\r\n";

            // Reports i before it is incremented, so the last report is partCount - 1 of
            // partCount.
            if (onProgressChanged != null) {
                onProgressChanged("Parsing lxf...", i, partCount);
            }
        }
        outStream.Close();
        return ldrStr;
    }



    /// <summary>
    /// Builds fresh dictionaries and fills them from the mapping file read through the archive
    /// manager. A malformed number or a duplicate key throws out of the constructor.
    /// </summary>
    void loadLdrawXml() {
        brickMapFromLDD = new Dictionary<string, string>();
        materialMapFromLDD = new Dictionary<int, int>();
        assemplyMapFromLDD = new Dictionary<string, Assembly>();
        transformaionMapFromLDD = new Dictionary<string, UnityEngine.Matrix4x4>();
        transformaionMapFromLDDToLDraw = new Dictionary<KeyValuePair<string, string>, UnityEngine.Matrix4x4>();

        var path = StudioPathInfoManager.MappingInfoDirectory + "ldraw.xml";

        XmlDocument xml = new XmlDocument();
        xml.Load(m_archiveManager.Stream(path, FileMode.Open));
        XmlNodeList materialNodeList = xml.GetElementsByTagName("Material");
        XmlNodeList bricksNodeList = xml.GetElementsByTagName("Brick");
        XmlNodeList transformationNodeList = xml.GetElementsByTagName("Transformation");
        XmlNodeList assemplyNodeList = xml.GetElementsByTagName("Assembly");

        insertMaterialMapping(materialNodeList);
        insertBrickMapping(bricksNodeList);
        insertTransformMapping(transformationNodeList);
        insertAssemplyMapping(assemplyNodeList);

    }

    /// <summary>
    /// Maps each element's lego attribute to its ldraw attribute, both parsed as integers.
    /// </summary>
    void insertMaterialMapping(XmlNodeList nodeList) {
        for (int i = 0; i < nodeList.Count; i++) {
            //parse xml node
            XmlNode node = nodeList[i];
            if (node.NodeType == XmlNodeType.Element) {
                int ldrawId = int.Parse(node.Attributes.GetNamedItem("ldraw").InnerText);
                int legoId = int.Parse(node.Attributes.GetNamedItem("lego").InnerText);
                materialMapFromLDD.Add(legoId, ldrawId);
            }
        }
    }

    void insertBrickMapping(XmlNodeList nodeList) {
        for (int i = 0; i < nodeList.Count; i++) {
            //parse xml node
            XmlNode node = nodeList[i];
            if (node.NodeType == XmlNodeType.Element) {
                string ldrawId = node.Attributes.GetNamedItem("ldraw").InnerText.ToLower();
                string legoId = node.Attributes.GetNamedItem("lego").InnerText.ToLower();
                brickMapFromLDD.Add(legoId, ldrawId);
            }
        }
    }

    void insertTransformMapping(XmlNodeList nodeList) {
        for (int i = 0; i < nodeList.Count; i++) {
            //parse xml node
            XmlNode node = nodeList[i];
            if (node.NodeType == XmlNodeType.Element) {
                // The optional lego attribute decides which transform map receives the entry.
                string ldrawId = node.Attributes.GetNamedItem("ldraw").InnerText.ToLower();
                string legoId = null;
                if (node.Attributes.GetNamedItem("lego") != null)
                    legoId = node.Attributes.GetNamedItem("lego").InnerText.ToLower();

                string sx = node.Attributes.GetNamedItem("tx").InnerText;
                string sy = node.Attributes.GetNamedItem("ty").InnerText;
                string sz = node.Attributes.GetNamedItem("tz").InnerText;

                string ax = node.Attributes.GetNamedItem("ax").InnerText;
                string ay = node.Attributes.GetNamedItem("ay").InnerText;
                string az = node.Attributes.GetNamedItem("az").InnerText;

                string angle = node.Attributes.GetNamedItem("angle").InnerText;

                UnityEngine.Vector3 vPos = new UnityEngine.Vector3(float.Parse(sx), float.Parse(sy), float.Parse(sz));
                // angle is read in radians and converted to degrees for AngleAxis; for example,
                // 1.5708 becomes about 90 degrees around (ax, ay, az).
                UnityEngine.Quaternion vRot = UnityEngine.Quaternion.AngleAxis(float.Parse(angle) * UnityEngine.Mathf.Rad2Deg,
                    new UnityEngine.Vector3(float.Parse(ax), float.Parse(ay), float.Parse(az)));

                // Combines translation and rotation with unit scale. An empty lego attribute also
                // sends the entry to the name-only map.
                UnityEngine.Matrix4x4 vTra = UnityEngine.Matrix4x4.TRS(vPos, vRot, UnityEngine.Vector3.one);
                if (!string.IsNullOrEmpty(legoId))
                    transformaionMapFromLDDToLDraw.Add(new KeyValuePair<string, string>(legoId, ldrawId), vTra);
                else
                    transformaionMapFromLDD.Add(ldrawId, vTra);
            }
        }
    }

    /// <summary>
    /// Each Assembly is filled from its node and keyed by its lego value.
    /// </summary>
    void insertAssemplyMapping(XmlNodeList nodeList) {
        for (int i = 0; i < nodeList.Count; i++) {
            //parse xml node
            XmlNode node = nodeList[i];
            if (node.NodeType == XmlNodeType.Element) {
                Assembly assembly = new Assembly();
                assembly.insert(node);
                assemplyMapFromLDD.Add(assembly.lego, assembly);
            }
        }
    }
}
