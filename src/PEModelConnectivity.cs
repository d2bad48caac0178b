using System.Collections.Generic;
using UnityEngine;

/// <summary> 
/// PEModelConnectivity is the model of a connectivity in the part editor.
/// </summary>
public class PEModelConnectivity : PEModel
{
    public const string GroupPostfix = "_with_conn";
    private Connectivity m_conn;
    /// <summary>   Gets the connectivity.   </summary>
    /// <value> The connectivity.   </value>
    public Connectivity Connectivity { get { return m_conn; } }
    /// <summary>   Gets a value indicating whether this object is valid.   </summary>
    /// <value>
    /// true if this object is valid, false if not.   </value>
    public bool IsValid
    {
        get
        {
            PEPart part = m_conn.ParentPart as PEPart;
            // A connectivity with no PEPart parent has no scale to check, so it counts as valid.
            if (part == null)
                return true;
            Vector3 scale = part.GlobalScale;
            // Every axis whose absolute scale is more than 0.02 away from 1 must be allowed by
            // CanBeScaledInAxis. For example, a scale of (1, 3, 1) passes only for axle and slider
            // types, because only the Y axis may stretch.
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(Mathf.Abs(scale[i]) - 1.0f) > 0.02f
                    && !CanBeScaledInAxis(i, false))
                    return false;
            }
            return true;
        }
    }
    /// <summary>   Constructor.   </summary>
    /// <param name="conn"> The connection.   </param>
    public PEModelConnectivity(Connectivity conn)
    {
        m_conn = conn;
        m_sourceType = SourceTypeT.Connectivity;
        m_modelType = ModelTypeT.Primitive;
        IsParsed = true;
        IsMeshReady = true;
        Init();
    }
    /// <summary>   Gets the conn description.   </summary>
    /// <param name="conn">         The connection.   </param>
    /// <param name="withHeader">   true to with header.   </param>
    /// <returns>   The conn description.   </returns>
    public static string GetConnDesc(Connectivity conn, bool withHeader)
    {
        string typeName = "";
        if (withHeader)
            typeName = "Connectivity: ";
        switch (conn.ConnType)
        {
            case PhysicalT.Stud:
                typeName += "Stud";
                break;
            case PhysicalT.Ball:
                typeName += "Ball";
                break;
            case PhysicalT.Fixed:
                typeName += "Fixed";
                break;
            case PhysicalT.Hinge:
                typeName += "Hinge";
                break;
            case PhysicalT.Slider:
                typeName += "Slider";
                break;
            case PhysicalT.Hole:
                typeName += "Bottom Hole";
                switch ((HoleT)conn.SubType)
                {
                    case HoleT.Brick:
                        typeName += " for Brick";
                        break;
                    case HoleT.Plate:
                        typeName += " for Plate";
                        break;
                    case HoleT.TechPinSocket:
                        typeName += " for Tech Pin Socket";
                        break;
                    case HoleT.Bar:
                        typeName += " for Bar";
                        break;
                    case HoleT.RoundHole:
                        typeName += " for Round Hole";
                        break;
                }
                break;
            case PhysicalT.Axle:
                switch ((AxleT)conn.SubType)
                {
                    case AxleT.Axle:
                        typeName += "Axle";
                        break;
                    case AxleT.AxleSocket:
                        typeName += "Axle Socket";
                        break;
                    case AxleT.AxleWidthGuard:
                        typeName += "Axle Guard";
                        break;
                    case AxleT.RoundHole:
                        typeName += "Round Hole";
                        break;
                    case AxleT.BarForRoundHole:
                        typeName += "Bar for Round Hole";
                        break;
                    case AxleT.Clip:
                        typeName += "Clip";
                        break;
                    case AxleT.Bar:
                        typeName += "Bar";
                        break;
                    case AxleT.TechnicPinSocket:
                        typeName += "Technic Pin Socket";
                        break;
                    case AxleT.TechnicPin:
                        typeName += "Technic Pin";
                        break;
                    case AxleT.TechnicPinWOHole:
                        typeName += "Technic Pin without Hole";
                        break;
                    case AxleT.BarWithPinSocket:
                        typeName += "Bar with Pin Socket";
                        break;
                    case AxleT.PinSocket:
                        typeName += "Pin Socket";
                        break;
                    case AxleT.Pin:
                        typeName += "Pin";
                        break;
                }
                break;
        }
        return typeName;
    }
    /// <summary>   Copies the given replacing child dictionary.   </summary>
    /// <param name="replacingChildDic">    (Optional) A dictionary of replacing childs.   </param>
    /// <returns>   A PEModel.   </returns>
    public override PEModel Copy(Dictionary<PEPart, PEPart> replacingChildDic = null)
    {
        // The connectivity is deep-copied so the new model never shares m_conn with the original.
        // SetPart on the copy then re-parents only the copy.
        PEModelConnectivity model = new PEModelConnectivity(ConnFromPEFile.CopyConnectivity(m_conn));
        CopyToOther(model, replacingChildDic);
        model.m_cachedMinPoint = m_cachedMinPoint;
        model.m_cachedMaxPoint = m_cachedMaxPoint;
        model.SetMeshMinMaxPoint(m_meshMinPoint, m_meshMaxPoint);
        // Bounds vertices are rebuilt from the copied min/max points, not shared with the source
        // model.
        model.m_cachedBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_cachedMinPoint, m_cachedMaxPoint);
        model.m_cachedAllVertices = model.m_cachedBoundsVertices;
        return model;
    }
    /// <summary>   Sets a part.   </summary>
    /// <param name="part"> The part.   </param>
    public override void SetPart(PEPart part)
    {
        m_conn.ParentPart = part;
    }
    public override void ClearCache() { }
    public override void NotifyModified() { }
    /// <summary>   Query if this object can be scaled in axis.   </summary>
    /// <param name="axis">         The axis.   </param>
    /// <param name="forFreeScale"> true to for free scale.   </param>
    /// <returns>   true if it succeeds, false if it fails.   </returns>
    public override bool CanBeScaledInAxis(int axis, bool forFreeScale)
    {
        // Free scaling defers entirely to the base model's rule.
        if (forFreeScale)
            return base.CanBeScaledInAxis(axis, forFreeScale);
        // Outside free scaling, only the Y axis may stretch, and only for axle and slider types,
        // whose Length runs along -Y.
        if (axis != 1)
            return false;
        PhysicalT connType = m_conn.ConnType;
        return connType == PhysicalT.Axle
            || connType == PhysicalT.Slider;
    }
    /// <summary>   Query if this object can be scaled in direction.   </summary>
    /// <param name="direction">        The direction.   </param>
    /// <param name="considerRepeat">   true to consider repeat.   </param>
    /// <returns>   true if it succeeds, false if it fails.   </returns>
    public override bool CanBeScaledInDirection(Vector3 direction, bool considerRepeat)
    {
        float sameDirEps = 0.001f;
        // Any direction with an X or Z component is refused; only a pure Y direction passes.
        // Because the dot product is taken with (1, 0, 1), equal and opposite X and Z components
        // cancel to zero and also pass.
        if (Mathf.Abs(Vector3.Dot(Vector3.forward + Vector3.right, direction)) > sameDirEps)
            return false;
        PhysicalT connType = m_conn.ConnType;
        return connType == PhysicalT.Axle
            || connType == PhysicalT.Slider;
    }
    /// <summary>   Gets the base point for scale.   </summary>
    /// <value> The base point for scale.   </value>
    public override Vector3 BasePointForScale
    {
        get
        {
            Vector3 point = Center;
            // The scale anchor sits on the face that mates. For a stud it is the bottom face
            // (MinPoint.y), and for a hole it is the top face (MaxPoint.y). Every other type
            // scales about its center.
            switch (m_conn.ConnType)
            {
                case PhysicalT.Stud:
                    point.y = MinPoint.y;
                    break;
                case PhysicalT.Hole:
                    point.y = MaxPoint.y;
                    break;
            }
            return point;
        }
    }
    /// <summary>   Initialises this object.   </summary>
    private void Init()
    {
        m_cachedMinPoint = Vector3.zero;
        m_cachedMaxPoint = Vector3.zero;
        float size = Extenstions.UnitValueXZ(GridType.Medium);
        float size2 = Extenstions.UnitValueY(GridType.Medium) * 0.5f;
        float connSize;
        float halfConnHeight;
        switch (m_conn.ConnType)
        {
            case PhysicalT.Stud:
                {
                    Stud conn = m_conn as Stud;
                    // Stud and hole boxes span Width by Height grid units in X and Z, and half a
                    // medium Y unit downward. The attaching point is the center of the top face.
                    m_cachedMinPoint = new Vector3(0, -size2, 0);
                    m_cachedMaxPoint = new Vector3(conn.Width * size, 0, conn.Height * size);
                    SetAttachingPoint(0,
                        new Vector3(m_cachedMaxPoint.x * 0.5f, 0, m_cachedMaxPoint.z * 0.5f));
                }
                break;
            case PhysicalT.Hole:
                {
                    Hole conn = m_conn as Hole;
                    m_cachedMinPoint = new Vector3(0, -size2, 0);
                    m_cachedMaxPoint = new Vector3(conn.Width * size, 0, conn.Height * size);
                    SetAttachingPoint(0,
                        new Vector3(m_cachedMaxPoint.x * 0.5f, 0, m_cachedMaxPoint.z * 0.5f));
                }
                break;
            case PhysicalT.Axle:
                // Even axle subtypes share the socket-style radius of size / 1.6, multiplied by a
                // per-subtype factor. For example, AxleSocket gets size / 1.6 * 0.5, and RoundHole
                // or TechnicPinSocket get size / 1.6 * 1.4.
                if (m_conn.SubType % 2 == 0)
                {
                    float scale = 1.0f;
                    if (m_conn.SubType == (int)AxleT.AxleSocket)
                        scale = 0.5f;
                    else if (m_conn.SubType == (int)AxleT.RoundHole || m_conn.SubType == (int)AxleT.TechnicPinSocket)
                        scale = 1.4f;
                    connSize = size / 1.6f * scale;
                }
                else if (m_conn.SubType == (int)AxleT.Clip)
                    connSize = size;
                else if (m_conn.SubType == (int)AxleT.TechnicPin)
                    connSize = 0.8f * size;
                else if (m_conn.SubType == (int)AxleT.TechnicPinWOHole)
                    connSize = 0.5f * size;
                else
                    connSize = size / 1.6f;
                // The axle's box hangs down from the origin by Length. Attaching point 0 is at the
                // top end and point 1 is at the bottom end.
                m_cachedMinPoint = new Vector3(-connSize, -m_conn.Length, -connSize);
                m_cachedMaxPoint = new Vector3(connSize, 0, connSize);
                SetAttachingPoint(0, Vector3.zero);
                SetAttachingPoint(1, Vector3.down * m_conn.Length);
                break;
            case PhysicalT.Slider:
                connSize = size * 0.5f;
                m_cachedMinPoint = new Vector3(-connSize, -m_conn.Length, -connSize);
                m_cachedMaxPoint = new Vector3(connSize, 0, connSize);
                SetAttachingPoint(0, Vector3.zero);
                SetAttachingPoint(1, Vector3.down * m_conn.Length);
                break;
            case PhysicalT.Hinge:
                connSize = size / 3;
                halfConnHeight = 1;
                m_cachedMinPoint = new Vector3(-connSize, -halfConnHeight, -connSize);
                m_cachedMaxPoint = new Vector3(connSize, halfConnHeight, connSize);
                SetAttachingPoint(0, Vector3.zero);
                break;
            default:
                // Types without a size of their own, such as Ball and Fixed, get a fixed 6x6x6 box
                // centered on the origin.
                connSize = 3;
                halfConnHeight = 3;
                m_cachedMinPoint = new Vector3(-connSize, -halfConnHeight, -connSize);
                m_cachedMaxPoint = new Vector3(connSize, halfConnHeight, connSize);
                SetAttachingPoint(0, Vector3.zero);
                break;
        }
        // The bounds, the vertex cache and the mesh min/max are all kept equal to the computed
        // box. Later code reads any of them.
        m_cachedBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_cachedMinPoint, m_cachedMaxPoint);
        m_cachedAllVertices = m_cachedBoundsVertices;
        m_meshMinPoint = m_cachedMinPoint;
        m_meshMaxPoint = m_cachedMaxPoint;
    }
    /// <summary>   Adds a cached minimum maximum point to 'ignoreOld'.   </summary>
    /// <param name="minPoint"> The minimum point.   </param>
    /// <param name="maxPoint"> The maximum point.   </param>
    /// <param name="ignoreOld">    true to ignore old.   </param>
    /// <returns>   true if it succeeds, false if it fails.   </returns>
    public bool AddCachedMinMaxPoint(Vector3 minPoint, Vector3 maxPoint, bool ignoreOld)
    {
        Vector3 oldMinPoint = m_cachedMinPoint;
        Vector3 oldMaxPoint = m_cachedMaxPoint;
        if (ignoreOld)
        {
            m_cachedMinPoint = minPoint;
            m_cachedMaxPoint = maxPoint;
        }
        else
        {
            // When merging, the new box is the union of the old and new boxes component by
            // component, so it can only grow.
            m_cachedMinPoint = Vector3.Min(minPoint, oldMinPoint);
            m_cachedMaxPoint = Vector3.Max(maxPoint, oldMaxPoint);
        }
        return true;
    }
    /// <summary>   Updates the minimum maximum by mesh.   </summary>
    public void UpdateMinMaxByMesh()
    {
        // DrawableConnectivity updates the cached min/max points first. The bounds and mesh
        // extents are then derived from those updated values.
        DrawableConnectivity.UpdateModelMinMax(this);
        m_cachedBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_cachedMinPoint, m_cachedMaxPoint);
        m_cachedAllVertices = m_cachedBoundsVertices;
        SetMeshMinMaxPoint(m_cachedMinPoint, m_cachedMaxPoint);
    }
    /// <summary>   Gets the name of the conn.   </summary>
    /// <param name="conn"> The connection.   </param>
    /// <returns>   The conn name.   </returns>
    public static string GetConnName(Connectivity conn)
    {
        int cap = 0;
        if (conn.ConnType == PhysicalT.Axle || conn.ConnType == PhysicalT.Slider)
        {
            bool isStartCapped;
            bool isEndCapped;
            if (conn.ConnType == PhysicalT.Axle)
            {
                isStartCapped = (conn as Axle).IsStartCapped;
                isEndCapped = (conn as Axle).IsEndCapped;
            }
            else
            {
                isStartCapped = (conn as Slider).IsStartCapped;
                isEndCapped = (conn as Slider).IsEndCapped;
            }
            cap = GetCapValue(isStartCapped, isEndCapped);
        }

        return GetConnName(conn.ConnType, conn.SubType, conn.Length, cap);
    }
    /// <summary>   Gets the name of the conn.   </summary>
    /// <param name="connType"> Type of the conn.   </param>
    /// <param name="subType">  Type of the sub.   </param>
    /// <param name="length">   The length.   </param>
    /// <param name="capValue"> The cap value.   </param>
    /// <returns>   The conn name.   </returns>
    public static string GetConnName(PhysicalT connType, int subType, float length, int capValue)
    {
        // Name format is type_subtype_length_cap. Axle subtypes use their lowercase enum name and
        // other types use the number. For example, an axle with subtype Axle, length 8 and both
        // ends capped gives "axle_axle_8_3".
        string connName = connType.ToString().ToLower() + "_";
        if (connType == PhysicalT.Axle)
            connName += ((AxleT)subType).ToString().ToLower();
        else
            connName += subType.ToString();
        connName += "_";
        // The length goes through float.ToString with the current culture. Parsing back uses
        // float.TryParse, which also uses the current culture.
        connName += length.ToString();
        connName += "_";
        connName += capValue.ToString();
        return connName;
    }
    /// <summary>   Gets a conn type and sub type from conn name.   </summary>
    /// <param name="connName"> Name of the conn.   </param>
    /// <param name="connType"> [out] Type of the conn.   </param>
    /// <param name="subType">  [out] Type of the sub.   </param>
    /// <param name="length">   [out] The length.   </param>
    /// <param name="capValue"> [out] The cap value.   </param>
    /// <returns>   true if it succeeds, false if it fails.   </returns>
    public static bool GetConnTypeAndSubTypeFromConnName(string connName, out PhysicalT connType, out int subType, out float length, out int capValue)
    {
        connType = PhysicalT.Fixed;
        subType = -1;
        length = 0f;
        capValue = 0;
        // A subtype or length containing "_" would shift the tokens. Enum names are lowercased, so
        // names are matched against lowercased enum names.
        string[] tokens = connName.Split('_');
        if (tokens.Length < 4)
            return false;
        string connTypeName = tokens[0];
        string subTypeName = tokens[1];
        foreach (PhysicalT t in System.Enum.GetValues(typeof(PhysicalT)))
        {
            if (connTypeName == t.ToString().ToLower())
            {
                connType = t;
                break;
            }
        }
        // If no axle enum name matches, subType stays -1 and the parse still goes on. An unknown
        // type name leaves connType as Fixed.
        if (connType == PhysicalT.Axle)
        {
            foreach (AxleT t in System.Enum.GetValues(typeof(AxleT)))
            {
                if (subTypeName == t.ToString().ToLower())
                {
                    subType = (int)t;
                    break;
                }
            }
        }
        else if (!int.TryParse(subTypeName, out subType))
        {
            subType = -1;
            return false;
        }
        if (!float.TryParse(tokens[2], out length))
            return false;
        if (!int.TryParse(tokens[3], out capValue))
            return false;
        return true;
    }
    ///<summary>   Creates a conn.   </summary>
    /// <param name="connName"> Name of the conn.   </param>
    /// <returns>   null if it fails, else.   </returns>
    public static Connectivity CreateConn(string connName)
    {
        PhysicalT connType;
        int subType;
        float length;
        int capValue;
        // The parse result is ignored. On failure, the defaults or values read before the failure
        // still go to CreateConn.
        GetConnTypeAndSubTypeFromConnName(connName, out connType, out subType, out length, out capValue);
        return CreateConn(connType, subType, length, capValue);
    }
    /// <summary>   Creates a conn.   </summary>
    /// <param name="connType"> Type of the conn.   </param>
    /// <param name="subType">  Type of the sub.   </param>
    /// <param name="length">   The length.   </param>
    /// <param name="capValue"> The cap value.   </param>
    /// <returns>   null if it fails, else.   </returns>
    public static Connectivity CreateConn(PhysicalT connType, int subType, float length, int capValue)
    {
        Connectivity newConn;
        switch (connType)
        {
            case PhysicalT.Axle:
                newConn = new Axle();
                break;
            case PhysicalT.Ball:
                newConn = new Ball();
                break;
            case PhysicalT.Slider:
                newConn = new Slider();
                break;
            case PhysicalT.Hinge:
                newConn = new Hinge();
                break;
            case PhysicalT.Fixed:
                newConn = new Fixed();
                break;
            // Stud and Hole, among others, are not created here and give null.
            default:
                return null;
        }
        newConn.ConnType = connType;
        newConn.SubType = subType;
        // Length and caps are applied only to types that have a length. For other types, Length
        // and capValue are ignored.
        if (connType == PhysicalT.Axle || connType == PhysicalT.Slider)
        {
            newConn.Length = length;
            bool isStartCapped;
            bool isEndCapped;
            GetIsCapped(capValue, out isStartCapped, out isEndCapped);
            if (connType == PhysicalT.Axle)
            {
                (newConn as Axle).IsStartCapped = isStartCapped;
                (newConn as Axle).IsEndCapped = isEndCapped;
            }
            else
            {
                (newConn as Slider).IsStartCapped = isStartCapped;
                (newConn as Slider).IsEndCapped = isEndCapped;
            }
        }
        return newConn;
    }
    /// <summary>   Gets a cap value.   </summary>
    /// <param name="isStartCapped">    true if this object is start capped.   </param>
    /// <param name="isEndCapped">  true if this object is end capped.   </param>
    /// <returns>   The cap value.   </returns>
    public static int GetCapValue(bool isStartCapped, bool isEndCapped)
    {
        // Bit 0 marks the start cap and bit 1 marks the end cap, so the value is always 0 to 3.
        // For example, start and end capped gives 1 + 2 = 3.
        int value = 0;
        if (isStartCapped)
            value++;
        if (isEndCapped)
            value += 2;
        return value;
    }
    /// <summary>   Gets a is capped.   </summary>
    /// <param name="capValue">         The cap value.   </param>
    /// <param name="isStartCapped">    [out] true if this object is start capped.   </param>
    /// <param name="isEndCapped">  [out] true if this object is end capped.   </param>
    public static void GetIsCapped(int capValue, out bool isStartCapped, out bool isEndCapped)
    {
        isStartCapped = false;
        isEndCapped = false;
        // This is the inverse of GetCapValue for 0 to 3. Any value of 2 or more sets the end cap,
        // so 4 would read as end capped only, and negative values set neither.
        if (capValue % 2 == 1)
            isStartCapped = true;
        if (capValue >= 2)
            isEndCapped = true;
    }
    /// <summary>   Parse connectivity info.   </summary>
    /// <param name="line">     The line.   </param>
    /// <param name="connType"> [out] Type of the conn.   </param>
    /// <param name="subType">  [out] Type of the sub.   </param>
    /// <param name="length">   [out] The length.   </param>
    /// <param name="capValue"> [out] The cap value.   </param>
    /// <returns>   true if it succeeds, false if it fails.   </returns>
    public static bool ParseConnInfo(string line, out PhysicalT connType, out int subType,
        out float length, out int capValue)
    {
        length = 0;
        connType = PhysicalT.Axle;
        subType = 0;
        capValue = 0;
        // This reads the first four space-separated numbers as type, subtype, length and cap. At
        // least five tokens are required even though the fifth is never read.
        string[] tokens = line.Split(' ');
        if (tokens.Length < 5)
            return false;
        int connTypeValue;
        if (!int.TryParse(tokens[0], out connTypeValue))
            return false;
        // The integer is cast to PhysicalT without a range check, so values outside the enum pass
        // through.
        connType = (PhysicalT)connTypeValue;
        if (!int.TryParse(tokens[1], out subType))
            return false;
        if (!float.TryParse(tokens[2], out length))
            return false;
        if (!int.TryParse(tokens[3], out capValue))
            return false;
        return true;
    }
    /// <summary>   Skip string.   </summary>
    /// <param name="line"> The line.   </param>
    /// <param name="c">    The character.   </param>
    /// <param name="n">    The int to process.   </param>
    /// <returns>   null if it fails, else.   </returns>
    public static string SkipString(string line, char c, int n)
    {
        // This drops everything up to and including the n-th occurrence of c. For example, "a b c"
        // with ' ' and 2 gives "c". It gives null if there are fewer than n occurrences.
        for (int i = 0; i < n; i++)
        {
            int end = line.IndexOf(c);
            if (end < 0)
                return null;
            line = line.Substring(end + 1);
        }
        return line;
    }
}
