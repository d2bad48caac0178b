/*
 * Keyboard shortcut page of the preferences window. It copies the manager's key-to-command mapping
 * into local working maps, builds one collapsible family section per command family, and lets rows
 * rebind keys. The edited mapping reaches the manager only when the preferences window's onOkay
 * fires. Two local maps are kept in step, key to command and command to key. A set of touched
 * commands gates the apply step. When a key is taken from another command, a warning with a
 * clickable area scrolls to that command's row. Start must call initializeData before
 * generateContents, which reads the command-to-key map.
 */
using System.Collections.Generic;
using UnityEngine;

public class Preferences_Input : MonoBehaviour {
	public static Preferences_Input Current;

	public Transform m_flowlayoutTr;
	public UIScrollView m_ScrollView;
	public UILabel m_warningLabel;
	public UILabel m_messageLabel;
	public SBButton m_setToDefaultButton;
	public UISprite m_clickableAreaSpriteOnWarningMsg;
	public UIEventListener m_clickableAreaEventListenerOnWarningMsg;

	/// <summary>
	/// Family name to its commands, taken by reference from the manager; sections are built in this
	/// dictionary's enumeration order.
	/// </summary>
	Dictionary<string, List<KeyboardShortcutItemT>> m_cachedShortCutFamilyNametoShortcutItemListDic;

	/// <summary> shiftkey - A</summary>
	Dictionary<string, KeyboardShortcutItemT> m_keyStringToShortcutItemDic;

	/// <summary>
	/// Command named in the latest warning; HandleClickOverwritedCommand scrolls to its row.
	/// </summary>
	KeyboardShortcutItemT m_lastlyOverwritedCommand;

	/// <summary>
	/// Command to its row widget, filled in generateContents; each command may appear in only one
	/// family, because Add throws on a repeated key.
	/// </summary>
	Dictionary<KeyboardShortcutItemT, KeyboardShortcutItem> m_shortcutItemTypeToItem = new Dictionary<KeyboardShortcutItemT, KeyboardShortcutItem>();
	HashSet<KeyboardShortcutItemT> m_updatedShortcutItemTSet = new HashSet<KeyboardShortcutItemT>();
	Dictionary<KeyboardShortcutItemT, string> m_shortcutItemToKeyStringDic = new Dictionary<KeyboardShortcutItemT, string>();

	List<KeyboardShortCutFamilyItem> m_FamiltyItemList = new List<KeyboardShortCutFamilyItem>();
	Dictionary<KeyboardShortCutFamilyItem, List<KeyboardShortcutItem>> m_familyItemToShortItemListDic = new Dictionary<KeyboardShortCutFamilyItem, List<KeyboardShortcutItem>>();

	/// <summary>input이 유효한지 체크 </summary>
	/// <param name="newKeyString">Shift-H</param>
	public bool CheckIsValid(KeyboardShortcutItemT item, string newKeyString) {
		// A key is valid when it is unbound or already bound to the same item; for example,
		// Shift-H bound to another command returns false.
		if(m_keyStringToShortcutItemDic.TryGetValue(newKeyString, out KeyboardShortcutItemT command)) {
			if(command != item) {
				return false;
			}
		}

		return true;
	}

	public bool RemoveShortcut(KeyboardShortcutItemT item, string prevKeyString) {
		// An empty previous key means nothing is bound, so this is a no-op success and nothing is
		// marked as changed.
		if(string.IsNullOrEmpty(prevKeyString)) {
			return true;
		}

		m_messageLabel.gameObject.SetActive(false);
		m_warningLabel.gameObject.SetActive(false);

		m_keyStringToShortcutItemDic.Remove(prevKeyString);

		m_shortcutItemToKeyStringDic[item] = "";
		m_shortcutItemTypeToItem[item].UpdateKeyString("");
		m_updatedShortcutItemTSet.Add(item);

		if(PreferencesWindow.Current != null) {
			PreferencesWindow.Current.IsChanged = true;
		}

		return true;
	}

	public bool UpdateShortcut(KeyboardShortcutItemT item, string prevKeyString, string newKeyString) {
		// prevKeyString must not be null, since Equals is called on it; an unchanged key returns
		// early without marking anything.
		if(prevKeyString.Equals(newKeyString)) {
			return true;
		}

		m_messageLabel.gameObject.SetActive(false);

		var anotherCommand = KeyboardShortcutItemT.None;
		if(m_keyStringToShortcutItemDic.ContainsKey(newKeyString)) {
			anotherCommand = m_keyStringToShortcutItemDic[newKeyString];
		}

		// A key held by a static shortcut cannot be taken: a warning is shown without its
		// clickable area, and both maps stay untouched.
		if(anotherCommand.IsStaticShortcut() && anotherCommand != KeyboardShortcutItemT.None) {
			m_warningLabel.gameObject.SetActive(true);
			m_warningLabel.text = "The shortcut is in use by " + anotherCommand.ToString() + ". Please try other key.";
			m_warningLabel.UpdateNGUIText();
			m_clickableAreaSpriteOnWarningMsg.gameObject.SetActive(false);
			
			m_lastlyOverwritedCommand = anotherCommand;
			
			return false;
		}

		if(!string.IsNullOrEmpty(prevKeyString)) {
			m_keyStringToShortcutItemDic.Remove(prevKeyString);
		}
		// A non-static owner loses the key. For example, if Ctrl-S moves from A to B, the result
		// is Ctrl-S to B, A to empty and B to Ctrl-S, and both commands are marked.
		if(anotherCommand != KeyboardShortcutItemT.None) {
			anotherCommand = m_keyStringToShortcutItemDic[newKeyString];
			m_shortcutItemToKeyStringDic[anotherCommand] = "";
			m_updatedShortcutItemTSet.Add(anotherCommand);
		}

		m_keyStringToShortcutItemDic[newKeyString] = item;

		m_shortcutItemToKeyStringDic[item] = newKeyString;
		m_updatedShortcutItemTSet.Add(item);

		HandleShortcutOverwrited(item, newKeyString, anotherCommand);

		if(PreferencesWindow.Current != null) {
			PreferencesWindow.Current.IsChanged = true;
		}

		return true;
	}

	void initializeData() {
		m_cachedShortCutFamilyNametoShortcutItemListDic = KeyboardShortCutManager.Current.FamilyNameToCustomShortcutItemListDic;

		m_keyStringToShortcutItemDic = new Dictionary<string, KeyboardShortcutItemT>();
		foreach(var pair in KeyboardShortCutManager.Current.KeyStringToShortcutItemDic) {
			m_keyStringToShortcutItemDic.Add(pair.Key, pair.Value);
		}

		m_shortcutItemToKeyStringDic = new Dictionary<KeyboardShortcutItemT, string>();
		// When several keys map to one command, the first key enumerated wins in the reverse map.
		foreach(var pair in m_keyStringToShortcutItemDic) {
			if(!m_shortcutItemToKeyStringDic.ContainsKey(pair.Value)) {
				m_shortcutItemToKeyStringDic[pair.Value] = pair.Key;
			}
		}
	}

	void generateContents() {
		NGUITools.DestroyChildren(m_flowlayoutTr);
		m_FamiltyItemList.Clear();
		m_familyItemToShortItemListDic.Clear();

		var header = Instantiate(Resources.Load("Prefabs/Windows/Preferences/KeyboardShortcutHeaderItem") as GameObject);
		header.transform.SetParent(m_flowlayoutTr);
		header.transform.localScale = Vector3.one;

		int cachedTotalHeight = 0;

		foreach(var pair in m_cachedShortCutFamilyNametoShortcutItemListDic) {
			cachedTotalHeight = 0;

			KeyboardShortCutFamilyItem familyItem = KeyboardShortCutFamilyItem.Instance(pair.Key);
			familyItem.transform.SetParent(m_flowlayoutTr);
			familyItem.transform.localScale = Vector3.one;

			var collapsableWidget = familyItem.GetComponent<CollapsableWidget>();
			collapsableWidget.onFinishTween += HandleChildCollapsableWidgetTween;

			// Row offsets include the family header. With a 40 header and 30 rows, rows get Y_Pos
			// 40 and 70, and TotalHeight becomes 100.
			cachedTotalHeight += familyItem.GetComponent<UIWidget>().height;

			var itemList = new List<KeyboardShortcutItem>();
			m_familyItemToShortItemListDic.Add(familyItem, itemList);

			foreach(var itemT in pair.Value) {
				KeyboardShortcutItem itemT2 = familyItem.AddItem(
					keyItem: itemT,
					key: m_shortcutItemToKeyStringDic.ContainsKey(itemT) ? m_shortcutItemToKeyStringDic[itemT] : "");

				m_shortcutItemTypeToItem.Add(itemT, itemT2);
				itemList.Add(itemT2);
				itemT2.Y_Pos = cachedTotalHeight;

				cachedTotalHeight += itemT2.GetComponent<UIWidget>().height;
			}

			collapsableWidget.updateOriginalHeight();
			familyItem.TotalHeight = cachedTotalHeight;

			m_FamiltyItemList.Add(familyItem);
		}

		HandleChildCollapsableWidgetTween(false);
		m_ScrollView.ResetPosition();
	}

	void HandleChildCollapsableWidgetTween(bool isCollapsed) {
		m_flowlayoutTr.GetComponent<UIFlow>().Reposition();
		m_ScrollView.InvalidateBounds();
		m_ScrollView.UpdateScrollbars();
	}

	void HandleShortcutOverwrited(KeyboardShortcutItemT command, string shortcut, KeyboardShortcutItemT oldCommand) {
		if(oldCommand != KeyboardShortcutItemT.None) {
			m_shortcutItemTypeToItem[oldCommand].UpdateKeyString("");

			m_warningLabel.gameObject.SetActive(true);
			m_warningLabel.text = "The shortcut was in use by " + oldCommand.ToString() + " and is now assigned to " + command.ToString();
			m_warningLabel.UpdateNGUIText();

			// The clickable area spans the printed width of the old command's name, measured with
			// the text settings that UpdateNGUIText just loaded from the label.
			m_clickableAreaSpriteOnWarningMsg.rightAnchor.absolute = m_clickableAreaSpriteOnWarningMsg.leftAnchor.absolute + (int)NGUIText.CalculatePrintedSize(oldCommand.ToString()).x;
			m_lastlyOverwritedCommand = oldCommand;
			m_clickableAreaSpriteOnWarningMsg.gameObject.SetActive(true);
			return;
		}

		m_warningLabel.gameObject.SetActive(false);
	}

	void HandleApplyChanges() {
		// Only runs if something was touched; it then passes the whole working key map, not just
		// the changes.
		if(m_updatedShortcutItemTSet.Count == 0) {
			return;
		}

		KeyboardShortCutManager.Current.UpdateShortcut(m_keyStringToShortcutItemDic);
	}

	void HandleClickOverwritedCommand(GameObject obj) {
		// Starts at a fixed offset and adds each preceding family's height, the header only if
		// collapsed or TotalHeight if expanded, then the target row's Y_Pos.
		int yPos = 32;
		
		for(int i = 0; i < m_FamiltyItemList.Count; i++) {
			var familyItem = m_FamiltyItemList[i];
			var familyItemCollapse = familyItem.GetComponent<CollapsableWidget>();

			if(m_familyItemToShortItemListDic[familyItem].Contains(m_shortcutItemTypeToItem[m_lastlyOverwritedCommand])) {
				yPos += m_shortcutItemTypeToItem[m_lastlyOverwritedCommand].Y_Pos;

				if(familyItemCollapse.isCollapsed) {
					familyItemCollapse.expand();
					HandleChildCollapsableWidgetTween(false);
				}
				break;
			}

			if(familyItemCollapse.isCollapsed) {
				yPos += familyItem.GetComponent<UIWidget>().height;
			} else {
				yPos += familyItem.TotalHeight;
			}
		}
		
		// Converts to a scrollbar fraction over the scrollable range; for example, yPos 500 with
		// flow height 1200 and panel height 400 gives 0.625.
		m_ScrollView.verticalScrollBar.Set(yPos * 1f / (m_flowlayoutTr.GetComponent<UIFlow>().height - m_ScrollView.GetComponent<UIPanel>().height), true);
	}

	void initEventListener() {
		// Resetting to defaults rebuilds both maps from the manager's defaults, refreshes every
		// row, and marks all commands so that applying pushes the defaults.
		EventDelegate.Add(m_setToDefaultButton.onClick, () => {
			m_keyStringToShortcutItemDic = new Dictionary<string, KeyboardShortcutItemT>();
			m_shortcutItemToKeyStringDic = new Dictionary<KeyboardShortcutItemT, string>();

			m_messageLabel.gameObject.SetActive(true);
			m_warningLabel.gameObject.SetActive(false);

			foreach(var pair in KeyboardShortCutManager.Current.DefaultKeyStringToShortcutItemDic) {
				m_keyStringToShortcutItemDic[pair.Key] = pair.Value;
				m_shortcutItemToKeyStringDic[pair.Value] = pair.Key;
			}

			foreach(var item in m_shortcutItemTypeToItem.Keys) {
				if(m_shortcutItemToKeyStringDic.ContainsKey(item)) {
					m_shortcutItemTypeToItem[item].UpdateKeyString(m_shortcutItemToKeyStringDic[item]);
				} else {
					m_shortcutItemTypeToItem[item].UpdateKeyString("");
				}
				m_updatedShortcutItemTSet.Add(item);
			}

			if(PreferencesWindow.Current != null) {
				PreferencesWindow.Current.IsChanged = true;
			}
		});

		m_clickableAreaEventListenerOnWarningMsg.onClick += HandleClickOverwritedCommand;
		m_clickableAreaEventListenerOnWarningMsg.onHover += delegate(GameObject obj, bool isOver) {
			if(isOver) {
				if(MouseCursorManager.Current != null) {
					MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Link);
				}
			} else {
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Normal);
			}
		};

		// Subscribes to a static delegate; OnDestroy removes it so a closed page is not applied.
		PreferencesWindow.onOkay += HandleApplyChanges;
	}

	void Start() {
		initializeData();
		generateContents();
		initEventListener();

		Current = this;
		m_messageLabel.gameObject.SetActive(false);
	}

	void OnDestroy() {
		Current = null;

		PreferencesWindow.onOkay -= HandleApplyChanges;
	}
}
