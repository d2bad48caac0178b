// Stand-in for the Unity engine's Screen (UnityEngine); plain: a fixed window size (1280x800 unless the player or SetResolution changes it).
namespace UnityEngine
{
	public static class Screen
	{
		public static int width = 1280;
		public static int height = 800;
		public static bool fullScreen;

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}
}
