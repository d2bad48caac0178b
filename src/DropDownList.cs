/*
 * Drop-down component that listens to the SBPopupListRoot on the same object. It copies a chosen
 * item's sprite and text onto its target sprite and label, and passes selection and cancel on to
 * its own delegates.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

[AddComponentMenu("SB/Drop Down List")]
public class DropDownList : MonoBehaviour {
	public delegate void SBMenuItemDelegate(SBMenuItem item);
	public delegate void VoidDelegate();
	
	SBPopupListRoot popUpListRoot;
	public VoidDelegate onCancel;
	public SBMenuItemDelegate onItemSelect;
	
	public UISprite targetSprite;
	public UILabel targetLabel;
	public bool updateSprite=true;
	
	public void SetSpriteByName(string spriteName)
	{
		if(targetSprite != null && updateSprite){
			targetSprite.spriteName = spriteName;
		}
	}
	
	public void SetText(string text)
	{
		if(targetLabel != null)
		{
			targetLabel.text = text;
		}
	}
	
	void Start () {
		popUpListRoot = GetComponent<SBPopupListRoot>();
		popUpListRoot.onSelectMenuItem += OnSelected;
		popUpListRoot.onCancel += OnCancel;
	}
	
	void OnCancel()
	{
		if(onCancel != null)
		{
			onCancel();
		}
	}
	
	void OnSelected(SBMenuItem item)
	{
		// Items that open a dialog leave the shown sprite and text unchanged and do not reach
		// onItemSelect.
		if(item.isOpenDialog)
		{
			return;
		}
		
		SetSpriteByName(item.SpriteName);
		SetText(item.OriginalText);
		if(onItemSelect != null)
		{
			onItemSelect(item);
		}
	}
}
