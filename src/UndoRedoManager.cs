/*
 * Keeps a separate undo and redo stack for each open file and runs recorded actions backward or
 * forward. Opening a file swaps the active pair of lists to that file's stacks, creating them on
 * first use. AddAction pushes onto the active undo list and empties redo. Undo and Redo move
 * actions between the two lists and invoke them, chaining through actions flagged WithPrevious,
 * then raise onChanged and onUndoRedo.
 */
using System.Collections.Generic;
using UnityEngine;

public class UndoRedoManager
{
	public delegate void VoidDelegate();

	public VoidDelegate onChanged;

	public VoidDelegate onUndoRedo;

	private Dictionary<PEFile, List<IUndoAction>> undoActionListMap;

	private Dictionary<PEFile, List<IUndoAction>> redoActionListMap;

	private List<IUndoAction> undoActionList;

	private List<IUndoAction> redoActionList;

	/// <summary>
	/// When set, Undo and Redo return without doing anything.
	/// </summary>
	private bool m_isBlocked;

	private static UndoRedoManager _instance = null;

	private static object syncRoot = new object();

	public bool IsBlocked
	{
		set
		{
			m_isBlocked = value;
		}
	}

	public bool IsEmpty_Undo
	{
		get
		{
			if (undoActionList == null)
			{
				return true;
			}
			return undoActionList.Count == 0;
		}
	}

	public bool IsEmpty_Redo
	{
		get
		{
			if (redoActionList == null)
			{
				return true;
			}
			return redoActionList.Count == 0;
		}
	}

	private UndoRedoManager()
	{
		undoActionListMap = new Dictionary<PEFile, List<IUndoAction>>();
		redoActionListMap = new Dictionary<PEFile, List<IUndoAction>>();
		// File switches reach the manager only through this handler, so the active lists stay null
		// until a file is opened or an action is added.
		BLPartEditor.Instance.onOpenFile += delegate
		{
			if (BLPartEditor.Instance.LoadedPEFile != null)
			{
				if (undoActionListMap.ContainsKey(BLPartEditor.Instance.LoadedPEFile))
				{
					undoActionList = undoActionListMap[BLPartEditor.Instance.LoadedPEFile];
					redoActionList = redoActionListMap[BLPartEditor.Instance.LoadedPEFile];
				}
				else
				{
					undoActionList = new List<IUndoAction>();
					redoActionList = new List<IUndoAction>();
					undoActionListMap.Add(BLPartEditor.Instance.LoadedPEFile, undoActionList);
					redoActionListMap.Add(BLPartEditor.Instance.LoadedPEFile, redoActionList);
				}
			}
		};
	}

	public static UndoRedoManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new UndoRedoManager();
				}
			}
			return _instance;
		}
	}

	public void Clear()
	{
		undoActionList.Clear();
		redoActionList.Clear();
		if (onChanged != null)
		{
			onChanged();
		}
	}

	public void AddAction(IUndoAction action)
	{
		if (!undoActionListMap.ContainsKey(BLPartEditor.Instance.LoadedPEFile))
		{
			undoActionList = new List<IUndoAction>();
			redoActionList = new List<IUndoAction>();
			undoActionListMap.Add(BLPartEditor.Instance.LoadedPEFile, undoActionList);
			redoActionListMap.Add(BLPartEditor.Instance.LoadedPEFile, redoActionList);
		}
		undoActionList.Add(action);
		// History is capped at 500 entries by dropping the oldest, so the 501st push discards the
		// first.
		if (undoActionList.Count > 500)
		{
			undoActionList.RemoveAt(0);
		}
		// A new action invalidates anything undone earlier, so the redo stack is emptied.
		redoActionList.Clear();
		if (onChanged != null)
		{
			onChanged();
		}
	}

	public void Undo()
	{
		if (!m_isBlocked)
		{
			// While a part is being dragged with no drawing, erasing, punch or decal tool active,
			// undo first ends the drag by clearing the selection. Only a drag started by paste
			// goes on to undo.
			if (SelectionManager.Instance.IsOnDraggingPart && !PunchManager.Instance.IsOn && !DrawBrickManager.Instance.IsOn && !DrawBottomManager.Instance.IsOn && !EraseBrickManager.Instance.IsOn && !EraseTextureManager.Instance.IsOn && !DrawEtcManager.IsAnyOn() && !DecalManager.Instance.IsOn)
			{
				bool isOnDraggingPartByPaste = SelectionManager.Instance.IsOnDraggingPartByPaste;
				SelectionManager.Instance.ClearSelection();
				if (!isOnDraggingPartByPaste)
				{
					return;
				}
			}
			if (undoActionList != null && undoActionList.Count != 0)
			{
				if (EraseLineManager.Instance.IsOn)
				{
					EraseLineManager.Instance.Cancel();
				}
				bool withPrevious;
				do
				{
					IUndoAction undoAction = undoActionList[undoActionList.Count - 1];
					undoActionList.Remove(undoAction);
					redoActionList.Add(undoAction);
					try
					{
						undoAction.undo();
					}
					catch (System.Exception ex)
					{
						Debug.Log("Undo Fail: " + ex);
						// A failed undo is logged and dropped from redo, leaving it on neither
						// stack.
						redoActionList.Remove(undoAction);
					}
					// Example: with undo list [A, B] and B flagged WithPrevious, one call undoes B
					// and then A.
					withPrevious = undoAction.WithPrevious && undoActionList.Count > 0;
				}
				while (withPrevious);
				if (onChanged != null)
				{
					onChanged();
				}
				if (onUndoRedo != null)
				{
					onUndoRedo();
				}
			}
		}
	}

	public void Redo()
	{
		if (!m_isBlocked && redoActionList != null && redoActionList.Count != 0)
		{
			if (EraseLineManager.Instance.IsOn)
			{
				EraseLineManager.Instance.Cancel();
			}
			bool withPrevious;
			do
			{
				IUndoAction undoAction = redoActionList[redoActionList.Count - 1];
				redoActionList.Remove(undoAction);
				undoActionList.Add(undoAction);
				try
				{
					undoAction.redo();
				}
				catch (System.Exception ex)
				{
					// A failed redo is logged and dropped from the undo list, so it is lost from
					// both.
					Debug.Log("Redo Fail: " + ex);
					undoActionList.Remove(undoAction);
				}
				// Redo continues while the next redo entry is flagged. After the example above the
				// redo list is [B, A], so A is redone and then B.
				withPrevious = redoActionList.Count > 0 && redoActionList[redoActionList.Count - 1].WithPrevious;
			}
			while (withPrevious);
			if (onChanged != null)
			{
				onChanged();
			}
			if (onUndoRedo != null)
			{
				onUndoRedo();
			}
		}
	}

	public void RemoveUndoAction(IUndoAction action)
	{
		// onChanged fires whenever the list is non-empty, even if the action was not in it.
		if (action != null && undoActionList != null && undoActionList.Count != 0)
		{
			if (undoActionList.Contains(action))
			{
				undoActionList.Remove(action);
			}
			if (onChanged != null)
			{
				onChanged();
			}
		}
	}
}
