// Stand-in for the MEC coroutine plug-in's Timing (MEC); plain: runs IEnumerator<float> coroutines on the engine stand-in's player loop.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MEC
{
	// The runner is a behaviour on its own scene object, made on first use; its engine coroutines step the MEC ones.
	public class Timing : MonoBehaviour
	{
		// Yielded to resume on the next frame.
		public const float WaitForOneFrame = float.NegativeInfinity;

		static Timing s_instance;
		static int s_lastId;

		// Runs the coroutine at once up to its first yield, then one step a frame until it ends.
		public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine)
		{
			if (coroutine == null)
				return default(CoroutineHandle);
			if (s_instance == null)
				s_instance = new GameObject("Timing Controller").AddComponent<Timing>();
			s_instance.StartCoroutine(Step(coroutine));
			return new CoroutineHandle(++s_lastId);
		}

		static IEnumerator Step(IEnumerator<float> coroutine)
		{
			while (coroutine.MoveNext())
				yield return null;
		}
	}
}
