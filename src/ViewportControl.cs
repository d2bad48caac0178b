/*
 * Connects the child buttons "add" and "delete" to the onClickAdd and onClickDelete callbacks, and
 * removes whichever button is disabled. IsEnableAdd and IsEnableDelete only matter if they are set
 * before Start, because Start reads them once.
 */
using UnityEngine;

public class ViewportControl : MonoBehaviour {
    public bool IsEnableAdd {
        set {
            isEnableAdd = value;
        }
    }

    public bool IsEnableDelete {
        set {
            isEnableDelete = value;
        }
    }

    public delegate void VoidDelegate ();
    public VoidDelegate onClickAdd;
    public VoidDelegate onClickDelete;

    GameObject addGo;
    GameObject deleteGo;

    bool isEnableAdd = true;
    bool isEnableDelete = true;

    // Use this for initialization
    void Start () {
        addGo = transform.Find ("add").gameObject;
        deleteGo = transform.Find ("delete").gameObject;

        addGo.GetComponent<UIEventListener>().onClick += delegate (GameObject obj) {
            if (onClickAdd != null) {
                onClickAdd ();
            }
        };
        deleteGo.GetComponent<UIEventListener> ().onClick += delegate (GameObject obj) {
            if (onClickDelete != null) {
                onClickDelete ();
            }
        };

        // Without the add button, the widget's top and bottom anchor offsets both shift by 24 and
        // anchors are refreshed. The delete border's top offset is zeroed so it takes the freed
        // space.
        if (!isEnableAdd) {
            UIWidget widget = GetComponent<UIWidget>();
            widget.topAnchor.absolute += 24;
            widget.bottomAnchor.absolute += 24;
            SendMessage ("UpdateAnchors", SendMessageOptions.DontRequireReceiver);
            DestroyImmediate (addGo);
            deleteGo.transform.Find ("border").GetComponent<UIWidget>().topAnchor.absolute = 0;
        }
        if (!isEnableDelete) {
            DestroyImmediate (deleteGo);
        }

        // With both buttons present, only the delete button's border stays visible.
        if (isEnableAdd && isEnableDelete) {
            addGo.transform.Find ("border").gameObject.SetActive (false);
        }
    }
}
