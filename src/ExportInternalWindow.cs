/*
 * Collects a file name, a description and four export options, then asks the part editor to export
 * the loaded model as new parts. The defaults come from the loaded model when the window is
 * created. Start caches the inputs and checkbox sprites, wires their handlers and focuses the file
 * name field. Each checkbox flips a preference directly and redraws all four sprites from the
 * preferences, so the choices live in the preferences rather than in the window. A file name that
 * clashes with an existing part only shows a warning, and export still goes ahead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ExportInternalWindow : MonoBehaviour
{
	/// <summary>
	/// With a single child, the child's model supplies the name, so a wrapper around one part
	/// exports under that part's name. The name is cut at its first dot: "brick.dat" gives "brick".
	/// A name that starts with a dot is kept whole, because the index must be above zero. The
	/// description is used unless it is empty or equals the full, unstripped file name; in that
	/// case the stripped name is used instead.
	/// </summary>
	private static void GetFileNameAndDesc(out string fileName, out string desc)
	{
		var model = BLPartEditor.Instance.LoadedModel;
		if (BLPartEditor.Instance.LoadedModel.ChildCount == 1)
		{
			model = BLPartEditor.Instance.LoadedModel.ChildAt(0).Model;
		}
		fileName = model.FileName;

		var offsetLDrawSuffix = fileName.IndexOf(".");
		if (offsetLDrawSuffix > 0)
		{
			fileName = fileName.Substring(0, offsetLDrawSuffix);
		}

		if (!string.IsNullOrEmpty(model.Description) && model.Description != model.FileName)
		{
			desc = model.Description;
		}
		else
		{
			desc = fileName;
		}
	}

	/// <summary>
	/// The default name and description are filled before Start. The shadow shown here is hidden in
	/// OnDestroy.
	/// </summary>
	public static ExportInternalWindow Instantiate()
	{
		var dlg = Instantiate(Resources.Load("Prefabs/Windows/Export/ExportInternalWindow")) as GameObject;
		var res = dlg.GetComponent<ExportInternalWindow>();

		string defaultFileName, defaultDesc;
		GetFileNameAndDesc(out defaultFileName, out defaultDesc);
		res.DefaultFileName = defaultFileName;
		res.DefaultDescription = defaultDesc;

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
	/// Sets both the placeholder and the current text, so the field opens pre-filled and shows the
	/// default again if cleared.
	/// </summary>
	public string DefaultFileName
	{
		set
		{
			transform.Find("Panel").Find("Filename").GetComponent<UIInput>().defaultText = value;
			transform.Find("Panel").Find("Filename").GetComponent<UIInput>().value = value;
		}
	}

	public string DefaultDescription
	{
		set
		{
			transform.Find("Panel").Find("Description").GetComponent<UIInput>().defaultText = value;
			transform.Find("Panel").Find("Description").GetComponent<UIInput>().value = value;
		}
	}

	/// <summary>
	/// Appends .dat when it is missing, so "brick" and "brick.dat" are checked alike. The name
	/// counts as new only if the LDraw path library does not resolve it and no file of that name
	/// exists in the parts folder of the custom parts directory.
	/// </summary>
	public static bool IsNewCustomFileName(string fileName)
	{
		if (!fileName.EndsWith(".dat"))
		{
			fileName += ".dat";
		}

		if (LDrawPathLibrary.Instance.getPartPath(fileName) != null)
		{
			return false;
		}

		var externalFilePath = StudioPathInfoManager.CustomPartsDir + "parts/" + fileName;
		if (System.IO.File.Exists(externalFilePath))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// The options come from the preferences rather than from the sprites, which UpdateCheckBoxes
	/// keeps in step with them.
	/// </summary>
	void OnClickOkay()
	{
		var selectedOnly = Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly;
		var ldraw = Preferences.Instance.BLPartEditorConfig.ExportInternalLDraw;
		var connectivity = Preferences.Instance.BLPartEditorConfig.ExportInternalConnectivity;
		var collider = Preferences.Instance.BLPartEditorConfig.ExportInternalCollider;

		BLPartEditor.Instance.ExportModelToNewParts(m_filename.value, m_description.value, "", selectedOnly, ldraw, connectivity, collider);

		Destroy(gameObject);
	}

	void UpdateCheckBoxes()
	{
		if (Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly)
		{
			m_selectedOnly.spriteName = "checkbox-on";
		}
		else
		{
			m_selectedOnly.spriteName = "checkbox-off";
		}

		if (Preferences.Instance.BLPartEditorConfig.ExportInternalLDraw)
		{
			m_ldraw.spriteName = "checkbox-on";
		}
		else
		{
			m_ldraw.spriteName = "checkbox-off";
		}

		if (Preferences.Instance.BLPartEditorConfig.ExportInternalConnectivity)
		{
			m_connectivity.spriteName = "checkbox-on";
		}
		else
		{
			m_connectivity.spriteName = "checkbox-off";
		}

		if(Preferences.Instance.BLPartEditorConfig.ExportInternalCollider)
        {
			m_collider.spriteName = "checkbox-on";
        }
		else
        {
			m_collider.spriteName = "checkbox-off";
        }
	}

	void OnDestroy()
	{
		UICamera.filterEventNotifyByTag.Remove("PopUpDialog");
		PanelForOverlay.HideShadow();
	}

	/// <summary>
	/// Focusing the field hides any earlier clash warning and brings back the normal hint.
	/// </summary>
	private void OnFileNameSelected()
	{
		m_borderFileName.color = ColorActive;

		m_filenameErrorLabel.gameObject.SetActive(false);
		m_filenameDescLabel.gameObject.SetActive(true);
	}

	/// <summary>
	/// The check runs only on leaving the field, so the warning reflects the last name entered
	/// there.
	/// </summary>
	private void OnFileNameDeselected()
	{
		if (IsNewCustomFileName(m_filename.value))
		{
			m_borderFileName.color = ColorNormal;
		}
		else
		{
			m_borderFileName.color = ColorError;
			m_filenameErrorLabel.text = m_filename.value + " is already used. (but you can still export the part)";

			m_filenameErrorLabel.gameObject.SetActive(true);
			m_filenameDescLabel.gameObject.SetActive(false);
		}
	}

	private void OnDescriptionSelected()
	{
		m_borderDescription.color = ColorActive;
	}

	private void OnDescriptionDeselected()
	{
		m_borderDescription.color = ColorNormal;
	}

	// Use this for initialization
	private void Start()
	{
		// Paired with the Remove in OnDestroy, since Okay, Cancel and Close all destroy the
		// window.
		UICamera.filterEventNotifyByTag.Add("PopUpDialog");

		var panel = transform.Find("Panel");
		m_filename = panel.Find("Filename").GetComponent<UIInput>();
		m_filename.selectAllTextOnFocus = true;
		// Focuses the name field at once. With select-all on focus, typing replaces the default.
		m_filename.isSelected = true;

		EventDelegate.Add(m_filename.onSelected, OnFileNameSelected);
		EventDelegate.Add(m_filename.onDeselected, OnFileNameDeselected);

		m_borderFileName = m_filename.transform.Find("border").GetComponent<UISprite>();
		m_filenameDescLabel = m_filename.transform.Find("description").GetComponent<UILabel>();
		m_filenameErrorLabel = m_filename.transform.Find("error").GetComponent<UILabel>();
		// Hidden until a clash is found on deselect.
		m_filenameErrorLabel.gameObject.SetActive(false);

		m_description = panel.Find("Description").GetComponent<UIInput>();
		m_description.selectAllTextOnFocus = true;

		EventDelegate.Add(m_description.onSelected, OnDescriptionSelected);
		EventDelegate.Add(m_description.onDeselected, OnDescriptionDeselected);

		m_borderDescription = m_description.transform.Find("border").GetComponent<UISprite>();

		m_selectedOnly = panel.transform.Find("SelectedOnly").Find("Value").GetComponent<UISprite>();
		m_ldraw = panel.transform.Find("LDraw").Find("Value").GetComponent<UISprite>();
		m_connectivity = panel.transform.Find("Connectivity").Find("Value").GetComponent<UISprite>();
		m_collider = panel.transform.Find("Collider").Find("Value").GetComponent<UISprite>();

		EventDelegate.Add(panel.transform.Find("Okay").GetComponent<UIButton>().onClick, OnClickOkay);
		EventDelegate.Add(panel.transform.Find("Cancel").GetComponent<UIButton>().onClick, delegate ()
		{
			Destroy(gameObject);
		});

		m_selectedOnly.transform.GetComponent<UIEventListener>().onClick += delegate (GameObject item)
		{
			Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly = !Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly;
			UpdateCheckBoxes();
		};

		m_ldraw.transform.GetComponent<UIEventListener>().onClick += delegate (GameObject item)
		{
			Preferences.Instance.BLPartEditorConfig.ExportInternalLDraw = !Preferences.Instance.BLPartEditorConfig.ExportInternalLDraw;
			UpdateCheckBoxes();
		};

		m_connectivity.transform.GetComponent<UIEventListener>().onClick += delegate (GameObject item)
		{
			Preferences.Instance.BLPartEditorConfig.ExportInternalConnectivity = !Preferences.Instance.BLPartEditorConfig.ExportInternalConnectivity;
			UpdateCheckBoxes();
		};

		m_collider.transform.GetComponent<UIEventListener>().onClick += delegate (GameObject item)
		{
			Preferences.Instance.BLPartEditorConfig.ExportInternalCollider = !Preferences.Instance.BLPartEditorConfig.ExportInternalCollider;
			UpdateCheckBoxes();
		};


		panel.transform.Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += delegate (GameObject obj)
		{
			Destroy(gameObject);
		};

		// Draws the sprites from the stored preferences once all handlers are wired.
		UpdateCheckBoxes();
	}

	private Color ColorActive = new Color(0.016f, 0.016f, 0.020f, 0.5f);
	private Color ColorNormal = new Color(0.016f, 0.016f, 0.020f, 0.5f);
	private Color ColorError = new Color(0.953f, 0.359f, 0.25f, 0.5f);

	private UIInput m_filename, m_description;
	private UISprite m_selectedOnly, m_ldraw, m_connectivity, m_collider, m_borderFileName, m_borderDescription;
	private UILabel m_filenameDescLabel, m_filenameErrorLabel;
}
