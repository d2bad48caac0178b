/// <summary>
/// The unit sizes are shown in (LengthExtenstions in GridType.cs gives each one's size and label).
/// Stored in the preferences as its number, 0 when nothing is stored, so LDU (labelled "studs")
/// is the default. The preferences list finds a unit by its label going through the values in this
/// order, and Stud and Centimeters share the fallback label "LDU": Stud comes first, so choosing
/// "LDU" gives Stud.
/// </summary>
public enum LengthUnitT
{
	LDU = 0,
	MM = 1,
	Inches = 2,
	Stud = 3,
	Centimeters = 4
}
