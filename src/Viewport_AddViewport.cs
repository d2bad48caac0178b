/*
 * Shows an "Add viewport" tooltip when notified with isShow true; hiding does nothing.
 */
using UnityEngine;

public class Viewport_AddViewport : MonoBehaviour {
    void OnTooltip(bool isShow) {
        if (isShow) {
            UITooltip.Show ("Add viewport");
        }
    }
}
