/*
 * Creates and runs a modal accessory picker window. The static Instantiate loads the prefab under
 * the overlay panel, makes its title bar a drag handle kept inside the first root panel, and shows
 * the overlay shadow; OnDestroy hides that shadow again. Start wires the close, cancel and insert
 * buttons and the gallery's static double-click event. Insert or double-click hands the selected
 * gallery entry to the tool manager, and every way out destroys the window.
 */
using UnityEngine;

/// <summary>
/// This class is the accessory window.
/// </summary>
public class AccessoryWindow : MonoBehaviour {

    /// <summary>
    /// Returns the new instance's window component. s_current is assigned both here and in Awake.
    /// </summary>
    public static AccessoryWindow Instantiate() {
        GameObject instance = GameObject.Instantiate(Resources.Load("Prefabs/Windows/Accessory/AccessoryWindow")) as GameObject;
        instance.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        instance.transform.localScale = Vector3.one;
        instance.transform.localPosition = Vector3.zero;
        UIDragObject dragObject = instance.transform.Find("Title").GetComponent<UIDragObject>();
        dragObject.restrictWithinPanel = true;
        dragObject.contentRect = instance.GetComponent<UIWidget>();
        dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();
        s_current = instance.GetComponent<AccessoryWindow>();
        PanelForOverlay.ShowShadow();
        return instance.GetComponent<AccessoryWindow>();
    }

    private static AccessoryWindow s_current;

    public static AccessoryWindow Current
    {
        get { return AccessoryWindow.s_current; }
    }
    /// <summary>
    /// Build mode passes the selected item's model file name, and any other mode passes its model
    /// name. The selection is cleared before the tool switches to the accessory sub-mode. The
    /// window is destroyed even when nothing was selected.
    /// </summary>
    public void OnHandleOkay() {
        if (Import_StudioGalleryItem.Selected != null) {
            string studioFileName = "";
            if (ToolManager.Instance.Mode == ToolModeT.Build) {
                studioFileName = Import_StudioGalleryItem.SelectedBucketItem.ModelFileName;
            } else {
                studioFileName = Import_StudioGalleryItem.SelectedBucketItem.ModelName;
            }
            Import_StudioGalleryItem.Selected = null;
            ToolManager.Instance.SubMode = ToolSubModeT.Acc;
            ToolManager.Instance.SetDetail(ToolManager.Instance.Mode, ToolSubModeT.Acc, studioFileName);
        }
        Object.Destroy(gameObject);
    }
    public void Close() {
        // Clearing the static selection means a later window does not start with a stale choice.
        Import_StudioGalleryItem.Selected = null;
        Object.Destroy(gameObject);
    }
    private void InitEventListener() {
        EventDelegate.Add(this.transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, Close);
        EventDelegate.Add(this.transform.Find("Contents").Find("Cancel").GetComponent<UIButton>().onClick, Close);
        EventDelegate.Add(this.transform.Find("Contents").Find("Insert").GetComponent<UIButton>().onClick, OnHandleOkay);
        Import_StudioGalleryItem.onDoubleClicked += OnHandleOkay;
    }
    private void Awake() {
        s_current = this;
    }
    // Use this for initialization
	private void Start () {
        InitEventListener();
	}

    /// <summary>
    /// The double-click event is static, so it would keep calling into this destroyed window unless
    /// the handler is removed here. HideShadow pairs with the ShowShadow call in Instantiate.
    /// </summary>
    void OnDestroy() {
        Import_StudioGalleryItem.onDoubleClicked -= OnHandleOkay;
        PanelForOverlay.HideShadow();
    }
}
