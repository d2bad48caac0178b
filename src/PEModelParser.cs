/*
 * Queues models for parsing from other threads and parses them in the doWork loop, then hands each
 * one to the current mesh generator. ParseModel pushes onto a stack under a lock, so the newest
 * request is parsed first, and a companion set keeps a model from being queued twice. doWork pops
 * up to 100 models per pass and sleeps 10 ms whenever the stack is empty, until Terminate sets the
 * stop flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Matrix = UnityEngine.Matrix4x4;
using Vector3 = UnityEngine.Vector3;

public class PEModelParser
{
	private Stack<PEModel> m_modelStack;
	private HashSet<PEModel> m_waitingModelSet;
	private bool m_isTerminate;
	private PEModel m_model;
	private object m_syncRoot = new object();

	public PEModelParser()
	{
		m_modelStack = new Stack<PEModel>();
		m_waitingModelSet = new HashSet<PEModel>();
	}

	public void Terminate()
	{
		m_isTerminate = true;
	}

	public void ParseModel(PEModel model)
	{
		// Skips the model the worker is parsing right now, and models already parsed.
		if (m_model == model)
			return;
		if (model.IsParsed)
			return;
		lock (m_syncRoot)
		{
			if (m_waitingModelSet.Contains(model))
				return;

			m_modelStack.Push(model);
			m_waitingModelSet.Add(model);
		}
	}

	public void doWork()
	{
		while (!m_isTerminate)
		{
			for (int i = 0; i < 100; ++i)
			{
				if (m_isTerminate)
					break;

				if (m_modelStack.Count == 0)
					break;

				lock (m_syncRoot)
				{
					m_model = m_modelStack.Pop();
					m_waitingModelSet.Remove(m_model);
				}
				// Sheared models come first, then a primitive list, an LDraw model, a PNG texture
				// and an .obj file name; anything else is only marked parsed.
				if (m_model.IsParsed == false)
				{
					try
					{
						if (m_model.IsParsed == false)
						{
							if (m_model.IsSheared)
							{
								PEModelForShearedMatrix.ParseModel(m_model);
							}
							else if (m_model.SourcePList != null)
								PEModelFromLDraw.ParseModelWithPrimitiveList(m_model);
							else if (m_model.SourceLDrawModel != null)
								PEModelFromLDraw.ParseModelWithLDrawModel(m_model);
							else if (m_model.SourceType == PEModel.SourceTypeT.PNG)
							{
								((PEModelTexture)m_model).Parse();
							}
							else if (m_model.FileName.ToLower().Contains(".obj"))
							{
								PEModelFromObj.ParseModel(m_model);
								m_model.IsParsed = true;
								m_model.SourceType = PEModel.SourceTypeT.External;
							}
							else
								m_model.IsParsed = true;
						}
						if (PEMeshGenerator.Current != null)
							PEMeshGenerator.Current.Add(m_model);
					}
					catch (Exception exception)
					{
						Debug.LogException(exception);
					}
				}
				m_model = null;
			}
			if (m_modelStack.Count == 0)
				Thread.Sleep(10);
		}
	}
}
