/*
 * Drives the in-window menu bar, whose children are popup menu roots. Releasing a press on a root
 * toggles its popup. Hovering another root while one is open switches to it. A press outside the
 * menus, or choosing an item, closes them all. The isMenuEllapsed flag gates hover switching, and
 * chosen items reach the shared menu handler by their original text. On the macOS player the bar
 * is shrunk and emptied, and the native menu in MenubarForMac is used instead.
 */
using UnityEngine;
using Zalvevio.Library.Commands;

public class MenubarForWindow : MonoBehaviour
{
    public static MenubarForWindow Current;

    /// <summary>
    /// Set by Expand and cleared by Collapse and item selection. OnMenuHovered switches menus only
    /// while it is true.
    /// </summary>
    private bool isMenuEllapsed;

    void OnMenuItemSelected(SBMenuItem item)
    {
        if (MenuHandler.Current != null )
        {
            MenuHandler.Current.handleMenuSelection(item.OriginalText, null, true);
        }

        // Clearing the flag here means a later hover does not reopen a popup after an item was
        // chosen.
        isMenuEllapsed = false;
    }

    void Start()
    {
        // A global press hook, so presses anywhere and not only on menu roots can collapse the
        // menus.
        UICamera.onPress += OnMousePressed;

        for (int i = 0; i < transform.childCount; ++i)
        {
            UIEventListener eventListener = transform.GetChild(i).GetComponent<UIEventListener>();
            SBPopupListRoot popListRoot = transform.GetChild(i).GetComponent<SBPopupListRoot>();

            if(eventListener != null)
            {
                eventListener.onPress = OnMenuPressed;
                eventListener.onHover = OnMenuHovered;
            }

            if(popListRoot != null)
            {
                popListRoot.onSelectMenuItem = OnMenuItemSelected;
            }
        }

        Current = this;

        if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            //set menubar invisible
            UIWidget menu = transform.GetComponent<UIWidget>();
            // Zeroing the bottom anchor offset collapses the bar. The sibling bars then recompute
            // their anchors against the new layout.
            menu.bottomAnchor.absolute = 0;
            menu.UpdateAnchors();
            Transform root = transform.parent;
            root.Find("MainBar").GetComponent<UIWidget>().UpdateAnchors();
            root.Find("ToolBar").GetComponent<UIWidget>().UpdateAnchors();
            root.Find("SubToolBar").GetComponent<UIWidget>().UpdateAnchors();
            // Removes the menu entries themselves, so nothing of this bar stays clickable.
            NGUITools.DestroyChildren(transform);
        }
    }

    void OnMenuHovered(GameObject obj, bool isOver)
    {
        if (!isMenuEllapsed)
            return;

        Expand(obj);
    }

    void OnMousePressed(GameObject obj, bool isPressed)
    {
        //when mouse released in other space except menu panel, all menu panel collapse
        if (obj == null)
        {
            // A press with no object, or on the UI root, counts as a press outside any menu.
            Collapse();
            return;
        }
        
        if (obj.name == "UI Root")
        {
            Collapse();
            return;
        }
    }

    void OnMenuPressed(GameObject obj, bool isPressed)
    {
        // Acts only on release, so one click toggles once rather than on both press and release.
        if (isPressed)
            return;
 
        SBPopupListRoot menuRoot = obj.GetComponent<SBPopupListRoot>();
        if (menuRoot != null)
        {
            if (!menuRoot.isOpen)
                Expand(obj);
            else
                Collapse();
        }
        else
        {
            Collapse();
        }
    }

    /// <summary>
    /// Opens the popup that belongs to go, and only then hides the others. If go is not a popup
    /// root, or its popup is already open, the others are left alone. isMenuEllapsed is set in
    /// every case.
    /// </summary>
    void Expand(GameObject go)
    {
        isMenuEllapsed = true;

        bool hasFoundTargetMenu = false;
        for (int i = 0; i < transform.childCount; ++i)
        {
            SBPopupListRoot popupList = transform.GetChild(i).GetComponent<SBPopupListRoot>();
            if (popupList == null)
                continue;
            if (go == popupList.gameObject)
            {
                if (popupList.isOpen == false)
                {
                    popupList.Show();
                    hasFoundTargetMenu = true;
                }
                // Only the first matching child is considered.
                break;
            }
        }
        if (hasFoundTargetMenu)
        {
            for (int i = 0; i < transform.childCount; ++i)
            {
                SBPopupListRoot popupList = transform.GetChild(i).GetComponent<SBPopupListRoot>();
                if (popupList == null)
                    continue;
                if (go != popupList.gameObject)
                    popupList.Hide();
            }
        }
    }

    void Collapse()
    {
        isMenuEllapsed = false;

        for (int i = 0; i < transform.childCount; ++i)
        {
            SBPopupListRoot popupList = transform.GetChild(i).GetComponent<SBPopupListRoot>();
            if(popupList != null)
            {
                popupList.Hide();
            }
        }
    }
}
