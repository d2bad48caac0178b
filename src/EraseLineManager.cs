/*
 * Lets the user erase edge lines (the line-topology MeshEdge) from the loaded model's parts. A
 * line can be erased on its own by hovering over it, or every line inside a dragged box can be
 * erased at once. While positioning, hovering caches world and screen positions of all edge
 * vertices per top-level part, finds the nearest segment and highlights it with pooled
 * LineRenderers. A press switches to dragging, where mouse moves rebuild a selection box and
 * highlight the enclosed segments. On release, Finish edits copies of the affected parts and swaps
 * them in through BLPartEditor, re-keying the cache to the copies.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class EraseLineManager : ToolBase
{
    //---------------------------------------------------------
    // Singleton
    private static EraseLineManager s_instance = null;
    private static System.Object s_syncRoot = new System.Object();
    /// <summary>
    /// Lazily creates the single instance; the lock keeps two threads from each constructing one.
    /// </summary>
    public static EraseLineManager Instance
    {
        get
        {
            lock (s_syncRoot)
            {
                if (s_instance == null)
                {
                    s_instance = new EraseLineManager();
                }
            }
            return s_instance;
        }
    }
    /// <summary>
    /// Starts in Positioning and subscribes ClearDic to the editor's file-modified event, so any
    /// file change forces the line cache to be rebuilt on the next hover.
    /// </summary>
    private EraseLineManager()
        : base(ToolModeT.Shape, ToolSubModeT.LineEraser)
    {
        m_phase = PhaseT.Positioning;
        m_topPartToLineDataDic = new Dictionary<PEPart, List<LineData>>();
        m_lineRendererList = new List<LineRenderer>();
        BLPartEditor.Instance.onFileModified += ClearDic;
    }

    /// <summary>
    /// True only while no drag is in progress.
    /// </summary>
    public override bool IsBaseState
    {
        get
        {
            return m_phase == PhaseT.Positioning;
        }
    }

    //---------------------------------------------------------
    // Data

    protected enum PhaseT //フェーズ
    {
        Positioning,        // マウスオーバーで線分を選択（BoundBoxを表示）しクリックでEraseするか、ボックス選択のためドラッグ待ち。
        Dragging,           // ドラッグ中。終点で消去される箇所がボックスにてプレビュー表示。
    }

    private PhaseT m_phase;
    private Matrix4x4 m_cameraMatrix;
    private Camera m_camera;
    /// <summary>
    /// Line cache: for each top-level part of the loaded model, one LineData per part in its
    /// hierarchy that has edge indices; filled by InitLineData, refreshed by UpdateLineData and
    /// cleared by Cancel and ClearDic.
    /// </summary>
    private Dictionary<PEPart, List<LineData>> m_topPartToLineDataDic;

    /// <summary>
    /// Hover result read by Finish for a single-line erase: the LineData and the position in its
    /// edge index array of the hovered segment's first vertex; ActivateLinesInBox resets both so a
    /// drag erases by box instead.
    /// </summary>
    private LineData m_dataForSingleErase;
    private int m_lineIndexForSingleErase;

    /// <summary>
    /// Pool of highlight renderers; the first m_activeLineCount entries are in use for the current
    /// update and the rest get hidden.
    /// </summary>
    private List<LineRenderer> m_lineRendererList;
    private int m_activeLineCount;

    private Vector3 m_dragStart;
    /// <summary>
    /// Lower y bound of the selection box, set one unit below the loaded model's minimum point when
    /// a drag starts.
    /// </summary>
    private float m_dragTopY;
    /// <summary>
    /// Horizontal plane through the drag start; cursor positions are projected onto it to get the
    /// box's far corner.
    /// </summary>
    private Plane m_dragPlane;

    private float m_showOffset;

    /// <summary>
    /// Per-part cache entry: vertices holds the edge mesh vertices in world space, verticesInScreen
    /// the same points in screen pixels with depth dropped, and selectionAreaLineIndexSet the
    /// pair-start positions (even indices into the index array) of segments inside the current box.
    /// </summary>
    private class LineData
    {
        public PEPart part;
        public Vector2[] verticesInScreen;
        public Vector3[] vertices;
        public HashSet<int> selectionAreaLineIndexSet;
    }

    /// <summary>
    /// Hover picking first keeps segments within 10 screen pixels of the cursor, then the nearest
    /// in world units wins and must lie within 3.8.
    /// </summary>
    private float m_maxScreenDistance = 10.0f;
    private float m_maxWorldDistance = 3.8f;

    //---------------------------------------------------------

    public override void StartTool()
    {
        // Cancel resets phase, cache, renderer pool and box display, so each activation begins
        // from scratch.
        Cancel();

        // すでに配置されたlineRendererを回収
        m_activeLineCount = 0;
        InactivateRemainedLineRenderer();
    }

    /// <summary>
    /// Ignored unless in Positioning, so a drag already started by OnPress keeps its start point.
    /// </summary>
    public void OnDragStart(Vector3 dragStartPoint)
    {
        if (m_phase != PhaseT.Positioning)
        {
            return;
        }
        StartDragging(dragStartPoint);
    }

    //---------------------------------------------------------
    // Event Handlers

    private void ActivateHoveredLine(PEPart part, Vector3 point, Camera viewportCamera)
    {
        // The cache is built on the first hover after a reset and only re-projected when the
        // viewport camera or its transform changes, since the screen positions depend on the view.
        if (m_topPartToLineDataDic.Count == 0)
        {
            // 初回計算
            m_camera = viewportCamera;
            m_cameraMatrix = m_camera.transform.worldToLocalMatrix;
            InitLineData();
        }
        else if (m_camera != viewportCamera || m_cameraMatrix != m_camera.transform.worldToLocalMatrix)
        {
            // viewportをスクロールしたら再計算
            m_camera = viewportCamera;
            m_cameraMatrix = m_camera.transform.worldToLocalMatrix;
            UpdateLineData();
        }

        // Highlights are rebuilt from scratch on each move: at most one renderer is taken for the
        // hovered segment and InactivateRemainedLineRenderer hides the rest.
        m_activeLineCount = 0;

        Vector3[] line;
        // FindLine writes straight into the single-erase fields that Finish reads on release.
        if (FindLine(part, point, out line, out m_dataForSingleErase, out m_lineIndexForSingleErase))
        {
            LineRenderer lineRenderer = GetLineRenderer();
            lineRenderer.gameObject.SetActive(true);
            line[0] -= m_showOffset * m_camera.transform.forward;
            line[1] -= m_showOffset * m_camera.transform.forward;
            lineRenderer.SetPositions(line);
        }

        InactivateRemainedLineRenderer();
    }

    /// <summary>
    /// Drag-phase hover: rebuilds the box from the drag start and the current cursor, recomputes
    /// which cached segments lie fully inside it, and redraws the highlights, the erase cube and
    /// the box outlines.
    /// </summary>
    private void ActivateLinesInBox(Vector3 point, Camera viewportCamera)
    {
        // Any move during a drag drops the single-line target, so Finish falls through to box
        // erase.
        m_dataForSingleErase = null;
        m_lineIndexForSingleErase = -1;

        m_activeLineCount = 0;

        // The cursor's world point is turned back into a camera ray and intersected with the
        // horizontal drag plane, so the far corner shares the drag start's height.
        Ray ray = viewportCamera.ScreenPointToRay(viewportCamera.WorldToScreenPoint(point));
        float distance;
        m_dragPlane.Raycast(ray, out distance);
        Vector3 dragTargetPoint = ray.GetPoint(distance);

        // The box spans both corners in x and z, and forcing min y to m_dragTopY stretches it from
        // below the model's lowest point up to the drag plane. Example: start (0,5,0), hit
        // (4,5,-2) and m_dragTopY -1 give min (0,-1,-2) and max (4,5,0).
        Vector3 areaMin = Vector3.Min(m_dragStart, dragTargetPoint);
        Vector3 areaMax = Vector3.Max(m_dragStart, dragTargetPoint);
        areaMin.y = m_dragTopY;
        foreach (List<LineData> lineDataList in m_topPartToLineDataDic.Values)
        {
            foreach (LineData lineData in lineDataList)
            {
                // Selections from the previous move are discarded before every segment is
                // re-tested.
                if (lineData.selectionAreaLineIndexSet != null)
                {
                    lineData.selectionAreaLineIndexSet.Clear();
                }

                int[] indices = lineData.part.Model.MeshEdge.GetIndices(0);
                // Steps through the line index array two at a time; each pair is one segment, and
                // i is stored as its id.
                for (int i = 0; i + 1 < indices.Length; i += 2)
                {
                    Vector3 pos0 = lineData.vertices[indices[i + 0]] - m_showOffset * m_camera.transform.forward;
                    Vector3 pos1 = lineData.vertices[indices[i + 1]] - m_showOffset * m_camera.transform.forward;
                    // A segment counts only when both endpoints are inside the box.
                    if (IsPointInBox(ref areaMin, ref areaMax, ref pos0) && IsPointInBox(ref areaMin, ref areaMax, ref pos1))
                    {
                        if (lineData.selectionAreaLineIndexSet == null)
                        {
                            lineData.selectionAreaLineIndexSet = new HashSet<int>();
                        }
                        lineData.selectionAreaLineIndexSet.Add(i);
                        GetLineRenderer().SetPositions(new Vector3[] { pos0, pos1 });
                    }
                }
            }
        }

        InactivateRemainedLineRenderer();

        ShowCube(areaMin, areaMax);
        // The outline is padded 0.1 on every side beyond the tested box, after the cube has been
        // shown at the exact bounds.
        areaMin -= Vector3.one * 0.1f;
        areaMax += Vector3.one * 0.1f;
        Vector3[] boxLines = GetDrawBox(Matrix4x4.identity, areaMin, areaMax);
        // Layers 0 and 2 are cleared first so only the current box's outline is drawn, in
        // EraserColor and EraserDotColor.
        BoundBoxes_drawLines.ClearGlobalBoxes(0);
        BoundBoxes_drawLines.ClearGlobalBoxes(2);
        BoundBoxes_drawLines.AddGlobalBoxes(0, boxLines, EraserColor);
        BoundBoxes_drawLines.AddGlobalBoxes(2, boxLines, EraserDotColor);
    }

    /// <summary>
    /// Routes cursor moves by phase: hover picking while positioning, box selection while dragging.
    /// </summary>
    public void OnMouseMove(PEPart part, Vector3 point, Camera viewportCamera)
    {
        if (m_phase == PhaseT.Positioning)
        {
            ActivateHoveredLine(part, point, viewportCamera);
        }
        else
        {
            ActivateLinesInBox(point, viewportCamera);
        }
    }

    /// <summary>
    /// Press down begins a drag, and release while dragging commits through Finish; other
    /// combinations are ignored.
    /// </summary>
    public void OnPress(bool isDown, Vector3 point)
    {
        if (m_phase == PhaseT.Positioning)
        {
            if (isDown)
            {
                StartDragging(point);
            }
        }
        else if (m_phase == PhaseT.Dragging)
        {
            if (!isDown)
            {
                Finish();
            }
        }
    }

    public void OnClick()
    {
    }

    /// <summary>
    /// Returns to Positioning and tears down everything built for display: the cache, each pooled
    /// LineRenderer component, the box outlines and the erase cube.
    /// </summary>
    public void Cancel()
    {
        m_phase = PhaseT.Positioning;

        m_cameraMatrix = Matrix4x4.identity;
        m_camera = null;

        m_topPartToLineDataDic.Clear();

        foreach (LineRenderer renderer in m_lineRendererList)
        {
            UnityEngine.Object.Destroy(renderer);
        }
        m_lineRendererList.Clear();
        m_activeLineCount = 0;
        m_dataForSingleErase = null;
        BoundBoxes_drawLines.ClearGlobalBoxes(0);
        BoundBoxes_drawLines.ClearGlobalBoxes(2);
        if (EraseCube != null)
        {
            EraseCube.gameObject.SetActive(false);
        }
    }

    //---------------------------------------------------------
    //

    private void ClearDic() //対象物が変わった場合はm_topPartToLineDataDicをクリア
    {
        m_topPartToLineDataDic.Clear();
    }

    /// <summary>
    /// Hands out the next pooled renderer, creating one with CreateLine when all existing ones are
    /// in use, and advances m_activeLineCount. Callers reset the count to zero first and call
    /// InactivateRemainedLineRenderer afterwards.
    /// </summary>
    private LineRenderer GetLineRenderer()
    {
        if (m_lineRendererList.Count <= m_activeLineCount)
        {
            m_lineRendererList.Add(CreateLine());
        }

        LineRenderer retVal = m_lineRendererList[m_activeLineCount];
        ++m_activeLineCount;

        retVal.gameObject.SetActive(true);

        return retVal;
    }

    private void InactivateRemainedLineRenderer()
    {
        for (int j = m_activeLineCount; j < m_lineRendererList.Count; ++j)
        {
            m_lineRendererList[j].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Only records the start; the plane passes through the start point with an upward normal, so
    /// later cursor hits share its y.
    /// </summary>
    private void StartDragging(Vector3 dragStartPoint)
    {
        m_phase = PhaseT.Dragging;

        m_dragStart = dragStartPoint;
        m_dragTopY = BLPartEditor.Instance.LoadedModel.MinPoint.y - 1.0f;  //floorよりも1上に設置する//
        m_dragPlane = new Plane(Vector3.up, m_dragStart);
    }

    /// <summary>
    /// Erases the hovered segment by editing a copy of its part and replacing the original through
    /// BLPartEditor.
    /// </summary>
    private void EraseSingleLine()
    {
        PEPart origPart = m_dataForSingleErase.part;
        PEPart copiedPart = origPart.Copy(null);
        bool needsReplacePart = RemoveLineFromPart(copiedPart, new int[] { m_lineIndexForSingleErase });
        // When the copy has no lines left its cache entry is dropped; otherwise the entry is
        // pointed at the copy so later edits reach the part now in the model.
        if (needsReplacePart)
        {
            // 線を削除し尽くしてしまったのでPartをUndoを考慮して入れ替える
            m_topPartToLineDataDic[origPart.TopAncestor].Remove(m_dataForSingleErase);
        }
        else
        {
            m_dataForSingleErase.part = copiedPart;
        }
        // If the edited part is itself top-level, the replacement changes the dictionary key, so
        // its list is moved from the original to the copy.
        if (origPart.TopAncestor == origPart)
        {
            // TopAncestorの入れ替えが発生し、以前ならばTopAncestorのためのdataがあるはず。
            m_topPartToLineDataDic.Add(copiedPart, m_topPartToLineDataDic[origPart]);
            m_topPartToLineDataDic.Remove(origPart);
        }
        BLPartEditor.Instance.ReplacePart(origPart, copiedPart, true, false);

        // Cleared so a later release cannot erase the same index again.
        m_dataForSingleErase = null;
        m_lineIndexForSingleErase = -1;
    }

    /// <summary>
    /// Copies each top-level part that has selected segments once and applies all of its removals
    /// to that copy. It then re-keys the cache and replaces all edited parts in one ReplaceParts
    /// call.
    /// </summary>
    private void EraseSelectedLines()
    {
        List<PEPart> origTopParts = new List<PEPart>();
        List<PEPart> copiedTopParts = new List<PEPart>();

        foreach (KeyValuePair<PEPart, List<LineData>> pair in m_topPartToLineDataDic)
        {
            PEPart origTopPart = pair.Key;
            List<LineData> dataList = pair.Value;

            if (HasRemovedLineInData(dataList))
            {
                PEPart copiedTopPart = origTopPart.Copy(null);
                for (int i = 0; i < dataList.Count; ++i)
                {
                    LineData lineData = dataList[i];
                    if (RemoveLineFromTopPart(copiedTopPart, lineData))
                    {
                        // 線を削除し尽くしてしまったのでリストから除去
                        dataList.RemoveAt(i);
                        // Stepping back keeps the entry that shifted into slot i from being
                        // skipped.
                        --i;
                    }
                }

                origTopParts.Add(origTopPart);
                copiedTopParts.Add(copiedTopPart);
            }
        }

        if (copiedTopParts.Count > 0)
        {
            // Re-keying waits until after the loop because the dictionary cannot change while it
            // is being enumerated.
            for (int i = 0; i < origTopParts.Count; ++i)
            {
                m_topPartToLineDataDic.Add(copiedTopParts[i], m_topPartToLineDataDic[origTopParts[i]]);
                m_topPartToLineDataDic.Remove(origTopParts[i]);
            }
            BLPartEditor.Instance.ReplaceParts(origTopParts, copiedTopParts, true, false);
        }
    }

    /// <summary>
    /// Runs on release: ends the drag and hides every highlight, then erases either the hovered
    /// line or the box selection.
    /// </summary>
    private void Finish()
    {
        m_phase = PhaseT.Positioning;

        m_activeLineCount = 0;
        InactivateRemainedLineRenderer();

        // A press and release with no mouse move in between leaves the hovered target intact, so
        // clicking a highlighted line erases just that line; the early return skips box cleanup,
        // since no box is drawn on that path.
        if (m_dataForSingleErase != null && m_lineIndexForSingleErase >= 0)
        {
            EraseSingleLine();
            return;             //マウスオーバー時にクリックすると単体消去。以下はボックス消去。//
        }

        EraseSelectedLines();

        BoundBoxes_drawLines.ClearGlobalBoxes(0);
        BoundBoxes_drawLines.ClearGlobalBoxes(2);
        EraseCube.gameObject.SetActive(false);
    }

    /// <summary>
    /// True if any entry in the list has at least one segment selected by the box.
    /// </summary>
    private bool HasRemovedLineInData(List<LineData> dataList)
    {
        foreach (LineData lineData in dataList)
        {
            if (lineData.selectionAreaLineIndexSet != null && lineData.selectionAreaLineIndexSet.Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps lineData onto the matching part inside the copied top-level part, then removes its
    /// selected segments there.
    /// </summary>
    private bool RemoveLineFromTopPart(PEPart newTopPart, LineData lineData)
    {
        // 複製されたTopAncestorのpartに相当するものを取得し、lineDataに設定
        Stack<int> indexStack = new Stack<int>();
        // Collects child indices from the part up to, but not including, the top; popping replays
        // them from the top down. Example: a part that is child 2 of child 0 of the top pushes 2
        // then 0, and the walk takes ChildAt(0) then ChildAt(2).
        for (PEPart part = lineData.part; part.ParentPart != null; part = part.ParentPart)
        {
            indexStack.Push(part.IndexInModel);
        }
        PEPart cloned = newTopPart;
        while (indexStack.Count > 0)
        {
            cloned = cloned.Model.ChildAt(indexStack.Pop());
        }
        lineData.part = cloned;

        // clonedからlineを削除
        bool needsReplacePart = false;
        if (lineData.selectionAreaLineIndexSet != null && lineData.selectionAreaLineIndexSet.Count > 0)
        {
            needsReplacePart = RemoveLineFromPart(cloned, lineData.selectionAreaLineIndexSet);
            // Cleared so the same segments are not removed twice.
            lineData.selectionAreaLineIndexSet.Clear();
        }
        return needsReplacePart;
    }

    /// <summary>
    /// Removes the segments with the given pair-start positions from the part's edge mesh, after
    /// calling CreateIndependentMesh, and returns true when no segment is left.
    /// </summary>
    private bool RemoveLineFromPart(PEPart part, IEnumerable<int> indexArray)
    {
        List<int> sortedIndexList = new List<int>(indexArray);
        part.Model.CreateIndependentMesh();
        int[] indices = part.Model.MeshEdge.GetIndices(0);
        part.ModelModified();

        // Equal counts mean every segment is selected, so the whole edge mesh is removed instead
        // of keeping an empty index array.
        if (indices.Length == sortedIndexList.Count * 2)
        {
            part.Model.RemoveMeshEdge();
            return true;
        }
        else
        {
            // Copies every index except the removed pairs, whose starts the walk expects in
            // ascending order; on a hit, i also skips the partner index. Example: three segments
            // with {2} removed copy positions 0,1 to 0,1 and 4,5 to 2,3.
            int[] newIndices = new int[indices.Length - sortedIndexList.Count * 2];
            int indexIndex = 0;
            for (int i = 0; i < indices.Length; ++i)
            {
                if (indexIndex < sortedIndexList.Count && i == sortedIndexList[indexIndex])
                {
                    i++;
                    ++indexIndex;
                }
                else
                {
                    newIndices[i - indexIndex * 2] = indices[i];
                }
            }
            part.Model.MeshEdge.SetIndices(newIndices, MeshTopology.Lines, 0);
            return false;
        }
    }

    //==========================================

    private void InitLineData()
    {
        // Only top-level children of the loaded model are keyed; tool models and removed parts are
        // skipped, and a top part gets an entry only if some part in its hierarchy has edge lines.
        foreach (PEPart topPart in BLPartEditor.Instance.LoadedModel.ChildList)
        {
            if (topPart.Model.IsTool || topPart.IsRemoved)
            {
                continue;
            }
            List<LineData> lineDataList = new List<LineData>();
            CollectLineData(topPart, lineDataList);
            if (lineDataList.Count > 0)
            {
                m_topPartToLineDataDic.Add(topPart, lineDataList);
            }
        }

        UpdateLineData();
    }

    /// <summary>
    /// Depth-first walk that adds one entry for the part and for each descendant whose edge mesh
    /// has indices.
    /// </summary>
    private void CollectLineData(PEPart part, List<LineData> lineDataList)
    {
        if (part.Model.MeshEdge != null)
        {
            int[] indices = part.Model.MeshEdge.GetIndices(0);
            if (indices != null && indices.Length > 0)
            {
                LineData lineEraseData = new LineData();
                lineEraseData.part = part;
                lineDataList.Add(lineEraseData);
            }
        }

        foreach (PEPart child in part.Model.ChildList)
        {
            CollectLineData(child, lineDataList);
        }
    }

    /// <summary>
    /// Recomputes cached positions for every entry from the current part transforms and camera;
    /// verticesInScreen keeps only x and y from WorldToScreenPoint.
    /// </summary>
    private void UpdateLineData()
    {
        foreach (List<LineData> lineEraseDataList in m_topPartToLineDataDic.Values)
        {
            foreach (LineData lineEraseData in lineEraseDataList)
            {
                lineEraseData.vertices = Vector3Util.CreateTransformedArray(
                        lineEraseData.part.Model.MeshEdge.vertices,
                        lineEraseData.part.GlobalTransformMatrix,
                        -1.0f);

                lineEraseData.verticesInScreen = new Vector2[lineEraseData.vertices.Length];
                for (int i = 0; i < lineEraseData.vertices.Length; ++i)
                {
                    lineEraseData.verticesInScreen[i] = m_camera.WorldToScreenPoint(lineEraseData.vertices[i]);
                }
            }
        }
    }

    /// <summary>
    /// Finds the segment in part's top-level hierarchy nearest to worldPoint. Candidates must first
    /// pass the screen-pixel test against the cursor, then the smallest world distance wins, and
    /// the result counts only if it is within m_maxWorldDistance.
    /// </summary>
    private bool FindLine(
        PEPart part,
        Vector3 worldPoint,
        out Vector3[] line,
        out LineData targetLineData,
        out int targetIndex)
    {
        line = null;
        targetLineData = null;
        targetIndex = -1;
        if (part == null)
        {
            return false;
        }

        List<LineData> lineEraseDataList;
        if (!m_topPartToLineDataDic.TryGetValue(part.TopAncestor, out lineEraseDataList))
        {
            return false;
        }

        line = new Vector3[2];

        Vector3 point = m_camera.WorldToScreenPoint(worldPoint);
        // Depth is zeroed to match verticesInScreen, whose z is zero after the Vector2 conversion.
        point.z = 0;
        float nearestWorldDistance = float.PositiveInfinity;
        foreach (LineData lineEraseData in lineEraseDataList)
        {
            int[] indices = lineEraseData.part.Model.MeshEdge.GetIndices(0);
            for (int i = 0; i + 1 < indices.Length; i += 2)
            {
                Vector3 screen0 = lineEraseData.verticesInScreen[indices[i + 0]];
                Vector3 screen1 = lineEraseData.verticesInScreen[indices[i + 1]];
                if (GetLineDistance(screen0, screen1, point) < m_maxScreenDistance)
                {
                    Vector3 world0 = lineEraseData.vertices[indices[i + 0]];
                    Vector3 world1 = lineEraseData.vertices[indices[i + 1]];
                    float worldDistance = GetLineDistance(world0, world1, worldPoint);
                    if (worldDistance < nearestWorldDistance)
                    {
                        nearestWorldDistance = worldDistance;
                        line[0] = world0;
                        line[1] = world1;
                        targetLineData = lineEraseData;
                        targetIndex = i;
                    }
                }
            }
        }

        // With no candidate the distance stays infinite, so this also returns false.
        if (nearestWorldDistance > m_maxWorldDistance)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Distance from point to the segment, clamped to the nearer endpoint when the projection falls
    /// outside it. Example: with segment (0,0,0)-(10,0,0), point (5,3,0) projects to 5 and gives 3,
    /// and point (-2,0,0) projects to -2 and gives its distance to line0, which is 2.
    /// </summary>
    private float GetLineDistance(Vector3 line0, Vector3 line1, Vector3 point)
    {
        Vector3 lineDirection = (line1 - line0).normalized;
        Vector3 localPoint = point - line0;

        float projectedLength = Vector3.Dot(lineDirection, localPoint);
        // A zero-length segment normalizes to the zero vector, so the projection is 0 and the
        // result is the distance to line0.
        if (projectedLength < 0)
        {
            return Vector3.Distance(line0, point);
        }

        if (projectedLength > Vector3.Distance(line0, line1))
        {
            return Vector3.Distance(line1, point);
        }

        return (projectedLength * lineDirection - localPoint).magnitude;
    }

    /// <summary>
    /// Inclusive on every axis; ref avoids copying the vectors.
    /// </summary>
    private bool IsPointInBox(ref Vector3 min, ref Vector3 max, ref Vector3 point)
    {
        return min.x <= point.x && point.x <= max.x
            && min.y <= point.y && point.y <= max.y
            && min.z <= point.z && point.z <= max.z;
    }
}
