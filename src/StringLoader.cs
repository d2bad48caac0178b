using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// A named background reader: readAllLines queues a file, and doWork, run on its own thread, reads
/// the files in order and hands each text (null when the read fails) to its callback, which the
/// scene's ThreadPump runs on the main loop.
/// </summary>
public class StringLoader
{
	private class Request
	{
		public string path;
		public Action<string> callback;
	}

	private readonly string m_name;
	private readonly Queue<Request> m_queue = new Queue<Request>();
	private readonly object m_lock = new object();
	private volatile bool m_isTerminated = false;

	public StringLoader(string name)
	{
		m_name = name;
	}

	public void readAllLines(string path, Action<string> callback)
	{
		Request request = new Request();
		request.path = path;
		request.callback = callback;
		lock (m_lock)
		{
			m_queue.Enqueue(request);
			Monitor.Pulse(m_lock);
		}
	}

	public void terminate()
	{
		lock (m_lock)
		{
			m_isTerminated = true;
			m_queue.Clear();
			Monitor.PulseAll(m_lock);
		}
	}

	public void doWork()
	{
		// The owners start this thread and abort it when they terminate; as a background thread
		// it also never keeps the program alive on its own.
		Thread.CurrentThread.IsBackground = true;
		Thread.CurrentThread.Name = m_name;

		while (!m_isTerminated)
		{
			Request request = null;
			lock (m_lock)
			{
				while (m_queue.Count == 0 && !m_isTerminated)
				{
					Monitor.Wait(m_lock);
				}
				if (m_isTerminated)
				{
					return;
				}
				request = m_queue.Dequeue();
			}

			string data = null;
			try
			{
				if (!string.IsNullOrEmpty(request.path))
				{
					data = StudioArchiveManager.Instance.ReadAllText(request.path);
				}
			}
			catch (Exception)
			{
				data = null;
			}

			if (request.callback != null)
			{
				ThreadPump.Instance.QueueAction(delegate { request.callback(data); });
			}
		}
	}
}
