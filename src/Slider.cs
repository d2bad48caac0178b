/*
 * Models a slider connector with a length, optional caps at its start and end, and a cylindrical
 * flag, and works out how far one slider can slide along another. getProjectedDistance is the
 * shared core: it projects the trial offset onto the target's axis, rejects offsets outside the
 * joint's reach, and snaps or clamps the rest against caps and ends. The transform checks call it
 * directly. getTransformMatrixForConnection first turns a screen depth change into a trial
 * transform, then uses the clamped distance to place the part. Length is stored at 25 times the
 * text value, while binary records carry it unscaled.
 */
using System;
using UnityEngine;
using System.IO;


public class Slider : Connectivity
{
    private bool isStartCapped;
    private bool isEndCapped;
    private float length;
    private bool isCylindrical;
    public bool IsStartCapped
    {
        get
        {
            return isStartCapped;
        }

        set
        {
            isStartCapped = value;
        }
    }

    public bool IsEndCapped
    {
        get
        {
            return isEndCapped;
        }

        set
        {
            isEndCapped = value;
        }
    }

    /// <summary>
    /// Overrides the base Length; the same field backs the private length used in the slide math.
    /// </summary>
    public override float Length
    {
        get
        {
            return length;
        }

        set
        {
            length = value;
        }
    }

    public bool IsCylindrical
    {
        get { return isCylindrical; }
    }

    public Slider() : base()
    {
        isStartCapped = false;
        isEndCapped = false;
        length = 0f;
        ConnType = PhysicalT.Slider;
    }
    public Slider(string line)
    {
        ConnType = PhysicalT.Slider;
        parseString(line);
    }

    public Slider(Slider original) : base(original)
    {
        isStartCapped = original.isStartCapped;
        isEndCapped = original.isEndCapped;
        length = original.length;
        isCylindrical = original.isCylindrical;
    }

    public Slider(BinaryReader br)
    {
        ConnType = PhysicalT.Slider;
        parseBytes(br);
    }

    void parseBytes(BinaryReader br)
    {
        base.parseBytes(br);
        isStartCapped = br.ReadBoolean();
        isEndCapped = br.ReadBoolean();
        length = br.ReadSingle();
        isCylindrical = br.ReadBoolean();
    }

    int parseString(string line)
    {
        int index = base.parseString(line);
        // index는 LDraw03Element 에서의 사용 만큼 늘어난 값
        string[] data = line.Split(' ');

        // After the base fields the line carries the start cap, end cap, length and cylindrical
        // flag. Only the value 1 counts as true, and length is scaled by 25, so a text length of 2
        // becomes 50.
        isStartCapped = (int.Parse(data[index + 1]) == 1);
        isEndCapped = (int.Parse(data[index + 2]) == 1);
        length = float.Parse(data[index + 3]) * 25f;
        isCylindrical = (int.Parse(data[index + 4]) == 1);
        if(isCylindrical)
        {
            Debug.Log(line);
        }

        return 0;
    }

    public override bool isConnectableWithRotation(IConnectivity toConn)
    {
        if (isConnectable(toConn) == false)
        {
            return false;
        }
        float dotResult = Vector3.Dot(this.DirectionVector, toConn.DirectionVector);

        // Accepts directions whose |dot| is at least 0.7, which for unit vectors means within
        // about 45.6 degrees of parallel or of opposite.
        if (dotResult < 0.7f && dotResult > -0.7f)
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

        // With a trial rotation, only near-perpendicular directions (|dot| under 1e-5) fail.
        if (dotResult < 0.00001f && dotResult > -0.00001f)
        {
            return false;
        }
        return true;
    }

    private bool getProjectedDistance(Matrix4x4 testTransformOfPart, IConnectivity toConn,out float outDistance)
    {
        outDistance = 0f;
        if (isConnectable(toConn) == false)
        {
            return false;
        }

        // The cast throws InvalidCastException if toConn is not a Slider.
        Slider toSlider = (Slider)toConn;
        float dotResult = Vector3.Dot(testTransformOfPart.MultiplyVector(LocalDirectionVector), toConn.DirectionVector);

        if (dotResult < 0.00001f && dotResult > -0.00001f)
        {
            return false;
        }

        // distance is the offset from this slider's start, under the trial transform, to the
        // target's start, measured along the target's axis.
        float distance = Vector3.Dot(toConn.Position - testTransformOfPart.MultiplyPoint3x4(LocalPosition), toConn.DirectionVector);

        // In the same-direction case, distance may range from -Length-4 to the target's length+4,
        // where 4 is the snap tolerance. A capped end may overhang by at most 4 and is then
        // snapped flush; otherwise distance is clamped to [-Length, toSlider.length]. For example,
        // with lengths 50 and 100 and no caps, 102 becomes 100, 30 stays 30 and 110 fails.
        if(dotResult > 0)
        {
            if(distance > toSlider.length + 4f || distance < -this.Length - 4f)
            {
                return false;
            }

            // The cap checks run in order and the first one that matches decides the result. With
            // the start capped, a distance of 3 snaps to 0 and a distance of 5 fails.
            if(isStartCapped && distance > 0)
            {
                if(distance > 4f)
                {
                    return false;
                }
                else
                {
                    outDistance = 0;
                    return true;
                }
            }
            
            if(isEndCapped && distance + length < toSlider.length)
            {
                if(distance + length < toSlider.length - 4f)
                {
                    return false;
                }
                else
                {
                    outDistance = toSlider.length - length;
                    return true;
                }
            }

            if(toSlider.isStartCapped && distance < 0)
            {
                if(distance < -4f)
                {
                    return false;
                }
                else
                {
                    outDistance = 0;
                    return true;
                }
            }

            if (toSlider.isEndCapped && distance + length > toSlider.Length)
            {
                if (distance + length > toSlider.Length + 4f)
                {
                    return false;
                }
                else
                {
                    outDistance = toSlider.length - length;
                    return true;
                }
            }

            if (distance > toSlider.length)
            {
                outDistance = (toSlider.length);
                return true;
            }
            
            if (distance < -Length)
            {
                outDistance = (-Length);
                return true;
            }
        }
        else
        {
            if (distance > length + toSlider.length  + 4f || distance < -4f)
            {
                return false;
            }

            if (isStartCapped  && distance < toSlider.Length)
            {
                if (distance < toSlider.Length - 4f)
                {
                    return false;
                }
                else
                {
                    outDistance = (toSlider.length);
                    return true;
                }
            }

            if (isEndCapped && distance > this.length)
            {
                if (distance -length > 4f)
                {
                    return false;
                }
                else
                {
                    outDistance = (length);
                    return true;
                }
            }

            if (toSlider.isStartCapped && distance < length)
            {
                if (distance < -4f + length)
                {
                    return false;
                }
                else
                {
                    outDistance = (length);
                    return true;
                }
            }

            if (toSlider.isEndCapped && distance > toSlider.Length)
            {
                if (distance > toSlider.Length + 4f)
                {
                    return false;
                }
                else
                {
                    outDistance = (toSlider.Length);
                    return true;
                }
            }

            if (distance > length + toSlider.length)
            {
                outDistance = (length + toSlider.length);
                return true;
            }

            if (distance < 0)
            {
                outDistance = (0);
                return true;
            }
        }
        // Inside all limits the raw projected distance is returned unchanged.
        outDistance = distance;

        return true;
    }

    public override bool isConnectableWithTransform(IConnectivity toConn)
    {
        if(isConnectable(toConn) == false)
        {
            return false;
        }
        // When the two start points are more than 0.001 apart, the line between them must run
        // within |dot| 0.9 of this slider's direction, which keeps the sliders on a common axis.
        // Coincident starts skip that test.
        float dotResult = Vector3.Dot(this.DirectionVector,(Position- toConn.Position).normalized);
        if((Position - toConn.Position).magnitude > 0.001f && Math.Abs(dotResult) < 0.9f)
        {
            return false;
        }
        dotResult = Vector3.Dot(this.DirectionVector, toConn.DirectionVector);
        if (Math.Abs(dotResult) < 0.9f)
        {
            return false;
        }
        
        float tempDistance = 0;
        // Uses the current part transform, so ParentPart must be set.
        return getProjectedDistance(ParentPart.TransformMatrix, toConn,out tempDistance);
    }

    public override bool isConnectableWithTransform(Matrix4x4 testTransformOfPart, IConnectivity toConn)
    {
        float tempDistance = 0;
        return getProjectedDistance(testTransformOfPart, toConn, out tempDistance);
    }

    // toMatrixItem의 속성에 맞게끔 자기 자식 파츠를 회전만 시켜줌
    // IConnectivity toMatrixItem은 this 컨넥터가 소속되어있는 파츠의 움직임을 바꿔서 조이기 위해 타겟으로 삼게 되는 컨넥터임
    public override ConnectivityTestResult getTransformMatrixForConnection(Camera camera , float screenDepthDiff, Matrix4x4 parentPartInitialTransform, IConnectivity toConn)
    {
        ConnectivityTestResult results = new ConnectivityTestResult();

        results.ConnFrom = this;
        results.ConnTo = toConn;
        results.IsSuccess = true;
        Slider toSlider = toConn as Slider;

        Quaternion parentQuaternionInitial = Matrix4x4Util.getQuaternionFromTransformMatrix(parentPartInitialTransform);

        // 연결되는 대상의 월드좌표(toMatrixItem.Position) - 부모의 행렬값(m_mRotParent)* 자기자신의 로컬좌표(m_vLocalPosition)
        Quaternion parentRotationQuaternion = getRotationForConnection(parentQuaternionInitial, toSlider) * parentQuaternionInitial;

        // Projects this slider's start, in the space after BLPartEditor.ParentCombinedMatrix, onto
        // the screen and moves it along the camera ray by screenDepthDiff world units, toward the
        // camera for positive values. The resulting world change shifts the translation column of
        // the combined matrix, which is then mapped back out of ParentCombinedMatrix to give the
        // trial transform used to measure the slide.
        Vector3 originScreenPos = BLPartEditor.ParentCombinedMatrix.MultiplyPoint3x4(parentPartInitialTransform.MultiplyPoint3x4(LocalPosition));
        Matrix4x4 matrixScreen = BLPartEditor.ParentCombinedMatrix * parentPartInitialTransform;

        Vector3 screenPos = camera.WorldToScreenPoint(originScreenPos);
        screenPos.z = screenPos.z - screenDepthDiff;

        Vector3 tempPos = camera.ScreenToWorldPoint(screenPos) - originScreenPos + (Vector3)matrixScreen.GetColumn(3);
        matrixScreen.SetColumn(3, new Vector4(tempPos.x, tempPos.y, tempPos.z,1f));
        matrixScreen = BLPartEditor.ParentCombinedMatrix.inverse * matrixScreen;

        float distance = 0;

        if (getProjectedDistance(matrixScreen, toSlider, out distance) == false)
        {
            results.IsSuccess = false;
            return results;            
        }

        // The part is placed so that this slider's start sits distance units behind the target's
        // start along the target's axis. The final check runs on the absolute transform before it
        // is made relative to parentPartInitialTransform.
        Vector3 positionOffset = toSlider.DirectionVector * distance;

        Vector3 position = toSlider.Position - positionOffset - parentRotationQuaternion * this.LocalPosition;

        results.NewTransform = Matrix4x4.TRS(position, parentRotationQuaternion, Vector3.one);

        if (this.isConnectableWithTransform(results.NewTransform, toConn) == false)
        {
            results.IsSuccess = false;
        }
        else
        {
            results.NewTransform = results.NewTransform * parentPartInitialTransform.inverse;
        }

        return results;
    }

    public Quaternion getRotationForConnection(Quaternion initialPartQuaternion, Slider toSlider)
    {
        Vector3 ldvAfterRotation = initialPartQuaternion * this.LocalDirectionVector;
        Quaternion rotationQuaternion = Quaternion.FromToRotation(ldvAfterRotation, toSlider.DirectionVector);
        Quaternion negRotationQuaternion = Quaternion.FromToRotation(-ldvAfterRotation, toSlider.DirectionVector);
        // Picks whichever of two shortest-arc turns, straight onto the target direction or onto it
        // from the flipped direction, moves the current direction less, so the part keeps the end
        // it already faces. For example, a direction exactly opposite the target's gives the
        // identity from the second candidate.
        if ((rotationQuaternion *ldvAfterRotation - ldvAfterRotation).magnitude < (negRotationQuaternion * ldvAfterRotation - ldvAfterRotation).magnitude)
        {
            return rotationQuaternion;
        }

        return negRotationQuaternion;
    }

    public override string write()
    {
        // Mirrors parseString: the caps and cylindrical flag are written as 1 or 0, and length is
        // divided back by 25.
        string bufferString = string.Format("{0} {1} {2} {3}",isStartCapped ? 1:0,
            isEndCapped ? 1 : 0,
            length/25f,
            isCylindrical ? 1:0 );
        return base.write(bufferString);
    }

    public override byte[] writeBytes()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);
        // Field order and types must match parseBytes, which reads bool, bool, float, bool after
        // the base record. Length is written unscaled.
        bw.Write(isStartCapped);
        bw.Write(isEndCapped);
        bw.Write(length);
        bw.Write(isCylindrical);
        bw.Flush();
        return writeBytes(ms.ToArray());
    }
}
