/*
 * Runs a toolbar for triangle editing: it caches five child buttons, sets their tooltips and wires
 * each click to a handler. Invert and delete act on TriangleSelectManager's current selection,
 * while the triangle, vertex and create handlers have empty bodies. Selection and tool events only
 * set a flag, and Update refreshes the buttons once on the next frame.
 */
using Snap;
using UnityEngine;

public class SubToolBar_SelectTriangle : MonoBehaviour
{
	private ToolBar_TooltipOnly m_triangleButton;
	private ToolBar_TooltipOnly m_vertexButton;
	private ToolBar_TooltipOnly m_createButton;
	private ToolBar_TooltipOnly m_invertButton;
	private ToolBar_TooltipOnly m_deleteButton;

	private bool m_isUpdateNeeded;

	private void Start()
	{
		GetComponents();
		InitEventHandlers();
		m_isUpdateNeeded = true;
	}

	private void GetComponents()
	{
		// A non-null invert button means the lookups below have already run, so they are skipped.
		if (m_invertButton != null) {
			return;
		}

		m_triangleButton = transform.Find("Triangle").GetComponent<ToolBar_TooltipOnly>();
		m_vertexButton = transform.Find("Vertex").GetComponent<ToolBar_TooltipOnly>();
		m_createButton = transform.Find("Create").GetComponent<ToolBar_TooltipOnly>();
		m_invertButton = transform.Find("Invert").GetComponent<ToolBar_TooltipOnly>();
		m_deleteButton = transform.Find("Delete").GetComponent<ToolBar_TooltipOnly>();
	}

	private void SelectTriangleMode()
	{
		
	}

	private void SelectVertexMode()
	{
		
	}

	private void CreateTriangleMode()
	{
		
	}

	private void FlipTriangle()
	{
		// Forwards straight to TriangleSelectManager; the button's enabled state is not checked
		// here.
		TriangleSelectManager.Instance.FlipSelectedTriangle();
	}

	private void Delete()
	{
		TriangleSelectManager.Instance.DeleteSelectedTriangle();
	}
		
	private void InitEventHandlers()
	{
		EventDelegate.Add(SelectionManager.Instance.onChanged, OnModeUpdated);
		EventDelegate.Add(SelectionManager.Instance.onChangeDraggingState, OnModeUpdated);

		ToolManager.Instance.onModeChanged += OnModeUpdated;
		ToolManager.Instance.onSubModeChanged += OnModeUpdated;
		
		// Only detail changes for the active mode and sub-mode pair schedule a refresh.
		ToolManager.Instance.onDetailChanged += delegate(ToolModeT toolMode, ToolSubModeT toolSubMode) {
			if (toolMode == ToolManager.Instance.Mode && toolSubMode == ToolManager.Instance.SubMode) {
				OnModeUpdated();
			}
		};
		
		EventDelegate.Add(m_triangleButton.GetComponent<SBButton>().onClick, SelectTriangleMode);
		EventDelegate.Add(m_vertexButton.GetComponent<SBButton>().onClick, SelectVertexMode);
		EventDelegate.Add(m_createButton.GetComponent<SBButton>().onClick, CreateTriangleMode);
		EventDelegate.Add(m_invertButton.GetComponent<SBButton>().onClick, FlipTriangle);
		EventDelegate.Add(m_deleteButton.GetComponent<SBButton>().onClick, Delete);

		m_triangleButton.TooltipStr = "Select a triangle";
		m_vertexButton.TooltipStr = "Select a vertex";
		m_createButton.TooltipStr = "Create a triangle";
		m_invertButton.TooltipStr = "Invert triangle";
		m_deleteButton.TooltipStr = "Delete triangle or vertex";
	}

	private void Update()
	{
		// The flag is cleared before the refresh, so an event raised during the refresh schedules
		// another pass on the next frame.
		if (m_isUpdateNeeded) {
			m_isUpdateNeeded = false;
			UpdateEtcButtons();
		}
	}

	private void OnModeUpdated()
	{
		m_isUpdateNeeded = true;
	}

	private void UpdateEtcButtons()
	{
		// Invert and delete are enabled on every refresh, whatever is selected; the other three
		// buttons are not touched here.
		m_invertButton.SetEnabled(true);
		m_deleteButton.SetEnabled(true);
	}
}
