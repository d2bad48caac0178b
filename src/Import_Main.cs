/*
 * Hosts the import window with three tabs: a file import panel, a Stud.io part gallery and a
 * decoration wizard, and turns the Insert action into a part added to the editor. Instantiate
 * builds the window from a prefab under the overlay panel and records the start tab and insert
 * callback, which Start then applies. OnHandleOkay branches on the active tab: the gallery path
 * waits in a coroutine for the part to load, and the wizard reports back through FinishDeco. The
 * last chosen bucket survives between windows in a static field, and Current points at the live
 * window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Import_Main : MonoBehaviour
{
	public Import_Main()
	{
	}

	/// <summary>
	/// Custom parts are loaded into the bucket library before the window is built, and the title
	/// drag handle is kept inside the root panel. Start has not run when this returns, so
	/// m_startTab and onInsert are set in time for it.
	/// </summary>
	public static Import_Main Instantiate(int startTab = 0, MenuHandler.VoidDelegator callback = null)
	{
		BucketLibrary.Instance.LoadCustomParts();
		GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("Prefabs/Windows/Import/Import_Main"));
		gameObject.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
		gameObject.transform.localScale = Vector3.one;
		gameObject.transform.localPosition = Vector3.zero;
		UIDragObject dragObject = gameObject.transform.Find("Title").GetComponent<UIDragObject>();
		dragObject.restrictWithinPanel = true;
		dragObject.contentRect = gameObject.GetComponent<UIWidget>();
		dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();
		PanelForOverlay.ShowShadow();
		Import_Main window = gameObject.GetComponent<Import_Main>();
		window.m_startTab = startTab;
		window.onInsert = callback;
		return window;
	}

	/// <summary>
	/// m_isFinished blocks re-entry once a gallery import has started, since the window stays open
	/// while its coroutine waits; this handler also runs on gallery double-clicks.
	/// </summary>
	public void OnHandleOkay()
	{
		if (this.m_isFinished)
		{
			return;
		}
		if (this.m_tab.ActivedTabIndex == 0)
		{
			// Textures go to the decal tool, non-fixed-size parts to the interactive scale tool,
			// and fixed-size parts are scaled here. The window closes and onInsert fires even when
			// no file was chosen.
			if (this.m_filePanel.Part != null)
			{
				ToolManager.Instance.Mode = ToolModeT.Shape;
				ToolManager.Instance.SubMode = ToolSubModeT.Select;
				if (this.m_filePanel.Part.Model is PEModelTexture)
				{
					DecalManager.Instance.StartTool(this.m_filePanel.Part);
				}
				else if (!this.m_filePanel.IsFixedSize)
				{
					ImportScaleManager.Instance.StartTool(this.m_filePanel.Part, this.m_filePanel.IsOutlineGeneratingNeeded);
				}
				else
				{
					PEPart part = this.m_filePanel.Part;
					// The chosen scale is saved as the next import's default, then baked into a
					// new mesh part, outlined if the checkbox is on, before placement.
					Vector3 scale = this.m_filePanel.Scale * Vector3.one;
					part.TransformMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale);
					Preferences.Instance.BLPartEditorConfig.ImportScale = this.m_filePanel.Scale;
					if (part.Model is PEModelTexture)
					{
						scale.y = 1f;
						part.TransformMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale);
					}
					else
					{
						part = part.CreateTransformedMeshPart();
						if (this.m_filePanel.IsOutlineGeneratingNeeded)
						{
							part = PEOutliner.GenerateOutlines(part);
						}
					}
					BLPartEditor.Instance.AddPartAtEmptySpace(part, true);
				}
			}
			UnityEngine.Object.Destroy(base.gameObject);
		}
		else if (this.m_tab.ActivedTabIndex == 1)
		{
			if (Import_StudioGalleryItem.Selected == null)
			{
				OkayWindow.Instantiate("No selected Stud.io part", "No part", true);
				return;
			}
			// The selected gallery item is copied and the selection cleared before the coroutine
			// starts, and the copy goes first in the recent-items bucket.
			BucketItem bucketItem = new BucketItem(Import_StudioGalleryItem.SelectedBucketItem);
			Import_StudioGalleryItem.Selected = null;
			BucketLibrary.Instance.RecentItemsBucket.addItemToFirst(bucketItem);
			this.m_isFinished = true;
			base.StartCoroutine(this.AddPartAndFinishCo(bucketItem.ModelFileName));
		}
		else
		{
			// The deco tab returns without calling onInsert; the wizard raises onFinishAddPart,
			// which is handled by FinishDeco.
			this.m_deco.AddPart();
			return;
		}
		if (this.onInsert != null)
		{
			this.onInsert();
		}
	}

	private void FinishDeco()
	{
		ToolManager.Instance.Mode = ToolModeT.Shape;
		ToolManager.Instance.SubMode = ToolSubModeT.Select;
		if (this.onInsert != null)
		{
			this.onInsert();
		}
		UnityEngine.Object.Destroy(base.gameObject);
	}

	/// <summary>
	/// Ignored while a gallery import is running, so destroying the window cannot cut its coroutine
	/// short.
	/// </summary>
	private void Close()
	{
		if (this.m_isFinished)
		{
			return;
		}
		Import_StudioGalleryItem.Selected = null;
		UnityEngine.Object.Destroy(base.gameObject);
	}

	private void Start()
	{
		this.GetComponents();
		this.InitEventListener();
		// Restores the bucket that OnDestroy of the previous window saved.
		BucketLibrary.Instance.CurrentBucket = Import_Main.s_lastBucket;
		this.m_prevTabIndex = this.m_startTab;
		this.m_currentTabIndex = this.m_startTab;
		this.m_tab.SetActiveTab(this.m_startTab, true);
		Import_Main.Current = this;
	}

	public void SetToPrevTab()
	{
		this.m_tab.SetActiveTab(this.m_prevTabIndex, true);
	}

	private void GetComponents()
	{
		this.m_tab = base.transform.Find("TabBar").GetComponent<SBTabControl>();
		this.m_filePanel = base.transform.Find("File").GetComponent<Import_File>();
		this.m_studioGO = base.transform.Find("Studio").gameObject;
		this.m_deco = base.transform.Find("Deco").GetComponent<WizardPartWindow>();
		this.m_fileLabel = this.m_tab.transform.Find("3dObject").Find("Label").GetComponent<UILabel>();
		this.m_studioLabel = this.m_tab.transform.Find("StudioPart").Find("Label").GetComponent<UILabel>();
		this.m_decoLabel = this.m_tab.transform.Find("Deco").Find("Label").GetComponent<UILabel>();
	}

	private void InitEventListener()
	{
		EventDelegate.Add(base.transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, new EventDelegate.Callback(this.Close));
		EventDelegate.Add(base.transform.Find("Bottom").Find("Cancel").GetComponent<UIButton>().onClick, new EventDelegate.Callback(this.Close));
		EventDelegate.Add(base.transform.Find("Bottom").Find("Insert").GetComponent<UIButton>().onClick, new EventDelegate.Callback(this.OnHandleOkay));
		this.m_tab.onActived += this.OnTabActivated;
		Import_StudioGalleryItem.onDoubleClicked += this.OnHandleOkay;
		this.m_deco.onFinishAddPart += this.FinishDeco;
	}

	/// <summary>
	/// The previous tab changes only on a real switch, so SetToPrevTab goes back to a different
	/// tab; e.g. going 0 to 2 makes prev 0. Switching to tab 1 or 2 resets the file panel, and
	/// switching to tab 0 or 1 clears the wizard.
	/// </summary>
	private void OnTabActivated(int index)
	{
		if (this.m_currentTabIndex != index)
		{
			this.m_prevTabIndex = this.m_currentTabIndex;
			this.m_currentTabIndex = index;
		}
		if (index == 0)
		{
			this.m_filePanel.gameObject.SetActive(true);
			this.m_fileLabel.ambigiousFont = BLPartEditor.FontBold;
			this.m_studioGO.SetActive(false);
			this.m_studioLabel.ambigiousFont = BLPartEditor.FontRegular;
			this.m_deco.Clear();
			this.m_deco.gameObject.SetActive(false);
			this.m_decoLabel.ambigiousFont = BLPartEditor.FontRegular;
		}
		else if (index == 1)
		{
			this.m_filePanel.Remove();
			this.m_filePanel.gameObject.SetActive(false);
			this.m_fileLabel.ambigiousFont = BLPartEditor.FontRegular;
			this.m_studioGO.SetActive(true);
			this.m_studioLabel.ambigiousFont = BLPartEditor.FontBold;
			this.m_deco.Clear();
			this.m_deco.gameObject.SetActive(false);
			this.m_decoLabel.ambigiousFont = BLPartEditor.FontRegular;
		}
		else
		{
			this.m_filePanel.Remove();
			this.m_filePanel.gameObject.SetActive(false);
			this.m_fileLabel.ambigiousFont = BLPartEditor.FontRegular;
			this.m_studioGO.SetActive(false);
			this.m_studioLabel.ambigiousFont = BLPartEditor.FontRegular;
			this.m_deco.gameObject.SetActive(true);
			this.m_decoLabel.ambigiousFont = BLPartEditor.FontBold;
		}
	}

	/// <summary>
	/// Polls each frame until the library reports the part loaded. Non-custom models are converted
	/// from Stud.io form, and custom ones only get connectivities added.
	/// </summary>
	private IEnumerator AddPartAndFinishCo(string modelName)
	{
		PEPart part = new PEPart();
		part.FileName = modelName;
		while (!PEModelLibrary.Instance.IsPartLoaded(part))
		{
			yield return null;
		}
		part.Instantiate();
		if (!part.Model.IsCustom)
		{
			part = StudioPartConverter.CreateConvertedStudioPart(part);
		}
		else
		{
			part.AddConnectivities();
		}
		BLPartEditor.Instance.AddPartAtEmptySpace(part, true);
		ToolManager.Instance.Mode = ToolModeT.Shape;
		ToolManager.Instance.SubMode = ToolSubModeT.Select;
		UnityEngine.Object.Destroy(base.gameObject);
		yield break;
	}

	/// <summary>
	/// Unhooks the static double-click event so a destroyed window is not called, clears the search
	/// keyword and cached results, and saves the current bucket for the next window.
	/// </summary>
	private void OnDestroy()
	{
		Import_StudioGalleryItem.onDoubleClicked -= this.OnHandleOkay;
		BuildingPaletteSearch.Instance.SearchKeyword = "";
		BucketLibrary.Instance.updateCachedSearchResult("");
		PanelForOverlay.HideShadow();
		Import_Main.s_lastBucket = BucketLibrary.Instance.CurrentBucket;
		Import_Main.Current = null;
	}

	public static Import_Main Current;

	private SBTabControl m_tab;

	private Import_File m_filePanel;

	private GameObject m_studioGO;

	private WizardPartWindow m_deco;

	private UILabel m_studioLabel;

	private UILabel m_fileLabel;

	private UILabel m_decoLabel;

	/// <summary>
	/// Set once a gallery import starts, making OnHandleOkay and Close no-ops.
	/// </summary>
	private bool m_isFinished;

	private int m_startTab;

	private MenuHandler.VoidDelegator onInsert;

	/// <summary>
	/// Tab that SetToPrevTab returns to.
	/// </summary>
	private int m_prevTabIndex;

	private int m_currentTabIndex;

	private static Bucket s_lastBucket;
}
