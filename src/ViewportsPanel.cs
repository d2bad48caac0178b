/*
 * Builds and renumbers this panel's Viewport children from the saved layout, and keeps the panel's
 * anchors fitted. Start builds the viewports, then subscribes to layout and panel-size changes.
 * When the child count differs from NumOfViewport, all children are destroyed, and up to four
 * prefabs are created and registered in ViewportsManager. Otherwise the existing viewports are
 * renumbered and reconfigured.
 */
using UnityEngine;

public class ViewportsPanel : MonoBehaviour
{    
    /// <summary>
    /// Zeroing the right and bottom offsets and broadcasting UpdateAnchors makes the panel and its
    /// descendants re-fit after a side panel resizes.
    /// </summary>
    void OnLayoutChanged() {        
        UIWidget myWidget = GetComponent<UIWidget>();
        myWidget.rightAnchor.absolute = 0;
        myWidget.bottomAnchor.absolute = 0;
        
        myWidget.BroadcastMessage ("UpdateAnchors");
    }
    
    void OnViewportsLayoutChanged() {
        reInitViewports();
    }
    
    void reInitViewports() {
        ViewportsLayoutInfo viewportsLayoutInfo = Preferences.Instance.ViewportsLayoutInfo;    

        // initialize viewports
        if(this.transform.childCount != viewportsLayoutInfo.NumOfViewport) {
            ViewportsManager.Instance.ViewportList.Clear();

            for(int i=0; i<this.transform.childCount; ++i) {
                Destroy(this.transform.GetChild(i).gameObject);
            }
            
            Camera ui3DCamera = transform.parent.Find("Camera_UI").GetComponent<Camera>();            
            
            for(int i=0; i<viewportsLayoutInfo.NumOfViewport; ++i) {
                if(i >= 4) {
                    break;
                }
                
                GameObject g = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/Viewport/Viewport"));
                
                Viewport newViewport = g.GetComponent<Viewport>();
                newViewport.LocalIndex = i;
                g.transform.SetParent(this.transform);
                g.GetComponentInChildren<UIViewport>().sourceCamera = ui3DCamera;
                g.name = "Viewport";
                ViewportsManager.Instance.ViewportList.Add(newViewport);
                
                // Each new viewport becomes current in turn, so the last one created ends up
                // selected.
                ViewportsManager.Instance.CurrentViewport = newViewport;
            }
        }
        else {
            reConfigureViewports();
        }
        
    }
    
    void reConfigureViewports() {
        Viewport[] viewports = gameObject.GetComponentsInChildren<Viewport>();
        int localIndex = 0;
        foreach(Viewport viewport in viewports) {
            // Viewports with LocalIndex -1 are skipped and take no index, so the rest are numbered
            // 0, 1, 2 in child order.
            if(viewport.LocalIndex == -1) {
                continue;
            }
            viewport.LocalIndex = localIndex;
            viewport.reConfigure();
            ++localIndex;
        }
    }
    
    // Use this for initialization
    void Start () {
        reInitViewports();    
        Preferences.Instance.ViewportsLayoutInfo.onChanged += OnViewportsLayoutChanged;     
        Preferences.Instance.LayoutInfo.onChangedBottomPanelSize += OnLayoutChanged;
        Preferences.Instance.LayoutInfo.onChangedRightPanelSize += OnLayoutChanged;
        OnLayoutChanged();   
    }   
}
