/*
 * Erases texture paint from parts by dragging an eraser part, scaled by m_radius, over their
 * surfaces. StartTool attaches the eraser to DragPart, a press enters Erasing, each mouse move
 * erases along the segment from the eraser's previous to its current position, and release calls
 * Finish. Before the first erase on a top-level part during a stroke, that part is copied and the
 * copy replaced into the editor. m_cloneSet and m_origToCloneDic track the copies belonging to the
 * stroke. Finish keeps the copies when something was erased and otherwise undoes them through
 * Cancel.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class EraseTextureManager : ToolBase
{
    //---------------------------------------------------------
    // Singleton
    private static EraseTextureManager s_instance = null;
    private static System.Object s_syncRoot = new System.Object();
    public static EraseTextureManager Instance
    {
        get
        {
            lock (s_syncRoot)
            {
                if (s_instance == null)
                {
                    s_instance = new EraseTextureManager();
                }
            }
            return s_instance;
        }
    }
    /// <summary>
    /// Defaults are radius 1 and hardness 0.9; the eraser is a separate PEPart given its file name
    /// and colour code here.
    /// </summary>
    private EraseTextureManager()
        : base(ToolModeT.Shape, ToolSubModeT.TextureEraser)
    {
        m_phase = PhaseT.Positioning;
        m_radius = 1.0f;
        m_hardness = 0.9f;
        m_prevPoint = Vector3.zero;
        m_prevNormal = Vector3.down;
        m_prevPart = null;
        m_cloneSet = new HashSet<PEPart>();
        m_origToCloneDic = new Dictionary<PEPart, PEPart>();

        m_eraser = new PEPart();
        m_eraser.FileName = "_texture_eraser.part";
        m_eraser.ColorCode = 67;
    }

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
        Positioning,    // 消しゴムの位置決め
        Erasing,        // 消しているところ
        Idle,
    }

    private const float Height = 0.2f;

    private PhaseT m_phase;
    private float m_radius;
    private float m_hardness;
    private PEPart m_eraser;

    private Vector3 m_prevPoint;
    private Vector3 m_prevNormal;
    private PEPart m_prevPart;

    /// <summary>
    /// Copies made during the current stroke, and their originals mapped to them; both are emptied
    /// by Cancel and Finish.
    /// </summary>
    private HashSet<PEPart> m_cloneSet;
    private Dictionary<PEPart, PEPart> m_origToCloneDic;
    private bool m_isErased; // 何も消さなかった場合にUndo記録を残さないための対策用
    //---------------------------------------------------------

    public override void StartTool()
    {
        Cancel();

        // Scales the eraser to the radius in x and z with unit height, then hands it to DragPart
        // to follow the cursor.
        m_eraser.TransformMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(m_radius, 1f, m_radius));
        DragPart.StartMove(m_eraser, m_eraser, false, m_mode, m_subMode, true, false, null);
    }


    public void OnDragStart(PEPart part)
    {
        if (m_phase != PhaseT.Positioning)
        {
            return;
        }
        StartDragging(part);
    }

    //---------------------------------------------------------
    // Event Handlers
    public void OnMouseMove(PEPart part)
    {
        if (m_phase == PhaseT.Erasing)
        {
            Erase(part);
        }
    }

    public void OnPress(bool isDown, PEPart part)
    {
        if (m_phase == PhaseT.Positioning)
        {
            if (isDown)
            {
                StartDragging(part);
            }
        }
        else if (m_phase == PhaseT.Erasing)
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

    public void Cancel()
    {
        // Only stops DragPart when it is dragging this tool's eraser.
        if (DragPart.DraggingDragPart != null && DragPart.DraggingDragPart.ToolSubMode == m_subMode)
        {
            DragPart.Clear();
        }
        // Copies made during an unfinished stroke are reverted through the undo manager before
        // tracking is cleared.
        if (m_cloneSet.Count > 0) 
        {
            UndoRedoManager.Instance.Undo();
            m_cloneSet.Clear();
            m_origToCloneDic.Clear();
        }
        m_phase = PhaseT.Positioning;
        m_prevPart = null;
    }
    //---------------------------------------------------------
    //

    private void StartDragging(PEPart part)
    {
        // Starts the stroke at the eraser's current position and facing with no previous part, so
        // the first Erase stamps a single point.
        m_phase = PhaseT.Erasing;
        m_prevPoint = m_eraser.GlobalPosition;
        m_prevNormal = m_eraser.GlobalTransformMatrix.MultiplyVector(Vector3.down).normalized;
        m_prevPart = null;
        m_isErased = false;
        Erase(part);
    }


    /// <summary>
    /// Follows the original's child-index path from its top part down through the copied top part
    /// to the matching copied part.
    /// </summary>
    private PEPart FindClonedPart(PEPart origPart, PEPart clonedTopPart)
    {
        PEPart clonedPart = null;
        if (origPart == origPart.TopAncestor)
        {
            clonedPart = clonedTopPart;
        }
        else
        {
            Stack<int> indexStack = new Stack<int>();
            for (PEPart part = origPart; part.ParentPart != null; part = part.ParentPart)
            {
                indexStack.Push(part.IndexInModel);
            }
            PEPart cloned = clonedTopPart;
            while (indexStack.Count > 0)
            {
                cloned = cloned.Model.ChildAt(indexStack.Pop());
            }
            clonedPart = cloned;
        }
        return clonedPart;
    }

    private PEPart CreatePartForUndo(PEPart origPart)
    {
        PEPart origTopPart = origPart.TopAncestor;
        PEPart clonedTopPart = origTopPart.Copy(null);
        // The last argument is false only for the first copy made in the stroke.
        BLPartEditor.Instance.ReplacePart(origTopPart, clonedTopPart, true, (m_cloneSet.Count > 0));
        m_cloneSet.Add(clonedTopPart);
        m_origToCloneDic.Add(origTopPart, clonedTopPart);
        return FindClonedPart(origPart, clonedTopPart);
    }

    /// <summary>
    /// Resolves the part under the cursor to the part to erase on: parts already inside a copy are
    /// used as they are, originals already copied are mapped to their copy, and any other part
    /// triggers a new copy.
    /// </summary>
    private PEPart GetTargetPart(PEPart part)
    {
        if (part == null)
        {
            return null;
        }

        PEPart origTopPart = part.TopAncestor;
        if (m_cloneSet.Contains(origTopPart))
        {
            // すでに複製済みのパート
            return part;
        }
        else
        {
            PEPart clonedTopPart;
            if (m_origToCloneDic.TryGetValue(origTopPart, out clonedTopPart))
            {
                // 複製前のパートだが一度変更したファイルである
                return FindClonedPart(part, clonedTopPart);
            }
            else
            {
                // 初めて変更するファイルである
                return CreatePartForUndo(part);
            }
        }
    }

    private void Erase(PEPart part)
    {
        Vector3 nextNormal = m_eraser.GlobalTransformMatrix.MultiplyVector(Vector3.down).normalized;
        Vector3 prevPoint = m_prevPoint;
        Vector3 nextPoint = m_eraser.GlobalPosition;

        part = GetTargetPart(part);
        // Moving onto another part, or turning the eraser's down axis past about 45.6 degrees (dot
        // below 0.7), collapses the segment to the current point so the erase does not span the
        // jump.
        if (m_prevPart != part || Vector3.Dot(m_prevNormal, nextNormal) < 0.7)
        {
            prevPoint = nextPoint;
            m_prevPart = part;
        }
        m_prevNormal = nextNormal;
        m_prevPoint = nextPoint;

        // A part with no atlas of its own and none on an ancestor has nothing to erase.
        if (part == null || part.Model.Atlas == null && part.Model.AncestorAtlas == null)
        {
            return;
        }

        // EraseTexture comes before the OR, so it runs on every call and a single success keeps
        // the flag true.
        m_isErased = PETextureAtlas.EraseTexture(part, prevPoint, nextPoint, m_radius, m_hardness) || m_isErased;
    }

    private void Finish()
    {
        m_phase = PhaseT.Positioning;
        // When nothing was erased, Cancel undoes the copies and stops the drag, and the eraser
        // drag is then restarted so positioning continues.
        if (!m_isErased)
        {
            // 何も消さなかった
            Cancel();
            // Its drawable goes only at the frame's end: the drag restarted now waits for the new one.
            m_eraser.Drawable = null;
            DragPart.StartMove(m_eraser, m_eraser, false, m_mode, m_subMode, true, false, null);
        }
        // Clearing the tracking without an undo leaves the copies in place as the stroke's result,
        // and the next stroke makes new copies.
        m_cloneSet.Clear();
        m_origToCloneDic.Clear();
        m_prevPart = null;
    }
}
