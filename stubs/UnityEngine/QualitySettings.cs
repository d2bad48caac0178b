// Stand-in for the Unity engine's QualitySettings (UnityEngine); plain: keeps its values.
namespace UnityEngine
{
	public static class QualitySettings
	{
		public static int vSyncCount = 1;
	}
}
