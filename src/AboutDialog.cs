/*
 * Shows a single draggable about dialog with the client version and working link and close
 * buttons. Instantiate loads the prefab, places it under the overlay panel and stores it in
 * current. Start then finds the child widgets, registers the popup tag and shows the shadow.
 * OnDestroy undoes both when the close button destroys the object.
 */
using UnityEngine;
using Zalvevio.Library.Commands;

public class AboutDialog : MonoBehaviour
{
    private UIEventListener linkLdraw;
    private UIEventListener linkTerms;
    private UILabel version;

    public static AboutDialog current;

    public static AboutDialog Instantiate()
    {
        // Repeated calls reuse the open dialog. After it is destroyed, Unity's overloaded null
        // comparison makes current equal null, so a new one is loaded.
        if (current != null)
            return current;

        GameObject newObject = Object.Instantiate(Resources.Load("Prefabs/MenuBar/AboutDialog")) as GameObject;
        AboutDialog scr = newObject.GetComponent<AboutDialog>();

        //set parent
        GameObject panelForOverlay = GameObject.Find("PanelForOverlay");
        if (panelForOverlay != null)
        {
            // Reparenting can change the inherited scale and position, so the lines below reset
            // them to identity and the panel origin.
            newObject.transform.parent = panelForOverlay.transform;
        }

        //set scale
        newObject.transform.localScale = Vector3.one;
        newObject.transform.localPosition = Vector3.zero;

        //set drag object
        UIDragObject dragObject = newObject.GetComponent<UIDragObject>();
        dragObject.restrictWithinPanel = true;
        dragObject.contentRect = newObject.GetComponent<UIWidget>();
        // Dragging is kept inside the first UI root's panel, with the dialog's own widget as the
        // bounds to keep inside.
        dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        current = scr;

        return scr;
    }

    void getComponents()
    {
        version = transform.Find("Panel").Find("Version").GetComponent<UILabel>();
        VersionInfoForClient infoClient = LocalRepository.Instance.getVersionInfo();
        // When no version info is stored, the label shows the literal text "null".
        version.text = "Version " + ((infoClient != null) ? infoClient.version.ToStringForDisplay() : "null");

        Transform recognition = transform.Find("Panel").Find("Recognition");
        linkLdraw = recognition.Find("Link_ldraw").GetComponent<UIEventListener>();
        linkLdraw.onClick += delegate(GameObject obj)
        {
            MenuHandler.HandleLDraw();
        };

        linkTerms = transform.Find("Panel").Find("Terms").Find("Link_terms").GetComponent<UIEventListener>();
        linkTerms.onClick += delegate(GameObject obj)
        {
            MenuHandler.HandleTermsOfService();
        };

        transform.Find("Panel").Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += delegate(GameObject obj)
        {
            Destroy(gameObject);
        };
    }

    void Start()
    {
        getComponents();

        // While this tag is listed, MenubarForMac.handleCommand drops native menu commands.
        // OnDestroy must remove it again, or those menus stay blocked.
        UICamera.filterEventNotifyByTag.Add("PopUpDialog");
        PanelForOverlay.ShowShadow();
    }

    void OnDestroy()
    {
        UICamera.filterEventNotifyByTag.Remove("PopUpDialog");
        PanelForOverlay.HideShadow();
    }
}
