// Stand-in for the Unity engine's WaitForSeconds (UnityEngine): a coroutine waits this long in Time.time.
namespace UnityEngine
{
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_seconds;

		public WaitForSeconds(float seconds)
		{
			m_seconds = seconds;
		}
	}
}
