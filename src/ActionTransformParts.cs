/*
 * Stores a from and a to world matrix for each part, applies one set or the other through the
 * editor's transform update, then refreshes the selection manager's initial transforms. One
 * constructor takes both matrices. Another snapshots the current matrices into both maps, and
 * UpdateToTransform later overwrites the to side with the parts' matrices after they move. The
 * action can thus be created before a drag and completed after it.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActionTransformParts : UndoAction
{
	private Dictionary<PEPart, Matrix4x4> partToFromTransform;

	private Dictionary<PEPart, Matrix4x4> partToToTransform;

	public ActionTransformParts()
	{
		partToFromTransform = new Dictionary<PEPart, Matrix4x4>();
		partToToTransform = new Dictionary<PEPart, Matrix4x4>();
	}

	public ActionTransformParts(PEPart part, Matrix4x4 fromTransform, Matrix4x4 toTransform)
		: this()
	{
		partToFromTransform.Add(part, fromTransform);
		partToToTransform.Add(part, toTransform);
	}

	public ActionTransformParts(List<PEPart> partList, List<Matrix4x4> fromTransforms, List<Matrix4x4> toTransforms)
		: this()
	{
		// The three lists are matched by index, and a part listed twice makes Dictionary.Add
		// throw.
		for (int i = 0; i < partList.Count; i++)
		{
			partToFromTransform.Add(partList[i], fromTransforms[i]);
			partToToTransform.Add(partList[i], toTransforms[i]);
		}
	}

	public ActionTransformParts(List<PEPart> partList)
		: this()
	{
		for (int i = 0; i < partList.Count; i++)
		{
			// Both maps start with the same matrix, so until UpdateToTransform runs, undo and redo
			// reapply the current placement.
			partToFromTransform.Add(partList[i], partList[i].GlobalTransformMatrix);
			partToToTransform.Add(partList[i], partList[i].GlobalTransformMatrix);
		}
	}

	public void UpdateToTransform(List<PEPart> partList)
	{
		for (int i = 0; i < partList.Count; i++)
		{
			partToToTransform[partList[i]] = partList[i].GlobalTransformMatrix;
		}
	}

	public override void undo()
	{
		if (partToFromTransform.Count != 0)
		{
			foreach (KeyValuePair<PEPart, Matrix4x4> item in partToFromTransform)
			{
				PEPart key = item.Key;
				Matrix4x4 value = item.Value;
				// Only undo notifies the part that its parent transform changed before the stored
				// matrix is applied.
				key.ParentTransformChanged();
				BLPartEditor.Instance.UpdatePartTransform(key, value, false);
			}
			SelectionManager.Instance.UpdateInitialTransform();
		}
	}

	public override void redo()
	{
		if (partToToTransform.Count != 0)
		{
			foreach (KeyValuePair<PEPart, Matrix4x4> item in partToToTransform)
			{
				PEPart key = item.Key;
				Matrix4x4 value = item.Value;
				BLPartEditor.Instance.UpdatePartTransform(key, value, false);
			}
			SelectionManager.Instance.UpdateInitialTransform();
		}
	}
}
