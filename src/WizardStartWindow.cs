/*
 * First step of the texture wizard, offering the minifigure or part wizard, an empty start, or a
 * way back to the welcome window. Each choice opens its next window, if any, then destroys this
 * one; OnDestroy hides the shadow that Instantiate showed.
 */
using UnityEngine;

public class WizardStartWindow : MonoBehaviour {

    public static WizardStartWindow Instantiate()
    {
        GameObject go = Instantiate(Resources.Load("Prefabs/Windows/TexWizard/WizardStartWindow")) as GameObject;
        go.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        go.transform.localScale = Vector3.one;
        go.transform.localPosition = new Vector3(0, 0, 0);
        UIDragObject uiDragObject = go.transform.Find("Title").GetComponent<UIDragObject>();
        uiDragObject.restrictWithinPanel = true;
        uiDragObject.contentRect = go.GetComponent<UIWidget>();
        uiDragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();
        PanelForOverlay.ShowShadow();

        return go.GetComponent<WizardStartWindow>();
    }

    void Start () {
        EventDelegate.Add(transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, Close);
        EventDelegate.Add(transform.Find("Bottom").Find("Back").GetComponent<UIButton>().onClick, Back);
        EventDelegate.Add(transform.Find("Body").Find("Minifig").GetComponent<SBButton>().onClick, Minifig);
        EventDelegate.Add(transform.Find("Body").Find("Parts").GetComponent<SBButton>().onClick, Parts);
        // Choosing Empty just closes the wizard.
        EventDelegate.Add(transform.Find("Body").Find("Empty").GetComponent<SBButton>().onClick, Close);
    }

    private void Minifig()
    {
        WizardMinifigWindow.Instantiate();
        Close();
    }

    void Parts()
    {
        WizardPartWindow.Instantiate();
        Close();
    }

    private void Close()
    {
        Destroy(this.gameObject);
    }

    private void Back()
    {
        // WelcomeWindow is opened, showing its own shadow, before this window is destroyed.
        WelcomeWindow.Instantiate();
        Destroy(this.gameObject);
    }

    private void OnDestroy()
    {
        PanelForOverlay.HideShadow();
    }
}
