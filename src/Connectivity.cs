/*
 * Holds the state and behaviour shared by the connector types: a local transform matrix, a
 * subtype, a file name and a parent part, from which world position and direction vectors are
 * derived and cached. Static factories read connectors from text lines or binary records by their
 * leading type code and dispatch to the matching subclass, and copy clones one through its copy
 * constructor. Text and binary forms store the same twelve matrix entries with the Z-related ones
 * negated on both read and write, so a value written and read back keeps its sign. The base
 * connection checks all return false, and subclasses override them to accept connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public abstract class Connectivity : IConnectivity,IPhysics
{
	protected Matrix4x4 transformMatrix;

	protected string fileName;

	protected IBLPart parentPart;

    protected int subType;

	private PhysicalT connType;

	private IConnectivity mOriginalConn;

    public abstract string write();
    public abstract byte[] writeBytes();

    #region for parse connectivity file
	/// <summary>
	/// Parses the bounding coll.
	/// </summary>
	/// <returns>The bounding coll.</returns>
	/// <param name="line">Line.</param>
	public static IPhysics parseCollider(string line)
	{
		line = line.Trim();
		if (line.Length == 0)
			return null;
		string[] data = line.Split(' ');
		if (data.Length == 0)
			return null;
		// A first token that is not an integer throws; only type 9 yields a collider, and every
		// other type returns null.
		int lineType = int.Parse(data[0]);
		IPhysics conn = null;
		if (lineType == 9)        // bounding collider
		{
			conn = new ColliderBox(line);
		}
		return conn;

	}
    public static ICollection<IPhysics> parseConnectivities(BinaryReader br) { 

        if(br == null) return null;
        List<IPhysics> conns = new List<IPhysics>(); 

       try{ 
            // Each record begins with a 16-bit type code; the body of a record of an unknown type
            // has no known length, so reading stops there rather than losing sync.
            while (br.BaseStream.Length != br.BaseStream.Position) {
                IPhysics conn = parseConnectivity(br); 
				if (conn == null) {
					break;
				}
				conns.Add(conn);
            }
        }catch(Exception ex){
            // An exception ends reading but keeps the connectors already added.
            Debug.Log(ex);
        }
        return conns; 
    }
 
    private static IPhysics parseConnectivity(BinaryReader br) { 
         
        try { 
            // The 16-bit type code comes first; each subclass constructor then reads its own body
            // from the same reader.
            PhysicalT physicalType = (PhysicalT)br.ReadInt16();
            IPhysics conn = null; 
            switch (physicalType){
            case PhysicalT.Axle:
                conn = new Axle(br);
                break;
            case PhysicalT.Ball:
                conn = new Ball(br);
                break;
            case PhysicalT.Hole:
                conn = new Hole(br);
                break;
            case PhysicalT.Stud:
                conn = new Stud(br);
                break;
            case PhysicalT.Fixed:
                conn = new Fixed(br);
                break;
            case PhysicalT.Hinge:
                conn = new Hinge(br);
                break;
            case PhysicalT.Rail:
                conn = new Rail(br);
                break;
            case PhysicalT.Slider:
                conn = new Slider(br);
                break;
            }
            return conn;
        } catch (Exception ex) {
            Debug.Log(ex);
        }
        return null;
    }
	public static IPhysics parseConnectivity(String line)
	{
		line = line.Trim();
		if (line.Length == 0)
			return null;
		string[] data = line.Split(' ');
		if (data.Length == 0)
			return null;
		// Unknown type codes fall through the switch and give null.
		PhysicalT lineType = (PhysicalT) int.Parse(data[0]);
		IPhysics conn = null;
		switch (lineType)
		{
		case PhysicalT.Axle:
			conn = new Axle(line);
			break;
		case PhysicalT.Ball:
			conn = new Ball(line);
			break;
		case PhysicalT.Hole:
			conn = new Hole(line);
			break;
		case PhysicalT.Stud:
			conn = new Stud(line);
			break;
		case PhysicalT.Fixed:
			conn = new Fixed(line);
			break;
		case PhysicalT.Hinge:
			conn = new Hinge(line);
			break;
		case PhysicalT.Rail:
			conn = new Rail(line);
			break;
		case PhysicalT.Slider:
			conn = new Slider(line);
			break;
		}
		return conn;

	}
    public static IConnectivity copy(IConnectivity original)
    {
        IConnectivity result = null;
        // Collider, bounding, comment and import types have no copy and give null, as does any
        // unlisted type; a null argument throws.
        switch (original.ConnType)
        {
        case PhysicalT.Axle:
            result = new Axle(original as Axle);
			break;
		case PhysicalT.Ball:
			result = new Ball(original as Ball);
			break;
		case PhysicalT.Hole:
			result = new Hole(original as Hole);
			break;
		case PhysicalT.Stud:
			result = new Stud(original as Stud);
			break;
		case PhysicalT.Fixed:
			result = new Fixed(original as Fixed);
			break;
		case PhysicalT.Hinge:
			result = new Hinge(original as Hinge);
			break;
                
		case PhysicalT.Rail:
			result = new Rail(original as Rail);
			break;
		case PhysicalT.Slider:
			result = new Slider(original as Slider);
			break;
		case PhysicalT.ColliderBox:
			break;
		case PhysicalT.BoundingAABB:
			break;
		case PhysicalT.Comment:
			break;
		case PhysicalT.Import:
			break;
        case PhysicalT.ColliderSphere:
            break;
        case PhysicalT.ColliderCylinder:
            break;
		}
        return result;
    }
	#endregion



    /// <summary>
    /// Falls back to this connector itself when no original was assigned, so the getter never
    /// returns null.
    /// </summary>
    public IConnectivity OriginalConn
    {
		get
		{
			if (mOriginalConn == null)
				return this;
			return mOriginalConn;
		}
        set
        {
            mOriginalConn = value;
        }
    }

	public IBLPart OriginalParentPart
	{
	    get;
		set;
	}
	
	/// <summary>
	/// Grid size and cells default to empty: the getters return null or zero and the setters
	/// discard the value unless a subclass overrides them.
	/// </summary>
	public virtual MatrixItem[,] MatrixItems { get { return null; } set { } }
    public virtual int Height { get { return 0; } set { } }
    public virtual int Width { get { return 0; } set { } }

	public virtual PhysicalT PhysicsType { get { return PhysicalT.Connectivity; } }

	/// <summary>
	/// Gets or sets the type of the conn.
	/// </summary>
	/// <value>The type of the conn.</value>
    public virtual PhysicalT ConnType
    {
        get
        {
			return	connType; 
        }
        set 
        {
            connType = value; 
        }
    }
    public Matrix4x4 TransformMatrix
    {
        get 
        { 
            return transformMatrix; 
        }
        set 
        {
            transformMatrix = value; 

			// Zero marks a cache entry as not yet computed, so clearing all six makes the getters
			// rebuild them from the new matrix; updateConnectivityOrientationInfo then refills the
			// world entries at once when a parent part is set.
			cachedLocalPosition = Vector3.zero;
			cachedLocalFrontDirectionVector = Vector3.zero;
			cachedLocalDirectionVector = Vector3.zero;
			cachedPosition = Vector3.zero;
			cachedDirectionVector = Vector3.zero;
			cachedFrontDirectionVector = Vector3.zero;
			updateConnectivityOrientationInfo();
        }
    }

	/// <summary>
	/// Vector3.zero doubles as the not-computed mark, so a connector truly at the origin recomputes
	/// its position on every read, with the same result.
	/// </summary>
	protected Vector3 cachedPosition = Vector3.zero;
	protected Vector3 cachedLocalPosition = Vector3.zero;
    public virtual Vector3 LocalPosition
    {
        get
        {
			if (cachedLocalPosition == Vector3.zero) {
				// The translation column of the local matrix is the connector's offset inside its
				// part.
				cachedLocalPosition = (Vector3)transformMatrix.GetColumn(3);
			}
			return cachedLocalPosition;
		}
    }
    public virtual Vector3 Position
    {
        get
        {
			// The world position is the local position carried through the parent part's matrix;
			// without a parent it equals the local position.
			if (cachedPosition == Vector3.zero) {
				if (parentPart != null) {
					cachedPosition = parentPart.TransformMatrix.MultiplyPoint3x4(LocalPosition);
				} else {
					cachedPosition = LocalPosition;
				}
			}
			return cachedPosition;
        }
    }
	public virtual float Length { get { return 0f; } set { } }

    private Vector3 cachedDirectionVector = Vector3.zero;
    private Vector3 cachedLocalDirectionVector = Vector3.zero;
    private Vector3 cachedFrontDirectionVector = Vector3.zero;
	private Vector3 cachedLocalFrontDirectionVector = Vector3.zero;
    public virtual Vector3 LocalDirectionVector
    {
        get
        {
			if (cachedLocalDirectionVector == Vector3.zero) {
				// The local Y axis of the matrix is the main direction; the setter below overrides
				// it until the matrix is next assigned.
				cachedLocalDirectionVector = transformMatrix.MultiplyVector (Vector3.up);
			}
			return cachedLocalDirectionVector;
        }
		set {
			cachedLocalDirectionVector = value;
		}
    }
    public virtual Vector3 DirectionVector
    {
        get
        {
			if (cachedDirectionVector == Vector3.zero)
			{
				if (parentPart != null)
				{
					cachedDirectionVector = parentPart.TransformMatrix.MultiplyVector(LocalDirectionVector);
				}
				else
				{
					cachedDirectionVector = LocalDirectionVector;
				}
			}
			return cachedDirectionVector;
        }
    }
    public virtual Vector3 LocalFrontDirectionVector
    {
        get
        {
			if (cachedLocalFrontDirectionVector == Vector3.zero) {
				// The local Z axis serves as the front direction.
				cachedLocalFrontDirectionVector = transformMatrix.MultiplyVector (Vector3.forward);
			}
			return cachedLocalFrontDirectionVector;
        }
        set
        {
			cachedLocalFrontDirectionVector = value;
        }
    }
    public virtual Vector3 FrontDirectionVector
    {
        get
        {
			if (cachedFrontDirectionVector == Vector3.zero)
			{
				if (parentPart != null)
				{
					cachedFrontDirectionVector = parentPart.TransformMatrix.MultiplyVector(LocalFrontDirectionVector);
				}
				else
				{
					cachedFrontDirectionVector = LocalFrontDirectionVector;
				}
			}
			return cachedFrontDirectionVector;
        }
    }  
    public int SubType
    {
        get
        {
            return subType;
        }

        set
        {
			subType = value;
        }
    }

    public string FileName
	{
		get
		{
			return fileName;
		}
		set
		{
			fileName = value;
		}
	}

    public virtual IBLPart ParentPart
    {
        get
        {
            return parentPart;
        }
        // A new parent leaves cached world values as they are; updateConnectivityOrientationInfo
        // recomputes them against the new parent.
        set
        {
            parentPart = value;
        }
    }


	//for grouping maintenance 
	public bool IsAlreadyConnected { get; set; }
	/// <summary>
	/// The copy constructor carries over neither this, IsAlreadyConnected nor OriginalConn, so a
	/// copy starts unconnected and reports itself as its own original.
	/// </summary>
	public IConnectivity connectedConn { get; set; }


    public Connectivity() 
    {
        this.transformMatrix = Matrix4x4.identity;
        this.cachedDirectionVector = Vector3.zero;
    }
    public Connectivity(Connectivity original) 
    {
		// Cached vectors are copied with the matrix so a placed connector's copy need not
		// recompute them; the copy refers to the same parent part.
		OriginalParentPart = original.OriginalParentPart;
        this.cachedDirectionVector = original.cachedDirectionVector;
        this.cachedLocalDirectionVector = original.cachedLocalDirectionVector;
        this.cachedFrontDirectionVector = original.cachedFrontDirectionVector;
		this.cachedLocalFrontDirectionVector = original.cachedLocalFrontDirectionVector;
        this.cachedPosition = original.cachedPosition;
        this.cachedLocalPosition = original.cachedLocalPosition;
        this.transformMatrix = original.transformMatrix;
        this.fileName = original.fileName;
        this.parentPart = original.parentPart;
        this.subType = original.subType;
        this.connType = original.connType;
    }
	/// <summary>
	/// Only sets up the identity matrix; the line itself is not parsed here.
	/// </summary>
	public Connectivity(string line) : this()
	{
	}

	public virtual void updateConnectivityOrientationInfo()
	{
		if (ParentPart != null)
		{
			updateConnectivityOrientationInfo(ParentPart.TransformMatrix);
		}
	}

	public virtual void updateConnectivityOrientationInfo(Matrix4x4 newTransformMatrix)
	{
        // Does nothing without a parent part, even when a matrix is passed; otherwise the world
        // caches are rebuilt from the given matrix, which need not be the parent's current one.
        if (parentPart == null)
        {
            return;
        }
        cachedPosition = newTransformMatrix.MultiplyPoint3x4(LocalPosition);
        cachedDirectionVector = newTransformMatrix.MultiplyVector(LocalDirectionVector);
        cachedFrontDirectionVector = newTransformMatrix.MultiplyVector(LocalFrontDirectionVector);

	}

    #region Connectablitity testing
    public static bool isConnectable(IConnectivity conn1, IConnectivity conn2)
    {
        if (conn1.ConnType != conn2.ConnType)
        {
            return false;
        }
        else
        {
            // The types must match, then the subtypes must pair an even value with the next odd
            // one, in either order: 2 with 3 connects, 3 with 3 or 2 with 1 does not. In C# a
            // negative odd value has remainder -1, so it never passes these tests.
            if (conn1.SubType % 2 == 1 && conn1.SubType - 1 == conn2.SubType)
            {
                return true;
            }
            if (conn2.SubType % 2 == 1 && conn2.SubType - 1 == conn1.SubType)
            {
                return true;
            } 
        }
        return false;
    }
	public virtual bool isConnectable(IConnectivity connector)
	{
		return isConnectable(this, connector);
	}
    /// <summary>
    /// The base versions of all connection checks reject everything; a connector type accepts
    /// connections only by overriding them.
    /// </summary>
    public virtual bool isConnectable(Matrix4x4 testPartTransformMatrix, List<IConnectivity> toConnectors)
    {
        return false;
    }

	public virtual bool isConnectableWithRotation(IConnectivity toConnector)
	{
		return false;
	}
    public virtual bool isConnectableWithRotation(Quaternion testPartQuaternion, IConnectivity toConnector)
	{
        return false;
    }
	public virtual bool isConnectableWithTransform(IConnectivity toConnector)
    {
        return false;
    }
	public virtual bool isConnectableWithTransform(Matrix4x4 testPartTransformMatrix, IConnectivity toConnector)
    {
        return false; 
    }

	public virtual ConnectivityTestResult getTransformMatrixForConnection(
		Camera camera, float screenDepthDiff, Matrix4x4 parentPartTransform, IConnectivity toConn)
	{
		ConnectivityTestResult result = new ConnectivityTestResult();
		result.ConnFrom = this;
		result.ConnTo = toConn;
		// On a failed check the result keeps IsSuccess false and an all-zero NewTransform.
		if (!isConnectableWithRotation(toConn))
		{
			return result;
		}
		Vector3 direction = toConn.DirectionVector;
		// Takes the part's current rotation, finds where it sends this connector's direction, and
		// prepends the shortest rotation that turns that direction onto the target's direction.
		Quaternion rot = 
			Quaternion.FromToRotation(Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartTransform)*LocalDirectionVector, direction)
			* Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartTransform);
		// Translates so the rotated local position lands on the target's world position.
		Matrix4x4 newTransform = Matrix4x4.TRS(toConn.Position-rot*LocalPosition,rot,Vector3.one);
		// Multiplying by the inverse on the right gives a change that, multiplied on the left of
		// the current parent transform, yields the new absolute transform.
		newTransform = newTransform*parentPartTransform.inverse;

		result.IsSuccess = true;
		result.NewTransform = newTransform;

		return result;
	}
    #endregion


    #region parsing, serializing
	public int parseString(string line)
	{
        string[] data = line.Split(' ');
        // Token layout: type, subtype, nine rotation entries at indices 2 to 10, translation at 11
        // to 13, file name last. Entries pairing the Z axis with X or Y are negated, as is the Z
        // translation, which mirrors the Z axis between the line's coordinates and the matrix.
        subType = int.Parse(data[1]);

        // Only the translation goes through parseFloat and is rounded to two decimals; rotation
        // entries keep full precision.
        transformMatrix.m03 = parseFloat(data[11]);
        transformMatrix.m13 = parseFloat(data[12]);
        transformMatrix.m23 = -parseFloat(data[13]);
        transformMatrix.m00 = float.Parse(data[2]);
        transformMatrix.m01 = float.Parse(data[5]);
        transformMatrix.m02 = -float.Parse(data[8]);
        transformMatrix.m10 = float.Parse(data[3]);
        transformMatrix.m11 = float.Parse(data[6]);
        transformMatrix.m12 = -float.Parse(data[9]);
        transformMatrix.m20 = -float.Parse(data[4]);
        transformMatrix.m21 = -float.Parse(data[7]);
        transformMatrix.m22 = float.Parse(data[10]);
		fileName = data[data.Length-1];
		// Returns the index of the last matrix token so subclasses know where their own tokens
		// begin.
		return 13;
	}
	public void parseBytes(BinaryReader br)
	{
        // The type code was already read by parseConnectivity; the record goes on with a 16-bit
        // subtype and twelve floats in the same order and sign pattern as the text form, with no
        // rounding.
        subType = br.ReadInt16();
        transformMatrix.m00 = br.ReadSingle();
        transformMatrix.m10 = br.ReadSingle();
        transformMatrix.m20 = -br.ReadSingle();
        transformMatrix.m01 = br.ReadSingle();
        transformMatrix.m11 = br.ReadSingle();
        transformMatrix.m21 = -br.ReadSingle();
        transformMatrix.m02 = -br.ReadSingle();
        transformMatrix.m12 = -br.ReadSingle();
        transformMatrix.m22 = br.ReadSingle();
        transformMatrix.m03 = br.ReadSingle();
        transformMatrix.m13 = br.ReadSingle();
        transformMatrix.m23 = -br.ReadSingle();
	}
	public string write(string details)
	{
		// Writes the order and negations that parseString reads, with six decimals, so reading the
		// text back restores the matrix except that the translation is rounded to two decimals.
		string matString = String.Format("{0:f6} {1:f6} {2:f6} {3:f6} {4:f6} {5:f6} {6:f6} {7:f6} {8:f6} {9:f6} {10:f6} {11:f6}"
            , transformMatrix.m00, transformMatrix.m10, -transformMatrix.m20, transformMatrix.m01, transformMatrix.m11, 
		     -transformMatrix.m21, -transformMatrix.m02, -transformMatrix.m12, transformMatrix.m22, transformMatrix.m03, transformMatrix.m13, -transformMatrix.m23);
		// When given, details replace the file name as the last field.
		if (details != null)
			return String.Format("{0} {1} {2} {3}", (int)ConnType, SubType, matString, details);
		else
			return String.Format("{0} {1} {2} {3}", (int)ConnType, SubType, matString, fileName);
	}
	public byte[] writeBytes(byte[] details)
	{
		MemoryStream ms = new MemoryStream();
		BinaryWriter bw = new BinaryWriter(ms);
		// Record layout: 16-bit type code, 16-bit subtype, the twelve matrix floats, then any
		// detail bytes as they are, with no length prefix.
		bw.Write((Int16)(int)ConnType);
		bw.Write((Int16)SubType);

        bw.Write(transformMatrix.m00);
        bw.Write(transformMatrix.m10);
        bw.Write(-transformMatrix.m20);
        bw.Write(transformMatrix.m01);
        bw.Write(transformMatrix.m11);
        bw.Write(-transformMatrix.m21);
        bw.Write(-transformMatrix.m02);
        bw.Write(-transformMatrix.m12);
        bw.Write(transformMatrix.m22);
        bw.Write(transformMatrix.m03);
        bw.Write(transformMatrix.m13);
        bw.Write(-transformMatrix.m23);

        if (details != null)
			bw.Write(details);
		
		bw.Flush();
		return ms.ToArray();
	}
    protected float parseFloat(string str)
    {
        try
        {
            // Rounds to hundredths: 1.2345 becomes 123.45, rounds to 123 and returns 1.23. If
            // float.Parse throws, Double.Parse is tried, and if that throws too the exception
            // propagates.
            return Mathf.Round(float.Parse(str) * 100) / 100;
        }
        catch
        {
            return Mathf.Round((float)Double.Parse(str) * 100) / 100;
        }
    }
	#endregion

	/// <summary>
	/// Returns null unless the grid is at least 3 in one dimension, which with the base zero sizes
	/// is always so.
	/// </summary>
	public List<Connectivity> CreateChildList( Matrix4x4 parentMatrix ) {
		// Init constant variables
		if( Height < 3 && Width < 3 ) return null;
		// Cells whose altitude is in this set mark where child connectors are created.
		HashSet<int> specialAltitudeSet = new HashSet<int>();
		specialAltitudeSet.Add(10);
		specialAltitudeSet.Add(20);
		specialAltitudeSet.Add(30);
		specialAltitudeSet.Add(60);

		// Create base connectivity
		Connectivity baseConn = copy( this ) as Connectivity;
		// The template is a 2 by 2 connector with a fresh 3 by 3 grid whose cells all start at
		// altitude 0 and occupied area 4, placed in the frame given by parentMatrix.
		baseConn.Height		= 2;
		baseConn.Width		= 2;
		baseConn.MatrixItems		= new MatrixItem[ 3, 3 ];
		baseConn.TransformMatrix	= parentMatrix * TransformMatrix;
		
		for (int col = 0; col < 3; ++col) {
			for (int row = 0; row < 3; ++row) {
				baseConn.MatrixItems[col, row] = new MatrixItem( baseConn );
				baseConn.MatrixItems[col, row].Altitude			= 0;
				baseConn.MatrixItems[col, row].OccupiedArea		= 4;
				baseConn.MatrixItems[col, row].ColumnIndex		= col;
				baseConn.MatrixItems[col, row].RowIndex			= row;
			}
		}

		// Create child connectivies
		List<Connectivity> children	= new List<Connectivity>();
		// Each interior cell (col+1, row+1) with a listed altitude gets a child covering the 3 by
		// 3 window around it; e.g. Height 4 and Width 3 test the six cells with column 1 to 3 and
		// row 1 to 2.
		for ( int col = 0; col < Height - 1; col++ ) {
			for ( int row = 0; row < Width - 1; row++ ) {
				if (specialAltitudeSet.Contains(MatrixItems[col+1,row+1].Altitude)) {
					children.Add(CreateChild( baseConn, col, row, specialAltitudeSet ));
				}
			}
		}

		return children;
	}

	private Connectivity CreateChild( Connectivity baseConn, int column, int row, HashSet<int> specialAltitudeSet ) {
		// Init
		Connectivity child	= copy( baseConn ) as Connectivity;
		MatrixItem item;

		// Update child with absolute altitude and occupied area
		for ( int col = 0; col < 3; col++ ) {
			for ( int row2 = 0; row2 < 3; row2++ ) {
				item	= MatrixItems[column + col, row+row2 ];
				// Window cells with a listed altitude keep the template values of 0 and 4; the
				// others take their source values.
				if (!specialAltitudeSet.Contains(item.Altitude))
				{
					child.MatrixItems[col, row2].Altitude		= item.Altitude;
					child.MatrixItems[col, row2].OccupiedArea	= item.OccupiedArea;
				}
			}
		}

		// Update child with center editable altitude and occupied area
		item	=  MatrixItems[column+1, row+1];
		// The centre always takes its source values, listed altitude or not.
		child.MatrixItems[1, 1].Altitude		= item.Altitude;
		child.MatrixItems[1, 1].OccupiedArea	= item.OccupiedArea;
		
		// Update child with transform matrix
		Matrix4x4 matrix = Matrix4x4Util.SetPosition(baseConn.TransformMatrix, MatrixItems[column, row].Position);
		// The child keeps the template's rotation but moves to the position of the window's first
		// cell at (column, row), not its centre.
		child.TransformMatrix = matrix;

		return child;
	}

}
