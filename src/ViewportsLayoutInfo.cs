/*
 * Describes how the view area is split into up to four viewports: how many there are, each one's
 * camera orientation and screen position, and the split point. It also converts this to and from a
 * four-line text form. The default layout is one free-camera viewport with the split at the screen
 * centre. Setters only store values, and callers call applyChanges afterwards to raise onChanged.
 */
using System;
using UnityEngine;

public class ViewportsLayoutInfo
{
    public delegate void VoidDelegate();
    public VoidDelegate onChanged;

    private int numOfViewport;
    private CameraOrientationT[] cameraOrientations;
    public enum ViewportLayoutT
    {
        Single,
        Left,
        LeftTop,
        LeftBottom,
        Right,
        RightTop,
        RightBottom,
    }
    /// <summary>
    /// positions[i] and cameraOrientations[i] describe the same viewport. Both arrays need at least
    /// NumOfViewport entries, because ToString indexes them up to that count.
    /// </summary>
    private ViewportLayoutT[] positions;
    private int splitX;
    private int splitY;



    public int NumOfViewport
    {
        get
        {
            return numOfViewport;
        }
        set
        {
            numOfViewport = value;
        }
    }

    public CameraOrientationT[] CameraOrientations
    {
        get
        {
            return cameraOrientations;
        }
        set
        {
            cameraOrientations = value;
        }
    }

    public ViewportLayoutT[] Positions
    {
        get
        {
            return positions;
        }
        set
        {
            positions = value;
        }
    }
    public int SplitPosX
    {
        get
        {
            return this.splitX;
        }
        set
        {
            this.splitX = value;

        }
    }
    public int SplitPosY
    {
        get
        {
            return this.splitY;
        }
        set
        {
            this.splitY = value;
        }
    }

    /// <summary>
    /// Setting properties does not notify anyone; in this class, only this method raises onChanged.
    /// </summary>
    public void applyChanges()
    {
        if (onChanged != null)
            onChanged();
    }

    public ViewportsLayoutInfo()
    {
        numOfViewport = 1;
        cameraOrientations = new CameraOrientationT[numOfViewport];
        cameraOrientations[0] = CameraOrientationT.Free;
        positions = new ViewportLayoutT[numOfViewport];
        positions[0] = ViewportLayoutT.Single;
        // Integer division, so a 1920 by 1080 screen gives a split of 960:540.
        splitX = Screen.width / 2;
        splitY = Screen.height / 2;
    }

    public ViewportsLayoutInfo(string contents)
        : this()
    {
        if (string.IsNullOrEmpty(contents) == true)
        {
            return;
        }

        string[] _seperatedSentences = contents.Split('\n');
        // Expects the lines ToString writes: the count, the orientation numbers, the position
        // numbers, then "x:y". For Left and Right panes the third line is "1, 4" and the last
        // might be "960:540".
        if (_seperatedSentences.Length != 4)
        {
            return;
        }

        numOfViewport = Int32.Parse(_seperatedSentences[0]);
        // A count outside 1 to 4 falls back to 1 while the default single-viewport arrays are
        // still in place.
        if (numOfViewport <= 0 || numOfViewport > 4)
        {
            numOfViewport = 1;
            return;
        }
        // From here on, an early return leaves arrays of the new length that hold the enums'
        // default values.
        cameraOrientations = new CameraOrientationT[numOfViewport];
        positions = new ViewportLayoutT[numOfViewport];

        string[] _setSentence_cameraOrientation = _seperatedSentences[1].Split(',');
        if (_setSentence_cameraOrientation.Length != numOfViewport)
        {
            return;
        }
        for (int i = 0; i < numOfViewport; ++i)
        {
            // Int32.Parse accepts the leading space that ToString writes after each comma. A
            // non-numeric entry throws instead of returning.
            cameraOrientations[i] = (CameraOrientationT)Int32.Parse(_setSentence_cameraOrientation[i]);
        }

        string[] _setSentence_positions = _seperatedSentences[2].Split(',');
        if (_setSentence_positions.Length != numOfViewport)
        {
            return;
        }
        for (int i = 0; i < numOfViewport; ++i)
        {
            positions[i] = (ViewportLayoutT)Int32.Parse(_setSentence_positions[i]);
        }

        string[] _setSentence_split = _seperatedSentences[3].Split(':');
        if (_setSentence_split.Length != 2)
        {
            return;
        }
        this.SplitPosX = Int32.Parse(_setSentence_split[0]);
        this.SplitPosY = Int32.Parse(_setSentence_split[1]);
    }

    /// <summary>
    /// The output parses back through the string constructor; its only separators are '\n', ", "
    /// and ':'.
    /// </summary>
    public override string ToString()
    {
        string setString_cameraOrientation = "";
        setString_cameraOrientation += numOfViewport.ToString() + '\n';
        for (int i = 0; i < numOfViewport; ++i)
        {
            setString_cameraOrientation += ((int)cameraOrientations[i]).ToString();
            if (i + 1 != numOfViewport)
            {
                setString_cameraOrientation += ", ";
            }
        }
        setString_cameraOrientation += '\n';

        for (int i = 0; i < numOfViewport; ++i)
        {
            setString_cameraOrientation += ((int)positions[i]).ToString();
            if (i + 1 != numOfViewport)
            {
                setString_cameraOrientation += ", ";
            }
        }
        setString_cameraOrientation += '\n';

        setString_cameraOrientation += this.SplitPosX.ToString() + ':' + this.SplitPosY.ToString();

        return setString_cameraOrientation;
    }

    public void rearrange()
    {
    }
}
