/*
 * Acts as the base for editing tools that are each bound to one mode and sub-mode pair in
 * ToolManager, and holds a list of elements that each name a part. The current element is chosen
 * by matching the detail string that ToolManager stores for the pair against each element's
 * PartName. A coroutine drains a queue of elements, marking each one loaded once the model library
 * reports its part and sub-part as loaded. Static helpers lazily create one shared erase cube and
 * new line renderers under the game world. Drag-scaling runs in three steps: ScaleParam.Set
 * records an anchor and an axis, Scale projects the mouse ray onto that axis, and
 * ScaleWithMovingPoint turns the result into a snapped size, applies it and raises onSizeChange.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ToolBase
{
    protected ToolModeT m_mode;
    protected ToolSubModeT m_subMode;

    protected static Color EraserColor = Color.magenta;
    protected static Color EraserDotColor = new Color(1f, 0f, 1f, 0.17f);

    /// <summary>
    /// Shared by every tool instance; it is created on the first EraseCube access that finds a game
    /// world.
    /// </summary>
    private static Transform s_eraseCube = null;
    private static Material s_lineMaterial = null;
    /// <summary>
    /// Loaded together with s_lineMaterial on the first CreateLine call, then reused for every
    /// later line.
    /// </summary>
    private static GameObject s_linePrefab = null;

    protected List<ToolElement> m_elementList;
    /// <summary>
    /// Elements whose models are not yet confirmed loaded; LoadModels_Co removes each one as soon
    /// as its parts are available.
    /// </summary>
    protected LinkedList<ToolElement> m_elementToLoadModelList;

    public delegate void SizeDelegate(Vector3 size);
    public SizeDelegate onSizeChange;

    protected ScaleParam m_scale;

    /// <summary>
    /// State for one drag-scale: fixedPoint stays in place while the part's size along axis follows
    /// the mouse.
    /// </summary>
    protected struct ScaleParam
    {
        public Vector3 fixedPoint;
        public Vector3 fixedRatioVector;
        public Vector3 direction;
        public int axis;
        public float minLength;
        public Vector3 mouseDragOffset;
        public Vector3 sizeOffset;

        public void Init()
        {
            fixedPoint = Vector3.zero;
            // The same ratio picks the anchor point in Set and is passed as the anchor to the
            // scale call, so both agree on which point stays put.
            fixedRatioVector = new Vector3(0.5f, 0f, 0.5f);
            direction = Vector3.up;
            axis = 1;
            minLength = 1f;
            sizeOffset = Vector3.zero;
            mouseDragOffset = Vector3.zero;
        }

        /// <summary>
        /// The anchor comes from the model-space point at fixedRatioVector, taken to world space by
        /// the part's global matrix; for modelAxis 1 the local axis is (0,1,0), and it is
        /// transformed and normalized into a world direction.
        /// </summary>
        public void Set(PEPart part, int modelAxis)
        {
            fixedPoint = part.GlobalTransformMatrix.MultiplyPoint3x4(part.Model.GetPoint(fixedRatioVector));
            axis = modelAxis;
            Vector3 moveDirecLocalPart = Vector3.zero;
            moveDirecLocalPart[modelAxis] = 1f;
            direction = part.GlobalTransformMatrix.MultiplyVector(moveDirecLocalPart).normalized;
        }
    }

    protected ToolBase(ToolModeT mode, ToolSubModeT subMode)
    {
        m_mode = mode;
        m_subMode = subMode;
        m_elementList = new List<ToolElement>();
        m_elementToLoadModelList = new LinkedList<ToolElement>();
        // m_scale is a struct field, so Init sets its values in place.
        m_scale.Init();
    }

    public int ElementCount { get { return m_elementList.Count; } }

    /// <summary>
    /// True only while both the mode and the sub-mode in ToolManager equal this tool's pair.
    /// </summary>
    virtual public bool IsOn { get { return (ToolManager.Instance.Mode == m_mode) && (ToolManager.Instance.SubMode == m_subMode); } }

    virtual public bool IsBaseState { get { return true; } }

    virtual public void StartTool() { }

    public void LoadModels(MonoBehaviour anyBehavior)
    {
        // The coroutine belongs to the given behaviour, so loading runs only as long as that
        // behaviour keeps running coroutines.
        anyBehavior.StartCoroutine(LoadModels_Co());
    }

    IEnumerator LoadModels_Co()
    {
        // Polls every 0.1 seconds until a mesh generator exists.
        while (PEMeshGenerator.Current == null) { yield return new WaitForSeconds(0.1f); }
        // Each outer pass walks the queue once and then waits a frame, and this repeats until the
        // queue is empty; elements whose parts never load keep it running.
        while (m_elementToLoadModelList.Count > 0)
        {
            LinkedListNode<ToolElement> nextNode;
            LinkedListNode<ToolElement> curNode = null;
            nextNode = m_elementToLoadModelList.First;
            while (nextNode != null)
            {
                // An element counts as loaded only when its part, and its sub-part if it has one,
                // are both loaded.
                bool bIsAllLoaded = true;
                if (!PEModelLibrary.Instance.IsPartLoaded(nextNode.Value.Part)) { bIsAllLoaded = false; }
                if (nextNode.Value.SubPart != null && !PEModelLibrary.Instance.IsPartLoaded(nextNode.Value.SubPart)) { bIsAllLoaded = false; }
                if (bIsAllLoaded)
                {
                    nextNode.Value.IsLoaded = true;
                    m_elementToLoadModelList.Remove(nextNode);
                    // Once a node is removed from a LinkedList its own Next is no longer usable,
                    // so the walk resumes from the last node that was kept, or from the head if
                    // none was kept.
                    if (curNode != null) nextNode = curNode.Next;
                    else nextNode = m_elementToLoadModelList.First;
                }
                else
                {
                    // A node that is not yet loaded stays in the queue and becomes the point the
                    // walk resumes from.
                    curNode = nextNode;
                    nextNode = curNode.Next;
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Indices 0 to 3 are the bottom face (y = min) and 4 to 7 are the top face, in the same
    /// winding, so corner i sits directly below corner i+4; for example 0 is (min.x,min.y,min.z)
    /// and 4 is (min.x,max.y,min.z).
    /// </summary>
    public static Vector3[] GetDrawBox(Matrix4x4 matrix, Vector3 min, Vector3 max)
    {
        int i = 0;
        Vector3[] edgeArray = new Vector3[8];
        edgeArray[i++] = matrix.MultiplyPoint3x4(min);
        edgeArray[i++] = matrix.MultiplyPoint3x4(new Vector3(min.x, min.y, max.z));
        edgeArray[i++] = matrix.MultiplyPoint3x4(new Vector3(max.x, min.y, max.z));
        edgeArray[i++] = matrix.MultiplyPoint3x4(new Vector3(max.x, min.y, min.z));
        edgeArray[i++] = matrix.MultiplyPoint3x4(new Vector3(min.x, max.y, min.z));
        edgeArray[i++] = matrix.MultiplyPoint3x4(new Vector3(min.x, max.y, max.z));
        edgeArray[i++] = matrix.MultiplyPoint3x4(max);
        edgeArray[i++] = matrix.MultiplyPoint3x4(new Vector3(max.x, max.y, min.z));

        return edgeArray;
    }

    public string GetCurrentName()
    {
        return GetName(GetCurrentIndex());
    }

    /// <summary>
    /// Out-of-range indices, including the -1 from GetCurrentIndex, give null, and the other index
    /// getters follow the same rule.
    /// </summary>
    public string GetName(int i)
    {
        if (i < 0 || i >= m_elementList.Count)
        {
            return null;
        }
        return m_elementList[i].Name;
    }

    virtual public string GetDesc(int i) 
    {
        if (i < 0 || i >= m_elementList.Count)
        {
            return null;
        }
        return m_elementList[i].Desc;
    }

    public string GetPartName(int i)
    {
        if (i < 0 || i >= m_elementList.Count)
        {
            return null;
        }
        return m_elementList[i].PartName;
    }

    public string GetIconSpriteName(int i)
    {
        if (i < 0 || i >= m_elementList.Count)
        {
            return null;
        }
        return m_elementList[i].IconSpriteName;
    }

    private int GetIndexOfPartName(string partName)
    {
        int num = m_elementList.Count;
        for (int i = 0; i < num; ++i)
        {
            if (m_elementList[i].PartName == partName)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns -1 when there are no elements, and 0 when no detail is stored for the pair.
    /// Otherwise it returns the index whose PartName equals the detail exactly, or -1 if none
    /// matches; ToolManager.SetDetail stores details in lowercase.
    /// </summary>
    public int GetCurrentIndex()
    {
        if (m_elementList.Count <= 0)
        {
            return -1;
        }

        string detail = ToolManager.Instance.GetDetail(m_mode, m_subMode);
        int i = 0;
        if (!string.IsNullOrEmpty(detail))
        {
            i = GetIndexOfPartName(detail);
        }

        return i;
    }

    protected static Transform EraseCube
    {
        get
        {
            // Without a current game world nothing is created and null is returned, and the next
            // access tries again.
            if (s_eraseCube == null && GameWorld.Current != null)
            {
                GameObject obj = Object.Instantiate(Resources.Load("Prefabs/GameWorld/EraseCube") as GameObject) as GameObject;
                s_eraseCube = obj.transform;
                s_eraseCube.SetParent(GameWorld.Current.transform);
                s_eraseCube.localScale = Vector3.one;
                // The cube starts hidden and is sized and shown later by ShowCube.
                s_eraseCube.gameObject.SetActive(false);
            } 
            return s_eraseCube;
        }
    }

    /// <summary>
    /// The cube is given the extent and the centre of the box in the game world's local space; for
    /// example, min (0,0,0) and max (2,4,2) give scale (2,4,2) and position (1,2,1).
    /// </summary>
    protected static void ShowCube(Vector3 min, Vector3 max)
    {
        if (EraseCube == null)
        {
            return;
        }
        s_eraseCube.gameObject.SetActive(true);
        s_eraseCube.localScale = max - min;
        s_eraseCube.localPosition = (min + max) * 0.5f;
    }

    /// <summary>
    /// Each call creates a new line object parented to the current game world, magenta and 0.25
    /// wide, and the caller takes ownership of it.
    /// </summary>
    protected static LineRenderer CreateLine()
    {
        float lineWidth = 0.25f;
        Color lineColor = Color.magenta;

        if (s_linePrefab == null)
        {
            s_lineMaterial = Resources.Load("Materials/BoundingBoxLineMaterial") as Material;
            s_linePrefab = Resources.Load("Prefabs/GameWorld/LinePrefab") as GameObject;
        }

        GameObject lineObj = GameObject.Instantiate(s_linePrefab) as GameObject;
        lineObj.transform.SetParent(GameWorld.Current.transform);
        LineRenderer line = lineObj.transform.GetComponent<LineRenderer>();
        line.material = s_lineMaterial;
        line.startColor = lineColor;
        line.endColor = lineColor;
        line.startWidth = lineWidth;
        line.endWidth = lineWidth;

        return line;
    }

    /// <summary>
    /// When the view is nearly parallel to the scale axis (|dot| at least 0.98), no useful plane
    /// exists, so the moving point stays at the anchor and the new length comes only from
    /// mouseDragOffset.
    /// </summary>
    protected void Scale(Camera camera, PEPart scalePart)
    {
        Vector3 lookDir = camera.transform.forward;
        Ray ray = camera.ScreenPointToRay(Input.mousePosition);

        Vector3 moveToPoint = m_scale.fixedPoint;

        if (Mathf.Abs(Vector3.Dot(lookDir, m_scale.direction)) < 0.98)
        {
            // The double cross product gives a normal that is perpendicular to the axis and lies
            // in the plane of the view and the axis, so the plane contains the axis and faces the
            // camera as much as possible.
            Vector3 moveDirec = Vector3.Cross(Vector3.Cross(lookDir, m_scale.direction).normalized, m_scale.direction);

            Plane plane = new Plane(moveDirec, m_scale.fixedPoint);
            float distanceToPlane;
            plane.Raycast(ray, out distanceToPlane);
            Vector3 pointOnPlane = ray.GetPoint(distanceToPlane);

            // Projects the hit onto the axis line through the anchor, so only movement along the
            // axis counts.
            moveToPoint = m_scale.fixedPoint + Vector3.Dot(pointOnPlane - m_scale.fixedPoint, m_scale.direction) * m_scale.direction;
        }

        ScaleWithMovingPoint(moveToPoint, scalePart);
    }

    /// <summary>
    /// For example, with anchor (0,0,0), direction up, no drag offset and a moving point of
    /// (0,3.2,0), the length is 3.2, which is kept because it is not below minLength 1.
    /// </summary>
    protected void ScaleWithMovingPoint(Vector3 movingPoint, PEPart scalePart)
    {
        // length is relative to original part, which includes the case of scaling 0->1
        float length = Vector3.Dot(movingPoint + m_scale.mouseDragOffset - m_scale.fixedPoint, m_scale.direction);

        // restrict to a minimum allowed length
        if (length < m_scale.minLength)
        {
            length = m_scale.minLength;
        }

        // apply new size
        Vector3 oldSize = scalePart.OriginalModelSize;
        // Only the component on the axis changes: oldSize becomes the target size and deltaSize
        // carries minLength on that axis for the snapping call.
        Vector3 deltaSize = scalePart.OriginalModelSize;
        oldSize[m_scale.axis] = length;
        deltaSize[m_scale.axis] = m_scale.minLength;

        // Skips the update when the current world size on the axis is within 0.1 of the target,
        // for example 3.15 against 3.2; the same check runs again after snapping.
        if (Mathf.Abs(scalePart.GlobalScale[m_scale.axis] * scalePart.Model.Size[m_scale.axis] - oldSize[m_scale.axis]) < 0.1f)
        {
            return;
        }

        // Snapping through GridManager is skipped while the ignore-guide shortcut is held.
        if (!KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_IgnoreGuide))
        {
            oldSize = GridManager.GetAdjustedSize(scalePart, m_scale.fixedRatioVector, oldSize, deltaSize, m_scale.sizeOffset, false);
            if (Mathf.Abs(scalePart.GlobalScale[m_scale.axis] * scalePart.Model.Size[m_scale.axis] - oldSize[m_scale.axis]) < 0.1f)
            {
                return;
            }
        }

        BLPartEditor.Instance.PEScalePartWithSize(scalePart, oldSize, m_scale.fixedRatioVector, false);

        // Listeners receive the size after any snapping.
        if (onSizeChange != null)
        {
            onSizeChange(oldSize);
        }
    }
}
