/// <summary>
/// A run of lines in a file's line array: Length lines from StartIndex, so EndIndex, the last line
/// in it, is StartIndex + Length - 1 (the loops read up to and including EndIndex). The default
/// Range is empty.
/// </summary>
public struct Range
{
	public int StartIndex;

	public int Length;

	public Range(int startIndex, int length)
	{
		StartIndex = startIndex;
		Length = length;
	}

	public int EndIndex
	{
		get { return StartIndex + Length - 1; }
	}
}
