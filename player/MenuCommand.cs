using UnityEngine;

namespace PartEditor.Player
{
	/// <summary>
	/// The player's own input word "menu TEXT": a menu item chosen by its text. The scene that lists the
	/// items is not written, so the item is handed to the menu bar's own selection handler, as the kit's
	/// popup list hands over a clicked item.
	/// </summary>
	public static class MenuCommand
	{
		public const string Word = "menu";

		public static void Register()
		{
			PlayerLoop.Commands[Word] = Choose;
		}

		/// <summary>
		/// Hands an item whose OriginalText is the text to the menu bar's OnMenuItemSelected, then runs
		/// the frame and one more, as the loop's own words do.
		/// </summary>
		public static void Choose(string text)
		{
			MenubarForWindow menuBar = MenubarForWindow.Current;
			if (menuBar == null)
			{
				Debug.LogError("No menu bar to choose \"" + text + "\" from.");
				return;
			}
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
