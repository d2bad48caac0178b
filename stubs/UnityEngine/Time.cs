// Stand-in for the Unity engine's Time (UnityEngine); plain: game time advances a fixed step each frame of the stand-in player loop (1 / captureFramerate seconds).
namespace UnityEngine
{
	public static class Time
	{
		static float s_time;
		static float s_deltaTime;
		static int s_frameCount;

		// Frames a second of game time; the player may change it.
		public static int captureFramerate = 30;

		public static float timeScale = 1f;

		public static float time
		{
			get { return s_time; }
		}

		public static float deltaTime
		{
			get { return s_deltaTime; }
		}

		public static int frameCount
		{
			get { return s_frameCount; }
		}

		internal static void Advance()
		{
			s_deltaTime = (captureFramerate > 0 ? 1f / captureFramerate : 1f / 30f) * timeScale;
			s_time += s_deltaTime;
			s_frameCount++;
		}
	}
}
