/*
 * Represents one cell of a connector's stud or hole grid as a connectable item. Most orientation,
 * type and part properties pass straight through to the owning connector in parentConn, while the
 * cell adds its grid indices, altitude and occupied area. World position is computed lazily from
 * the cell's local grid point through the connector's and part's matrices, and it is cached until
 * ClearCache or an orientation update. isConnectable decides compatibility from connector types
 * and altitude codes, the WithRotation and WithTransform checks add direction and distance tests
 * on top of it, and getTransformMatrixForConnection builds the part motion that puts this cell
 * onto a target cell.
 */
using System;
using UnityEngine;
using System.IO;


public class MatrixItem : IConnectivity
{
    /// <summary>
    /// Vector3.zero doubles as the marker for a value that has not been computed. A cell whose
    /// world position really is the origin is therefore recomputed on every Position read.
    /// </summary>
    protected UnityEngine.Vector3 m_cachedPosition = Vector3.zero;

    protected int altitude;
    // 컨넥터 종류 => 사용하는 칸
    protected int originalOccupiedArea;
    /// <summary>
    /// This is the working occupied area. parseString sets it equal to originalOccupiedArea, and
    /// isConnectable reads it through OccupiedArea.
    /// </summary>
    protected int occupiedArea;
    protected int columnIndex;
    protected int rowIndex;
    protected IConnectivity parentConn; // 이 매트릭스를 가지고 있는 컨넥터
    public float Length
    {
        get
        {
            return 0f;
        }
    }

    /// <summary>
    /// SubType and the other pass-through members dereference parentConn without a check, so they
    /// need a parent connector. Their setters either discard the value or write it to the parent.
    /// </summary>
    public int SubType
    {
        get
        {
            return this.parentConn.SubType;
        }
        set
        {
        }
    }

    public IConnectivity OriginalConn
    {
        get
        {
            return this;
        }
        set
        {
        }
    }

    public IBLPart ParentPart
    {
        get
        {
            return parentConn.ParentPart;
        }

        set
        {
        }
    }

    public IBLPart OriginalParentPart
    {
        get
        {
            return parentConn.OriginalParentPart;
        }

        set
        {
        }
    }

    public Vector3 LocalDirectionVector
    {
        get { return parentConn.LocalDirectionVector; }
        set { parentConn.LocalDirectionVector = value; }
    }
    public Vector3 DirectionVector
    {
        get { return this.parentConn.DirectionVector; }
    }

    public Vector3 LocalFrontDirectionVector
    {
        get { return parentConn.LocalFrontDirectionVector; }
        set { parentConn.LocalFrontDirectionVector = value; }
    }

    public Vector3 FrontDirectionVector
    {
        get { return this.parentConn.FrontDirectionVector; }
    }

    public PhysicalT ConnType
    {
        get
        {
            return this.parentConn.ConnType;
        }
        set
        {
            this.parentConn.ConnType = value;
        }
    }

    public Matrix4x4 TransformMatrix
    {
        get
        {
            return parentConn.TransformMatrix;
        }
        set
        {
            parentConn.TransformMatrix = value;
            // After writing through to the connector, the cached world position is refreshed via
            // the part's current transform. With no parent part, the cache keeps its old value.
            this.updateConnectivityOrientationInfo();
        }
    }

    public void ClearCache()
    {
        // Resets the cache to the zero marker so the next Position read recomputes it.
        m_cachedPosition = Vector3.zero;
    }

    // 블록의 좌표
    public UnityEngine.Vector3 Position
    {
        get
        {
            // The order is cell local point, then connector matrix, then part matrix. Without a
            // connector the local point itself is cached, and without a part only the connector
            // matrix is applied.
            if (m_cachedPosition == Vector3.zero)
            {
                m_cachedPosition = this.LocalPosition;
                if (ParentConn != null)
                {
                    m_cachedPosition = ParentConn.TransformMatrix.MultiplyPoint3x4(m_cachedPosition);
                    if (ParentPart != null)
                    {
                        m_cachedPosition = ParentPart.TransformMatrix.MultiplyPoint3x4(m_cachedPosition);
                    }
                }
            }

            return m_cachedPosition;
        }
    }

    public Vector3 LocalPosition
    {
        get
        {
            return MatrixItem.LocalPositionWithIndex(this.rowIndex, this.columnIndex);
        }
    }

    /// <summary>
    /// Cells are spaced 10 units apart in the connector's XZ plane with y set to 0, so row 2,
    /// column 1 maps to (20, 0, 10).
    /// </summary>
    public static Vector3 LocalPositionWithIndex(int row, int column)
    {
        return new Vector3(row * 10, 0, column * 10);
    }

    public int Altitude
    {
        get
        {
            return altitude;
        }

        set
        {
            altitude = value;
        }
    }

    public int OccupiedArea
    {
        get
        {
            return occupiedArea;
        }

        set
        {
            occupiedArea = value;
        }
    }

    public int OriginalOccupiedArea
    {
        get
        {
            return originalOccupiedArea;
        }
        set
        {
            originalOccupiedArea = value;
        }
    }

    public int ColumnIndex
    {
        get
        {
            return columnIndex;
        }

        set
        {
            columnIndex = value;
        }
    }

    public int RowIndex
    {
        get
        {
            return rowIndex;
        }

        set
        {
            rowIndex = value;
        }
    }

    public IConnectivity ParentConn
    {
        get
        {
            return parentConn;
        }

        set
        {
            parentConn = value;
        }
    }

    public override string ToString()
    {
        return altitude.ToString();
    }

    public MatrixItem()
    {
        // occupiedArea and the grid indices keep their default of 0 here.
        altitude = originalOccupiedArea = 0;
        parentConn = null;
    }

    public MatrixItem(Connectivity parent) : this()
    {
        // Chains to the parameterless constructor, which clears parentConn, before storing the
        // parent.
        parentConn = (IConnectivity)parent;
    }

    public MatrixItem(MatrixItem original)
    {
        // Copies the cached position as it is and keeps the original's parent connector reference.
        // The copy therefore reports the original's world position until its cache is cleared or
        // refreshed.
        m_cachedPosition = original.m_cachedPosition;
        parentConn = original.ParentConn;
        altitude = original.altitude;
        originalOccupiedArea = original.originalOccupiedArea;
        occupiedArea = original.occupiedArea;
        columnIndex = original.columnIndex;
        rowIndex = original.rowIndex;
    }

    public int parseString(string line)
    {
        // 여기로 들어올때 line은 "2:15" 과 같은 식으로 생김
        // line = "alt:Occupiedarea:reservedOccupied"
        if (line == null)
        {
            return 0;
        }
        // Fields are colon-separated. "2:15" gives altitude 2 and both occupied areas 15, and a
        // third field is ignored. A single field such as "2" sets originalOccupiedArea to 0 but
        // leaves occupiedArea unchanged. An empty string reaches int.Parse and throws, and every
        // other path returns 0.
        string[] data = line.Split(':');
        if (data.Length == 0)
        {
            return 0;
        }

        altitude = int.Parse(data[0]);

        if (data.Length == 3) // 나중에 충돌 범위가 확대 됐을때 쓰려고 short를 2개 넣어놨음
        {
            originalOccupiedArea = int.Parse(data[1]);
            occupiedArea = originalOccupiedArea;
        }
        else if (data.Length == 2)
        {
            originalOccupiedArea = int.Parse(data[1]);
            occupiedArea = originalOccupiedArea;
        }
        else
        {
            originalOccupiedArea = 0;
        }
        return 0;
    }

    public void updateConnectivityOrientationInfo()
    {
        if (ParentPart == null)
        {
            return;
        }
        // Needs a parent part, because its transform becomes the new world transform; otherwise
        // nothing is updated.
        updateConnectivityOrientationInfo(ParentPart.TransformMatrix);
    }

    public void updateConnectivityOrientationInfo(Matrix4x4 newTransform)
    {
        if (parentConn == null)
        {
            return;
        }

        // The connector is updated first and its TransformMatrix is read afterwards, so the cached
        // position reflects whatever state that call leaves on the connector.
        this.ParentConn.updateConnectivityOrientationInfo(newTransform);

        // 컨넥터 월드 좌표
        Matrix4x4 mTransform = ParentConn.TransformMatrix;

        // 월드의 기준 좌표 : 컨넥터 월드 좌표 * 컨넥터 로컬 좌표
        m_cachedPosition = newTransform.MultiplyPoint3x4(mTransform.MultiplyPoint3x4(this.LocalPosition));
    }

    public void updateMatrixOrientationInfo(Matrix4x4 newTransform)
    {
        if (parentConn == null)
        {
            return;
        }

        // 월드의 기준 좌표 : 컨넥터 월드 매트릭스 * 컨넥터 로컬 좌표 * 블록 월드 매트릭스
        m_cachedPosition = newTransform.MultiplyPoint3x4(this.ParentConn.TransformMatrix.MultiplyPoint3x4(this.LocalPosition));
    }

    // 이웃
    public bool isConnectable(IConnectivity conn)
    {
        // Both sides need a parent connector and the argument must be a MatrixItem; anything else
        // is reported as not connectable.
        MatrixItem that = conn as MatrixItem;

        if (parentConn == null)
        {
            Debug.Log("parent is null");
            return false;
        }

        if (that == null)
        {
            return false;
        }

        if (that.ParentConn == null)
        {
            return false;
        }

        MatrixItem external = null;
        MatrixItem internl = null;

        // 양쪽이 다 hole 레고 이거나 stud 레고일수는 없다
        if (parentConn.GetType() == typeof(Stud))
        {
            if (that.ParentConn.GetType() == typeof(Stud))
            {
                return false;
            }
            external = this;
            internl = that; // 외피부, 내면부
        }
        else
        {
            if (that.parentConn.GetType() == typeof(Hole))
            {
                return false;
            }

            external = that; // 외피부
            internl = this; // 내면부
        }

        // 외피부의 넓이가 4이면 꽉 조임
        if (external.OccupiedArea < 4)
        {
            return false;
        }

        // 조임 - 외피부의 높이에 따른 차이
        switch (external.Altitude)
        {
            case -2:
                // 라운드 수그러짐 조임
                return true;

            case -1:
                return false;

            case 3:
                // 상하 조임
                if (internl.Altitude == 20)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            
            case 10:
                {
                    // 1칸 넓이 조임
                    switch (internl.Altitude)
                    {
                        case 10:
                        case 20:
                            {
                                return true;
                            }
                        default:
                            {
                                return false;
                            }
                    }

                }
            case 20:
                {
                    // 2칸 넓이 조임
                    switch (internl.Altitude)
                    {
                        case 10:
                        case 20:
                        case 30:
                            {
                                return true;
                            }
                        default:
                            {
                                return false;
                            }
                    }
                }

            case 40:
                // 4칸 넓이 조임
                if (internl.Altitude == 40)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            case 50:
                // 5칸 넓이 조임
                if (internl.Altitude == 50)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            default:
                return false;
        }
    }

    public bool isConnectableWithRotation(IConnectivity toMatrixItem)
    {
        if (isConnectable(toMatrixItem) == false)
        {
            return false;
        }
        // y축을 축으로 연결되있는 조임 페어인지 검사
        if (Vector3.Dot(this.DirectionVector, toMatrixItem.DirectionVector) < 0.7f)
        {
            return false;
        }
        return true;
    }

    public bool isConnectableWithRotation(Quaternion testQuaternionOfPart, IConnectivity toMatrixItem)
    {
        if (isConnectable(toMatrixItem) == false)
        {
            return false;
        }
        // y축을 축으로 연결되있는 조임 페어인지 검사
        if (Vector3.Dot(testQuaternionOfPart * this.LocalDirectionVector,toMatrixItem.DirectionVector) < 0.000001f)
        {
            return false;
        }
        return true;
    }

    public bool isConnectableWithTransform(IConnectivity toMatrixItem)
    {
        if(this.isConnectableWithRotation(toMatrixItem) == false)
        {
            return false;
        }

        // Besides direction, the two cells' current world positions must lie within one fine grid
        // unit of each other.
        if ((this.Position - toMatrixItem.Position).magnitude > Extenstions.UnitValueXZ(GridType.Fine))
        {
            return false;
        }
        return true;
    }

    public bool isConnectableWithTransform(Matrix4x4 testTransformOfPart, IConnectivity toMatrixItem)
    {
        if (isConnectableWithRotation(Matrix4x4Util.getQuaternionFromTransformMatrix(testTransformOfPart), toMatrixItem) == false)
        {
            return false;
        }

        // Rebuilds this cell's world point from the test part transform, the connector matrix and
        // the local point instead of reading the cached Position, so the cache is left untouched.
        if ((testTransformOfPart.MultiplyPoint3x4(parentConn.TransformMatrix.MultiplyPoint3x4(LocalPosition)) - toMatrixItem.Position).magnitude > Extenstions.UnitValueXZ(GridType.Fine))
        {
            return false;
        }
        return true;
    }

    // toMatrixItem의 속성에 맞게끔 자기 자식 파츠를 회전만 시켜줌
    // IConnectivity toMatrixItem은 this 컨넥터가 소속되어있는 파츠의 움직임을 바꿔서 조이기 위해 타겟으로 삼게 되는 컨넥터임
    public ConnectivityTestResult getTransformMatrixForConnection(Camera camera, float screenDepthOfToConn, Matrix4x4 parentPartInitialTransform, IConnectivity toConn)
    {
        ConnectivityTestResult results = new ConnectivityTestResult();

        results.ConnFrom = this;
        results.ConnTo = toConn;
        results.IsSuccess = true;
        MatrixItem toMatrixItem = toConn as MatrixItem;

        // The result is a relative motion: the absolute transform that puts this cell on the
        // target is multiplied by the inverse of the initial part transform, so NewTransform *
        // parentPartInitialTransform gives the absolute pose. IsSuccess is set to true without any
        // further check in this method.
        Quaternion parentQuaternionInitial = Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartInitialTransform);

        // 연결되는 대상의 월드좌표(toMatrixItem.Position) - 부모의 행렬값(m_mRotParent)* 자기자신의 로컬좌표(m_vLocalPosition)

        Quaternion parentRotationQuaternion = this.getRotationForConnection(parentQuaternionInitial, toMatrixItem);

        // The translation is the target position minus the rotated connector-space point of this
        // cell, so under the new rotation the cell lands exactly on toMatrixItem.Position. For
        // example, a rotated point of (10,0,0) and a target of (30,5,0) give a translation of
        // (20,5,0).
        Matrix4x4 transformMatrix = Matrix4x4.TRS(toMatrixItem.Position - parentRotationQuaternion * this.ParentConn.TransformMatrix.MultiplyPoint3x4(this.LocalPosition),
            parentRotationQuaternion, Vector3.one);

        transformMatrix = transformMatrix * parentPartInitialTransform.inverse;

        results.NewTransform = transformMatrix;
        return results;
    }

    public Quaternion getRotationForConnection(Quaternion initialPartQuaternion, MatrixItem toMatrixItem)
    {
        Quaternion rotationQuaternion;

        // Step one turns the part along the shortest arc so that this connector's direction
        // matches the target's direction.
        rotationQuaternion = Quaternion.FromToRotation(initialPartQuaternion * this.LocalDirectionVector, toMatrixItem.DirectionVector) * initialPartQuaternion;

        // Step two takes the connector's left and forward axes and their negatives after that
        // rotation, keeps the one nearest the target's front direction, and rotates it onto that
        // front. This snaps the in-plane twist to one of four quarter-turn positions. On a tie the
        // earlier candidate in the order forward, left, -left, -forward is kept, because only a
        // strictly smaller distance replaces it.
        Vector3 rowVector = rotationQuaternion * parentConn.TransformMatrix.MultiplyVector(Vector3.left);
        Vector3 negRowVector = -rowVector;
        Vector3 colVector = rotationQuaternion * parentConn.TransformMatrix.MultiplyVector(Vector3.forward);
        Vector3 negColVector = -colVector;
        Vector3 result = colVector;
        float resultDistance = (colVector - toMatrixItem.FrontDirectionVector).magnitude;
        float temp = (rowVector - toMatrixItem.FrontDirectionVector).magnitude;
        if (temp < resultDistance)
        {
            result = rowVector;
            resultDistance = temp;
        }

        temp = (negRowVector - toMatrixItem.FrontDirectionVector).magnitude;
        if (temp < resultDistance)
        {
            result = negRowVector;
            resultDistance = temp;
        }

        temp = (negColVector - toMatrixItem.FrontDirectionVector).magnitude;
        if (temp < resultDistance)
        {
            result = negColVector;
            resultDistance = temp;
        }

        rotationQuaternion = Quaternion.FromToRotation(result, toMatrixItem.FrontDirectionVector) * rotationQuaternion;
        return rotationQuaternion;
    }
    public void parseBytes(BinaryReader br)
    {
    }

    public string write()
    {
        return "";
    }

    public byte[] writeBytes()
    {
        return null;
    }
}
