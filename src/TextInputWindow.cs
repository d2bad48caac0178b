/*
 * Shows a modal dialog that asks for one line of text and hands it to onSubmit. Instantiate builds
 * it from a prefab under PanelForOverlay, sets an optional label and title, makes it draggable and
 * shows the overlay shadow. Start finds the input, adds the PopUpDialog tag and wires both the
 * Okay button and the input's submit to OnClickOkay. When textChecker is set, text is accepted
 * only if the checker approves it or it matches the default text; otherwise an error shows and the
 * window stays open. The title-bar close destroys the window without calling onSubmit.
 */
using UnityEngine;
using System;

/// <summary>
/// 편집 Window의 단위 Window
/// </summary>
public class TextInputWindow : MonoBehaviour
{
    public delegate bool StringBoolDelegate(string text);
    public delegate void StringDelegate(string text);
    public StringBoolDelegate textChecker = null;
    public StringDelegate onSubmit = null;

    UIInput inputText;

    #region Instance
    public static TextInputWindow Instantiate(string label = "", string title = "")
    {
        GameObject instance = Instantiate(Resources.Load("Prefabs/Windows/TextInputWindow")) as GameObject;
        TextInputWindow textInputWindow = instance.GetComponent<TextInputWindow>();

        // Null or empty arguments leave the prefab's own label and title text.
        if (label != null && label != "")
        {
            textInputWindow.Label = label;
        }
        if (title != null && title != "")
        {
            textInputWindow.Title = title;
        }

        GameObject panelForOverlay = GameObject.Find("PanelForOverlay");
        if (panelForOverlay != null) {
            instance.transform.SetParent(panelForOverlay.transform);
        }

        instance.transform.localScale = Vector3.one;
        instance.transform.localPosition = Vector3.zero;

        UIDragObject dragObject = instance.GetComponent<UIDragObject>();
        dragObject.restrictWithinPanel = true;
        dragObject.contentRect = instance.GetComponent<UIWidget>();
        dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        PanelForOverlay.ShowShadow();

        return textInputWindow;
    }
    #endregion

    #region Options
    /// <summary>
    /// When you check the text validity, you should set this field. Or not, it stays alone.
    /// </summary>
    public string ErrorMsg
    {
        set {
            UILabel errorMsg = transform.Find("Panel").Find("ErrorMsg").GetComponent<UILabel>();

            // Null hides the error label; any other string, even an empty one, shows it.
            if (value != null)
            {
                errorMsg.enabled = true;
            }
            else
            {
                errorMsg.enabled = false;
            }

            errorMsg.text = value;
        }
    }

    public string DefaultText
    {
        set
        {
            // Sets both the placeholder and the current value, which also makes this text
            // acceptable in OnClickOkay.
            transform.Find("Panel").Find("textInputField").GetComponent<UIInput>().defaultText = value;
            transform.Find("Panel").Find("textInputField").GetComponent<UIInput>().value = value;
        }
    }

    public string Title
    {
        set
        {
            transform.Find("Panel").Find("Title").Find("Label").GetComponent<UILabel>().text = value;
        }
    }

    public string Label
    {
        set
        {
            transform.Find("Panel").Find("Label").GetComponent<UILabel>().text = value;
        }
    }

    void OnClickOkay()
    {
        if (textChecker != null)
        {
            // The default-text match ignores case and surrounding spaces, so keeping the starting
            // name passes even if the checker rejects it. Example: default "Part1" with input "
            // part1 " is accepted.
            if (textChecker(this.inputText.value) || this.inputText.value.Trim().ToLower().Equals(this.inputText.defaultText.Trim().ToLower()))
            {
                if (onSubmit != null)
                {
                    onSubmit(this.inputText.value);
                }
                Destroy(this.gameObject);
            }
            else
            {
                // The window stays open so the user can try another name; the error stays visible
                // until ErrorMsg is set again.
                ErrorMsg = this.inputText.value + " is already used.";
            }
        }
        else
        {
            if (onSubmit != null)
            {
                onSubmit(this.inputText.value);
            }
            Destroy(this.gameObject);
        }
    }
    #endregion

    #region Initialize & Destroy

    void OnDestroy()
    {
        // Undoes the tag added in Start and the shadow shown by Instantiate, whichever way the
        // window closes.
        UICamera.filterEventNotifyByTag.Remove("PopUpDialog");
        PanelForOverlay.HideShadow();
    }

    // Use this for initialization
    void Start()
    {
        UICamera.filterEventNotifyByTag.Add("PopUpDialog");

        inputText = transform.Find("Panel").Find("textInputField").GetComponent<UIInput>();
        // Focusing with select-all lets the user type straight over the default text.
        inputText.selectAllTextOnFocus = true;
        inputText.isSelected = true;

        EventDelegate.Add(transform.Find("Panel").Find("Okay").GetComponent<UIButton>().onClick, OnClickOkay);
        // Pressing submit in the field goes through the same check as the Okay button.
        EventDelegate.Add(inputText.onSubmit, OnClickOkay);

        transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += (GameObject obj) =>
        {
            Destroy(this.gameObject);
        };
    }
    #endregion
}
