/*
 * Toolbar button that runs a boolean (CSG) operation on the selection, with a drop-down that picks
 * the operation. A menu pick sets m_opsType. UpdateButton turns that value into sprites and a
 * tooltip, and CheckEnable turns it into the enabled state. While Subtract is chosen and the
 * button is hovered and enabled, MenuHandler shows a temporary subtract preview, refreshed on
 * selection changes and reset on unhover or disable.
 */
using UnityEngine;

public class SubToolBar_CSG : ToolBar_TooltipOnly
{
	private SBPopupListRoot m_popUpListRoot;

	private GameObject m_upGO;

	private GameObject m_downGO;

	private SBButton m_button;

	private bool m_isHover;

	private PEBooleanOperator.OpsTypeT m_opsType;

	private void OnClickDropDown()
	{
		// The up/down arrows mirror the list: up while open, down after a pick or cancel.
		m_popUpListRoot.Show();
		m_upGO.SetActive(true);
		m_downGO.SetActive(false);
	}

	private void OnClick()
	{
		// Runs only with at least two selected parts, matching the first and second operands the
		// Subtract tooltip describes.
		if (IsEnabled() && SelectionManager.Instance.SelectingCount >= 2 && MenuHandler.Current != null)
		{
			MenuHandler.Current.HandleCSG(m_opsType);
		}
	}

	private void onSelectMenuItem(SBMenuItem menuItemList)
	{
		m_upGO.SetActive(false);
		m_downGO.SetActive(true);
		// Text outside these four cases leaves the current operation unchanged; "Difference" maps
		// to ExclusiveOr.
		switch (menuItemList.OriginalText)
		{
		case "Union":
			m_opsType = PEBooleanOperator.OpsTypeT.Union;
			break;
		case "Subtract":
			m_opsType = PEBooleanOperator.OpsTypeT.Subtract;
			break;
		case "Intersect":
			m_opsType = PEBooleanOperator.OpsTypeT.Intersect;
			break;
		case "Difference":
			m_opsType = PEBooleanOperator.OpsTypeT.ExclusiveOr;
			break;
		}
		UpdateButton();
		CheckEnable();
	}

	private void onCancel()
	{
		m_upGO.SetActive(false);
		m_downGO.SetActive(true);
	}

	private void initEventHandler()
	{
		m_popUpListRoot.onSelectMenuItem += onSelectMenuItem;
		m_popUpListRoot.onCancel += onCancel;
		EventDelegate.Add(m_popUpListRoot.transform.GetComponent<SBButton>().onClick, OnClickDropDown);
		EventDelegate.Add(SelectionManager.Instance.onChanged, OnSelectionChange);
	}

	private void getComponents()
	{
		LoadButtons();
		m_popUpListRoot = base.transform.Find("DropDown").GetComponent<SBPopupListRoot>();
		m_upGO = base.transform.Find("up").gameObject;
		m_downGO = base.transform.Find("down").gameObject;
		m_button = GetComponent<SBButton>();
	}

	public void CheckEnable()
	{
		bool enabled = false;
		bool enabled2 = false;
		// While a part is being dragged, or when nothing is selected, GetIsCSGPossible is skipped
		// and both flags stay false, so the button is disabled.
		if (!SelectionManager.Instance.IsOnDraggingPart && DragPart.DraggingDragPart == null && !DragRepeatManager.Instance.IsDragging && SelectionManager.Instance.SelectingCount > 0)
		{
			MenuHandler.GetIsCSGPossible(out enabled, out enabled2);
		}
		// The first flag gates Union; the second gates Subtract, Intersect and ExclusiveOr.
		switch (m_opsType)
		{
		case PEBooleanOperator.OpsTypeT.Union:
			SetEnabled(enabled);
			break;
		case PEBooleanOperator.OpsTypeT.Subtract:
		case PEBooleanOperator.OpsTypeT.Intersect:
		case PEBooleanOperator.OpsTypeT.ExclusiveOr:
			SetEnabled(enabled2);
			break;
		}
		// Re-runs the preview logic, since a change of enabled state or operation must show or
		// clear the temporary subtract part.
		if (MenuHandler.Current != null)
		{
			if (IsEnabled() && m_opsType == PEBooleanOperator.OpsTypeT.Subtract && m_isHover)
			{
				MenuHandler.Current.UpdateTempSubtractPart();
			}
			else
			{
				MenuHandler.Current.ResetTempSubtractPart();
			}
		}
	}

	private void UpdateButton()
	{
		string spriteName = null;
		switch (m_opsType)
		{
		case PEBooleanOperator.OpsTypeT.Union:
			spriteName = "sel-union";
			TooltipStr = "Click to unite";
			break;
		case PEBooleanOperator.OpsTypeT.Subtract:
			spriteName = "sel-subtract";
			TooltipStr = "Click to subtract second selected object from first";
			break;
		case PEBooleanOperator.OpsTypeT.Intersect:
			spriteName = "sel-intersect";
			TooltipStr = "Click to intersect";
			break;
		case PEBooleanOperator.OpsTypeT.ExclusiveOr:
			spriteName = "sel-difference";
			TooltipStr = "Click to exclude";
			break;
		}
		// All four sprite states get the same name, so the icon shows the operation in every
		// state.
		m_button.normalSprite = spriteName;
		m_button.hoverSprite = spriteName;
		m_button.pressedSprite = spriteName;
		m_button.disabledSprite = spriteName;
	}

	private void Start()
	{
		getComponents();
		initEventHandler();
		UpdateButton();
	}

	private void OnHover(bool value)
	{
		m_isHover = value;
		if (MenuHandler.Current != null && m_opsType == PEBooleanOperator.OpsTypeT.Subtract)
		{
			if (value && IsEnabled())
			{
				MenuHandler.Current.UpdateTempSubtractPart();
			}
			else
			{
				MenuHandler.Current.ResetTempSubtractPart();
			}
		}
	}

	private void OnSelectionChange()
	{
		if (MenuHandler.Current != null && m_opsType == PEBooleanOperator.OpsTypeT.Subtract && m_isHover)
		{
			MenuHandler.Current.UpdateTempSubtractPart();
		}
	}

	private void OnDestroy()
	{
		EventDelegate.Remove(SelectionManager.Instance.onChanged, OnSelectionChange);
	}

	private void OnDisable()
	{
		// Clears the preview and the hover flag so a hidden toolbar leaves no temporary subtract
		// part behind.
		if (MenuHandler.Current != null)
		{
			MenuHandler.Current.ResetTempSubtractPart();
		}
		m_isHover = false;
	}
}
