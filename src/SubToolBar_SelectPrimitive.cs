/*
 * Provides invert and replace actions for one selected LDraw primitive part. Start caches the two
 * buttons and subscribes to selection and tool events, which only set a flag that Update turns
 * into one enable refresh per frame. Invert sends a named MenuHandler command. Replace asks for a
 * new file name, checks it against LDrawPathLibrary, then starts a coroutine that waits for the
 * new part's model to load before swapping it in.
 */
using System.Collections;
using Snap;
using UnityEngine;

public class SubToolBar_SelectPrimitive : MonoBehaviour
{
	private ToolBar_TooltipOnly m_invertButton;
	private ToolBar_TooltipOnly m_replaceButton;

	private bool m_isUpdateNeeded;

	private void Start()
	{
		GetComponents();
		InitEventHandlers();
		m_isUpdateNeeded = true;
	}

	private void GetComponents()
	{
		if (m_invertButton != null) {
			return;
		}

		m_invertButton = transform.Find("Invert").GetComponent<ToolBar_TooltipOnly>();
		m_replaceButton = transform.Find("Replace").GetComponent<ToolBar_TooltipOnly>();
	}

	private void FlipPart()
	{
		if (!m_invertButton.IsEnabled()) {
			return;
		}

		if (MenuHandler.Current != null) {
			MenuHandler.Current.handleMenuSelection("Invert Part", null, true);
		}
	}

	private void ReplacePart()
	{
		if (!m_replaceButton.IsEnabled()) {
			return;
		}

		// The button is only enabled when a sole part was selected at the last refresh, so a part
		// is expected here.
		var part = SelectionManager.Instance.GetSolePartSelected();
		var textInputDialog = TextInputWindow.Instantiate("File Name: " + part.FileName, "Replace primitive");
		textInputDialog.DefaultText = part.FileName;
		// The submit handler uses the part captured above, not whatever is selected when the name
		// is submitted.
		textInputDialog.onSubmit += delegate (string newFileName) {
			// PathType.None means the name was not found in the library, so an error window is
			// shown and no replacement starts.
			if (LDrawPathLibrary.Instance.getPathType(newFileName) == LDrawPathLibrary.PathType.None) {
				OkayWindow.Instantiate("Wrong primitive name: " + newFileName, "No File", false);
				return;
			}
				
			StartCoroutine(ReplacePart_Co(part, newFileName));
		};
	}

	private IEnumerator ReplacePart_Co(PEPart part, string newFileName)
	{
		// The new part copies the old part's transform matrix, so it takes the same place and
		// orientation.
		var newPart = new PEPart {
			FileName = newFileName,
			TransformMatrix = part.TransformMatrix
		};

		// Polls once per frame until the model library reports the part loaded; the wait has no
		// time limit.
		while (!PEModelLibrary.Instance.IsPartLoaded(newPart)) {
			yield return null;
		}
			
		BLPartEditor.Instance.ReplacePart(part, newPart, true, false);
	}

	private void InitEventHandlers()
	{
		EventDelegate.Add(SelectionManager.Instance.onChanged, OnModeUpdated);
		EventDelegate.Add(SelectionManager.Instance.onChangeDraggingState, OnModeUpdated);

		ToolManager.Instance.onModeChanged += OnModeUpdated;
		ToolManager.Instance.onSubModeChanged += OnModeUpdated;
		ToolManager.Instance.onDetailChanged += delegate (ToolModeT toolMode, ToolSubModeT toolSubMode) {
			if (toolMode == ToolManager.Instance.Mode && toolSubMode == ToolManager.Instance.SubMode) {
				OnModeUpdated();
			}
		};

		EventDelegate.Add(m_invertButton.GetComponent<SBButton>().onClick, FlipPart);
		EventDelegate.Add(m_replaceButton.GetComponent<SBButton>().onClick, ReplacePart);

		m_invertButton.TooltipStr = "Invert part";
		m_replaceButton.TooltipStr = "Replace part";
	}

	private void Update()
	{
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
		var part = SelectionManager.Instance.GetSolePartSelected();
		// Both buttons need a sole selected part whose model source is LDrawP; a null sole part
		// disables both.
		var enabled = part != null && part.Model.SourceType == PEModel.SourceTypeT.LDrawP;
		
		m_invertButton.SetEnabled(enabled);
		m_replaceButton.SetEnabled(enabled);
	}
}
