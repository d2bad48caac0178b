/*
 * Records moving one or more parts under a target group and replays or reverts that move through
 * the editor singleton. Each moved part's original parent and index are captured at construction.
 * Redo rewrites each part's local matrix relative to the target group before reparenting it. Undo
 * rewrites it relative to the stored parent before reinserting it at the stored index, and removes
 * the group if it was created for this move.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ActionChangeGroup : UndoAction
{
	private PEPart m_targetGroup;
	private bool m_isNewGroup;
	private List<PartActionData> m_changingPartList = new List<PartActionData>();

	public ActionChangeGroup()
	{
		// Flagged to run together with the action recorded just before it, so the manager undoes
		// and redoes both as one step.
		this.WithPrevious = true;
	}

	public ActionChangeGroup(PEPart changingPart, PEPart targetGroup, bool isNewGroup)
		: this()
	{
		m_changingPartList.Add(new PartActionData(changingPart, changingPart.ParentPart, changingPart.IndexInModel));
		m_targetGroup = targetGroup;
		m_isNewGroup = isNewGroup;
	}

	public ActionChangeGroup(List<PEPart> changingPartList, PEPart targetGroup, bool isNewGroup)
		: this()
	{
		// Parts are recorded in IndexCompare order, and undo reinserts them in that same order at
		// their recorded indexes.
		changingPartList.Sort(PEPart.IndexCompare);
		foreach (PEPart changingPart in changingPartList)
		{
			m_changingPartList.Add(new PartActionData(changingPart, changingPart.ParentPart, changingPart.IndexInModel));
		}
		m_targetGroup = targetGroup;
		m_isNewGroup = isNewGroup;
	}

	public override void undo()
	{
		if (m_changingPartList.Count != 0)
		{
			foreach (PartActionData changingPart in m_changingPartList)
			{
				if (changingPart.Parent != null)
				{
					// The local matrix becomes the part's world matrix expressed in the old
					// parent's space, so its world placement survives reinsertion.
					changingPart.Part.TransformMatrix = changingPart.Parent.GlobalTransformMatrix.inverse * changingPart.Part.GlobalTransformMatrix;
				}
				else
				{
					changingPart.Part.TransformMatrix = changingPart.Part.GlobalTransformMatrix;
				}
				BLPartEditor.Instance.RemovePart(changingPart.Part, false, false);
				BLPartEditor.Instance.InsertPart(changingPart.Parent, changingPart.Part, changingPart.Index);
			}
			if (m_isNewGroup)
			{
				BLPartEditor.Instance.RemovePart(m_targetGroup, false, false);
			}
		}
	}

	public override void redo()
	{
		if (m_changingPartList.Count != 0)
		{
			Matrix4x4 identity = Matrix4x4.identity;
			if (m_targetGroup != null)
			{
				// With no target group the identity stays, so each part's local matrix equals its
				// world matrix.
				identity = m_targetGroup.GlobalTransformMatrix.inverse;
			}
			foreach (PartActionData changingPart in m_changingPartList)
			{
				changingPart.Part.TransformMatrix = identity * changingPart.Part.GlobalTransformMatrix;
				BLPartEditor.Instance.RemovePart(changingPart.Part, false, false);
				BLPartEditor.Instance.AddPart(m_targetGroup, changingPart.Part, false, false);
			}
			if (m_isNewGroup)
			{
				BLPartEditor.Instance.AddPart(m_targetGroup, false);
			}
		}
	}
}
