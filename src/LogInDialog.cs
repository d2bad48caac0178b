/*
 * Shows a single login dialog: Instantiate returns the existing one when current is set, or builds
 * a draggable one from a prefab under the overlay panel. Start finds the child widgets, wires the
 * buttons, links and password submit, adds the "PopUpDialog" tag to UICamera's event filter,
 * prefills fields from preferences and shows the overlay shadow. OnLogin checks that the service
 * is online, logs in, saves the user id and either the password or an empty one, then fires
 * onSuccessLogIn and closes. OnDestroy removes the tag, clears current and hides the shadow.
 */
using System.Collections.Generic;
using MEC;
using UnityEngine;

public class LogInDialog : MonoBehaviour {
    public delegate void VoidDelegate();
    public VoidDelegate onCancel;
    public VoidDelegate onSuccessLogIn;

    /// <summary>
    /// Set on creation and cleared in OnDestroy, so Instantiate never makes a second dialog while
    /// one is open.
    /// </summary>
    public static LogInDialog current;

    public static LogInDialog Instantiate() {
        if (current != null) {
            return current;
        }

        GameObject go = Instantiate(Resources.Load("Prefabs/Windows/Export/LogInDialog")) as GameObject;
        LogInDialog script = go.GetComponent<LogInDialog>();

        GameObject panelForOverlay = GameObject.Find("PanelForOverlay");
        // Without the overlay panel the dialog is not reparented, though its scale and position
        // are still reset.
        if (panelForOverlay != null) {
            go.transform.SetParent(panelForOverlay.transform);
        }
        go.transform.localScale = Vector3.one;
        go.transform.localPosition = Vector3.zero;

        var dragObject = go.GetComponent<UIDragObject>();
        dragObject.restrictWithinPanel = true;
        dragObject.contentRect = go.GetComponent<UIWidget>();
        dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        current = script;

        return script;
    }

    private UIInput usernameTextInput;
    private UIInput passworldTextInput;
    private UIButton logInButton;
    private SBButton keepMeLoggedInCheckBox;
    private GameObject m_errorMsg;

    /// <summary>
    /// Reached from the login button and from submitting the password field.
    /// </summary>
    private void OnLogin() {
        m_errorMsg.SetActive(false);

        // Return if Privinex server in maintainance
        if (!PriviNexAPIClient.Instance.checkOnline()) {
            OkayWindow.Instantiate("Login to Privinex is temporary unavailable due to server mainternace. Please try it later.", "Mainternance Time", false);
            Destroy(gameObject);
            return;
        }

        // Login
        if (PriviNexManager.Instance.login(usernameTextInput.value, passworldTextInput.value, null)) {
            // Save username if success to Log In
            Preferences.Instance.PriviNexConfig.UserId = usernameTextInput.value;
            // The password is stored only when keep-logged-in is on; otherwise any saved one is
            // cleared.
            if (Preferences.Instance.PriviNexConfig.IsKeepLoggedIn) {
                SecurityPlayerPrefs.SetString("password", passworldTextInput.value);
            } else {
                SecurityPlayerPrefs.SetString("password", "");
            }

            if (onSuccessLogIn != null) {
                onSuccessLogIn();
            }
            Destroy(gameObject);
        } else {
            // Error code -98 gets its own message window and closes the dialog; any other failure
            // keeps the dialog open with the inline error so the user can retry.
            if (PriviNexManager.Instance.LastErrorCode == -98) {
                OkayWindow.Instantiate("Your account has not been approved for beta service.\r\nIf this is a mistake, please contact studio@store.example", "Error", true);
                Destroy(gameObject);
            } else {
                m_errorMsg.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Only the title close button leads here; the offline and -98 paths close the dialog without
    /// calling onCancel or onSuccessLogIn.
    /// </summary>
    private void OnCancel() {
        if (onCancel != null) {
            onCancel();
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// Toggles the box between Normal and Pressed and writes the keep-logged-in preference at once,
    /// before any login; OnLogin reads that preference to decide whether to store the password.
    /// </summary>
    private void OnClickRememberUsernameCheckBox() {
        if (keepMeLoggedInCheckBox.state == SBButtonColor.State.Normal) {
            keepMeLoggedInCheckBox.SetState(SBButtonColor.State.Pressed, false);

            // Save Preferences
            Preferences.Instance.PriviNexConfig.IsKeepLoggedIn = true;
        } else {
            keepMeLoggedInCheckBox.SetState(SBButtonColor.State.Normal, false);

            // Save Preferences
            Preferences.Instance.PriviNexConfig.IsKeepLoggedIn = false;
        }
    }

    private void OnDestroy() {
        UICamera.filterEventNotifyByTag.Remove("PopUpDialog");
        // Clearing current lets the next Instantiate call build a new dialog.
        current = null;

        PanelForOverlay.HideShadow();
    }

    /// <summary>
    /// The child paths must match the prefab; a missing child makes Find return null and the
    /// GetComponent call throw.
    /// </summary>
    private void getComponents() {
        usernameTextInput = transform.Find("Panel").Find("UsernameInputField").GetComponent<UIInput>();
        passworldTextInput = transform.Find("Panel").Find("PasswordInputField").GetComponent<UIInput>();
        logInButton = transform.Find("Panel").Find("Login").GetComponent<UIButton>();
        keepMeLoggedInCheckBox = transform.Find("Panel").Find("KeepMeLoggedInCheckBox").GetComponent<SBButton>();
        m_errorMsg = transform.Find("Panel").Find("ErrorMsg").gameObject;
    }

    private void initEventHandler() {
        EventDelegate.Add(logInButton.onClick, OnLogin);
        EventDelegate.Add(passworldTextInput.onSubmit, OnLogin);

        // Both links open in the external browser through Application.OpenURL.
        transform.Find("Panel").Find("CreateAccount").GetComponent<UIEventListener>().onClick += obj => {
            Application.OpenURL("https://www.store.example/regLogin.asp?utm_content=globalnav");
        };
        transform.Find("Panel").Find("Forgot Password").GetComponent<UIEventListener>().onClick += obj => {
            Application.OpenURL("https://alpha.store.example/pages/clone/passwordReset.page");
        };
        EventDelegate.Add(keepMeLoggedInCheckBox.onClick, OnClickRememberUsernameCheckBox);


        // Routed through OnCancel so onCancel listeners run before the dialog is destroyed.
        transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += obj => {
            OnCancel();
        };
    }

    /// <summary>
    /// With keep-logged-in on, the saved user id and password are prefilled and focus goes to the
    /// password field, whose submit triggers OnLogin; otherwise focus goes to the username field.
    /// </summary>
    private void init() {
        if (Preferences.Instance.PriviNexConfig.IsKeepLoggedIn) {
            keepMeLoggedInCheckBox.SetState(SBButtonColor.State.Pressed, false);
            usernameTextInput.value = Preferences.Instance.PriviNexConfig.UserId;
            passworldTextInput.value = SecurityPlayerPrefs.GetString("password", "");
            passworldTextInput.isSelected = true;
        } else {
            usernameTextInput.isSelected = true;
        }
        

        // Hide Error Message
        m_errorMsg.SetActive(false);
    }

    /// <summary>
    /// Components must be found before the handlers and init use them.
    /// </summary>
    private void Start() {
        getComponents();
        initEventHandler();

        UICamera.filterEventNotifyByTag.Add("PopUpDialog");

        init();

        PanelForOverlay.ShowShadow();
    }
}
