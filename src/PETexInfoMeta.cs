using UnityEngine;

/// <summary>
/// What the "0 PE_TEX_NEXT_SHEAR" and "0 PE_TEX_NEXT_VOLUME" lines say about the next
/// "0 PE_TEX_INFO" line; read with it, then Reset for the next one. The default is nothing said.
/// </summary>
public struct PETexInfoMeta
{
	public bool IncludeShear;

	public Matrix4x4? Volume;

	public void Reset()
	{
		IncludeShear = false;
		Volume = null;
	}
}
