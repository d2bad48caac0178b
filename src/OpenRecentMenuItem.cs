/*
 * Fills a menu component's sub items with the recently opened model paths, followed by a separator
 * and a clear entry, and then handles clicks on them. Start reads the shared recent list from
 * Preferences once, builds the items, calls init and subscribes OnClickSubItem. A click either
 * empties that same list or opens the stored path after the save check.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class OpenRecentMenuItem : MonoBehaviour {

	// Down below are Unity functions
	//========================================================================
	
	// Use this for initialization
	void Start () {
        SBMenuItem_Style6 menu =  (SBMenuItem_Style6)GetComponent<SBMenuItem_Style6>();
        SBMenuItemInfo info;
        RecentlyOpenedModels recentModels = Preferences.Instance.RecentlyOpenedModels;
        // Walks the list from the highest index down, so the entry at Count-1 becomes the first
        // sub item.
        for (int i = recentModels.Count-1; i >= 0; --i)
        {
            string path = recentModels.GetPath(i);
            string label;
            // The label is the text after the last separator: with '/' as the separator, a/b/c.ldr
            // gives c.ldr. A path with no separator is shown whole.
            if (path.Contains(Path.DirectorySeparatorChar.ToString()))
            {
                label = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }
            else
            {
                label = path;
            }
            info = new SBMenuItemInfo(label);
            // The full path is kept in Value, because the label alone can't reopen the file.
            info.Value = path;
            menu.subItems.Add(info);
        }
        if(recentModels.Count != 0)
        {
            info = new SBMenuItemInfo("", true);
            menu.subItems.Add(info);

            info = new SBMenuItemInfo("Clear Recent List");
            menu.subItems.Add(info);
        }
        else
        {
            // With no recent entries, the clear item is still added without a separator, and it is
            // built with the four-argument constructor instead of the label-only one.
            info = new SBMenuItemInfo("Clear Recent List", false, false, true);
            menu.subItems.Add(info);
        }
        menu.init();
        menu.onClickItem += OnClickSubItem;
	}

    private void OnClickSubItem(SBMenuItem item)
    {
        // Clicks on items that have children are ignored.
        if (item.HasChild)
        {
            return;
        }

        RecentlyOpenedModels recentModels = Preferences.Instance.RecentlyOpenedModels;
        // The clear entry is recognised by its text, which must match the label built in Start.
        if (item.OriginalText == "Clear Recent List")
        {
            recentModels.Clear();
        }
        else
        {
            // Opening is passed to CheckSave as a callback and uses the path held in the item's
            // mValue.
            MenuHandler.Current.CheckSave(() => BLPartEditor.Instance.openModelByPath(item.mValue));
        }


    }
}
