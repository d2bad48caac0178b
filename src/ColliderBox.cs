using UnityEngine;

public class ColliderBox : ColliderShape
{

    private Vector3 mSize;
    /// <summary>
    /// Size of the collider box including length, height, and width
    /// </summary>
    /// <value>The size.</value>
    public Vector3 Size
    {
        get { return mSize; }
        set { mSize = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ColliderBox"/> class.
    /// </summary>
    public ColliderBox(): base()
    {
        ColliderType = PhysicalT.ColliderBox;
        mSize = Vector3.zero;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ColliderBox"/> class. Copy collider box
    /// from an existing instance. This created a deep copy.
    /// </summary>
    /// <param name="original">Original.</param>
    public ColliderBox(ColliderBox original) : this()
    {
        // Size and transform are value types, so the copy does not share state with the original.
        mSize = original.mSize;
        transformMatrix = original.transformMatrix;
    }

    public ColliderBox(string line) : this()
    {
        // parseString returns the index of the last field it read; the three size values follow
        // it.
        int index = parseString(line);
        string[] strs = line.Split(' ');
        mSize = new Vector3(parseFloat(strs[index + 1]),parseFloat(strs[index + 2]),parseFloat(strs[index + 3]));
    }
}
