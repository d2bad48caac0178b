/// <summary>
/// Kind of brick the draw-brick tool draws.
/// </summary>
public enum DrawModeTypeT
{
	Brick,
	Plate,
	Tile,
	RoundBrick,
	RoundPlate,
	Baseplate,
	Slope,
	WedgePlate,
	Wedge
}
