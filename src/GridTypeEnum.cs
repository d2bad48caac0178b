/// <summary>
/// Snap grids, from the finest to the coarsest; their cell sizes are in GridType.cs (the
/// Extenstions class, which holds this enum's extension methods and gives GridType.cs its name).
/// </summary>
public enum GridType
{
	Fine,
	MediumFine,
	Medium,
	Coarse,
	CoarseX2,
	CoarseX3,
	Center
}
