/*
 * Describes a fixed connection point: reads its own fields (an axes count and an optional tag)
 * from a text line or a binary stream after the base Connectivity fields, and writes them back in
 * both forms. Its rotation checks accept loosely parallel or opposite directions. Its transform
 * checks require near-exact parallel or opposite directions and a position within one fine-grid XZ
 * unit. getTransformMatrixForConnection turns the part so its direction and front match the
 * target, places this point on the target's position, and checks the result with the transform
 * test. It then returns the result relative to parentPartTransform.
 */
using UnityEngine;
using System.IO;

public class Fixed : Connectivity {

    /// <summary>
    /// Read from text as a full int but written to binary as a 16-bit short, so only values in
    /// short range survive a binary round trip.
    /// </summary>
    private int axes;
    /// <summary>
    /// Only the text form carries the tag; parseBytes and writeBytes leave it out.
    /// </summary>
    private string tag;

    public Fixed() {
        ConnType = PhysicalT.Fixed;
    }

    public Fixed(string line) {
        ConnType = PhysicalT.Fixed;
        parseString(line);
    }

    public Fixed(Fixed original) : base(original) {
        axes = original.axes;
        tag = original.tag;
    }

    /// <summary>
    /// Own fields start at token offset + 1, where offset is the value returned by
    /// base.parseString. Both fields are optional: a line that ends early leaves axes at 0 and tag
    /// at null. Returns 0 in every case.
    /// </summary>
    private int parseString(string line) {
        int offset = base.parseString(line);
        string[] tokens = line.Split(' ');
        if(tokens.Length>offset + 1) {
            axes = int.Parse(tokens[offset + 1]);
        }
        if(tokens.Length>offset + 2) {
            tag = tokens[offset + 2];
        }
        return 0;
    }

    public Fixed(BinaryReader br) {
        ConnType = PhysicalT.Fixed;
        parseBytes(br);
    }

    /// <summary>
    /// Reads the base fields first, then a single Int16 for axes, the same order writeBytes uses.
    /// </summary>
    private void parseBytes(BinaryReader br) {
        base.parseBytes( br );

        axes = br.ReadInt16();
    }

    /// <summary>
    /// Rejects only when the absolute dot product is below 0.7. For unit vectors that allows about
    /// 45.6 degrees of tilt either toward or away from the target direction.
    /// </summary>
    public override bool isConnectableWithRotation(IConnectivity toConn) {
        if (!isConnectable(toConn))
        {
            return false;
        }

        float innerProduct = Vector3.Dot(DirectionVector, toConn.DirectionVector);
        if (innerProduct < 0.7f && innerProduct > -0.7f) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// With the part rotated by testQuaternionOfPart, only a near-perpendicular pair (absolute dot
    /// below 1e-6) is rejected, so almost any tilt passes.
    /// </summary>
    public override bool isConnectableWithRotation(Quaternion testQuaternionOfPart, IConnectivity toConn) {
        if (!isConnectable(toConn))
        {
            return false;
        }
        float innerProduct = Vector3.Dot(testQuaternionOfPart * LocalDirectionVector, toConn.DirectionVector);
        if (innerProduct < 1e-06f && innerProduct > -1e-06f) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stricter test: directions must match or oppose to within 0.99999, and the two positions must
    /// lie within one fine-grid XZ unit of each other.
    /// </summary>
    public override bool isConnectableWithTransform(IConnectivity toConn) {

        if (!isConnectable(toConn))
        {
            return false;
        }

        float innerProduct = Vector3.Dot(DirectionVector, toConn.DirectionVector);

        if (innerProduct < 0.99999f && innerProduct > -0.99999f) {
            return false;
        }
        if ((toConn.Position - Position).magnitude > (Extenstions.UnitValueXZ(GridType.Fine))) {
            return false;
        }

        return true;
    }

    // Connectivity matrix will be transformed according to part transform matrix
    public override bool isConnectableWithTransform(Matrix4x4 testTransformOfPart, IConnectivity toConn) {

        if (!isConnectable(toConn))
        {
            return false;
        }

        // MultiplyVector drops the translation, so only the rotation of testTransformOfPart acts
        // on the direction, while MultiplyPoint3x4 below places the point fully.
        float innerProduct = Vector3.Dot(testTransformOfPart.MultiplyVector(LocalDirectionVector), toConn.DirectionVector);
        if (innerProduct < 0.99999f && innerProduct > -0.99999f) {
            return false;
        }
        if ((toConn.Position - testTransformOfPart.MultiplyPoint3x4(LocalPosition)).magnitude > (Extenstions.UnitValueXZ(GridType.Fine))) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires toConn to be a Fixed, since the result of the as-cast is dereferenced without a
    /// check.
    /// </summary>
    public override ConnectivityTestResult getTransformMatrixForConnection(Camera camera, float screenDepthOfToConn,
            Matrix4x4 parentPartTransform, IConnectivity toConn) {

        ConnectivityTestResult connTestResult = new ConnectivityTestResult();

        connTestResult.ConnFrom = this;
        connTestResult.ConnTo = toConn;
        connTestResult.IsSuccess = true;

        Fixed toFixed = toConn as Fixed;

        // Compute rotation
        Quaternion initialPartQuaternion = Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartTransform);
        // The alignment rotation is multiplied on the left, so it acts after the part's current
        // orientation.
        Quaternion rotationOfThisPart = getRotationForConnection(initialPartQuaternion, toFixed) * initialPartQuaternion;

        // Solves the position so that position + rotation * LocalPosition equals toFixed.Position,
        // putting this connection point exactly on the target.
        Vector3 positionOfThisPart = toFixed.Position - rotationOfThisPart * LocalPosition;
        connTestResult.NewTransform = Matrix4x4.TRS(positionOfThisPart, rotationOfThisPart, Vector3.one);

        // Check matrix is connectable
        if (!isConnectableWithTransform(connTestResult.NewTransform, toConn)) {
            connTestResult.IsSuccess = false;
            return connTestResult;
        }

        // Multiplying by the inverse makes the returned matrix M satisfy M * parentPartTransform =
        // the new placement.
        connTestResult.NewTransform = connTestResult.NewTransform * parentPartTransform.inverse;
        return connTestResult;
    }

    /// <summary>
    /// First turns the part's world direction onto the target direction. Then it turns the
    /// resulting front vector onto the target's front, and applies that second turn after the
    /// first.
    /// </summary>
    public Quaternion getRotationForConnection(Quaternion initialPartQuaternion, Fixed toFixed) {
        Quaternion rotation = Quaternion.FromToRotation(initialPartQuaternion * LocalDirectionVector, toFixed.DirectionVector);
        rotation = Quaternion.FromToRotation(rotation * initialPartQuaternion * LocalFrontDirectionVector, toFixed.FrontDirectionVector) * rotation;
        return rotation;
    }

    /// <summary>
    /// A null tag formats as an empty string, which leaves a trailing space after axes.
    /// </summary>
    public override string write() {
        string line = string.Format("{0} {1}", axes, tag);
        return write(line);
    }

    /// <summary>
    /// Only axes is serialised here; the buffer is handed to the base writeBytes overload.
    /// </summary>
    public override byte[] writeBytes() {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);
        bw.Write((short)axes);
        bw.Flush();

        return writeBytes(ms.ToArray());
    }
}
