using UnityEngine;

/// <summary>
/// The decal tool: places an imported image part (a PEModelTexture part) on the model so that it
/// can be projected onto the parts under it. Positioning: the image follows the mouse over the
/// surfaces (a DragPart drag); a press puts it down. Placed: the image is selected, the action
/// palette moves and turns it, a drag slides it over the surfaces, and the palette's confirm
/// projects it and ends the tool. The image part itself is only a tool: it leaves no undo step and
/// is taken out of the model when the tool ends.
/// </summary>
public class DecalManager
{
	private enum PhaseT
	{
		Idle,
		Positioning,
		Placed
	}

	private static DecalManager _instance = null;

	private static object syncRoot = new object();

	private PEPart m_part;

	private PhaseT m_phase;

	public static DecalManager Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new DecalManager();
				}
			}
			return _instance;
		}
	}

	private DecalManager()
	{
		m_part = null;
		m_phase = PhaseT.Idle;
	}

	public bool IsOn
	{
		get
		{
			return m_part != null;
		}
	}

	/// <summary>
	/// The image still follows the mouse; Escape there ends the tool, elsewhere it goes back here.
	/// </summary>
	public bool IsBaseState
	{
		get
		{
			return m_phase == PhaseT.Positioning;
		}
	}

	/// <summary>
	/// Starts the tool with an image part; a tool already on is cancelled first.
	/// </summary>
	public void StartTool(PEPart texturePart)
	{
		Cancel();
		m_part = texturePart;
		StartPositioning();
	}

	/// <summary>
	/// Takes a placed image back up, so it follows the mouse again.
	/// </summary>
	public void ResetTool()
	{
		if (m_part == null)
		{
			return;
		}
		if (m_phase == PhaseT.Placed)
		{
			SelectionManager.Instance.ClearDraggingPart();
			SelectionManager.Instance.ClearSelection();
			RemovePartFromModel();
			// Its drawable goes only at the frame's end: the drag restarted now waits for the new one.
			m_part.Drawable = null;
		}
		StartPositioning();
	}

	/// <summary>
	/// Ends the tool and takes the image part out of the model.
	/// </summary>
	public void Cancel()
	{
		if (m_part == null)
		{
			return;
		}
		PhaseT phase = m_phase;
		// Cleared first, so nothing called below sees the tool still on.
		m_phase = PhaseT.Idle;
		if (phase == PhaseT.Positioning)
		{
			// Clearing the drag also takes out the part it added to the model.
			if (IsOwnDrag())
			{
				DragPart.Clear();
			}
		}
		else if (phase == PhaseT.Placed)
		{
			if (SelectionManager.Instance.DraggingPart == m_part)
			{
				SelectionManager.Instance.ClearDraggingPart();
			}
			SelectionManager.Instance.RemoveFromSelection(m_part);
			RemovePartFromModel();
		}
		m_part = null;
	}

	/// <summary>
	/// A press while positioning puts the image down where it is; a press on the placed image
	/// takes hold of it for a drag, and the release lets it go.
	/// </summary>
	public void OnPress(bool isDown, Camera camera)
	{
		if (m_phase == PhaseT.Positioning)
		{
			if (isDown)
			{
				Place();
			}
			return;
		}
		if (m_phase != PhaseT.Placed)
		{
			return;
		}

		SelectionManager selectionManager = SelectionManager.Instance;
		if (isDown)
		{
			RaycastHit hit;
			Ray ray = camera.ScreenPointToRay(Input.mousePosition);
			if (Physics.Raycast(ray, out hit, float.PositiveInfinity, BLPartEditor.LayerMaskClick) && Drawable.GetPart(hit.collider.transform) == m_part)
			{
				selectionManager.SetDraggingPart(m_part, hit.point);
			}
		}
		else
		{
			if (selectionManager.IsOnDraggingPart)
			{
				selectionManager.IsOnDraggingPart = false;
				selectionManager.UpdateInitialTransform();
				PEModelTexture.CheckAndFlip(m_part);
			}
			selectionManager.ClearDraggingPart();
		}
	}

	/// <summary>
	/// A drag that started on the placed image slides it.
	/// </summary>
	public void OnDragStart()
	{
		SelectionManager selectionManager = SelectionManager.Instance;
		if (m_phase != PhaseT.Placed || selectionManager.DraggingPart != m_part)
		{
			return;
		}
		selectionManager.UpdateInitialTransform();
		selectionManager.IsOnDraggingPart = true;
	}

	/// <summary>
	/// Moves the held image onto the surface under the mouse.
	/// </summary>
	public void OnDrag()
	{
		if (m_phase != PhaseT.Placed || !SelectionManager.Instance.IsOnDraggingPart)
		{
			return;
		}
		ViewportsManager.Instance.CurrentViewport.ViewportBrickControl.MoveDragPart();
	}

	/// <summary>
	/// Presses do the work; a click has nothing left to do.
	/// </summary>
	public void OnClick()
	{
	}

	private void StartPositioning()
	{
		m_phase = PhaseT.Positioning;
		m_part.TransformMatrix = Matrix4x4.identity;
		DragPart.StartMove(m_part, m_part, false, ToolModeT.Shape, ToolSubModeT.Select, true, false, null);
	}

	/// <summary>
	/// Leaves the image where the drag put it, without an undo step, and selects it for the
	/// palette. Nothing happens while the image is not over a viewport yet.
	/// </summary>
	private void Place()
	{
		if (!IsOwnDrag() || m_part.Drawable == null)
		{
			return;
		}
		DragPart.DraggingDragPart.LeavePart(false);
		SelectionManager.Instance.ClearSelection();
		SelectionManager.Instance.AddToSelection(m_part);
		SelectionManager.Instance.UpdateInitialTransform();
		m_phase = PhaseT.Placed;
		// The palette turns and confirms the image; the viewport's click, which opens it for a
		// selection, goes to this tool instead.
		ViewportsManager.Instance.CurrentViewport.ViewportBrickControl.ActivateActionPalette();
	}

	private bool IsOwnDrag()
	{
		return DragPart.DraggingDragPart != null && DragPart.DraggingDragPart.Part == m_part;
	}

	private void RemovePartFromModel()
	{
		if (!m_part.IsRemoved && m_part.Drawable != null)
		{
			BLPartEditor.Instance.RemovePart(m_part, false, false);
		}
	}
}
