/// <summary>
/// A mesh element (Edge, Face) that refers to vertices by index; ChangeVertexIndex(index,
/// newValue) points its index-th vertex reference at vertex newValue, as when duplicate vertices
/// are merged.
/// </summary>
public interface IMesh
{
	void ChangeVertexIndex(int index, int newValue);
}
