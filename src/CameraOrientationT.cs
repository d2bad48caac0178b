/// <summary>
/// A viewport camera's view. Stored as its number in the viewport layout preference ("2\n0, 1\n..."
/// in ViewportsLayoutInfo), so the values are fixed; a new viewport gets Free, which is 0.
/// </summary>
public enum CameraOrientationT
{
	Free = 0,
	Front = 1,
	Back = 2,
	Left = 3,
	Right = 4,
	Top = 5,
	Bottom = 6,
	Orthogonal = 7
}
