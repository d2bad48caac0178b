/// <summary>
/// A ProgressBox's life: waiting out its first second, shown, aborted by the user, or completed
/// (destroyed a moment later).
/// </summary>
public enum ProgressBoxStateT
{
	WaitToInstantiate,
	Show,
	Abort,
	Completed
}
