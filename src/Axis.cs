/// <summary>
/// A coordinate axis; the number is the component index in a Vector3 (X 0, Y 1, Z 2).
/// </summary>
public enum Axis
{
	X = 0,
	Y = 1,
	Z = 2
}
