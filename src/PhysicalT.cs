/// <summary>
/// Kind of a connectivity or collider record. The number is the record's type code in the
/// connectivity files (a 16-bit code in the binary .conn files, the first token of a text line and
/// of a "0 PE_CONN" line), so the values are fixed: a collider file's "9" line is a ColliderBox.
/// Connectivity and Collider are the two families that PhysicsType reports; they never appear in a
/// file.
/// </summary>
public enum PhysicalT
{
	Comment = 0,
	Import = 1,
	Stud = 2,
	Hole = 3,
	Axle = 4,
	Ball = 5,
	Fixed = 6,
	Hinge = 7,
	Slider = 8,
	ColliderBox = 9,
	BoundingAABB = 10,
	ColliderSphere = 11,
	ColliderCylinder = 12,
	Rail = 13,
	Connectivity = 100,
	Collider = 101
}
