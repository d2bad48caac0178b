/*
 * Runs the selection toolbar. Start caches the child buttons and then subscribes to selection and
 * tool-mode events, in that order, because the subscriptions dereference those buttons. Each event
 * only sets a dirty flag, and the next Update turns it into a single refresh of the CSG
 * sub-toolbar and the button enabled states. Snap and scale clicks send named commands through
 * MenuHandler, and the texture-edit click opens an edit window for the part MenuHandler reports.
 */
using Snap;
using UnityEngine;

public class SubToolBar_Select : MonoBehaviour
{
	private SubToolBar_CSG m_csg;

	private ToolBar_TooltipOnly m_snapButton;
	private ToolBar_TooltipOnly m_scaleButton;
	private ToolBar_TooltipOnly m_texEditButton;

	private bool m_isUpdateNeeded;

	private void Start()
	{
		GetComponents();
		InitEventHandlers();
		m_isUpdateNeeded = true;
	}

	private void GetComponents()
	{
		// Returns early once the buttons are cached, so a repeat call does not search the children
		// again.
		if (m_snapButton != null) {
			return;
		}

		m_snapButton = transform.Find("Snap").GetComponent<ToolBar_TooltipOnly>();
		m_scaleButton = transform.Find("Scale").GetComponent<ToolBar_TooltipOnly>();
		m_texEditButton = transform.Find("TexEdit").GetComponent<ToolBar_TooltipOnly>();
		m_csg = transform.Find("CSG").GetComponent<SubToolBar_CSG>();
	}

	private void SnapToGrid()
	{
		// A click on a disabled button is ignored; the enabled state is set by UpdateEtcButtons.
		if (!m_snapButton.IsEnabled()) {
			return;
		}

		if (MenuHandler.Current != null) {
			MenuHandler.Current.handleMenuSelection("Snap to Grid", null, true);
		}
	}

	private void Scale()
	{
		if (MenuHandler.Current != null) {
			MenuHandler.Current.handleMenuSelection("Free Scale", null, true);
		}
	}

	private void EditTex()
	{
		// This is the same check that decides the button's enabled state, and null means no part
		// can take a decal edit, so nothing opens.
		var part = MenuHandler.GetTexEditPossiblePart();
		if (part == null) {
			return;
		}

		EditTexWindow.Instantiate(part);
	}

	private void InitEventHandlers()
	{
		EventDelegate.Add(SelectionManager.Instance.onChanged, OnModeUpdated);
		EventDelegate.Add(SelectionManager.Instance.onChangeDraggingState, OnModeUpdated);

		ToolManager.Instance.onModeChanged += OnModeUpdated;
		ToolManager.Instance.onSubModeChanged += OnModeUpdated;
		// Detail changes for other mode and sub-mode pairs are ignored; only a change matching the
		// current ToolManager mode and sub-mode marks the bar dirty.
		ToolManager.Instance.onDetailChanged += delegate (ToolModeT toolMode, ToolSubModeT toolSubMode) {
			if (toolMode == ToolManager.Instance.Mode && toolSubMode == ToolManager.Instance.SubMode) {
				OnModeUpdated();
			}
		};

		EventDelegate.Add(m_snapButton.GetComponent<SBButton>().onClick, SnapToGrid);
		EventDelegate.Add(m_scaleButton.GetComponent<SBButton>().onClick, Scale);
		EventDelegate.Add(m_texEditButton.GetComponent<SBButton>().onClick, EditTex);
		// CSG 버튼은 자기 자신이 직접 관리하는다.

		m_snapButton.TooltipStr = "Snap to grid";
		m_scaleButton.TooltipStr = "Change size of a selected part " +
		                           " and its components uniformly.\nNote size " +
		                           "of studs and bottom tubes also change.";
		m_texEditButton.TooltipStr = "Edit decal image";
	}

	private void Update()
	{
		// Several events may fire within one frame, and the flag folds them into one refresh here.
		if (m_isUpdateNeeded) {
			m_isUpdateNeeded = false;

			m_csg.CheckEnable();
			UpdateEtcButtons();
		}
	}

	private void OnModeUpdated()
	{
		m_isUpdateNeeded = true;
	}

	private void UpdateEtcButtons()
	{
		// Snap is enabled whenever at least one object is selected; a count of zero disables it.
		m_snapButton.SetEnabled(SelectionManager.Instance.SelectingCount > 0);
		m_scaleButton.SetEnabled(MenuHandler.GetIsFreeScalePossible());
		m_texEditButton.SetEnabled(MenuHandler.GetTexEditPossiblePart() != null);
	}
}
