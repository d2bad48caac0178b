/*
 * Records removal of parts with each part's parent and index, so undo reinserts them at their
 * recorded places and redo removes them again.
 */
using System.Collections.Generic;

public class ActionRemoveParts : UndoAction
{
	private List<PartActionData> m_dataList = new List<PartActionData>();

	public ActionRemoveParts()
	{
	}

	public ActionRemoveParts(PEPart part)
		: this()
	{
		m_dataList.Add(new PartActionData(part, part.ParentPart, part.IndexInModel));
	}

	public ActionRemoveParts(List<PEPart> partList)
		: this()
	{
		// Recorded in IndexCompare order; undo reinserts in that same list order at each stored
		// index.
		partList.Sort(PEPart.IndexCompare);
		foreach (PEPart part in partList)
		{
			m_dataList.Add(new PartActionData(part, part.ParentPart, part.IndexInModel));
		}
	}

	public override void undo()
	{
		if (m_dataList.Count != 0)
		{
			foreach (PartActionData data in m_dataList)
			{
				BLPartEditor.Instance.InsertPart(data.Parent, data.Part, data.Index);
			}
		}
	}

	public override void redo()
	{
		if (m_dataList.Count != 0)
		{
			foreach (PartActionData data in m_dataList)
			{
				BLPartEditor.Instance.RemovePart(data.Part, false, false);
			}
		}
	}
}
