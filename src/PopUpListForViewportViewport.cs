/*
 * Greys out the Delete Viewport entry of this popup when only one viewport exists.
 */
using UnityEngine;

public class PopUpListForViewportViewport : MonoBehaviour {

	// Down below are Unity functions
	//========================================================================
	
	// Use this for initialization
	void Start () {
        SBMenuItem_Style6 deleteViewportButton = (SBMenuItem_Style6)transform.Find("FlowLayout").Find("Delete Viewport").GetComponent<SBMenuItem_Style6>();
        // This is checked once in Start, so later changes to the viewport count are not reflected.
        if (ViewportsManager.Instance.ViewportList.Count == 1)
        {
            deleteViewportButton.IsDisable = true;

        }
	}
}
