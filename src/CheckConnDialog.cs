/*
 * Shows a yes/no prompt built from a prefab and runs the caller's callbacks from the Yes, No and
 * Close buttons, destroying itself after either answer. Instantiate turns on the overlay shadow
 * and Start registers an event filter tag. OnDestroy undoes both, so every way the dialog closes
 * restores the screen. A checkbox flips the AlwaysAskConnLoad preference in place.
 */
using System.Collections.Generic;
using UnityEngine;

public class CheckConnDialog : MonoBehaviour
{
	public delegate void VoidDelegate();

	/// <summary>
	/// The callbacks are stored before Start runs, and either may be null. Without a
	/// PanelForOverlay object the dialog stays unparented but is still reset to unit scale at the
	/// local origin.
	/// </summary>
	public static CheckConnDialog Instantiate(VoidDelegate yesCallback, VoidDelegate noCallback)
	{
		var dlg = Instantiate(Resources.Load("Prefabs/Windows/CheckConnDialog")) as GameObject;
		var res = dlg.GetComponent<CheckConnDialog>();

		res.onYes = yesCallback;
		res.onNo = noCallback;

		var panelForOverlay = GameObject.Find("PanelForOverlay");

		if (panelForOverlay != null)
		{
			dlg.transform.SetParent(panelForOverlay.transform);
		}

		dlg.transform.localScale = Vector3.one;
		dlg.transform.localPosition = Vector3.zero;

		var drag = dlg.GetComponent<UIDragObject>() as UIDragObject;
		drag.restrictWithinPanel = true;
		drag.contentRect = dlg.GetComponent<UIWidget>();
		drag.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

		PanelForOverlay.ShowShadow();

		return res;
	}

	/// <summary>
	/// Writes straight into the label through the hierarchy, so it works right after Instantiate,
	/// before Start.
	/// </summary>
	public string Text
	{
		set
		{
			transform.Find("Panel").Find("descriptionLabel").GetComponent<UILabel>().text = value;
		}
	}

	void OnClickYes()
	{
		if (onYes != null)
		{
			onYes();
		}

		Destroy(gameObject);
	}

	void OnClickNo()
	{
		if (onNo != null)
		{
			onNo();
		}

		Destroy(gameObject);
	}
	private void Start()
	{
		EventDelegate.Add(transform.Find("Panel").Find("Yes").GetComponent<UIButton>().onClick, new EventDelegate.Callback(OnClickYes));
		EventDelegate.Add(transform.Find("Panel").Find("No").GetComponent<UIButton>().onClick, new EventDelegate.Callback(OnClickNo));

		transform.Find("Panel").Find("CheckBox").Find("Value").GetComponent<UIEventListener>().onClick += delegate (GameObject obj)
		{
			Preferences.Instance.BLPartEditorConfig.AlwaysAskConnLoad = !Preferences.Instance.BLPartEditorConfig.AlwaysAskConnLoad;
			UpdateCheckBox();
		};

		// Closing from the title bar counts as No, so the no-callback still fires.
		transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += delegate (GameObject obj)
		{
			OnClickNo();
		};

		UICamera.filterEventNotifyByTag.Add("PopUpMessage");
		UpdateCheckBox();
	}

	/// <summary>
	/// The tick shows the inverse of the preference: checkbox-on when AlwaysAskConnLoad is false,
	/// checkbox-off when it is true.
	/// </summary>
	void UpdateCheckBox()
	{
		var spriteTrans = transform.Find("Panel").Find("CheckBox").Find("Value");
		if (Preferences.Instance.BLPartEditorConfig.AlwaysAskConnLoad)
		{
			spriteTrans.GetComponent<UISprite>().spriteName = "checkbox-off";
		}
		else
		{
			spriteTrans.GetComponent<UISprite>().spriteName = "checkbox-on";
		}
	}

	void OnDestroy()
	{
		UICamera.filterEventNotifyByTag.Remove("PopUpMessage");
		PanelForOverlay.HideShadow();
	}

	private VoidDelegate onYes, onNo;
}
