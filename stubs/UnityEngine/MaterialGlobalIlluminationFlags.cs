// Stand-in for the Unity engine's MaterialGlobalIlluminationFlags (UnityEngine): the engine's documented values.
using System;

namespace UnityEngine
{
	[Flags]
	public enum MaterialGlobalIlluminationFlags
	{
		None = 0,
		RealtimeEmissive = 1,
		BakedEmissive = 2,
		EmissiveIsBlack = 4,
		AnyEmissive = 3
	}
}
