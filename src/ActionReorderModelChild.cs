/*
 * Swaps a model's child order between two snapshots: the order current at construction and the new
 * order supplied.
 */
using System.Collections.Generic;

public class ActionReorderModelChild : UndoAction
{
	private PEModel m_model;

	private List<PEPart> m_oldList = new List<PEPart>();

	private List<PEPart> m_newList = new List<PEPart>();

	public ActionReorderModelChild()
	{
	}

	public ActionReorderModelChild(PEModel model, List<PEPart> newList)
		: this()
	{
		m_model = model;
		// Copied at construction, so the action must be built before the reorder is applied or
		// both snapshots match.
		m_oldList.AddRange(model.ChildList);
		m_newList.AddRange(newList);
	}

	public override void undo()
	{
		BLPartEditor.Instance.ReorderModelChild(m_model, m_oldList, false);
	}

	public override void redo()
	{
		BLPartEditor.Instance.ReorderModelChild(m_model, m_newList, false);
	}
}
