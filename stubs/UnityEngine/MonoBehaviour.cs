// Stand-in for the Unity engine's MonoBehaviour (UnityEngine); plain: the lifecycle messages and coroutines run on the stand-in player loop.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool m_awoken;
		internal bool m_live;
		internal bool m_started;
		internal bool m_destroyCalled;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return SceneRegistry.StartCoroutine(this, routine);
		}
	}
}
