/*
 * Builds meshes for PEModel instances on the main thread, at most 100 per frame. Add, under the
 * s_lockRoot lock, records each model once in the dictionary and queues it. Update dequeues under
 * the same lock and removes the model from the dictionary before calling CreateMeshes, so that
 * model can be added again afterward.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PEMeshGenerator : MonoBehaviour {
	
	// Load mesh and texture from PEEditorTool
	private Queue<PEModel> m_modelQueue = new Queue<PEModel>();
	private Dictionary<PEModel, bool> m_modelDic = new Dictionary<PEModel, bool>();
	
	public void Add(PEModel model)
	{
		lock(s_lockRoot)
		{
			if (m_modelDic.ContainsKey(model))
			{
				return;
			}
			m_modelDic.Add(model, true);
			
			m_modelQueue.Enqueue(model);
		}
	}
	
	public static object s_lockRoot = new object();
	public static PEMeshGenerator Current;
	// Use this for initialization
	void Start () {
		PEMeshGenerator.Current = this;
	}
	
	void Update()
	{
		int countModel = 0;
		lock(s_lockRoot)
		{
			if (m_modelQueue.Count == 0 && m_modelDic.Count != 0)
			{
				foreach(PEModel model in m_modelDic.Keys)
				{
					m_modelQueue.Enqueue(model);
				}
			}
		}
		
		while(m_modelQueue.Count != 0 && countModel < 100)
		{
			countModel++;
			PEModel model;
			lock(s_lockRoot)
			{
				model = m_modelQueue.Dequeue();
				m_modelDic.Remove(model);
			}
			model.CreateMeshes();
		}
	}
}
