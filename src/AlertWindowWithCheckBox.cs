using UnityEngine;

/// <summary>
/// Confirm dialog built from a prefab. The child names looked up in getChildComponents must exist
/// under "Panel", or Awake fails.
/// </summary>
public class AlertWindowWithCheckBox : MonoBehaviour
{
    /// <summary>
    /// Event when player click OK or Cancel Button
    /// yes && isChecked if OK Button clicked
    /// !yes && isChecked if Cancel Button clicked
    /// </summary>
    /// <param name="isYes"> return yes / no </param>
    /// <param name="isChecked"> return true /false </param>
    public delegate void BoolBoolDelegate(bool isYes, bool isChecked);
    /// <summary>
    /// Called once, either from OK or from Close. The window destroys itself right after the call.
    /// </summary>
    public BoolBoolDelegate onSubmit;

    private UILabel uiTitle;
    private UILabel uiMessage;
    private UILabel uiCheckBoxMessage;
    private UISprite uiCheckBoxValue;
    private bool isChecked;
    private UIEventListener uiCheckBoxEventListener;
    private UIButton uiOkay;

    /// <summary>
    /// Set Title Label
    /// </summary>
    private void setTitle(string value)
    {
        uiTitle.text = value;
    }

    /// <summary>
    /// Set Message Label
    /// </summary>
    /// <param name="value"> Message String </param>
    private void setMessage(string value)
    {
        uiMessage.text = value;
        adjustHeight();
    }

    /// <summary>
    /// Set CheckBox Message Label String
    /// </summary>
    /// <param name="value"> Message String </param>
    private void setCheckBoxMessage(string value)
    {
        uiCheckBoxMessage.text = value;
        adjustHeight();
    }

    /// <summary>
    /// Set Initial Value for CheckBox
    /// </summary>
    /// <param name="value"> true for checked, false for unchecked </param>
    private void setCheckBoxValue(bool value)
    {
        // onSubmit reports this flag, not the sprite.
        isChecked = value;
        if (isChecked)
        {
            uiCheckBoxValue.spriteName = "checkbox-checked";
        }
        else
        {
            uiCheckBoxValue.spriteName = "checbox-unchecked";
        }
    }

    /// <summary>
    /// Change checkbox value from checked to unchecked or vice versa
    /// </summary>
    private void toggleCheckBox()
    {
        this.setCheckBoxValue(!this.isChecked);
    }

    /// <summary>
    /// Instantiate an AlertWindowWithCheckBox Prefab
    /// </summary>
    /// <param name="msg"> Optional, Message String, to be changed by setMessage </param>
    /// <param name="title"> Optional, Title String, to be changed by setTitle </param>
    /// <param name="checkBoxMsg"> Optional, Checkbox Message String, to be changed by setCheckBoxMessage </param>
    /// <param name="checkBoxValue"> Optional, Initial value for Checkbox, to be changed by setCheckBoxValue </param>
    public static AlertWindowWithCheckBox Instantiate(string msg = "", string title = "", string checkBoxMsg = "", bool checkBoxValue = false)
    {
        // Awake runs inside Instantiate, so the labels are already found when the setters below
        // run.
        GameObject alertInstance = Instantiate(Resources.Load("UI Elements/AlertWindowWithCheckBox")) as GameObject;
        AlertWindowWithCheckBox window = alertInstance.GetComponent<AlertWindowWithCheckBox>();

        // An empty string keeps the prefab's own text.
        if (!string.IsNullOrEmpty(msg))
        {
            window.setMessage(msg);
        }
        if (!string.IsNullOrEmpty(title))
        {
            window.setTitle(title);
        }
        if (!string.IsNullOrEmpty(checkBoxMsg))
        {
            window.setCheckBoxMessage(checkBoxMsg);
        }
        // Always set, so the sprite matches the flag even when it is false.
        window.setCheckBoxValue(checkBoxValue);


        // The window stays at the scene root when no overlay panel is found.
        GameObject overlayPanel = GameObject.Find("PanelForOverlay");
        if (overlayPanel != null)
        {
            alertInstance.transform.SetParent(overlayPanel.transform);
        }



        // SetParent keeps the world transform, so scale and position are reset to show the window
        // at unit scale, centred on its parent.
        alertInstance.transform.localScale = Vector3.one;
        alertInstance.transform.localPosition = Vector3.zero;

        return window;
    }

    private void getChildComponents()
    {
        uiTitle = transform.Find("Panel").Find("Title").Find("Label").GetComponent<UILabel>();
        uiMessage = transform.Find("Panel").Find("Msg").GetComponent<UILabel>();
        
        Transform uiCheckBox = transform.Find("Panel").Find("CheckBox");
        uiCheckBoxMessage = uiCheckBox.Find("Label").GetComponent<UILabel>();
        uiCheckBoxValue = uiCheckBox.Find("Value").GetComponent<UISprite>();
        uiCheckBoxEventListener = uiCheckBox.Find("Value").GetComponent<UIEventListener>();


        uiOkay = transform.Find("Panel").Find("Okay").GetComponent<UIButton>();
    }

    private void initEventHandler()
    {
        EventDelegate.Add(uiOkay.onClick, OnClickOkay);

        // Clicking the checkbox sprite toggles the value. The title's Close button counts as
        // Cancel.
        this.uiCheckBoxEventListener.onClick += delegate(GameObject obj)
        {
            this.toggleCheckBox();
        };

        transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += delegate(GameObject obj)
        {
            this.OnClickCancel();
        };

    }

    private void adjustHeight()
    {
    }

    private void OnClickOkay()
    {
        if (onSubmit != null)
        {
            onSubmit(true, isChecked);
        }
        Destroy(gameObject);
    }

    private void OnClickCancel()
    {
        if (onSubmit != null)
        {
            onSubmit(false, isChecked);
        }
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Pairs with the Add in Start, so outside events are filtered only while the popup exists.
        UICamera.filterEventNotifyByTag.Remove("PopUpMessage");
    }

    void Awake()
    {
        getChildComponents();
        initEventHandler();
    }

    void Start()
    {
        UICamera.filterEventNotifyByTag.Add("PopUpMessage"); // prevent notify events outside this gameobject, which is related to UIPopups
    }
}
