/*
 * Main bar button that sends a server submit selection to the shared menu handler and shows a
 * tooltip.
 */
using UnityEngine;

public class MainBar_Upload : MonoBehaviour
{
    void OnClick()
    {
        MenuHandler.Current.handleMenuSelection("Submit to Server", null, true);
    }

    void OnTooltip(bool isShow)
    {
        if (isShow)
        {
            UITooltip.Show("Submit to server");
        }
    }
}
