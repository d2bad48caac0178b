using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions queued from worker threads on the main loop, in the order they were queued, during
/// Update.
/// </summary>
public class ThreadPump : MonoBehaviour
{
	private static ThreadPump s_instance = null;
	private static readonly object s_syncRoot = new object();

	private readonly Queue<Action> m_actions = new Queue<Action>();
	private readonly object m_lock = new object();

	/// <summary>
	/// The pump of the scene.
	/// </summary>
	public static ThreadPump Instance
	{
		get
		{
			lock (s_syncRoot)
			{
				return s_instance;
			}
		}
	}

	void Awake()
	{
		lock (s_syncRoot)
		{
			if (s_instance == null)
			{
				s_instance = this;
			}
		}
	}

	void OnDestroy()
	{
		lock (s_syncRoot)
		{
			if (s_instance == this)
			{
				s_instance = null;
			}
		}
	}

	public void QueueAction(Action action)
	{
		lock (m_lock)
		{
			m_actions.Enqueue(action);
		}
	}

	void Update()
	{
		while (true)
		{
			Action action;
			lock (m_lock)
			{
				if (m_actions.Count == 0)
				{
					return;
				}
				action = m_actions.Dequeue();
			}
			action();
		}
	}
}
