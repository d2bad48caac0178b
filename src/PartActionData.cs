/// <summary>
/// Snapshot of a part with its parent and index, for reinsertion.
/// </summary>
public class PartActionData
{
	public PEPart Part;

	public PEPart Parent;

	public int Index;

	public PartActionData(PEPart part, PEPart parent, int index)
	{
		Part = part;
		Parent = parent;
		Index = index;
	}
}
