// Stand-in for the NGUI widget kit's UIInput; plain: the value shows on its label (the default text when empty), changes and submits run their delegates, focus follows UICamera.selectedObject.
using System.Collections.Generic;
using UnityEngine;

public class UIInput : MonoBehaviour
{
	public UILabel label;
	public bool selectAllTextOnFocus = true;

	public List<EventDelegate> onSubmit = new List<EventDelegate>();
	public List<EventDelegate> onChange = new List<EventDelegate>();
	// The project's own additions to the kit's input: run when it takes and loses the focus.
	public List<EventDelegate> onSelected = new List<EventDelegate>();
	public List<EventDelegate> onDeselected = new List<EventDelegate>();

	string mValue = "";
	string mDefaultText = "";

	public string defaultText
	{
		get { return mDefaultText; }
		set
		{
			mDefaultText = value ?? "";
			UpdateLabel();
		}
	}

	public string value
	{
		get { return mValue; }
		set { Set(value, true); }
	}

	public bool isSelected
	{
		get { return UICamera.selectedObject != null && UICamera.selectedObject == gameObject; }
		set
		{
			if (value)
				UICamera.selectedObject = gameObject;
			else if (isSelected)
				UICamera.selectedObject = null;
		}
	}

	public void Set(string value, bool notify)
	{
		value = value ?? "";
		if (mValue == value)
			return;
		mValue = value;
		UpdateLabel();
		if (notify)
			EventDelegate.Execute(onChange);
	}

	public void RemoveFocus()
	{
		isSelected = false;
	}

	public void Submit()
	{
		EventDelegate.Execute(onSubmit);
	}

	void UpdateLabel()
	{
		if (label != null)
			label.text = string.IsNullOrEmpty(mValue) ? mDefaultText : mValue;
	}

	void OnSelect(bool selected)
	{
		EventDelegate.Execute(selected ? onSelected : onDeselected);
	}

	// Enter submits the focused input.
	void OnKey(KeyCode key)
	{
		if (key == KeyCode.Return || key == KeyCode.KeypadEnter)
			Submit();
	}
}
