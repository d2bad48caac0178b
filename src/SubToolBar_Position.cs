/*
 * Vector input that shows and edits the position of the sole selected part in Brick and Primitive
 * sub modes. With no sole selection, it uses the header part while an ActionPalette is
 * instantiated. Triggers such as selection, transform, unit, palette, coordinate or enable changes
 * only set m_needUpdate, and LateUpdate refreshes the label at most once per frame. Edits are
 * turned into an offset from the displayed position and applied through BLPartEditor.
 */
using UnityEngine;

public class SubToolBar_Position : VectorInput
{
	private PEPart m_part;

	private bool m_isRelativeCooridanate;

	private Transform m_absoluteTr;

	private Transform m_relativeTr;

	private bool m_needUpdate = true;

	private void Start()
	{
		Init();
		string tooltip = "Click to change between relative or absolute cooridinates";
		m_absoluteTr = base.transform.Find("Absolute");
		EventDelegate.Add(m_absoluteTr.GetComponent<SBButton>().onClick, OnCoordinateChangeClicked);
		m_absoluteTr.GetComponent<ToolBar_TooltipOnly>().TooltipStr = tooltip;
		m_relativeTr = base.transform.Find("Relative");
		EventDelegate.Add(m_relativeTr.GetComponent<SBButton>().onClick, OnCoordinateChangeClicked);
		m_relativeTr.GetComponent<ToolBar_TooltipOnly>().TooltipStr = tooltip;
		Preferences.Instance.BLPartEditorConfig.onChangedLengthUnit += SetNeedUpdate;
		onInputChanged += OnPositionChanged;
	}

	private void SetNeedUpdate()
	{
		m_needUpdate = true;
	}

	protected override void OnDisable()
	{
		// Clearing the part first drops its transform subscription while the toolbar is disabled.
		SetPart(null);
		base.OnDisable();
		EventDelegate.Remove(SelectionManager.Instance.onChanged, SetNeedUpdate);
		ActionPalette.onAppear -= SetNeedUpdate;
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		EventDelegate.Add(SelectionManager.Instance.onChanged, SetNeedUpdate);
		ActionPalette.onAppear += SetNeedUpdate;
		m_needUpdate = true;
	}

	private void OnCoordinateChangeClicked()
	{
		m_isRelativeCooridanate = !m_isRelativeCooridanate;
		if (m_isRelativeCooridanate)
		{
			m_relativeTr.gameObject.SetActive(true);
			m_absoluteTr.gameObject.SetActive(false);
		}
		else
		{
			m_relativeTr.gameObject.SetActive(false);
			m_absoluteTr.gameObject.SetActive(true);
		}
		m_needUpdate = true;
	}

	private void OnPositionChanged(Vector3 value)
	{
		if (m_part != null)
		{
			// The label shows y negated, so the input is negated back; e.g. a shown -8 against an
			// internal 5 gives a y offset of 8 - 5 = 3.
			value.y *= -1f;
			Vector3 currentPosition = PositionOfConnectivity(m_part);
			Vector3 offset = value - currentPosition;
			// Offsets below the inherited m_eps in Manhattan distance are ignored, so re-entering
			// the shown value moves nothing.
			if (!(Vector3Util.ManhattanDistance(offset, Vector3.zero) < m_eps))
			{
				// In the Primitive sub mode the move is made in voxel width units.
				bool voxelWidthUnit = ToolManager.Instance.SubMode == ToolSubModeT.Primitive;
				BLPartEditor.Instance.TranslateSelectingParts(m_part, m_part.GlobalPosition + offset, voxelWidthUnit, true);
			}
		}
	}

	private void SetPart(PEPart newPart)
	{
		// Moves the transform subscription to the new part so only the shown part triggers
		// refreshes.
		if (newPart != m_part)
		{
			if (m_part != null)
			{
				m_part.onTransformMatrixChanged -= SetNeedUpdate;
			}
			if (newPart != null)
			{
				newPart.onTransformMatrixChanged += SetNeedUpdate;
			}
			m_part = newPart;
		}
	}

	private void UpdateLabel()
	{
		if (ToolManager.Instance.SubMode != ToolSubModeT.Brick && ToolManager.Instance.SubMode != ToolSubModeT.Primitive)
		{
			return;
		}
		PEPart solePartSelected = SelectionManager.Instance.GetSolePartSelected();
		if (solePartSelected == null && ActionPalette.IsInstantiated)
		{
			solePartSelected = SelectionManager.Instance.HeaderPart;
		}
		SetPart(solePartSelected);
		if (m_part == null)
		{
			SetLabel(Vector3.zero, false);
			return;
		}
		Vector3 position = PositionOfConnectivity(m_part);
		position.y *= -1f;
		SetLabel(position, true);
	}

	private Vector3 PositionOfConnectivity(PEPart part)
	{
		Vector3 displayPosition = part.GetDisplayPosition();
		if (m_isRelativeCooridanate)
		{
			// Relative mode subtracts the top ancestor's display position; a part that is its own
			// top ancestor keeps its absolute position.
			PEPart topAncestor = part.TopAncestor;
			if (topAncestor != part)
			{
				displayPosition -= topAncestor.GetDisplayPosition();
			}
		}
		return displayPosition;
	}

	private void LateUpdate()
	{
		if (m_needUpdate)
		{
			m_needUpdate = false;
			UpdateLabel();
		}
	}
}
