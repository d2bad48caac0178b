/*
 * Main bar button that sends an export selection to the shared menu handler on click and shows a
 * tooltip. On start it reveals the sibling ExportInternal button when the editor reports new
 * internal parts.
 */
using UnityEngine;

public class MainBar_Export : MonoBehaviour
{
    void Start()
    {
        if (BLPartEditor.Instance.HasNewPartsInternal)
        {
            transform.parent.Find("ExportInternal").gameObject.SetActive(true);
        }
    }

    void OnClick()
    {
        MenuHandler.Current.handleMenuSelection("Export to Studio", null, true);
    }

    void OnTooltip(bool isShow)
    {
        if (isShow)
        {
            UITooltip.Show("Export parts directly to Studio");
        }
    }
}
