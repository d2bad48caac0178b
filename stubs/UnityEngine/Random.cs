// Stand-in for the Unity engine's Random (UnityEngine); plain: System.Random underneath.
namespace UnityEngine
{
	public static class Random
	{
		static readonly System.Random s_random = new System.Random();

		// An int from min (included) to max (excluded).
		public static int Range(int min, int max)
		{
			return max <= min ? min : s_random.Next(min, max);
		}
	}
}
