/*
 * A two-button prompt. Instantiate builds it from a prefab under the overlay panel and shows the
 * shared shadow; callers then set onSubmit and onCancel. Either button, or the title's close icon,
 * runs the matching callback and destroys the window. Start adds the "PopUpMessage" tag to
 * UICamera's notify filter, and OnDestroy removes it and hides the shadow, so both stay paired
 * over the window's life.
 */
using System.Collections.Generic;
using UnityEngine;

public class UpdateCancelWindow : MonoBehaviour
{
    public delegate void VoidDelegate();

    public VoidDelegate onSubmit;
    public VoidDelegate onCancel;

    // static function
    public static UpdateCancelWindow Instantiate(string msg = "", string title = "")
    {
        GameObject go = Instantiate(Resources.Load("Prefabs/Windows/UpdateCancelWindow")) as GameObject;
        UpdateCancelWindow win = go.GetComponent<UpdateCancelWindow>();
        // An empty message or title leaves the prefab's own text in place.
        if (!string.IsNullOrEmpty(msg))
            win.Text = msg;
        if (!string.IsNullOrEmpty(title))
            win.Title = title;
        GameObject parent = GameObject.Find("PanelForOverlay");
        // Without a PanelForOverlay object the window stays unparented.
        if (parent != null)
            go.transform.SetParent(parent.transform);
        go.transform.localScale = Vector3.one;
        go.transform.localPosition = Vector3.zero;
        UIDragObject uiDragObject = go.GetComponent<UIDragObject>();
        uiDragObject.restrictWithinPanel = true;
        uiDragObject.contentRect = go.GetComponent<UIWidget>();
        // Dragging is limited to the panel of the first UIRoot.
        uiDragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();
        PanelForOverlay.ShowShadow();
        return win;
    }

    // properties
    public string Title
    {
        set
        {
            transform.Find("Panel").Find("Title").Find("Label").GetComponent<UILabel>().text = value;
        }
    }

    public string Text
    {
        set
        {
            transform.Find("Panel").Find("Msg").GetComponent<UILabel>().text = value;
            adjustHeight();
        }
    }

    public string CancelText
    {
        set
        {
            transform.Find("Panel").Find("Not now").Find("Label").GetComponent<UILabel>().text = value;
        }
    }

    public string UpdateNowText
    {
        set
        {
            transform.Find("Panel").Find("Update now").Find("Label").GetComponent<UILabel>().text = value;
        }
    }

    void adjustHeight()
    {
        UILabel msg = transform.Find("Panel").Find("Msg").GetComponent<UILabel>();
        // Assumes about 45 characters per line: a 100-character message gives ceil(2.22) = 3
        // lines, a bottom anchor of -60 - 42 = -102 and a window height of 120 + 42 + 10 = 172.
        msg.maxLineCount = (int)Mathf.Ceil(msg.text.Length / 45f);
        msg.bottomAnchor.absolute = -60 - msg.maxLineCount * 14;
        GetComponent<UIWidget>().height = 120 + msg.maxLineCount * 14 + 10;
        // Sent to this GameObject's components so anchors pick up the new height.
        SendMessage("UpdateAnchors");
    }

    void OnClickOkay()
    {
        // The callback runs before the window is destroyed.
        if (onSubmit != null)
            onSubmit();
        Destroy(this.gameObject);
    }

    void OnClickCancel()
    {
        if (onCancel != null)
            onCancel();
        Destroy(this.gameObject);
    }

    void OnDestroy()
    {
        UICamera.filterEventNotifyByTag.Remove("PopUpMessage");
        PanelForOverlay.HideShadow();
    }

    void Start()
    {
        UICamera.filterEventNotifyByTag.Add("PopUpMessage");
        EventDelegate.Add(transform.Find("Panel").Find("Update now").GetComponent<UIButton>().onClick, OnClickOkay);
        EventDelegate.Add(transform.Find("Panel").Find("Not now").GetComponent<UIButton>().onClick, OnClickCancel);
        // The title's close icon counts as cancel.
        transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick +=
            delegate (GameObject go)
            {
                OnClickCancel();
            };
    }
}
