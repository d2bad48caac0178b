using System.Collections.Generic;
using UnityEngine;

public class OkayWindow : MonoBehaviour {
    public delegate void VoidDelegate();

    // Public handler invoked on submit
    public VoidDelegate onSubmit;

    // Constructor. returns OkayWindow instance
    public static OkayWindow Instantiate(string msg = "",string title = "",bool center = false) {
        var okayWindow = Instantiate(Resources.Load("Prefabs/Windows/OkayWindow")) as GameObject;
        var okayWindowComp = okayWindow.GetComponent<OkayWindow>();

        // Set the text message
        if (!string.IsNullOrEmpty(msg)) {
            okayWindowComp.Text = msg;
        }

        // Set the title
        if (!string.IsNullOrEmpty(title)) {
            okayWindowComp.Title = title;
        }

        // Attach to the overlay panel if present
        var panelForOverlay = GameObject.Find("PanelForOverlay");
        if (panelForOverlay != null) {
            okayWindow.transform.SetParent(panelForOverlay.transform);
        }

        okayWindow.transform.localScale = Vector3.one;
        okayWindow.transform.localPosition = Vector3.zero;

        UIDragObject drag = okayWindow.GetComponent<UIDragObject>();
        drag.restrictWithinPanel = true;
        drag.contentRect = okayWindow.GetComponent<UIWidget>();
        drag.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        if (center) {
            okayWindow.transform.Find("Panel").Find("Msg").GetComponent<UILabel>().alignment = NGUIText.Alignment.Center;
        }

        // Shadow around the window
        PanelForOverlay.ShowShadow();

        return okayWindowComp;
    }

    // Title id just a string
    public string Title {
        set {
            transform.Find("Panel").Find("Title").Find("Label").GetComponent<UILabel>().text = value;
        }
    }

    // Message it self presented as string
    public string Text {
        set {
            transform.Find("Panel").Find("Msg").GetComponent<UILabel>().text = value;

            adjustHeight();
        }
    }

    // Adjust height to fit the message
    private void adjustHeight() {
        UILabel msg = transform.Find("Panel").Find("Msg").GetComponent<UILabel>();

        // Calculate the amount of lines that a text will take
        int lines = 0;
        foreach (string ln in msg.text.Split('\n')) {
            lines += (int)Mathf.Ceil(ln.Length / 45.0f);
        }
        msg.maxLineCount = Mathf.Max(1, lines);
        msg.bottomAnchor.absolute = -60 - msg.maxLineCount * 14;

        GetComponent<UIWidget>().height = 120 + msg.maxLineCount * 14;

        SendMessage("UpdateAnchors");
    }

    // Event handler for clicking the OK button
    private void OnClickOkay() {
        if (onSubmit != null) {
            onSubmit();
        }

        // The window is destroyed even if onSubmit throws nothing back; onSubmit runs first.
        Destroy(gameObject);
    }

    private void OnDestroy() {
        // The tag added in Start is removed here, so the add and remove stay paired for each
        // window.
        UICamera.filterEventNotifyByTag.Remove("PopUpMessage");

        PanelForOverlay.HideShadow();
    }

    private void Start() {
        UICamera.filterEventNotifyByTag.Add("PopUpMessage");

        // OkButton clickevent handler
        EventDelegate.Add(transform.Find("Panel").Find("Okay").GetComponent<UIButton>().onClick, OnClickOkay);

        // Top-right close button event handler
        transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += delegate(GameObject obj) {
             OnClickOkay();
        };
    }
}
