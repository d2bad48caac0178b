// Stand-in for the Unity engine's Coroutine (UnityEngine); plain: a stack of enumerators stepped once a frame by the stand-in player loop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour m_owner;
		internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
		internal bool m_done;
		internal float m_resumeTime;
		internal int m_lastStepFrame = -1;
		internal Coroutine m_waitOn;
		internal CustomYieldInstruction m_waitYield;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			m_owner = owner;
			m_stack.Push(routine);
		}

		// Runs the routine until it yields something that waits, or ends.
		internal void Step()
		{
			m_lastStepFrame = Time.frameCount;
			m_waitOn = null;
			m_waitYield = null;
			while (!m_done)
			{
				IEnumerator top = m_stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (System.Exception e)
				{
					Debug.LogException(e);
					m_done = true;
					return;
				}
				if (!moved)
				{
					m_stack.Pop();
					if (m_stack.Count == 0)
						m_done = true;
					continue;
				}
				object current = top.Current;
				Coroutine other = current as Coroutine;
				if (other != null)
				{
					if (other.m_done)
						continue;
					m_waitOn = other;
					return;
				}
				CustomYieldInstruction custom = current as CustomYieldInstruction;
				if (custom != null)
				{
					if (!custom.keepWaiting)
						continue;
					m_waitYield = custom;
					return;
				}
				IEnumerator nested = current as IEnumerator;
				if (nested != null)
				{
					m_stack.Push(nested);
					continue;
				}
				WaitForSeconds wait = current as WaitForSeconds;
				if (wait != null)
					m_resumeTime = Time.time + wait.m_seconds;
				return;
			}
		}

		// Whether the routine may take its next step in this frame.
		internal bool IsReady()
		{
			if (m_done || m_lastStepFrame == Time.frameCount)
				return false;
			if (m_waitOn != null && !m_waitOn.m_done)
				return false;
			if (m_waitYield != null && m_waitYield.keepWaiting)
				return false;
			return Time.time >= m_resumeTime;
		}
	}
}
