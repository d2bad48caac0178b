/*
 * Drives a hole-cutting tool. A punch part, paired with a thin plane part, is positioned on a
 * surface, stretched by dragging, and then cut into a model part. StartTool takes copies of the
 * selected element's parts and starts a drag preview (Positioning). A press flips and aligns the
 * plane against the surface, places the punch on it and enters Scaling. Mouse moves resize the
 * punch through the inherited m_scale state, and a release runs Punch and returns to positioning
 * with fresh copies at the previous plane location. The selected element is chosen by the file
 * name ToolManager stores for the current mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PunchManager : ToolBase
{

	private static PunchManager s_instance = null;

	private static object s_syncRoot = new object();

	/// <summary>
	/// Given to m_scale.sizeOffset as an offset along up.
	/// </summary>
	public const float PlaneThickness = 0.1f;

	protected PEPart m_part;

	private PEPart m_planePart;

	protected int m_index;

	protected PunchManager.PhaseT m_phase;

	/// <summary>
	/// Plane transform captured when scaling starts; restored when positioning resumes so the
	/// preview reappears where the last cut began.
	/// </summary>
	private Matrix4x4 m_prevMatrix = Matrix4x4.identity;

	public override bool IsBaseState
	{
		get
		{
			return this.m_phase == PunchManager.PhaseT.Positioning;
		}
	}

	/// <summary>
	/// Lets subclasses run under another tool mode with their own element setup.
	/// </summary>
	protected PunchManager(ToolModeT mode, ToolSubModeT submode) : base(mode, submode)
	{
	}

	private PunchManager() : base(ToolModeT.Shape, ToolSubModeT.Hole)
	{
		this.m_scale.sizeOffset = PunchManager.PlaneThickness * Vector3.up;
		this.m_phase = PunchManager.PhaseT.Idle;
		this.m_elementList.Add(new PunchManager.Element("Axle", "_axle_punch.part", "axle hole", "hole-axle"));
		this.m_elementList.Add(new PunchManager.Element("Axle X", "_axle_x_punch.part", "axle X hole", "hole-axle-x"));
		this.m_elementList.Add(new PunchManager.Element("Technic Pin", "_tech_pin_punch.part", "technic pin hole", "hole-tech-pin"));
		this.m_elementList.Add(new PunchManager.Element("Bar", "_bar_punch.part", "bar hole", "hole-bar"));
		// Each element also gets a plane sub part named "_plane" plus its part file, for example
		// "_plane_axle_punch.part".
		this.m_elementList.Add(new PunchManager.Element("Pin", "_pin_punch.part", "accessory pin hole", "hole-pin"));
		this.m_elementList.Add(new PunchManager.Element("Round Hole", "_round_hole_punch.part", "round hole", "hole-tech-pin-wo-end"));
		// Every element is queued so its models can be loaded.
		foreach (PunchManager.Element element in this.m_elementList)
		{
			this.m_elementToLoadModelList.AddLast(element);
		}
		this.UpdateIndex();
	}

	public static PunchManager Instance
	{
		get
		{
			lock (PunchManager.s_syncRoot)
			{
				if (PunchManager.s_instance == null)
				{
					PunchManager.s_instance = new PunchManager();
				}
			}
			return PunchManager.s_instance;
		}
	}

	public override void StartTool()
	{
		this.Cancel();
		this.UpdatePart();
		// Drags the punch together with its plane part in Hole submode.
		DragPart.StartMove(this.m_part, this.m_planePart, false, this.m_mode, ToolSubModeT.Hole, true, false, null);
		this.m_phase = PunchManager.PhaseT.Positioning;
	}

	public void OnDrag(Camera camera)
	{
	}

	public void OnPress(bool isDown, Vector3 surfaceNormal, Camera camera)
	{
		if (this.m_phase == PunchManager.PhaseT.Positioning)
		{
			if (isDown)
			{
				this.SwitchToScalingMode(surfaceNormal, camera);
			}
		}
		else if (this.m_phase == PunchManager.PhaseT.Scaling && !isDown)
		{
			this.Punch();
		}
	}

	public void OnMouseMove(Camera camera)
	{
		if (this.m_phase == PunchManager.PhaseT.Scaling)
		{
			this.Scale(camera, this.m_part);
		}
	}

	public void GetCurrentInfo(out string name, out string fileName)
	{
		// Re-reads the selection first, so the result follows the current ToolManager detail.
		this.UpdateIndex();
		PunchManager.Element element = this.GetElement(this.m_index);
		if (element == null)
		{
			// Fallback used when no element exists at the index, such as an empty list.
			name = "Hole";
			fileName = "";
		}
		else
		{
			name = element.Name;
			fileName = element.Part.FileName;
		}
	}

	protected PunchManager.Element GetElement(int index)
	{
		if (index < 0 || index >= this.m_elementList.Count)
		{
			return null;
		}
		return (PunchManager.Element)this.m_elementList[index];
	}

	/// <summary>
	/// The index falls back to 0 when no detail is stored or no element's part file name matches
	/// it.
	/// </summary>
	protected void UpdateIndex()
	{
		this.m_mode = ToolManager.Instance.Mode;
		string detail = ToolManager.Instance.GetDetail(this.m_mode, ToolSubModeT.Hole);
		this.m_index = 0;
		if (string.IsNullOrEmpty(detail))
		{
			return;
		}
		for (int i = 0; i < this.m_elementList.Count; i++)
		{
			if (this.m_elementList[i].Part.FileName == detail)
			{
				this.m_index = i;
				break;
			}
		}
	}

	protected void UpdatePart()
	{
		this.UpdateIndex();
		PunchManager.Element element = this.GetElement(this.m_index);
		if (element == null)
		{
			return;
		}
		// Instantiates the element's parts before copying, so the tool edits copies and the
		// element's own parts stay untouched.
		element.Part.Instantiate();
		element.PlanePart.Instantiate();
		this.m_part = element.Part.Copy(null);
		this.m_planePart = element.PlanePart.Copy(null);
	}

	/// <summary>
	/// Sets the minimum punch length: 0.2 plus any positive y shell offsets, or plus 1 when neither
	/// is positive. Offsets 0.5 and 0 give 0.7, and no offsets give 1.2.
	/// </summary>
	private void SetMinLength()
	{
		this.m_scale.minLength = 0.2f;
		bool hasShellOffset = false;
		if (this.m_part.Model.ShellMinOffset.y > 0f)
		{
			this.m_scale.minLength += this.m_part.Model.ShellMinOffset.y;
			hasShellOffset = true;
		}
		if (this.m_part.Model.ShellMaxOffset.y > 0f)
		{
			this.m_scale.minLength += this.m_part.Model.ShellMaxOffset.y;
			hasShellOffset = true;
		}
		if (!hasShellOffset)
		{
			this.m_scale.minLength += 1f;
		}
	}

	private void AdjustPlanePartNormal(Vector3 surfaceNormal)
	{
		// Already oriented when the plane's local down points along the surface normal (positive
		// dot).
		if (Vector3.Dot(this.m_planePart.GlobalTransformMatrix.MultiplyVector(Vector3.down), surfaceNormal) > 0f)
		{
			return;
		}
		Vector3 localPoint = this.m_planePart.Model.Center;
		localPoint.y = this.m_planePart.Model.MaxPoint.y;
		Vector3 topPoint = this.m_planePart.GlobalTransformMatrix.MultiplyPoint3x4(localPoint);
		// Flips 180° about the plane's right axis, then turns 90° about its up axis, keeping
		// position and scale.
		Quaternion rotation = Quaternion.AngleAxis(180f, this.m_planePart.GlobalRotation * Vector3.right);
		rotation = Quaternion.AngleAxis(90f, this.m_planePart.GlobalRotation * Vector3.up) * rotation;
		Matrix4x4 matrix = Matrix4x4.TRS(this.m_planePart.GlobalPosition, rotation * this.m_planePart.GlobalRotation, this.m_planePart.GlobalScale);
		localPoint.y = this.m_planePart.Model.MinPoint.y;
		Vector3 bottomPoint = matrix.MultiplyPoint3x4(localPoint);
		// Shifts the flipped plane so its bottom center lands where its top center was before the
		// flip.
		matrix = Matrix4x4Util.SetPosition(matrix, this.m_planePart.GlobalPosition + topPoint - bottomPoint);
		this.m_planePart.GlobalTransformMatrix = matrix;
	}

	protected void SwitchToScalingMode(Vector3 surfaceNormal, Camera camera)
	{
		if (this.m_phase == PunchManager.PhaseT.Scaling)
		{
			return;
		}
		this.AdjustPlanePartNormal(surfaceNormal);
		this.m_prevMatrix = this.m_planePart.GlobalTransformMatrix;
		// The punch takes the plane's transform, then moves so its bottom center meets the plane's
		// bottom center.
		this.m_part.GlobalTransformMatrix = this.m_planePart.GlobalTransformMatrix;
		Vector3 localPoint = this.m_planePart.Model.Center;
		localPoint.y = this.m_planePart.Model.MinPoint.y;
		Vector3 planeBottom = this.m_planePart.GlobalTransformMatrix.MultiplyPoint3x4(localPoint);
		localPoint = this.m_part.Model.Center;
		localPoint.y = this.m_part.Model.MinPoint.y;
		Vector3 partBottom = this.m_part.GlobalTransformMatrix.MultiplyPoint3x4(localPoint);
		this.m_part.Position = this.m_part.Position + planeBottom - partBottom;
		// Scaling is measured from the plane. DragPart.Clear then removes the preview before the
		// punch is added to the editor for real.
		this.m_scale.Set(this.m_planePart, 1);
		DragPart.Clear();
		BLPartEditor.Instance.AddPart(this.m_part, false);
		this.SetMinLength();
		SelectionManager.Instance.ClearSelection();
		SelectionManager.Instance.AddToSelection(this.m_part);
		float dragOffset = 4f;
		// Starts the drag 4 units along the scale direction, and the initial scale is applied at
		// the fixed point before the phase changes.
		this.m_scale.mouseDragOffset = this.m_scale.direction * dragOffset;
		this.ScaleWithMovingPoint(this.m_scale.fixedPoint, this.m_part);
		this.m_phase = PunchManager.PhaseT.Scaling;
	}

	protected void Punch()
	{
		if (BLPartEditor.Instance.LoadedModel == null)
		{
			return;
		}
		if (this.m_part == null || this.m_part.Drawable == null)
		{
			return;
		}
		List<PEPart> targets = new List<PEPart>();
		foreach (PEPart child in BLPartEditor.Instance.LoadedModel.ChildList)
		{
			// Stops at the first child that is not itself a punch and roughly intersects, so at
			// most one target is cut.
			if (!child.Model.IsPunch && PEPart.RoughIntersect(child, this.m_part))
			{
				targets.Add(child);
				break;
			}
		}
		List<PEPart> punches = new List<PEPart>();
		punches.Add(this.m_part);
		// The punch model's description is passed along with the cut.
		BLPartEditor.Instance.Punch(punches, targets, true, false, this.m_part.Model.Description, true);
		BLPartEditor.Instance.RemovePart(this.m_part, false, false);
		this.SwitchToPositioningMode();
	}

	protected void SwitchToPositioningMode()
	{
		if (this.m_phase == PunchManager.PhaseT.Positioning)
		{
			return;
		}
		// New copies replace the ones just used in the cut. The plane returns to the matrix saved
		// when scaling began.
		PunchManager.Element element = this.GetElement(this.m_index);
		element.Part.Instantiate();
		element.PlanePart.Instantiate();
		this.m_part = element.Part.Copy(null);
		this.m_planePart = element.PlanePart.Copy(null);
		BLPartEditor.Instance.RemovePart(this.m_part, false, false);
		this.m_part.TransformMatrix = Matrix4x4.identity;
		this.m_planePart.TransformMatrix = this.m_prevMatrix;
		DragPart.StartMove(this.m_part, this.m_planePart, true, this.m_mode, ToolSubModeT.Hole, true, false, null);
		this.m_phase = PunchManager.PhaseT.Positioning;
		this.ResetSize();
	}

	public void Cancel()
	{
		// The fields are cleared before removal, and only parts whose drawable exists and is not
		// destroyed are removed from the editor.
		PEPart part = this.m_part;
		PEPart planePart = this.m_planePart;
		this.m_part = null;
		this.m_planePart = null;
		if (part != null && part.Drawable != null && !part.Drawable.IsDestroyed)
		{
			BLPartEditor.Instance.RemovePart(part, false, false);
		}
		if (planePart != null && planePart.Drawable != null && !planePart.Drawable.IsDestroyed)
		{
			BLPartEditor.Instance.RemovePart(planePart, false, false);
		}
		this.m_phase = PunchManager.PhaseT.Idle;
		this.m_prevMatrix = Matrix4x4.identity;
		this.ResetSize();
	}

	public override string GetDesc(int i)
	{
		string desc = base.GetDesc(i);
		// If the base text is "axle hole", this yields "Drag to cut axle holes".
		return "Drag to cut " + desc + "s";
	}

	protected void ResetSize()
	{
		// A zero size tells listeners that no punch size is active.
		if (this.onSizeChange != null)
		{
			this.onSizeChange(Vector3.zero);
		}
	}

	/// <summary>
	/// Positioning is the drag preview, Scaling lasts from press to release, and Idle comes after
	/// Cancel or construction.
	/// </summary>
	protected enum PhaseT
	{
		Positioning,
		Scaling,
		Idle
	}

	public delegate void VoidDelegate();

	protected class Element : ToolElement
	{
		/// <summary>
		/// The plane that is dragged with the punch and orients it against the surface.
		/// </summary>
		public PEPart PlanePart
		{
			get
			{
				return this.m_subPart;
			}
		}

		public Element(string name, string partName, string desc, string iconName) : base(name, partName, desc, iconName, null, "_plane" + partName)
		{
		}
	}
}
