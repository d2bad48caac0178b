/// <summary>
/// One step of the undo history. WithPrevious joins it to the step before it, so one undo or redo
/// runs both.
/// </summary>
public interface IUndoAction
{
	bool WithPrevious { get; }

	void undo();

	void redo();
}
