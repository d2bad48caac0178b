/*
 * Shows a draggable overlay window listing custom parts and opens the chosen part's model in the
 * part editor. Instantiate first loads custom parts into the bucket library, then builds the
 * window from its prefab under the overlay panel and shows the shadow. Start picks which bucket
 * the library displays. The Open button or a double-clicked gallery item resolves the selection's
 * model file to a path and passes it to the part editor. OnDestroy undoes the shared state: it
 * unsubscribes the static double-click handler, clears the search keyword and cached results,
 * resets the current bucket and hides the shadow.
 */
using UnityEngine;

public class OpenCustomParts_Main : MonoBehaviour {
	public static OpenCustomParts_Main Instantiate() {
		BucketLibrary.Instance.LoadCustomParts();
		var go = (GameObject)Instantiate(Resources.Load("Prefabs/Windows/OpenCustomParts_Main"));
		go.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
		go.transform.localScale = Vector3.one;
		go.transform.localPosition = Vector3.zero;

		var drag = go.transform.Find("Title").GetComponent<UIDragObject>();
		drag.restrictWithinPanel = true;
		drag.contentRect = go.GetComponent<UIWidget>();
		drag.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

		PanelForOverlay.ShowShadow();

		return go.transform.GetComponent<OpenCustomParts_Main>();
	}

	public void OnHandleOkay() {
		if(Import_StudioGalleryItem.Selected == null) {
			OkayWindow.Instantiate("No selected part", "No part", true);
			return;
		}

		string name = Import_StudioGalleryItem.SelectedBucketItem.ModelFileName.ToLower();
		// The lookup uses the lowercased model file name; a name with no entry shows an error and
		// leaves the window open for another choice.
		if(!PEModelLibrary.Instance.RealtimeModelToPathDic.TryGetValue(name, out string path)) {
			OkayWindow.Instantiate("Cannot open part", "Error", true);
			return;
		}

		BLPartEditor.Instance.openModelByPath(path, null, true);
		// Destroying the window runs OnDestroy, which restores the shared bucket and search state.
		Destroy(gameObject);
	}

	void Close() {
		Destroy(gameObject);
	}

	void Start() {
		getComponents();
		initEventListener();

		if(BLPartEditor.Instance.HasNewPartsInternal) {
			BucketLibrary.Instance.CurrentBucket = BucketLibrary.Instance.OpenCustomPartsBucket;
		} else {
			BucketLibrary.Instance.CurrentBucket = BucketLibrary.Instance.CustomPartsBucket;
		}
	}

	void getComponents() {}

	void initEventListener() {
		EventDelegate.Add(transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, Close);
		EventDelegate.Add(transform.Find("Bottom").Find("Cancel").GetComponent<UIButton>().onClick, Close);
		EventDelegate.Add(transform.Find("Bottom").Find("Open").GetComponent<UIButton>().onClick, OnHandleOkay);
		// This is a static event, so OnDestroy must remove the handler, or later double-clicks
		// would still reach a destroyed window.
		Import_StudioGalleryItem.onDoubleClicked += OnHandleOkay;
	}

	void OnDestroy() {
		Import_StudioGalleryItem.onDoubleClicked -= OnHandleOkay;

		BuildingPaletteSearch.Instance.SearchKeyword = "";
		BucketLibrary.Instance.updateCachedSearchResult("");

		BucketLibrary.Instance.CurrentBucket = null;
		PanelForOverlay.HideShadow();
	}
}
