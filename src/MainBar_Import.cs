/*
 * Main bar button that sends an import selection to the shared menu handler on click and shows a
 * tooltip on hover.
 */
using UnityEngine;

public class MainBar_Import : MonoBehaviour
{
    void Start()
    {

    }

    void OnClick()
    {
        MenuHandler.Current.handleMenuSelection("Import", null, true);
    }

    void OnTooltip(bool isShow)
    {
        if (isShow)
        {
            UITooltip.Show("Import 3d files or Studio parts");
        }
    }
}
