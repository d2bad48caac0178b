/// <summary>
/// One row of the host app's part-id mapping (PartIdInfoManager): a part's item numbers in the
/// host app's own list, in the LDraw library and in the catalogue of "bl" numbers, and its
/// description.
/// Variants of a part (other materials, prints) point at the part they share data with through
/// baseStudioItemNo.
/// </summary>
public class PartInfo
{
	public string baseStudioItemNo;

	public string ldrawItemNo;

	public string blItemNo;

	public string description;
}
