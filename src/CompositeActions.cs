/*
 * Undo steps for part edits. Each action records at construction which parts were added or
 * removed, then replays the change through BLPartEditor.Instance, and undo reverses redo step for
 * step. ActionAddParts covers a plain addition under one parent. ActionAddRemoveParts pairs
 * removals with additions and remembers where each removed part sat.
 */
using System.Collections.Generic;

//Use for adding one or more parts
public class ActionAddParts : UndoAction
{
    private PEPart m_parentPart;
    /// <summary>
    /// Holds its own copy of the parts, so later changes to the caller's list do not alter what
    /// undo and redo touch.
    /// </summary>
    private List<PEPart> m_partList = new List<PEPart>();

    public ActionAddParts()
    {

    }

    public ActionAddParts(PEPart parentPart, PEPart part)
        :this()
    {
        m_parentPart = parentPart;
        m_partList.Add(part);
    }

    public ActionAddParts(PEPart parentPart, List<PEPart> partList)
        :this()
    {
        m_parentPart = parentPart;
        foreach(PEPart part in partList)
            m_partList.Add(part);
    }

    public override void undo()
    {
        // An action built with the empty constructor or an empty list does nothing in either
        // direction.
        if (m_partList.Count == 0)
            return;
        BLPartEditor.Instance.RemoveParts(m_partList, false, false);
    }

    public override void redo()
    {
        if (m_partList.Count == 0)
            return;
        BLPartEditor.Instance.AddParts(m_parentPart, m_partList, false, false);
    }
}


//Use for adding multiple parts and remove parts at the same time.
public class ActionAddRemoveParts : UndoAction
{
    private List<PartActionData> m_removeList = new List<PartActionData>();
    private List<PartActionData> m_addList = new List<PartActionData>();

    public ActionAddRemoveParts()
    {

    }

    public ActionAddRemoveParts(PEPart addPartParent, PEPart addPart, List<PEPart> removePartList)
        : this()
    {
        // Sorting with PEPart.IndexCompare reorders the caller's list in place and fixes the order
        // in which undo reinserts parts at their recorded indices.
        removePartList.Sort(PEPart.IndexCompare);
        foreach (PEPart part in removePartList)
        {
            // Parent and IndexInModel are captured now, before the removal happens, because undo
            // needs the original position.
            m_removeList.Add(new PartActionData(part, part.ParentPart, part.IndexInModel));
        }

        // Added parts get index -1 because redo appends them with AddPart and never reads the
        // index.
        m_addList.Add(new PartActionData(addPart, addPartParent, -1));
    }

    public ActionAddRemoveParts(List<PEPart> addPartList, List<PEPart> removePartList)
        : this()
    {
        if (removePartList != null)
        {
            removePartList.Sort(PEPart.IndexCompare);
            foreach (PEPart part in removePartList)
            {
                m_removeList.Add(new PartActionData(part, part.ParentPart, part.IndexInModel));
            }
        }


        if (addPartList != null)
        {
            foreach (PEPart part in addPartList)
            {
                m_addList.Add(new PartActionData(part, part.ParentPart, -1));
            }
        }
    }

    public ActionAddRemoveParts(List<PEPart> addPartList, PEPart removePart) : this()
    {
        m_removeList.Add(new PartActionData(removePart, removePart.ParentPart, removePart.IndexInModel));

        if (addPartList != null)
        {
            foreach (PEPart part in addPartList)
            {
                m_addList.Add(new PartActionData(part, part.ParentPart, -1));
            }
        }

    }

    public override void undo()
    {
        // Undo first takes out the added parts, then reinserts the removed ones; redo runs the
        // mirror order, removals first.
        foreach (PartActionData data in m_addList)
        {
            BLPartEditor.Instance.RemovePart(data.Part, false ,false);
        }

        foreach (PartActionData data in m_removeList)
        {
            BLPartEditor.Instance.InsertPart(data.Parent, data.Part, data.Index);
        }
    }

    public override void redo()
    {
        foreach (PartActionData data in m_removeList)
        {
            BLPartEditor.Instance.RemovePart(data.Part, false ,false);
        }
        foreach (PartActionData data in m_addList)
        {
            BLPartEditor.Instance.AddPart(data.Parent, data.Part, false, false);
        }
    }
}
