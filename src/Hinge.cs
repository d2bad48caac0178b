/*
 * Describes a hinge connection point: adds two pairs of float limits, an orientation flag and an
 * optional tag to the base fields, in both text and binary forms. Its checks follow the same
 * dot-product pattern as a fixed point. When isOriented is set, the directions must point the same
 * way, not just lie on the same line. The matrix-based transform check measures offset only along
 * the part's connection axis. getTransformMatrixForConnection only aligns the axis, choosing the
 * smaller turn when direction sign doesn't matter. It places this point on the target and returns
 * the checked result relative to parentPartTransform.
 */
using UnityEngine;
using System.IO;


public class Hinge : Connectivity {

    /// <summary>
    /// The four limits are written with three decimals in text, so a text round trip rounds them to
    /// 0.001.
    /// </summary>
    private float flipLimMax;
    private float flipLimMin;
    private float limMax;
    private float limMin;
    /// <summary>
    /// Stored as 1 or 0 in text; when parsing, any integer other than 1 reads as false.
    /// </summary>
    private bool isOriented;
    /// <summary>
    /// Carried only in text form; the binary read and write skip it.
    /// </summary>
    private string tag;

    public Hinge() {
        ConnType = PhysicalT.Hinge;
    }

    public Hinge(string line) {
        ConnType = PhysicalT.Hinge;
        parseString(line);
    }

    public Hinge(Hinge original) : base(original) {
        flipLimMax = original.flipLimMax;
        flipLimMin = original.flipLimMin;
        limMax = original.limMax;
        limMin = original.limMin;
        isOriented = original.isOriented;
        tag = original.tag;
    }

    public Hinge(BinaryReader br) {
        ConnType = PhysicalT.Hinge;
        parseBytes(br);
    }

    /// <summary>
    /// Four singles then one boolean, the same order writeBytes writes them.
    /// </summary>
    private void parseBytes(BinaryReader br) {
        base.parseBytes(br);

        flipLimMax = br.ReadSingle();
        flipLimMin = br.ReadSingle();
        limMax = br.ReadSingle();
        limMin = br.ReadSingle();
        isOriented = br.ReadBoolean();
    }

    /// <summary>
    /// Tokens offset + 1 through offset + 5 are required, and a shorter line makes the indexing
    /// throw; only the tag at offset + 6 is optional.
    /// </summary>
    private int parseString(string line) {
        int offset = base.parseString(line);

        string[] tokens = line.Split(' ');
        flipLimMax = float.Parse(tokens[offset + 1]);
        flipLimMin = float.Parse(tokens[offset + 2]);
        limMax = float.Parse(tokens[offset + 3]);
        limMin = float.Parse(tokens[offset + 4]);
        // For example "1" gives true, while "0" or "2" gives false.
        isOriented = int.Parse(tokens[offset + 5]) == 1 ? true : false;
        if(tokens.Length> offset + 6) {
            tag = tokens[offset + 6];
        }
        return 0;
    }
    // Check if	direction of connectivity is perpendicular or parallel
    public override bool isConnectableWithRotation(IConnectivity toConn) {
        if (!isConnectable(toConn))
        {
            return false;
        }

        float innerProduct = Vector3.Dot(DirectionVector, toConn.DirectionVector);
        // Example: a dot product of -0.9 (nearly opposite) is rejected when oriented but accepted
        // otherwise, because the unoriented test only rejects the band between -0.7 and 0.7.
        if(isOriented) {
            if(innerProduct<0.7f) {
                return false;
            }
        }
        else {
            if(innerProduct<0.7f && innerProduct>-0.7f) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Oriented hinges reject any dot below 1e-6, that is, anything not pointing at least slightly
    /// the same way. Unoriented hinges reject only near-perpendicular pairs.
    /// </summary>
    public override bool isConnectableWithRotation(Quaternion testQuaternionOfPart, IConnectivity toConn) {
        if (!isConnectable(toConn))
        {
            return false;
        }
        float innerProduct = Vector3.Dot(testQuaternionOfPart * LocalDirectionVector, toConn.DirectionVector);
        if(isOriented) {
            if(innerProduct<1e-06f) {
                return false;
            }                
        }
        else {
            if(innerProduct<1e-06f && innerProduct>-1e-06f) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same tolerance scheme as the matrix overload, but here the full distance between positions
    /// is limited to one fine-grid XZ unit.
    /// </summary>
    public override bool isConnectableWithTransform( IConnectivity toConn) {

        if (!isConnectable(toConn))
        {
            return false;
        }

        float innerProduct = Vector3.Dot(DirectionVector, toConn.DirectionVector);
        if (isOriented) {
            if (innerProduct < 0.99999f) {
                return false;
            }
        }
        else {
            if (innerProduct < 0.99999f && innerProduct > -0.99999f) {
                return false;
            }
        }
        if ((toConn.Position - this.Position).magnitude > (Extenstions.UnitValueXZ(GridType.Fine))) {
            return false;
        }

        return true;
    }

    // Connectivity matrix will be transformed according to part transform matrix
    public override bool isConnectableWithTransform( Matrix4x4 testTransformOfPart, IConnectivity toConn ) {

        if (!isConnectable(toConn))
        {
            return false;
        }

        float innerProduct = Vector3.Dot(testTransformOfPart.MultiplyVector(LocalDirectionVector), toConn.DirectionVector);
        if (isOriented) {
            if (innerProduct < 0.99999f) {
                return false;
            }
        }
        else {
            if (innerProduct < 0.99999f && innerProduct > -0.99999f) {
                return false;
            }
        }

        if (Vector3.Dot(toConn.Position - testTransformOfPart.MultiplyPoint3x4(LocalPosition),
                        testTransformOfPart.MultiplyVector(LocalDirectionVector)) > (Extenstions.UnitValueXZ(GridType.Fine))) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires toConn to be a Hinge, since the as-cast result is used without a check. Only the
    /// axis is aligned, so spin about the axis is left as it was.
    /// </summary>
    public override ConnectivityTestResult getTransformMatrixForConnection(Camera camera, float screenDepthOfToConn, Matrix4x4 parentPartTransform, IConnectivity toConn) {
        ConnectivityTestResult connTestResult = new ConnectivityTestResult();

        connTestResult.ConnFrom = this;
        connTestResult.ConnTo = toConn;
        connTestResult.IsSuccess = true;

        Hinge toHinge = toConn as Hinge;

        // Compute rotation
        Quaternion initialPartQuaternion = Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartTransform);

        Quaternion rotationOfThisPart = getRotationForConnection(initialPartQuaternion, toHinge) * initialPartQuaternion;

        // Chosen so that this hinge's local position, after rotation, lands on toHinge.Position.
        Vector3 positionOfThisPart = toHinge.Position - rotationOfThisPart * LocalPosition;
        connTestResult.NewTransform = Matrix4x4.TRS(positionOfThisPart, rotationOfThisPart, Vector3.one);

        // Check matrix is connectable
        if (!isConnectableWithTransform(connTestResult.NewTransform, toConn)) {
            connTestResult.IsSuccess = false;
            return connTestResult;
        }

        // The returned matrix M satisfies M * parentPartTransform = the new placement.
        connTestResult.NewTransform = connTestResult.NewTransform * parentPartTransform.inverse;

        return connTestResult;
    }

    /// <summary>
    /// When not oriented, also computes the rotation that maps the reversed direction onto the
    /// target, and keeps whichever moves worldDirection less. Example: if worldDirection is exactly
    /// opposite the target, the first rotation is a half turn that moves the vector by twice its
    /// length. The second is the identity and moves it by 0, so the part stays unrotated.
    /// </summary>
    public Quaternion getRotationForConnection(Quaternion initialPartQuaternion, Hinge toHinge) {
        Vector3 worldDirection = initialPartQuaternion * LocalDirectionVector;
        Quaternion newRotation = Quaternion.FromToRotation(worldDirection, toHinge.DirectionVector);
        if (isOriented) {
            return newRotation;
        }

        Quaternion newRotationAnother = Quaternion.FromToRotation(-worldDirection, toHinge.DirectionVector);
        if ((newRotation * worldDirection - worldDirection).magnitude < (newRotationAnother * worldDirection - worldDirection).magnitude) {
            return newRotation;
        }
        return newRotationAnother;
    }

    /// <summary>
    /// Example output: "90.000 -90.000 0.000 0.000 1 tag".
    /// </summary>
    public override string write() {
        string line = string.Format("{0:f3} {1:f3} {2:f3} {3:f3} {4} {5}", flipLimMax, flipLimMin, limMax, limMin, isOriented ? 1 : 0, tag);
        return write(line);
    }

    /// <summary>
    /// Writes the four limits and the flag in parseBytes order, then passes the buffer to the base
    /// writeBytes overload.
    /// </summary>
    public override byte[] writeBytes() {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(flipLimMax);
        bw.Write(flipLimMin);
        bw.Write(limMax);
        bw.Write(limMin);
        bw.Write(isOriented);
        bw.Flush();

        return writeBytes(ms.ToArray());
    }
}
