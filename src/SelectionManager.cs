using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Process-wide singleton that owns the selection of parts, the header part (the one the action
/// palette sits on), the part under the mouse and the part being dragged. Which parts can be
/// selected depends on the tool mode: connectivity in Conn mode, studs/tubes/accessories in the
/// Element sub-mode, the components inside parts in the Primitive sub-mode, and otherwise the
/// top-level parts plus the stud-like parts inside ordinary groups.
/// </summary>
public class SelectionManager
{
	public delegate void VoidDelegate();

	/// <summary>
	/// Runs after every change of the selection (add, remove, clear).
	/// </summary>
	public List<EventDelegate> onChanged = new List<EventDelegate>();

	/// <summary>
	/// Runs when a drag of the selected parts starts or ends.
	/// </summary>
	public List<EventDelegate> onChangeDraggingState = new List<EventDelegate>();

	public event VoidDelegate onChangeHeaderPart;

	/// <summary>
	/// Raised at the start of ClearSelection, while the selection and any drag are still there,
	/// so a handler can cancel the drag and put the parts back first.
	/// </summary>
	public event VoidDelegate onPrepareClear;

	private static SelectionManager _instance = null;

	private static object syncRoot = new object();

	private List<PEPart> m_selectingList;

	private HashSet<PEPart> m_selectingSet;

	private Dictionary<PEPart, Matrix4x4> m_initialTransformMap;

	private PEPart m_headerPart;

	private PEPart m_pointingPart;

	private PEPart m_draggingPart;

	private Vector3 m_draggingPartTouchOffset;

	private bool m_isOnDraggingPart;

	private bool m_isOnDraggingPartByPaste;

	public static SelectionManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new SelectionManager();
				}
			}
			return _instance;
		}
	}

	private SelectionManager()
	{
		m_selectingList = new List<PEPart>();
		m_selectingSet = new HashSet<PEPart>();
		m_initialTransformMap = new Dictionary<PEPart, Matrix4x4>();
		m_headerPart = null;
		m_pointingPart = null;
		m_draggingPart = null;
		m_draggingPartTouchOffset = Vector3.zero;
		m_isOnDraggingPart = false;
		m_isOnDraggingPartByPaste = false;
	}

	#region selection

	/// <summary>
	/// The selected parts in the order they were selected. This is the manager's own list: copy
	/// it before changing the selection while going through it.
	/// </summary>
	public List<PEPart> SelectingList
	{
		get
		{
			return m_selectingList;
		}
	}

	public int SelectingCount
	{
		get
		{
			return m_selectingList.Count;
		}
	}

	public bool IsAlreadySelecting(PEPart part)
	{
		return part != null && m_selectingSet.Contains(part);
	}

	/// <summary>
	/// The only selected part, or null when none or several are selected.
	/// </summary>
	public PEPart GetSolePartSelected()
	{
		if (m_selectingList.Count == 1)
		{
			return m_selectingList[0];
		}
		return null;
	}

	/// <summary>
	/// Selects the part and makes it the header part. Its world transform is recorded as its
	/// initial transform. A part already selected only becomes the header part again.
	/// </summary>
	public void AddToSelection(PEPart part)
	{
		if (Add(part))
		{
			EventDelegate.Execute(onChanged);
		}
	}

	/// <summary>
	/// Selects every part of the list; onChanged runs once, if anything was added.
	/// </summary>
	public void AddToSelection(IEnumerable<PEPart> parts)
	{
		if (parts == null)
		{
			return;
		}
		bool isChanged = false;
		// Copied first, so the caller may pass a list that a handler changes.
		foreach (PEPart part in new List<PEPart>(parts))
		{
			isChanged |= Add(part);
		}
		if (isChanged)
		{
			EventDelegate.Execute(onChanged);
		}
	}

	private bool Add(PEPart part)
	{
		if (part == null)
		{
			return false;
		}
		if (m_selectingSet.Contains(part))
		{
			HeaderPart = part;
			return false;
		}
		m_selectingList.Add(part);
		m_selectingSet.Add(part);
		m_initialTransformMap[part] = part.GlobalTransformMatrix;
		part.SetSelected(true);
		HeaderPart = part;
		return true;
	}

	/// <summary>
	/// Deselects the part. With notify false onChanged does not run: the caller (e.g. removing the
	/// part from the model) reports the change in its own way. If it was the header part, the part
	/// selected last before it takes its place.
	/// </summary>
	public void RemoveFromSelection(PEPart part, bool notify = true)
	{
		if (part == null || !m_selectingSet.Contains(part))
		{
			return;
		}
		m_selectingList.Remove(part);
		m_selectingSet.Remove(part);
		m_initialTransformMap.Remove(part);
		part.SetSelected(false);
		if (part.IsRemoved)
		{
			// A part taken out of the model takes the selected parts inside it along.
			foreach (PEPart inner in m_selectingList.FindAll(part.IsAncestorOf))
			{
				RemoveFromSelection(inner, false);
			}
		}
		if (m_headerPart == part)
		{
			HeaderPart = m_selectingList.Count > 0 ? m_selectingList[m_selectingList.Count - 1] : null;
		}
		if (notify)
		{
			EventDelegate.Execute(onChanged);
		}
	}

	/// <summary>
	/// onPrepareClear runs first (a hovered viewport cancels its drag there), then a drag still on
	/// is ended, and every part is deselected. The dragging part itself is kept: a press may set it
	/// before the selection is replaced. onChanged runs only if something was selected.
	/// </summary>
	public void ClearSelection()
	{
		if (onPrepareClear != null)
		{
			onPrepareClear();
		}

		IsOnDraggingPart = false;

		m_initialTransformMap.Clear();
		if (m_selectingList.Count == 0)
		{
			HeaderPart = null;
			return;
		}

		List<PEPart> oldList = new List<PEPart>(m_selectingList);
		m_selectingList.Clear();
		m_selectingSet.Clear();
		foreach (PEPart part in oldList)
		{
			part.SetSelected(false);
		}
		HeaderPart = null;

		EventDelegate.Execute(onChanged);
	}

	/// <summary>
	/// The part the action palette and the position fields refer to: the part selected or clicked
	/// last.
	/// </summary>
	public PEPart HeaderPart
	{
		get
		{
			return m_headerPart;
		}
		set
		{
			if (m_headerPart == value)
			{
				return;
			}
			m_headerPart = value;
			if (onChangeHeaderPart != null)
			{
				onChangeHeaderPart();
			}
		}
	}

	/// <summary>
	/// The selected parts that move on their own: a selected part inside another selected part
	/// moves with it and is left out, so no part is moved twice.
	/// </summary>
	public List<PEPart> SelectedPartsToTransform
	{
		get
		{
			List<PEPart> result = new List<PEPart>(m_selectingList.Count);
			foreach (PEPart part in m_selectingList)
			{
				if (part.SelectedAncestor == null)
				{
					result.Add(part);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// The centre of the box around the parts that move, the pivot for rotating them; zero with
	/// nothing selected.
	/// </summary>
	public Vector3 CenterOfSelectingList
	{
		get
		{
			List<PEPart> parts = SelectedPartsToTransform;
			if (parts.Count == 0)
			{
				return Vector3.zero;
			}
			Vector3 min = parts[0].MinPoint;
			Vector3 max = parts[0].MaxPoint;
			for (int i = 1; i < parts.Count; i++)
			{
				min = Vector3.Min(min, parts[i].MinPoint);
				max = Vector3.Max(max, parts[i].MaxPoint);
			}
			return 0.5f * (min + max);
		}
	}

	/// <summary>
	/// The world transform of each selected part when it was selected or UpdateInitialTransform
	/// last ran: where a cancelled drag puts the parts back, and the "before" of an undo step.
	/// </summary>
	public Dictionary<PEPart, Matrix4x4> InitialTransformMap
	{
		get
		{
			return m_initialTransformMap;
		}
	}

	public void UpdateInitialTransform()
	{
		m_initialTransformMap.Clear();
		foreach (PEPart part in m_selectingList)
		{
			m_initialTransformMap[part] = part.GlobalTransformMatrix;
		}
	}

	/// <summary>
	/// Selects the next selectable part after the sole selected one, in model order and wrapping
	/// round; the first one when not exactly one selectable part is selected.
	/// </summary>
	public void SelectInTurn()
	{
		List<PEPart> parts = GetSelectableParts();
		if (parts.Count == 0)
		{
			return;
		}
		int index = 0;
		PEPart sole = GetSolePartSelected();
		if (sole != null)
		{
			int soleIndex = parts.IndexOf(sole);
			if (soleIndex >= 0)
			{
				index = (soleIndex + 1) % parts.Count;
			}
		}
		ClearSelection();
		AddToSelection(parts[index]);
	}

	#endregion selection

	#region selectable parts

	/// <summary>
	/// Whether the part can be selected in the current tool mode. Removed parts and the tools'
	/// own preview parts never can.
	/// </summary>
	public bool IsSelectable(PEPart part)
	{
		if (part == null || part.IsRemoved || part.IsForTool || part.Model == null)
		{
			return false;
		}
		PEModel model = part.Model;
		ToolManager toolManager = ToolManager.Instance;

		if (toolManager.Mode == ToolModeT.Conn)
		{
			return toolManager.IsSelectableInConnMode(model);
		}

		// Connectivity is shown, and so selectable, only in Conn mode.
		if (model.IsConnectivity || model.IsConnectivityGroup)
		{
			return false;
		}

		switch (toolManager.SubMode)
		{
			case ToolSubModeT.Element:
				// Studs, bottom tubes or accessories, as the sub-mode's detail chooses.
				return model.IsSelectableInGroup && model.ModelType != PEModel.ModelTypeT.Body
					&& toolManager.IsSelectable(model.ModelType);
			case ToolSubModeT.Primitive:
				// The components inside a part, not the parts themselves.
				return part.ParentPart != null && !part.IsBelongToParent;
			default:
				// A top-level part, or a stud-like part inside an ordinary group.
				if (part.ParentPart == null)
				{
					return true;
				}
				return model.IsSelectableInGroup && !part.ParentPart.Model.IsSelectableInGroup && !part.IsBelongToParent;
		}
	}

	/// <summary>
	/// Every selectable part of the loaded model, in model order (a part before its children).
	/// Parts that belong to their parent (a part's own geometry) are not searched.
	/// </summary>
	public List<PEPart> GetSelectableParts()
	{
		List<PEPart> result = new List<PEPart>();
		PEModel loadedModel = BLPartEditor.Instance.LoadedModel;
		if (loadedModel == null)
		{
			return result;
		}
		foreach (PEPart part in loadedModel.ChildList)
		{
			CollectSelectableParts(part, result);
		}
		return result;
	}

	private void CollectSelectableParts(PEPart part, List<PEPart> result)
	{
		if (part.Model == null)
		{
			return;
		}
		if (IsSelectable(part))
		{
			result.Add(part);
		}
		foreach (PEPart child in part.Model.ChildList)
		{
			if (!child.IsBelongToParent)
			{
				CollectSelectableParts(child, result);
			}
		}
	}

	public int SelectablePartsCount
	{
		get
		{
			return GetSelectableParts().Count;
		}
	}

	/// <summary>
	/// True for a part that is not selected while another part in the same group is; the basic
	/// select mode shows such parts dimmed.
	/// </summary>
	public bool IsNotSelectedWithSelectedSibling(PEPart part)
	{
		if (part == null || part.IsSelected || part.ParentPart == null || part.ParentPart.Model == null)
		{
			return false;
		}
		foreach (PEPart sibling in part.ParentPart.Model.ChildList)
		{
			if (sibling != part && sibling.IsSelected)
			{
				return true;
			}
		}
		return false;
	}

	#endregion selectable parts

	#region pointing and dragging

	/// <summary>
	/// The part under the mouse, as the viewport last found it.
	/// </summary>
	public PEPart PointingPart
	{
		get
		{
			return m_pointingPart;
		}
		set
		{
			m_pointingPart = value;
		}
	}

	/// <summary>
	/// The part the mouse holds during a drag; the other selected parts follow it.
	/// </summary>
	public PEPart DraggingPart
	{
		get
		{
			return m_draggingPart;
		}
	}

	/// <summary>
	/// Where the part was touched, relative to its origin in world space: the part's origin is
	/// kept at (surface point - offset) while it is dragged.
	/// </summary>
	public Vector3 DraggingPartTouchOffset
	{
		get
		{
			return m_draggingPartTouchOffset;
		}
	}

	public void SetDraggingPart(PEPart part, Vector3 touchPoint)
	{
		m_draggingPart = part;
		m_draggingPartTouchOffset = part == null ? Vector3.zero : touchPoint - part.GlobalPosition;
	}

	/// <summary>
	/// Ends a drag and forgets the dragging part.
	/// </summary>
	public void ClearDraggingPart()
	{
		IsOnDraggingPart = false;
		m_draggingPart = null;
		m_draggingPartTouchOffset = Vector3.zero;
	}

	/// <summary>
	/// True while the selected parts are being dragged. During the drag they ignore ray casts, so
	/// the mouse ray finds the surface under them and not the parts themselves. Ending the drag also
	/// ends IsOnDraggingPartByPaste. onChangeDraggingState runs on each change.
	/// </summary>
	public bool IsOnDraggingPart
	{
		get
		{
			return m_isOnDraggingPart;
		}
		set
		{
			if (m_isOnDraggingPart == value)
			{
				return;
			}
			m_isOnDraggingPart = value;
			if (!value)
			{
				m_isOnDraggingPartByPaste = false;
			}
			SetIgnoreRayCastOfDraggedParts(value);
			EventDelegate.Execute(onChangeDraggingState);
		}
	}

	/// <summary>
	/// True when the drag in progress was started by a paste, so undoing it also undoes the paste.
	/// </summary>
	public bool IsOnDraggingPartByPaste
	{
		get
		{
			return m_isOnDraggingPartByPaste;
		}
		set
		{
			m_isOnDraggingPartByPaste = value;
		}
	}

	/// <summary>
	/// Whether the part is one of those moved by the drag in progress.
	/// </summary>
	public bool IsDraggingPartToTransform(PEPart part)
	{
		return m_isOnDraggingPart && IsAlreadySelecting(part) && part.SelectedAncestor == null;
	}

	private void SetIgnoreRayCastOfDraggedParts(bool isIgnored)
	{
		List<PEPart> parts = SelectedPartsToTransform;
		if (m_draggingPart != null && !parts.Contains(m_draggingPart))
		{
			parts.Add(m_draggingPart);
		}
		foreach (PEPart part in parts)
		{
			if (part.Drawable != null && !part.IsRemoved)
			{
				part.Drawable.SetIgnoreRayCast(isIgnored, true);
			}
		}
	}

	#endregion pointing and dragging
}
