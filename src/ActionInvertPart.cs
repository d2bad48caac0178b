/// <summary>
/// Undo and redo both invert the stored part through the editor, one call serving each direction.
/// </summary>
public class ActionInvertPart : UndoAction
{
	private PEPart m_part;

	public ActionInvertPart()
	{
	}

	public ActionInvertPart(PEPart part)
		: this()
	{
		m_part = part;
	}

	public override void undo()
	{
		BLPartEditor.Instance.InvertPart(m_part, false);
	}

	public override void redo()
	{
		BLPartEditor.Instance.InvertPart(m_part, false);
	}
}
