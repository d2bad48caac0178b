// Stand-in for the MEC coroutine plug-in's CoroutineHandle (MEC); plain: a number naming one coroutine started by Timing.
namespace MEC
{
	public struct CoroutineHandle
	{
		readonly int m_id;

		internal CoroutineHandle(int id)
		{
			m_id = id;
		}

		// True for a handle that Timing.RunCoroutine gave out, running or finished; false for default.
		public bool IsValid
		{
			get { return m_id != 0; }
		}
	}
}
