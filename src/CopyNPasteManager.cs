using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Process-wide singleton for cut, copy and paste of the selected parts (duplicate is a copy and a
/// paste in place). Copy keeps copies of the parts that move on their own
/// (SelectionManager.SelectedPartsToTransform) with their world transforms, so later edits of the
/// originals do not change the clipboard. Paste adds new copies, as one undo step, to each part's
/// old group when that group is still in the model (else at the top level), and selects them.
/// </summary>
public class CopyNPasteManager
{
	public delegate void VoidDelegate();

	/// <summary>
	/// Raised before a paste changes the selection (a viewport ends its drag here).
	/// </summary>
	public event VoidDelegate onPreparePasted;

	/// <summary>
	/// Raised after a paste has selected the new parts (the hovered viewport starts dragging them).
	/// </summary>
	public event VoidDelegate onPasted;

	private class Item
	{
		public PEPart Part;
		public PEPart ParentPart;
		public Matrix4x4 GlobalMatrix;
	}

	private static CopyNPasteManager _instance = null;

	private static object syncRoot = new object();

	private List<Item> m_clipboard;

	private Vector3 m_centerPos;

	public static CopyNPasteManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new CopyNPasteManager();
				}
			}
			return _instance;
		}
	}

	private CopyNPasteManager()
	{
		m_clipboard = new List<Item>();
		m_centerPos = Vector3.zero;
	}

	/// <summary>
	/// True while nothing has been copied.
	/// </summary>
	public bool IsEmpty
	{
		get
		{
			return m_clipboard.Count == 0;
		}
	}

	/// <summary>
	/// The centre of the box around the copied parts, as they were when copied. A paste at
	/// (point - CenterPos) puts that centre on the point.
	/// </summary>
	public Vector3 CenterPos
	{
		get
		{
			return m_centerPos;
		}
	}

	/// <summary>
	/// Copies the selection to the clipboard; with nothing selected the clipboard is kept.
	/// </summary>
	public void Copy()
	{
		List<Item> items = CreateItems();
		if (items.Count == 0)
		{
			return;
		}
		m_clipboard = items;
		m_centerPos = GetCenter(items);
	}

	/// <summary>
	/// Copies the selection, then removes it from the model as one undo step.
	/// </summary>
	public void Cut()
	{
		if (SelectionManager.Instance.SelectingCount == 0)
		{
			return;
		}
		Copy();
		BLPartEditor.Instance.RemoveSelectingParts();
	}

	/// <summary>
	/// Pastes the clipboard where it was copied. With notify, onPreparePasted and onPasted are
	/// raised around the paste. Returns false when nothing was pasted.
	/// </summary>
	public bool Paste(bool notify)
	{
		return Paste(Vector3.zero, notify);
	}

	/// <summary>
	/// Pastes the clipboard moved by offset in world space and selects the new parts.
	/// </summary>
	public bool Paste(Vector3 offset, bool notify)
	{
		return AddCopies(m_clipboard, offset, notify);
	}

	private List<Item> CreateItems()
	{
		List<Item> items = new List<Item>();
		foreach (PEPart part in SelectionManager.Instance.SelectedPartsToTransform)
		{
			if (part.IsForTool || part.IsRemoved || part.Model == null)
			{
				continue;
			}
			Item item = new Item();
			item.ParentPart = part.ParentPart;
			item.GlobalMatrix = part.GlobalTransformMatrix;
			item.Part = part.Copy();
			items.Add(item);
		}
		return items;
	}

	private static Vector3 GetCenter(List<Item> items)
	{
		Vector3 min = items[0].Part.MinPoint;
		Vector3 max = items[0].Part.MaxPoint;
		for (int i = 1; i < items.Count; i++)
		{
			min = Vector3.Min(min, items[i].Part.MinPoint);
			max = Vector3.Max(max, items[i].Part.MaxPoint);
		}
		return 0.5f * (min + max);
	}

	private bool AddCopies(List<Item> items, Vector3 offset, bool notify)
	{
		if (items.Count == 0 || BLPartEditor.Instance.LoadedModel == null)
		{
			return false;
		}

		if (notify && onPreparePasted != null)
		{
			onPreparePasted();
		}

		Matrix4x4 move = Matrix4x4.TRS(offset, Quaternion.identity, Vector3.one);
		List<PEPart> newParts = new List<PEPart>(items.Count);
		foreach (Item item in items)
		{
			PEPart parent = item.ParentPart;
			if (parent != null && parent.IsRemoved)
			{
				parent = null;
			}
			PEPart newPart = item.Part.Copy();
			newPart.ParentPart = parent;
			newPart.GlobalTransformMatrix = move * item.GlobalMatrix;
			// The first add opens the undo step, the others join it.
			BLPartEditor.Instance.AddPart(parent, newPart, true, newParts.Count > 0);
			newParts.Add(newPart);
		}

		SelectionManager.Instance.ClearSelection();
		SelectionManager.Instance.AddToSelection(newParts);
		SelectionManager.Instance.UpdateInitialTransform();

		if (notify && onPasted != null)
		{
			onPasted();
		}
		return true;
	}
}
