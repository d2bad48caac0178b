/// <summary>
/// Base undoable edit; WithPrevious, default false, groups it with the prior action.
/// </summary>
public abstract class UndoAction : IUndoAction
{
	private bool m_withPrevious;

	public virtual bool WithPrevious
	{
		get
		{
			return m_withPrevious;
		}
		set
		{
			m_withPrevious = value;
		}
	}

	protected UndoAction()
	{
	}

	public abstract void undo();

	public abstract void redo();
}
