/// <summary>
/// A cell of an SBTable row (the SBTable_Cell_* widgets); it shows the data it is given.
/// </summary>
public interface SBTable_ICell
{
	SBTable_CellData CellData { get; set; }
}
