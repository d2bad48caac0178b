/*
 * Shows a modal save prompt with Yes, Don't Save and Cancel buttons plus a title-bar close.
 * Instantiate builds it from a prefab under PanelForOverlay, makes it draggable within the first
 * UI root's panel and shows the overlay shadow. Start wires the buttons and adds the PopUpMessage
 * tag; OnDestroy removes the tag and hides the shadow. Each button reports through onSubmit with
 * true or false, or onCancel with false, then destroys the dialog.
 */
using UnityEngine;

public class SaveNoCancelMessageDialog : MonoBehaviour
{
    public delegate void BoolDelegator(bool result);
    public BoolDelegator onSubmit = null;
    public BoolDelegator onCancel = null;

    public static SaveNoCancelMessageDialog Instantiate()
    {
        GameObject instance = Instantiate(Resources.Load("Prefabs/Windows/SaveNoCancelMessageDialog")) as GameObject;
        SaveNoCancelMessageDialog messageDialog = instance.GetComponent<SaveNoCancelMessageDialog>();
        GameObject panelForOverlay = GameObject.Find("PanelForOverlay");

        if (panelForOverlay != null)
        {
            instance.transform.SetParent(panelForOverlay.transform);
        }

        instance.transform.localScale = Vector3.one;
        instance.transform.localPosition = Vector3.zero;

        UIDragObject dragObject = instance.GetComponent<UIDragObject>();
        dragObject.restrictWithinPanel = true;
        dragObject.contentRect = instance.GetComponent<UIWidget>();
        // Needs at least one UIRoot; dragging is confined to the panel of the first one.
        dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        PanelForOverlay.ShowShadow();

        return messageDialog;
    }

    #region Options
    public string Text
    {
        set
        {
            transform.Find("Panel").Find("descriptionLabel").GetComponent<UILabel>().text = value;
        }
    }
    #region Actions

    void OnClickYes()
    {
        if (onSubmit != null) {
            onSubmit(true);
        }

        Destroy(gameObject);
    }
    
    void OnClickNo()
    {
        if (onSubmit != null) {
            onSubmit(false);
        }

        Destroy(gameObject);
    }

    void OnClickCancel()
    {
        if (onCancel != null)
        {
            // onCancel always receives false; the title-bar close takes this same path.
            onCancel(false);
        }

        Destroy(gameObject);
    }
    #endregion
    #endregion

    #region Initialize & Destroy
    void Start()
    {
        EventDelegate.Add(transform.Find("Panel").Find("Yes").GetComponent<UIButton>().onClick, OnClickYes);
        EventDelegate.Add(transform.Find("Panel").Find("Don't Save").GetComponent<UIButton>().onClick, OnClickNo);
        EventDelegate.Add(transform.Find("Panel").Find("Cancel").GetComponent<UIButton>().onClick, OnClickCancel);

        transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += (GameObject obj) =>
        {
            OnClickCancel();
        };

        UICamera.filterEventNotifyByTag.Add("PopUpMessage");
    }

    void OnDestroy()
    {
        UICamera.filterEventNotifyByTag.Remove("PopUpMessage");
        // Runs on every exit path, since each button destroys the dialog, so the tag and shadow
        // are always undone.
        PanelForOverlay.HideShadow();
    }
    #endregion
}
