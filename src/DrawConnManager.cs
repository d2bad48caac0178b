/*
 * Draws connectivity onto parts in phases kept in m_phase. StartTool puts a tool part under the
 * mouse in the Positioning phase. A mouse down then records a parent part and either starts
 * repeating the connectivity or, for axle and slider types, switches to Scaling. Releasing after
 * scaling replaces the stretched part with one whose connectivity length carries the scale, groups
 * it under the parent, and restarts the tool.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DrawConnManager : DrawEtcManager
{
	private PEPart m_part;

	private PEPart m_parentPart;

	/// <summary>
	/// Eraser mode registers no elements; other modes get the set for their sub-mode, and each
	/// element is queued for model loading.
	/// </summary>
	public DrawConnManager(ToolModeT mainMode, ToolSubModeT subMode)
		: base(mainMode, subMode)
	{
		base.m_phase = PhaseT.Idle;
		if (mainMode == ToolModeT.Eraser)
		{
			return;
		}
		if (subMode == ToolSubModeT.Stud)
		{
			AddElement(new ToolElement("Stud", "_conn_part_stud.part", "Drag to draw stud connectivity", "stud-regular", "stud.dat"));
			AddElement(new ToolElement("Stud Hollow", "_conn_part_stud_hollow.part", "Drag to draw hollow stud connectivity", "stud-hollow", "stud2.dat"));
			AddElement(new ToolElement("Stud Large", "_conn_part_stud_large.part", "Drag to draw large stud connectivity", "stud-hollow", "stud2.dat"));
		}
		else if (subMode == ToolSubModeT.Bottom)
		{
			AddElement(new ToolElement("Base", "_bottom_base.part", "Drag to draw empty bottom connectivity", "bot-empty", "stud4.dat"));
			AddElement(new ToolElement("Tube", "_conn_part_tube_repeat.part", "Drag to draw bottom tube connectivity", "bot-tube", "stud4.dat"));
			AddElement(new ToolElement("Post", "_conn_part_post_repeat.part", "Drag to draw post connectivity", "bot-post", "stud3.dat"));
		}
		else if (subMode == ToolSubModeT.Acc || subMode == ToolSubModeT.Brick)
		{
			AddElement(new ToolElement("Axle", "_conn_part_axle.part", "Drag to draw axle connectivity", "acc-axle"));
			AddElement(new ToolElement("Clip Horizontal", "_conn_part_axle_clip.part", "Drag to draw horizontal clip connectivity", "acc-clip"));
			AddElement(new ToolElement("Handle", "_conn_part_axle_bar.part", "Drag to draw bar connectivity", "acc-handle"));
			AddElement(new ToolElement("Pin", "_conn_part_axle_tech_pin.part", "Drag to draw technic pin connectivity", "acc-pin"));
		}
		else if (subMode == ToolSubModeT.Hole)
		{
			AddElement(new ToolElement("Axle", "_conn_hole_axle.part", "Drag to draw axle hole connectivity", "hole-axle"));
			AddElement(new ToolElement("Technic Pin", "_conn_hole_tech_pin.part", "Drag to draw technic pin hole connectivity", "hole-tech-pin"));
			AddElement(new ToolElement("Bar", "_conn_hole_bar.part", "Drag to draw bar hole connectivity", "hole-bar"));
			AddElement(new ToolElement("Pin", "_conn_hole_pin.part", "Drag to draw accessory pin hole connectivity", "hole-pin"));
			AddElement(new ToolElement("Round Hole", "_conn_hole_round.part", "Drag to draw round hole connectivity", "hole-tech-pin-wo-end"));
		}
		foreach (ToolElement element in m_elementList)
		{
			m_elementToLoadModelList.AddLast(element);
		}
	}

	public override void StartTool()
	{
		// m_partForNext is read before Cancel clears it, so a part saved by the axle and slider
		// path is offered again for the next placement.
		PEPart partForNext = base.m_partForNext;
		Cancel();
		PEPart toolPart;
		if (partForNext != null)
		{
			toolPart = partForNext;
		}
		else
		{
			ToolElement currentElement = GetCurrentElement();
			if (currentElement != null)
			{
				currentElement.Part.Instantiate();
				toolPart = currentElement.Part.Copy();
			}
			else
			{
				// With no element selected, a group is built around the connectivity named by the
				// detail; stud and slider types are turned 90 degrees about x.
				string detail = ToolManager.Instance.GetDetail(ToolModeT.Conn, base.m_subMode);
				Connectivity connectivity = PEModelConnectivity.CreateConn(detail);
				toolPart = PEPart.CreateGroup(detail + "_group", null);
				toolPart.AddConnectivity(connectivity, 0);
				PhysicalT connType = (toolPart.Model.ChildAt(0).Model as PEModelConnectivity).Connectivity.ConnType;
				if (connType == PhysicalT.Stud || connType == PhysicalT.Slider)
				{
					Matrix4x4 transformMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(90f, Vector3.right), Vector3.one);
					toolPart.TransformMatrix = transformMatrix;
				}
			}
		}
		toolPart.IsForTool = true;
		DragPart.StartMove(toolPart, toolPart, false, base.m_mode, base.m_subMode, true);
		base.m_phase = PhaseT.Positioning;
	}

	/// <summary>
	/// While scaling, mouse drags resize m_part instead of moving the dragged part.
	/// </summary>
	protected override void OnDrag(Camera camera)
	{
		if (base.m_phase != PhaseT.Scaling)
		{
			base.OnDrag(camera);
		}
		else
		{
			Scale(camera, m_part);
		}
	}

	protected override void OnPress(bool isDown, PEPart neighborPart, Camera camera)
	{
		// The press that places the connectivity starts the next phase only on mouse down; a mouse
		// up here is ignored. StartTool leaves the tool positioning.
		if (base.m_phase == PhaseT.Positioning && DragPart.DraggingDragPart != null)
		{
			if (!isDown)
			{
				return;
			}
			// The parent is the part under the press or, failing that, the editor's chosen
			// neighbour for the new connectivity; it is outlined in magenta.
			PEPart part = DragPart.DraggingDragPart.Part;
			m_parentPart = neighborPart;
			if (m_parentPart == null)
			{
				List<PEPart> list = new List<PEPart>();
				list.Add(part);
				m_parentPart = BLPartEditor.Instance.GetNeighborPartForConnectivities(list);
			}
			if (m_parentPart != null)
			{
				BoundBoxes_drawLines.AddGlobalBoxes(0, m_parentPart.BoundingBoxVertices, Color.magenta);
			}
			PEPart connPart = part.Model.ChildAt(0);
			switch ((connPart.Model as PEModelConnectivity).Connectivity.ConnType)
			{
			// Axle and slider lengths are dragged out, and a copy of the unscaled part is kept for
			// StartTool to reuse.
			case PhysicalT.Axle:
			case PhysicalT.Slider:
				m_partForNext = part.Copy();
				StartScale(camera, connPart);
				break;
			default:
				StartRepeat(m_parentPart);
				break;
			}
		}
		else if (base.m_phase == PhaseT.Scaling)
		{
			if (!isDown)
			{
				BoundBoxes_drawLines.ClearGlobalBoxes();
				CreateScaledConnPart();
				StartTool();
			}
		}
		else if (base.m_phase == PhaseT.Repeating && !isDown)
		{
			BoundBoxes_drawLines.ClearGlobalBoxes();
			m_parentPart = null;
			FinishRepeat();
		}
	}

	/// <summary>
	/// Calls ChangeGroupWithNoUndo with a null group, clears the drag, selects the part and sets a
	/// minimum length of 4. The drag offset is the current length along the scale direction:
	/// scale.y 2 on a model 8 high gives 16.
	/// </summary>
	private void StartScale(Camera camera, PEPart connPart)
	{
		BLPartEditor.Instance.ChangeGroupWithNoUndo(connPart, null, false);
		m_scale.Set(connPart, 1);
		m_scale.minLength = 4f;
		DragPart.Clear();
		m_part = connPart;
		SelectionManager.Instance.ClearSelection();
		SelectionManager.Instance.AddToSelection(m_part);
		m_scale.mouseDragOffset = m_scale.direction * (m_part.Scale.y * m_part.Model.Size.y);
		base.m_phase = PhaseT.Scaling;
	}

	/// <summary>
	/// Bakes a y scale into the connectivity length, so length 8 with newScaleY 2.5 becomes 20. The
	/// new part is placed at newPosition with the original rotation and unit scale.
	/// </summary>
	public static PEPart CreateScaledConnPart(PEPart part, Vector3 newPosition, float newScaleY)
	{
		Connectivity conn = (part.Model as PEModelConnectivity).Connectivity;
		Connectivity connectivity = Connectivity.copy(conn) as Connectivity;
		connectivity.Length = conn.Length * newScaleY;
		PEPart newPart = PEPart.CreateConnPart(connectivity);
		Matrix4x4 transformMatrix = Matrix4x4.TRS(newPosition, part.Rotation, Vector3.one);
		newPart.TransformMatrix = transformMatrix;
		return newPart;
	}

	private void CreateScaledConnPart()
	{
		// The swap is skipped when no model is loaded or the scaled part has no drawable; the
		// regroup happens only while the parent still exists.
		if (BLPartEditor.Instance.LoadedModel == null || m_part == null || m_part.Drawable == null)
		{
			return;
		}
		PEPart part = CreateScaledConnPart(m_part, m_part.GlobalPosition, m_part.Scale.y);
		BLPartEditor.Instance.RemovePart(m_part, false, false);
		BLPartEditor.Instance.AddPart(null, part, true, false);
		if (m_parentPart != null && !m_parentPart.IsRemoved)
		{
			List<PEPart> list = new List<PEPart>();
			list.Add(part);
			BLPartEditor.Instance.ChangeGroup(list, m_parentPart, true, true);
		}
		BoundBoxes_drawLines.ClearGlobalBoxes();
		m_parentPart = null;
		m_part = null;
	}

	/// <summary>
	/// After the base class cancels, the part still being scaled is removed if its drawable is
	/// alive. m_partForNext is dropped here, which is why StartTool reads it first.
	/// </summary>
	protected override void Cancel()
	{
		BoundBoxes_drawLines.ClearGlobalBoxes();
		m_parentPart = null;
		base.Cancel();
		PEPart part = m_part;
		m_part = null;
		m_partForNext = null;
		if (part != null && part.Drawable != null && !part.Drawable.IsDestroyed)
		{
			BLPartEditor.Instance.RemovePart(part, false, false);
		}
	}
}
