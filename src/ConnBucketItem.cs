/*
 * Describes a connector type as a list item; it carries the connection's type, subtype, length,
 * cap value and icon rotation. Create fills these fields and also sets the base name, description
 * and icon file. Equality and hashing use only type and subtype.
 */
using UnityEngine;

public class ConnBucketItem : BucketItem
{
    private PhysicalT m_connType;
    private int m_subType;
    private float m_length;
    private int m_capValue;
    private Matrix4x4 m_iconMatrix;

    /// <summary>
    /// Two items are equal when type and subtype match; length, cap, name and icon are ignored.
    /// Anything that is not a ConnBucketItem, including a plain BucketItem, is unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
        ConnBucketItem item = obj as ConnBucketItem;
        if (item == null)
        {
            return false;
        }
        return m_connType == item.m_connType && m_subType == item.m_subType;
    }

    public override int GetHashCode()
    {
        // Type value plus subtype, so type 2 with subtype 3 and type 3 with subtype 2 both give 5;
        // equal items still hash alike.
        return (int)m_connType + m_subType;
    }

    public Matrix4x4 IconMatrix
    {
        get
        {
            return m_iconMatrix;
        }
    }

    public PhysicalT ConnType
    {
        get
        {
            return m_connType;
        }
    }

    public int SubType
    {
        get
        {
            return m_subType;
        }
    }

    public float Length
    {
        get
        {
            return m_length;
        }
    }

    public int CapValue
    {
        get
        {
            return m_capValue;
        }
    }

    public static ConnBucketItem Create(PhysicalT connType, int subType, float length, int capValue, string name, string iconFileName, Matrix4x4 iconMatrix)
    {
        ConnBucketItem item = new ConnBucketItem();
        item.m_connType = connType;
        item.m_subType = subType;
        item.m_length = length;
        item.m_capValue = capValue;
        item.ModelName = PEModelConnectivity.GetConnName(item.m_connType, item.m_subType, item.m_length, item.m_capValue);
        // Assigning Description also builds the inherited number caches from the connector's
        // display name.
        item.Description = name;
        item.ModelFileName = iconFileName;
        item.m_iconMatrix = iconMatrix;
        return item;
    }
}
