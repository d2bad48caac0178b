using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Background worker of the LDraw model library: flattens queued part models into their face, edge
/// and coloured-face arrays once every part they use is loaded. Models still waiting for their parts
/// go back to the end of the queue.
/// </summary>
public class LDrawModelOptimizer
{
	private readonly Queue<LDrawModel> m_queue = new Queue<LDrawModel>();
	private readonly HashSet<LDrawModel> m_queued = new HashSet<LDrawModel>();
	private readonly object m_lock = new object();
	private volatile bool m_isTerminated = false;

	/// <summary>
	/// Queues the model unless it is optimized or queued already.
	/// </summary>
	public void optimizeModel(LDrawModel model)
	{
		if (model == null || model.IsOptimized)
		{
			return;
		}
		lock (m_lock)
		{
			if (m_queued.Add(model))
			{
				m_queue.Enqueue(model);
				Monitor.Pulse(m_lock);
			}
		}
	}

	public void terminate()
	{
		lock (m_lock)
		{
			m_isTerminated = true;
			m_queue.Clear();
			m_queued.Clear();
			Monitor.PulseAll(m_lock);
		}
	}

	public void doWork()
	{
		Thread.CurrentThread.IsBackground = true;
		Thread.CurrentThread.Name = "Model Optimizer";

		// Counts models put back in a row; once a whole round of the queue is still waiting for
		// parts, the worker pauses briefly instead of spinning.
		int waitingInARow = 0;
		while (!m_isTerminated)
		{
			LDrawModel model = null;
			lock (m_lock)
			{
				while (m_queue.Count == 0 && !m_isTerminated)
				{
					waitingInARow = 0;
					Monitor.Wait(m_lock);
				}
				if (m_isTerminated)
				{
					return;
				}
				if (waitingInARow > 0 && waitingInARow >= m_queue.Count)
				{
					waitingInARow = 0;
					Monitor.Wait(m_lock, 10);
					if (m_isTerminated)
					{
						return;
					}
				}
				model = m_queue.Dequeue();
			}

			bool done = true;
			if (!model.IsOptimized)
			{
				if (model.IsFullyLoaded)
				{
					model.optimize();
				}
				else
				{
					done = false;
				}
			}

			lock (m_lock)
			{
				if (done)
				{
					m_queued.Remove(model);
					waitingInARow = 0;
				}
				else
				{
					m_queue.Enqueue(model);
					waitingInARow++;
				}
			}
		}
	}
}
