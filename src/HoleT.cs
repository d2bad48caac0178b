/// <summary>
/// Subtype of a Hole connectivity (its SubType as a number, stored in the connectivity files).
/// Hole is the plain bottom hole that HoleTypeDetector falls back to; merging two hole grids keeps
/// the smaller number, so the plain hole wins over a special kind.
/// </summary>
public enum HoleT
{
	Hole = 0,
	Stud = 1,
	Axle = 2,
	AxleGoovedJoint = 3,
	AxleCross = 4,
	Brick = 5,
	Plate = 6,
	TechPinSocket = 7,
	Bar = 8,
	RoundHole = 9
}
