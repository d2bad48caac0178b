/// <summary>
/// Which way a resize corner or bar drags (ResizeCorner.pivotDirection), choosing its cursor.
/// </summary>
public enum DirectionT
{
	Horizontal,
	Vertical,
	Diagonal_LeftTop,
	Diagonal_RightTop
}
