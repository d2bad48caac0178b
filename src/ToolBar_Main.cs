/*
 * Shows either the Shape or the Conn button group according to the tool mode, and wires the
 * custom-connectivity and decal buttons inside those groups.
 */
using UnityEngine;

public class ToolBar_Main : MonoBehaviour
{
	private GameObject m_shapeGO;
	private GameObject m_connGO;

	private void Start()
	{
		m_shapeGO = transform.Find("Shape").gameObject;
		m_connGO = transform.Find("Conn").gameObject;

		ToolManager.Instance.onModeChanged += UpdateChild;

		// Init Custom Conn
		var buildCCButton = m_connGO.transform.Find("Custom").GetComponent<SBButton>();
		buildCCButton.transform.GetComponent<ToolBar_TooltipOnly>().TooltipStr = "Create a custom connectivity";
		EventDelegate.Add(buildCCButton.onClick, OnCustomConnButtonClicked);

		var decalButton = m_shapeGO.transform.Find("Decal").GetComponent<SBButton>();
		decalButton.transform.GetComponent<ToolBar_TooltipOnly>().TooltipStr = "Import an image for decal";
		EventDelegate.Add(decalButton.onClick, OnDecalButtonClicked);

		// onModeChanged only covers later mode changes, so the initial group is chosen here.
		UpdateChild();
	}

	private void OnCustomConnButtonClicked()
	{
		CustomConn_Main.Instantiate();
	}

	private void OnDecalButtonClicked()
	{
		MenuHandler.Current.handleMenuSelection("Image", null, true);
	}

	private void UpdateChild()
	{
		// Any mode other than Shape shows the Conn group.
		if (ToolManager.Instance.Mode == ToolModeT.Shape) {
			m_shapeGO.SetActive(true);
			m_connGO.SetActive(false);
		} else {
			m_shapeGO.SetActive(false);
			m_connGO.SetActive(true);
		}
	}
}
