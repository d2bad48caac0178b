/*
 * Describes a rail connector, which is a Connectivity with a single length, and how a part
 * carrying one is tested and moved onto another connector. The text and binary readers take the
 * length after the base fields, and write/writeBytes emit it in the same place. The rotation check
 * rejects only perpendicular directions, while the transform check needs near-parallel directions
 * plus a bounded offset along the rail. getTransformMatrixForConnection combines both checks to
 * produce a relative part motion.
 */
using System;
using UnityEngine;
using System.IO;

public class Rail : Connectivity
{
    /// <summary>
    /// Rail length, read as raw text or as a single float after the base record.
    /// </summary>
    private float length;
    public Rail()
    {
    }

    public Rail(string line)
    {
        ConnType = PhysicalT.Rail;
        parseString(line);
    }

    public Rail(Rail original) : base(original)
    {
        length = original.length;
    }

    public Rail(BinaryReader br)
    {
        ConnType = PhysicalT.Rail;
        parseBytes(br);
    }

    void parseBytes(BinaryReader br)
    {
        base.parseBytes(br);
        length = br.ReadSingle();
    }

    int parseString(string line)
    {
        int index = base.parseString(line);
        // The index returned by base.parseString is used as the offset into the same space-split
        // line, and the length is the token right after it.
        string[] data = line.Split(' ');

        length = float.Parse(data[index + 1]);
        return 0;
    }

    public override bool isConnectableWithRotation(IConnectivity toConn)
    {
        if (isConnectable(toConn) == false)
        {
            return false;
        }
        float dotResult = Vector3.Dot(this.DirectionVector, toConn.DirectionVector);

        // Only near-perpendicular directions (|dot| under 1e-6) fail; parallel and opposite
        // directions both pass.
        if (dotResult < 0.000001f && dotResult > -0.000001f)
        {
            return false;
        }
        return true;
    }

    public override bool isConnectableWithRotation(Quaternion testQuaternionOfPart, IConnectivity toConn)
    {
        if (isConnectable(toConn) == false)
        {
            return false;
        }
        float dotResult = Vector3.Dot(testQuaternionOfPart * this.LocalDirectionVector, toConn.DirectionVector);

        if (dotResult < 0.000001f && dotResult > -0.000001f)
        {
            return false;
        }
        return true;
    }

    public override bool isConnectableWithTransform(IConnectivity toConn)
    {
        if (isConnectable(toConn) == false)
        {
            return false;
        }
        float dotResult = Vector3.Dot(this.DirectionVector, toConn.DirectionVector);

        // Directions must be parallel or opposite to within |dot| 0.99999. The target's offset,
        // projected onto this rail's direction, must then not exceed one fine grid unit.
        if (dotResult < 0.99999f && dotResult > -0.99999f)
        {
            return false;
        }

        if (Vector3.Dot(toConn.Position-Position,DirectionVector) > Extenstions.UnitValueXZ(GridType.Fine))
        {
            return false;
        }
        return true;
    }

    public override bool isConnectableWithTransform(Matrix4x4 testTransformOfPart, IConnectivity toConn)
    {
        if (isConnectable(toConn) == false)
        {
            return false;
        }
        float dotResult = Vector3.Dot(testTransformOfPart.MultiplyVector(LocalDirectionVector), toConn.DirectionVector);

        if (dotResult < 0.99999f && dotResult > -0.99999f)
        {
            return false;
        }

        // Runs the same test with the part transform under trial, so the local position and
        // direction are pushed through testTransformOfPart rather than read from the current world
        // state.
        if (Vector3.Dot(toConn.Position - testTransformOfPart.MultiplyPoint3x4(LocalPosition), testTransformOfPart.MultiplyVector(LocalDirectionVector)) > Extenstions.UnitValueXZ(GridType.Fine))
        {
            return false;
        }
        return true;
    }

    // toMatrixItem의 속성에 맞게끔 자기 자식 파츠를 회전만 시켜줌
    // IConnectivity toMatrixItem은 this 컨넥터가 소속되어있는 파츠의 움직임을 바꿔서 조이기 위해 타겟으로 삼게 되는 컨넥터임
    public override ConnectivityTestResult getTransformMatrixForConnection(Camera camera, float screenDepthOfToConn, Matrix4x4 parentPartTransform, IConnectivity toConn)
    {
        ConnectivityTestResult results = new ConnectivityTestResult();

        results.ConnFrom = this;
        results.ConnTo = toConn;
        results.IsSuccess = true;
        Quaternion parentQuaternionInitial = Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartTransform);

        // 연결되는 대상의 월드좌표(toMatrixItem.Position) - 부모의 행렬값(m_mRotParent)* 자기자신의 로컬좌표(m_vLocalPosition)

        Quaternion parentRotationQuaternion = getRotationForConnection(parentQuaternionInitial, toConn) * parentQuaternionInitial;

        Vector3 position = toConn.Position - parentRotationQuaternion * LocalPosition;

        results.NewTransform = Matrix4x4.TRS(position,
            parentRotationQuaternion, Vector3.one);

        // On failure, NewTransform is left absolute and IsSuccess is false. Only a passing result
        // is converted to a motion relative to parentPartTransform.
        if (this.isConnectableWithTransform(results.NewTransform, toConn) == false)
        {
            results.IsSuccess = false;
        }
        else
        {
            results.NewTransform = results.NewTransform * parentPartTransform.inverse;
        }

        return results;
    }
    public Quaternion getRotationForConnection(Quaternion initialPartQuaternion, IConnectivity conn)
    {
        Quaternion rotationQuaternion;

        // Returns only the shortest-arc turn from the current world direction to the target's
        // direction; the caller multiplies it onto the initial rotation.
        rotationQuaternion = Quaternion.FromToRotation(initialPartQuaternion * this.LocalDirectionVector, conn.DirectionVector);

        return rotationQuaternion;
    }

    public override string write()
    {
        string bufferString = string.Format("{0}", length);
        return base.write(bufferString);
    }

    public override byte[] writeBytes()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);
        // Writes one float, and parseBytes reads it back in the same position right after the base
        // fields.
        bw.Write(length);
        bw.Flush();
        return writeBytes(ms.ToArray());
    }
}
