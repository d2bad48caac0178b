/// <summary>
/// A value that NearHashSet matches within a tolerance: two values are near when every number of
/// their key arrays is within the set's eps.
/// </summary>
public interface INearable
{
	float[] KeyArray();
}
