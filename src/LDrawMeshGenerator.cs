/*
 * Frees a model's CPU-side vertex, index, colour and UV arrays once the matching mesh exists, for
 * models queued through Add.
 */
using System.Collections.Generic;
using UnityEngine;

public class LDrawMeshGenerator : MonoBehaviour
{
	public static LDrawMeshGenerator Current;
	private Queue<LDrawModel> waitingQueue = new Queue<LDrawModel>();
	/// <summary>
	/// Add and each dequeue in Update take this lock.
	/// </summary>
	public static object _lockRoot = new object();
	public void Add(LDrawModel model)
	{
		lock (_lockRoot)
		{
			waitingQueue.Enqueue(model);
		}
	}

	void Start()
	{
		Current = this;
	}

	private void Update()
	{
		int count = 0;
		// At most 100 models are processed per frame; the rest wait for later frames.
		while (waitingQueue.Count != 0 && count < 100)
		{
			count++;
			LDrawModel model;
			lock (_lockRoot)
			{
				model = waitingQueue.Dequeue();
			}
			// Arrays are dropped only for meshes that exist; a model whose mesh is still null
			// keeps its arrays and is not queued again.
			if (model.MeshForEdge != null)
			{
				if (model.m_vertexArray_edge != null)
				{
					model.m_vertexArray_edge = null;
				}
				if (model.m_indexArray_edge != null)
				{
					model.m_indexArray_edge = null;
				}
			}
			if (model.MeshForFace != null)
			{
				if (model.m_vertexArray_face != null)
				{
					model.m_vertexArray_face = null;
				}
				if (model.m_indexArray_face != null)
				{
					model.m_indexArray_face = null;
				}
				if (model.m_uvArray_face != null)
				{
					model.m_uvArray_face = null;
				}
			}
			if (model.MeshForColoredFace != null)
			{
				if (model.m_vertexArray_coloredface != null)
				{
					model.m_vertexArray_coloredface = null;
				}
				if (model.m_indexArray_coloredface != null)
				{
					model.m_indexArray_coloredface = null;
				}
				if (model.m_colorArray_coloredface != null)
				{
					model.m_colorArray_coloredface = null;
				}
				if (model.m_uvArray_coloredface != null)
				{
					model.m_uvArray_coloredface = null;
				}
			}
		}
	}
}
