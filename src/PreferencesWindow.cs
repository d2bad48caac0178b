/*
 * Preferences dialog shell that reports confirm or cancel to its pages through the static onOkay
 * and onCancel delegates. Pages set IsChanged when they edit something. Closing with no changes
 * just destroys the window; otherwise a save prompt asks, then calls onOkay or onCancel before
 * destroying. Current exposes the open instance from Start until OnDestroy, so pages can flag
 * changes on it.
 */
using UnityEngine;

public class PreferencesWindow : MonoBehaviour {
	public delegate void VoidDelegate();
	public static VoidDelegate onOkay;
	public static VoidDelegate onCancel;

	public static PreferencesWindow Current;

	public bool IsChanged { get; set; }

	public static PreferencesWindow Instantiate() {
		var go = (GameObject)Instantiate(Resources.Load("Prefabs/Windows/Preferences/PreferencesWindow"));
		go.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
		go.transform.localScale = Vector3.one;
		go.transform.localPosition = Vector3.zero;

		var drag = go.transform.Find("Title").GetComponent<UIDragObject>();
		drag.restrictWithinPanel = true;
		drag.contentRect = go.GetComponent<UIWidget>();
		drag.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

		PanelForOverlay.ShowShadow();
		return go.GetComponent<PreferencesWindow>();
	}

	/// <summary>
	/// The Okay button always invokes onOkay, whether or not IsChanged is set.
	/// </summary>
	public void OnHandleOkay() {
		if(onOkay != null) {
			onOkay();
		}

		Destroy(gameObject);
	}

	public void OnHandleClose() {
		if(!IsChanged) {
			Destroy(gameObject);
			return;
		}

		SaveNoCancelMessageDialog dialog = SaveNoCancelMessageDialog.Instantiate();
		dialog.Text = "Do you want to save any changes?";

		// The window is destroyed only inside this callback, after the user answers, so it stays
		// open while the prompt is shown.
		dialog.onSubmit += delegate(bool isSave) {
			if(isSave) {
				if(onOkay != null) {
					onOkay();
				}
			} else {
				if(onCancel != null) {
					onCancel();
				}
			}

			Destroy(gameObject);
			return;
		};
	}

	void initEventListener() {
		EventDelegate.Add(transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, OnHandleClose);
		EventDelegate.Add(transform.Find("Contents").Find("Okay").GetComponent<UIButton>().onClick, OnHandleOkay);
	}

	void Start() {
		initEventListener();
		// Current is assigned in Start, so it stays null until the window's first frame after
		// Instantiate.
		Current = this;
	}

	void OnDestroy() {
		IsChanged = false;
		Current = null;

		PanelForOverlay.HideShadow();
	}
}
