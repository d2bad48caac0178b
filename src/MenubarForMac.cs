/*
 * Links a native macOS menu, reached through the MenuBar plugin, to the editor. On the macOS
 * player, Start sets up the native menu, fills the recent-files submenu and subscribes to editor
 * events. Each frame, Update drains the plugin's command queue into the shared menu handler and
 * refreshes the general items. Selection, model-open and part add or remove events only raise a
 * flag, so group, outline and export items are recomputed at most once per frame. Native items are
 * addressed by their visible text.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using Zalvevio.Library.Commands;
using Zalvevio.Library.Psi;

public class MenubarForMac : MonoBehaviour
{
    /// <summary>
    /// Raised by editor event handlers and cleared in Update, so many events in one frame cause a
    /// single refresh.
    /// </summary>
    bool isNeedToUpdateMenuBySeletionState;

    [DllImport("MenuBar")]
    private static extern void initMenuBar();

    [DllImport("MenuBar")]
    private static extern int getCommandSize();

    [DllImport("MenuBar")]
    private static extern IntPtr getCommand();

    [DllImport("MenuBar")]
    private static extern void removeCommand();

    [DllImport("MenuBar")]
    private static extern bool isInitialized();

    [DllImport("MenuBar")]
    private static extern void enable(string target);

    [DllImport("MenuBar")]
    private static extern void enableAction(string target);

    [DllImport("MenuBar")]
    private static extern void disable(string target);

    [DllImport("MenuBar")]
    private static extern void disableAction(string target);

    [DllImport("MenuBar")]
    private static extern void setCheck(string target, bool state);

    [DllImport("MenuBar")]
    private static extern void setName(string target, string newName);

    [DllImport("MenuBar")]
    private static extern void addMenuItem(string target, string newMenuItemName, bool isRegisterToMap);

    [DllImport("MenuBar")]
    private static extern void addSeparator(string target);

    [DllImport("MenuBar")]
    private static extern void clearSubMenu(string target);

    [DllImport("MenuBar")]
    private static extern void setVersion(string target);


    void ChangeFullScreenLabel(bool isFullScreen)
    {
        // Both calls address the item by its original label. Only the shown text toggles between
        // entering and exiting full screen.
        const string originalLabel = "Enter Full Screen";
        string fullName = originalLabel;
        string shortName = "Exit Full Screen";

        if (isFullScreen)
            setName(originalLabel, shortName);
        else
            setName(originalLabel, fullName);
    }

	void Update ()
    {
        // Native calls happen only in a macOS player build; the editor and other platforms skip
        // them all.
        if (Application.isEditor)
            return;
        if (Application.platform != RuntimePlatform.OSXPlayer)
            return;

		// Each pass reads the head command, removes it and then handles it. The size is queried
		// again each pass until the queue is empty.
		for(int i = getCommandSize(); i > 0; i = getCommandSize())
        {
            string command = Marshal.PtrToStringAnsi(getCommand());
            removeCommand();
            handleCommand(command);
        }

        if (isNeedToUpdateMenuBySeletionState)
        {
            isNeedToUpdateMenuBySeletionState = false;
            updateMenuItemBySelectionState();
            UpdateExportMenu();
        }

        // General items are polled every frame: clipboard, selection count, ground visibility,
        // unsaved changes, viewport count and full screen.
        updateMenuItemGeneral();
    }

    /// <summary>
    /// Export As is enabled when any descendant has connectivity or a face mesh. Export as Conn
    /// follows connectivity alone, and the three mesh exports follow face mesh. With no loaded
    /// model every export item is disabled. Example: connectivity without a face mesh enables
    /// Export As and Export as Conn and disables the other three.
    /// </summary>
    void UpdateExportMenu()
    {
        bool isNeedToDisableConnExport = false;
        bool isNeedToDisableFaceMeshExport = false;

        if (BLPartEditor.Instance.LoadedModel != null)
        {
            isNeedToDisableConnExport = BLPartEditor.Instance.LoadedModel.HasConnIncludingDescendent;
            isNeedToDisableFaceMeshExport = BLPartEditor.Instance.LoadedModel.HasFaceMeshIncludingDescendent;
        }

        bool isNeedToExportMenu = isNeedToDisableConnExport || isNeedToDisableFaceMeshExport;

        if (isNeedToExportMenu == false)
            disable("Export As");
        else
            enable("Export As");

        if (isNeedToDisableConnExport)
            enable("Export as Conn");
        else
            disable("Export as Conn");

        if (isNeedToDisableFaceMeshExport)
        {
            enable("Export as LDraw");
            enable("Export as Obj");
            enable("Export to Studio");
        }
        else
        {
            disable("Export as LDraw");
            disable("Export as Obj");
            disable("Export to Studio");
        }
    }

    void handleCommand(string command)
    {
        if (command == null)
            return;
        // While any popup dialog tag is registered, for example by AboutDialog, native commands
        // are dropped rather than deferred.
        if (UICamera.filterEventNotifyByTag.Count > 0)
            return;

        // A command needs exactly three colon-separated fields with "Select" first. The second
        // field is the menu path, one level per line, so a path containing a colon gives more
        // fields and is ignored.
        string[] args = command.Split(':');
        if (args.Length != 3)
            return;
        if (args[0].Equals("Select") == false)
            return;

        string[] selectionList = args[1].Split('\n');
        // When the second-to-last level is Open Recent, the last level is either the clear entry
        // or a file path added by updateOpenRecentMenu. Example: levels "…\nOpen
        // Recent\n/models/a" open /models/a.
        if (selectionList.Length > 1 && selectionList[selectionList.Length - 2].Equals("Open Recent"))
        {
            RecentlyOpenedModels recentlyOpenedModels = Preferences.Instance.RecentlyOpenedModels;
            string selection = selectionList[selectionList.Length - 1];
            if (selection.Equals("Clear Recent List"))
            {
                recentlyOpenedModels.Clear();
                return;
            }
            else
            {
                // The open runs only through the CheckSave callback, so the handler deals with the
                // current file first.
                MenuHandler.Current.CheckSave(delegate()
                {
                    BLPartEditor.Instance.openModelByPath(selection);
                });
                return;
            }
        }

        // Only the last level is passed on, so items are matched by their own name whatever
        // submenu they sit in.
        string itemName = selectionList[selectionList.Length - 1];

        if (MenuHandler.Current != null)
        {
            MenuHandler.Current.handleMenuSelection(itemName, null, true);
        }
    }

    /// <summary>
    /// Rebuilds the submenu from scratch. The paths come first, then a separator only if there is
    /// at least one path, then the clear entry. The clear entry is disabled when the list is empty.
    /// </summary>
    void updateOpenRecentMenu()
    {
        clearSubMenu("Open Recent");

        // Counts down, so the entry at index Count-1 is listed first.
        for (int i = Preferences.Instance.RecentlyOpenedModels.Count - 1; i >= 0; --i)
        {
            string openedPath = Preferences.Instance.RecentlyOpenedModels.GetPath(i);
            addMenuItem("Open Recent", openedPath, false);
        }

        if (Preferences.Instance.RecentlyOpenedModels.Count != 0)
            addSeparator("Open Recent");

        addMenuItem("Open Recent", "Clear Recent List", true);

        if (Preferences.Instance.RecentlyOpenedModels.Count == 0)
            disable("Clear Recent List");
    }

    void updateMenuItemByUndoRedo()
    {
        if (UndoRedoManager.Instance.IsEmpty_Redo)
            disable("Redo"); 
        else
            enable("Redo");

        if (UndoRedoManager.Instance.IsEmpty_Undo)
            disable("Undo");
        else
            enable("Undo");
    }

    void updateMenuItemGeneral()
    {
        // These edit items are disabled when their own condition fails, and also whenever the last
        // selected object is a text box.
        if (CopyNPasteManager.Instance.IsEmpty || MenuHandler.IsLastSelectedObjectTextBox())
            disable("Paste");
        else
            enable("Paste");

        if (SelectionManager.Instance.SelectingCount == 0 || MenuHandler.IsLastSelectedObjectTextBox())
        {
            disable("Copy");
            disable("Cut");
            disable("Delete");
        }
        else
        {
            enable("Copy");
            enable("Cut");
            enable("Delete");
        }

        if (GameWorld.Current.IsHidedGround)
            setName("Hide Ground", "Show Ground");
        else
            setName("Hide Ground", "Hide Ground");

        if (BLPartEditor.Instance.IsLoadedFileChanged)
        {
            // Save is touched only after the plugin reports that the native menu is initialised.
            if (isInitialized())
                enable("Save");
        }
        else
        {
            if(isInitialized())
                disable("Save");
        }

        // Uses the submenu path form of the name, so the last remaining viewport can't be deleted.
        if (ViewportsManager.Instance.ViewportList.Count == 1)
            disable("Viewport\nDelete Viewport");
        else
            enable("Viewport\nDelete Viewport");

        ChangeFullScreenLabel(Screen.fullScreen);
    }

    /// <summary>
    /// Copies MenuHandler's group and outline flags onto the native items. Ungroup and Ungroup All
    /// follow one flag, as do the two outline items.
    /// </summary>
    void updateMenuItemBySelectionState()
    {
        bool isGroupPossible, isUngroupPossible, isAddToGroupPossible, isRemoveFromGroupPossible;
        MenuHandler.GetIsGroupUngroupPossible(out isGroupPossible, out isUngroupPossible, out isAddToGroupPossible, out isRemoveFromGroupPossible);

        if (isGroupPossible)
            enable("Group");
        else
            disable("Group");
        if (isUngroupPossible)
        {
            enable("Ungroup");
            enable("Ungroup All");
        }
        else
        {
            disable("Ungroup");
            disable("Ungroup All");
        }
        if (isAddToGroupPossible)
            enable("Put in Near Group");
        else
            disable("Put in Near Group");
        if (isRemoveFromGroupPossible)
            enable("Remove from Group");
        else
            disable("Remove from Group");


        if (MenuHandler.GetIsGenerateOutlinesPossible())
        {
            enable("Generate Outlines");
            enable("Remove All Outlines");
        }
        else
        {
            disable("Generate Outlines");
            disable("Remove All Outlines");
        }
    }

    void Start ()
    {
        // On other platforms nothing is subscribed, and Update returns early anyway.
        if (Application.platform != RuntimePlatform.OSXPlayer)
            return;

        initMenuBar();
      
        VersionInfoForClient infoClient = LocalRepository.Instance.getVersionInfo();
        if (infoClient != null)
        {
            setVersion("Version " + infoClient.version.ToStringForDisplay());
        }

        // Filled once now and rebuilt whenever the recent list changes.
        updateOpenRecentMenu();
        Preferences.Instance.RecentlyOpenedModels.onChanged += delegate()
        {
            updateOpenRecentMenu();
        };

        EventDelegate.Add(SelectionManager.Instance.onChanged, delegate()
        {
            isNeedToUpdateMenuBySeletionState = true;
        });

        BLPartEditor.Instance.onCompleteOpenModel += delegate()
        {
            isNeedToUpdateMenuBySeletionState = true;
        };
        BLPartEditor.Instance.onAddPart += delegate(PEPart part)
        {
            isNeedToUpdateMenuBySeletionState = true;
        };
        BLPartEditor.Instance.onRemovePart += delegate(PEPart part)
        {
            isNeedToUpdateMenuBySeletionState = true;
        };

        // Undo and Redo are updated straight from the change event rather than through the
        // per-frame flag.
        UndoRedoManager.Instance.onChanged += updateMenuItemByUndoRedo;

        // Sets the export state at start. Later refreshes come only through the flag in Update.
        UpdateExportMenu();
    }
}
