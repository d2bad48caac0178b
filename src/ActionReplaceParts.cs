/*
 * Records swapping one set of parts for another. Redo replaces the old parts with the new ones,
 * and undo makes the same editor call with the two lists exchanged.
 */
using System.Collections.Generic;

public class ActionReplaceParts : UndoAction
{
	private List<PEPart> m_oldPartList;

	private List<PEPart> m_newPartList;

	public ActionReplaceParts()
	{
		m_oldPartList = new List<PEPart>();
		m_newPartList = new List<PEPart>();
	}

	public ActionReplaceParts(PEPart oldPart, PEPart newPart)
		: this()
	{
		m_oldPartList.Add(oldPart);
		m_newPartList.Add(newPart);
	}

	public ActionReplaceParts(ICollection<PEPart> oldPartList, ICollection<PEPart> newPartList)
		: this()
	{
		m_oldPartList.AddRange(oldPartList);
		m_newPartList.AddRange(newPartList);
	}

	public override void undo()
	{
		BLPartEditor.Instance.ReplaceParts(m_newPartList, m_oldPartList, false, false);
	}

	public override void redo()
	{
		BLPartEditor.Instance.ReplaceParts(m_oldPartList, m_newPartList, false, false);
	}
}
