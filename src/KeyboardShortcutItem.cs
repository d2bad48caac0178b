/*
 * Builds one row of the preferences shortcut list, showing a command's name and key binding, and
 * lets the user rebind it by clicking the key area and pressing a key. Instance loads the prefab
 * and fills the labels, Start hooks click, hover and global key events unless the shortcut is
 * fixed, and OnDestroy unhooks them. The static CurrentEditingItem lets one row record at a time,
 * and switching it flips IsEditingKeys, which recolours the sprite and pauses the shortcut
 * manager. A pressed key becomes a lowercase modifier string sent to Preferences_Input, and the
 * row keeps it only if that call succeeds.
 */
using UnityEngine;
using System;
using System.ComponentModel;

public class KeyboardShortcutItem : MonoBehaviour
{
	public UILabel m_ItemNameLabel;
	public UILabel m_KeysLabel;
	public UISprite m_KeysSprite;
	public UISprite m_LockSprite;
	public Color m_DefaultSpriteColor;
	public Color m_EditingSpriteColor;
	public Color m_HoverSpriteColor;
	
	public UIEventListener m_KeysEventListener;
	
	private KeyboardShortcutItemT m_shortCutItem;
	/// <summary>
	/// The committed binding: it is passed as the old value to RemoveShortcut and UpdateShortcut,
	/// and is put back on the label whenever recording ends.
	/// </summary>
	private string m_prevKeyString;
	
	public int Y_Pos { get; set; }
	
	private static KeyboardShortcutItem m_CurrentEditingItem;
	
	/// <summary>
	/// The setter turns the old row off before turning the new one on, so the shared IgnoreEvent
	/// flag ends up true; the early return on the same value avoids toggling it needlessly.
	/// </summary>
	private static KeyboardShortcutItem CurrentEditingItem
	{
		get
		{
			return m_CurrentEditingItem;
		}
		
		set
		{
			if (m_CurrentEditingItem == value)
				return;
			
			if (m_CurrentEditingItem != null)
				m_CurrentEditingItem.IsEditingKeys = false;
			
			m_CurrentEditingItem = value;
			
			if (m_CurrentEditingItem != null)
				m_CurrentEditingItem.IsEditingKeys = true;
		}
	}
	
	public static KeyboardShortcutItem Instance(KeyboardShortcutItemT keyItem, string keyString)
	{
		KeyboardShortcutItem newObj = ((GameObject)GameObject.Instantiate(Resources.Load("Prefabs/Windows/Preferences/KeyboardShortcutItem"))).GetComponent<KeyboardShortcutItem>();
		
		// Looks up the enum field by name to read its Description attribute, falling back to the
		// plain enum name when there is none.
		var memInfo = typeof(KeyboardShortcutItemT).GetMember(keyItem.ToString());
		var atters = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
		
		string stringDesc;
		if(atters.Length > 0)
		{
			stringDesc = ((DescriptionAttribute)atters[0]).Description;
		}
		else
		{
			stringDesc = keyItem.ToString();
		}
		
		newObj.name = keyItem.ToString();
		// The attribute's Description can be null, so an empty string keeps the label valid.
		newObj.m_ItemNameLabel.text = stringDesc ?? "";
		newObj.UpdateLabelForKeyString(keyString);
		newObj.m_shortCutItem = keyItem;
		newObj.m_prevKeyString = keyString;
		
		return newObj;
	}
	
	private bool m_isEditingKeys = false;
	private bool IsEditingKeys
	{
		get
		{
			return m_isEditingKeys;
		}
		
		set
		{
			// IgnoreEvent is one flag shared by every row, so whichever row stops recording
			// re-enables the shortcuts.
			m_isEditingKeys = value;
			// The editor's shortcuts stay off while a row records a key.
			KeyboardShortCutManager.Current.IgnoreEvent = value;
			if (m_isEditingKeys)
			{
				m_KeysSprite.color = m_EditingSpriteColor;
			}
			else
			{
				m_KeysSprite.color = m_DefaultSpriteColor;
				// restore
				UpdateLabelForKeyString(m_prevKeyString);
			}
		}
	}

	/// <summary>
	/// Every non-static row subscribes to UICamera.onKey, so each receives every key press; the
	/// guard below lets only the recording row act.
	/// </summary>
	void HandleOnKey (GameObject obj, KeyCode keycode) 
	{
		if (!IsEditingKeys)
			return;
		
		// Backspace or Delete clears the binding instead of becoming one; if RemoveShortcut
		// refuses, the row stays in recording mode.
		if (keycode == KeyCode.Backspace || keycode == KeyCode.Delete )
		{
			// delete keys
			if (Preferences_Input.Current != null &&
				Preferences_Input.Current.RemoveShortcut(m_shortCutItem, m_prevKeyString))
			{
				m_prevKeyString = "";
				m_KeysLabel.color = Color.white;
				CurrentEditingItem = null;
			}	
			return;
		}
		
		// Listed keys fall through to break and are accepted; every other key returns here and
		// leaves recording active.
		switch (keycode)
		{
		case KeyCode.Exclaim:
		case KeyCode.DoubleQuote:
		case KeyCode.Hash:
		case KeyCode.Dollar:
		case KeyCode.Ampersand:
		case KeyCode.Quote:
		case KeyCode.LeftParen:
		case KeyCode.RightParen:
		case KeyCode.Asterisk:
		case KeyCode.Plus:
		case KeyCode.Alpha0:
		case KeyCode.Alpha1:
		case KeyCode.Alpha2:
		case KeyCode.Alpha3:
		case KeyCode.Alpha4:
		case KeyCode.Alpha5:
		case KeyCode.Alpha6:
		case KeyCode.Alpha7:
		case KeyCode.Alpha8:
		case KeyCode.Alpha9:
		case KeyCode.Space:
		case KeyCode.Tab:
		case KeyCode.Minus:
		case KeyCode.Period:
		case KeyCode.Slash:
		case KeyCode.Colon:
		case KeyCode.Semicolon:
		case KeyCode.Less:
		case KeyCode.Equals:
		case KeyCode.Greater:
		case KeyCode.Question:
		case KeyCode.At:
		case KeyCode.LeftBracket:
		case KeyCode.RightBracket:
		case KeyCode.Caret:
		case KeyCode.Underscore:
		case KeyCode.BackQuote:
		case KeyCode.A:
		case KeyCode.B:
		case KeyCode.C:
		case KeyCode.D:
		case KeyCode.E:
		case KeyCode.F:
		case KeyCode.G:
		case KeyCode.H:
		case KeyCode.I:
		case KeyCode.J:
		case KeyCode.K:
		case KeyCode.L:
		case KeyCode.M:
		case KeyCode.N:
		case KeyCode.O:
		case KeyCode.P:
		case KeyCode.Q:
		case KeyCode.R:
		case KeyCode.S:
		case KeyCode.T:
		case KeyCode.U:
		case KeyCode.V:
		case KeyCode.W:
		case KeyCode.X:
		case KeyCode.Y:
		case KeyCode.Z:
		case KeyCode.Escape:
		// number pad
		case KeyCode.Keypad0:
		case KeyCode.Keypad1:
		case KeyCode.Keypad2:
		case KeyCode.Keypad3:
		case KeyCode.Keypad4:
		case KeyCode.Keypad5:
		case KeyCode.Keypad6:
		case KeyCode.Keypad7:
		case KeyCode.Keypad8:
		case KeyCode.Keypad9:
		case KeyCode.KeypadPeriod:
		case KeyCode.KeypadDivide:
		case KeyCode.KeypadMultiply:
		case KeyCode.KeypadEquals:
		// Arrows
		case KeyCode.UpArrow:
		case KeyCode.DownArrow:
		case KeyCode.RightArrow:
		case KeyCode.LeftArrow:
		// special keys
		case KeyCode.PageDown:
		case KeyCode.PageUp:
			// combination keys
			break;
		//不支持以下按键
		case KeyCode.KeypadMinus:
		case KeyCode.KeypadPlus:
		case KeyCode.KeypadEnter:
		case KeyCode.Home:
		case KeyCode.End:
		case KeyCode.Insert:
		default:
			return;
		}
		
		// Escape cancels without touching the binding.
		if (keycode != KeyCode.Escape)
		{
			// check if this combination is valid for menu
			String keyStr = (KeyboardShortCutManager.IsShift ? "Shift+" : "") +
							(KeyboardShortCutManager.IsCommand ? "Cmd+" : "") +
							(KeyboardShortCutManager.IsCtrl ? "Ctrl+" : "") +
							(KeyboardShortCutManager.IsAlt ? "Alt+" : "") +
							keycode.ToString();
			
			// Modifiers are always added in the order Shift, Cmd, Ctrl, Alt, so holding Ctrl and
			// Shift with A yields "Shift+Ctrl+A", stored as "shift+ctrl+a" and shown as
			// "SHIFT+CTRL+A".
			keyStr = keyStr.ToLower();
		
			if (Preferences_Input.Current != null && 
				Preferences_Input.Current.UpdateShortcut(m_shortCutItem, m_prevKeyString, keyStr))
			{
				// Only a combination accepted by UpdateShortcut is kept; on refusal the row keeps
				// recording and the old binding stays.
				m_prevKeyString = keyStr;
				m_KeysLabel.color = Color.white;
				CurrentEditingItem = null;
			}
		} else 
		{
			// restore value
			m_KeysLabel.color = Color.white;
			// Clearing the editing row sets IsEditingKeys to false, which also puts
			// m_prevKeyString back on the label.
			CurrentEditingItem = null;
		}
	}

	/// <summary>
	/// Sets the committed binding and label directly, without asking Preferences_Input.
	/// </summary>
	public void UpdateKeyString(String newKeyString)
	{
		m_prevKeyString = newKeyString;
		UpdateLabelForKeyString(m_prevKeyString);
	}
	
	/// <summary>
	/// Upper-casing is for display only; null or empty text is shown unchanged.
	/// </summary>
	private void UpdateLabelForKeyString(String text)
	{
		if (!String.IsNullOrEmpty(text))
			text = text.ToUpper();
		
		m_KeysLabel.text = text;
	}
	
	void HandleClickKeys(GameObject obj)
	{
		CurrentEditingItem = this;
	}
	
	/// <summary>
	/// Hover colours apply only while not recording, so the editing colour is not overwritten.
	/// </summary>
	void HandleHoverKeys(GameObject obj, bool isOver)
	{
		if (!IsEditingKeys)
		{
			if (isOver)
				m_KeysSprite.color = m_HoverSpriteColor;
			else
				m_KeysSprite.color = m_DefaultSpriteColor;
		}
	}
	
	// static shortcut events need no init
	private void initEventHandler()
	{
		// Static shortcuts get no handlers, so they can never enter recording mode.
		if (! m_shortCutItem.IsStaticShortcut())
		{
			if (m_KeysEventListener != null)
			{
				m_KeysEventListener.onClick += HandleClickKeys;
				m_KeysEventListener.onHover += HandleHoverKeys;
			}
		
			UICamera.onKey += HandleOnKey;
		}
	}
	
	void Start() 
	{
		initEventHandler();
		
		if (m_shortCutItem.IsStaticShortcut())
		{
			m_LockSprite.gameObject.SetActive(true);
		}
	}
	
	void OnDestroy()
	{
		// Removes this row from the static key event so the event no longer calls a destroyed row.
		UICamera.onKey -= HandleOnKey;
		// A row closed while recording ends the recording, so the editor's shortcuts come back.
		if (m_CurrentEditingItem == this)
			CurrentEditingItem = null;
	}
}
	
public static class KeyboardShortCutExtenstions
{
	/// <summary>
	/// Returns true for the fixed shortcuts that the list shows locked; this set is the menubar set
	/// below plus Delete.
	/// </summary>
	public static bool IsStaticShortcut(this KeyboardShortcutItemT shortcut)
	{
		switch(shortcut)
		{
			case KeyboardShortcutItemT.None:
			case KeyboardShortcutItemT.New:
			case KeyboardShortcutItemT.Open:
			case KeyboardShortcutItemT.Save:
			case KeyboardShortcutItemT.SaveAs:
			case KeyboardShortcutItemT.Quit:
				// file
			case KeyboardShortcutItemT.Undo:
			case KeyboardShortcutItemT.Redo:
			case KeyboardShortcutItemT.Cut:
			case KeyboardShortcutItemT.Copy:
			case KeyboardShortcutItemT.Delete:
			case KeyboardShortcutItemT.Paste:
				// edit
			case KeyboardShortcutItemT.EnterFullScreen:
				// window
				return true;
			default:
				return false;
		}
	}
	
	/// <summary>
	/// Same members as IsStaticShortcut except Delete, which returns false here.
	/// </summary>
	public static bool IsHandledBySystemMenubar(this KeyboardShortcutItemT shortcut)
	{
		switch(shortcut)
		{
			case KeyboardShortcutItemT.None:
			//file
			case KeyboardShortcutItemT.New:
			case KeyboardShortcutItemT.Open:
			case KeyboardShortcutItemT.Save:
			case KeyboardShortcutItemT.SaveAs:
			case KeyboardShortcutItemT.Quit:
			//edit
			case KeyboardShortcutItemT.Undo:
			case KeyboardShortcutItemT.Redo:
			case KeyboardShortcutItemT.Cut:
			case KeyboardShortcutItemT.Copy:
			case KeyboardShortcutItemT.Paste:
			// window
			case KeyboardShortcutItemT.EnterFullScreen:
				return true;
			default:
				return false;
		}
	}
}
