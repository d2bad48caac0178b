// Stand-in for the Unity engine's UnityEvent (UnityEngine.Events); plain: a list of listeners called in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public class UnityEvent
	{
		readonly List<UnityAction> m_listeners = new List<UnityAction>();

		public void AddListener(UnityAction call)
		{
			m_listeners.Add(call);
		}

		public void Invoke()
		{
			foreach (UnityAction call in m_listeners.ToArray())
				call();
		}
	}
}
