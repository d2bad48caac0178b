using System.Collections.Generic;
using UnityEngine;

namespace PartEditor.Player
{
	/// <summary>
	/// The player's own input word "menu TEXT": a menu item chosen by its text, as a user finds it.
	/// The menu bar's menus are opened in turn, from the left, until one holds the item (in its list
	/// or in a sub-list, which is then opened), and the item is clicked there; a disabled item takes
	/// no click, and its menu is closed again. An item that no menu bar menu holds (a button's, or
	/// an item of the viewport's drop-down or right-click menu) is handed to the menu bar's own
	/// selection handler, as the kit's popup list hands over a clicked item.
	/// </summary>
	public static class MenuCommand
	{
		public const string Word = "menu";

		public static void Register()
		{
			PlayerLoop.Commands[Word] = Choose;
		}

		public static void Choose(string text)
		{
			MenubarForWindow menuBar = MenubarForWindow.Current;
			if (menuBar == null)
			{
				Debug.LogError("No menu bar to choose \"" + text + "\" from.");
				return;
			}
			Transform bar = menuBar.transform;
			for (int i = 0; i < bar.childCount; i++)
			{
				GameObject title = bar.GetChild(i).gameObject;
				SBPopupListRoot root;
				if (!title.TryGetComponent(out root))
				{
					continue;
				}
				GameObject list = Open(title);
				if (list == null)
				{
					continue;
				}
				bool held = ClickIn(list, text);
				if (list != null)
				{
					Click(title);
				}
				if (held)
				{
					return;
				}
			}
			HandOver(menuBar, text);
		}

		// Clicks the item with the text in the list, or opens the sub-list that holds it and clicks it
		// there; true when the list holds it, also when it is disabled.
		static bool ClickIn(GameObject list, string text)
		{
			SBMenuItem[] items = list.GetComponentsInChildren<SBMenuItem>();
			foreach (SBMenuItem item in items)
			{
				if (item.OriginalText == text)
				{
					Click(item.gameObject);
					return true;
				}
			}
			foreach (SBMenuItem item in items)
			{
				if (Holds(item, text))
				{
					// A disabled entry opens nothing.
					GameObject subList = Open(item.gameObject);
					if (subList != null)
					{
						ClickIn(subList, text);
					}
					return true;
				}
			}
			return false;
		}

		// Whether the entry's sub-list holds the text: an item it builds from its sub-items, or one
		// its list prefab names.
		static bool Holds(SBMenuItem item, string text)
		{
			foreach (SBMenuItemInfo info in item.subItems)
			{
				if (!info.IsSeparator && info.Text == text)
				{
					return true;
				}
			}
			return item.subPopUpListPreFabName != "" && Names(((GameObject)Resources.Load(item.subPopUpListPreFabName)).transform, text);
		}

		static bool Names(Transform t, string text)
		{
			SBMenuItem item;
			if (t.name == text && t.TryGetComponent(out item))
			{
				return true;
			}
			for (int i = 0; i < t.childCount; i++)
			{
				if (Names(t.GetChild(i), text))
				{
					return true;
				}
			}
			return false;
		}

		// Clicks the title or entry and returns the list it opened on the overlay, if any.
		static GameObject Open(GameObject opener)
		{
			Transform overlay = GameObject.Find("PanelForOverlay").transform;
			List<Transform> before = new List<Transform>();
			for (int i = 0; i < overlay.childCount; i++)
			{
				before.Add(overlay.GetChild(i));
			}
			Click(opener);
			for (int i = 0; i < overlay.childCount; i++)
			{
				Transform child = overlay.GetChild(i);
				SBPopUpList list;
				if (!before.Contains(child) && child.TryGetComponent(out list))
				{
					return child.gameObject;
				}
			}
			return null;
		}

		// The player's own click on the object, by its path.
		static void Click(GameObject go)
		{
			string path = go.name;
			for (Transform parent = go.transform.parent; parent != null; parent = parent.parent)
			{
				path = parent.name + "/" + path;
			}
			PlayerLoop.Commands["click"](path);
		}

		/// <summary>
		/// Hands an item whose OriginalText is the text to the menu bar's OnMenuItemSelected, then runs
		/// the frame and one more, as the loop's own words do.
		/// </summary>
		static void HandOver(MenubarForWindow menuBar, string text)
		{
			// The item exists for this choice only; inactive, it gets no lifecycle of its own.
			GameObject itemObject = new GameObject(text);
			itemObject.SetActive(false);
			SBMenuItem item = itemObject.AddComponent<SBMenuItem>();
			item.OriginalText = text;
			menuBar.SendMessage("OnMenuItemSelected", item);
			Object.Destroy(itemObject);
			PlayerLoop.Frame();
			PlayerLoop.Frame();
		}
	}
}
