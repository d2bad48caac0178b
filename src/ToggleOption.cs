namespace PEUI.Toggle
{
	/// <summary>
	/// A toggle's option. BLPartEditor imports it under the alias PEToggleOption and uses no value of
	/// it, so it has none.
	/// </summary>
	public enum ToggleOption
	{
	}
}
