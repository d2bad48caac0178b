/*
 * Adds the PopUpDialog type name to UICamera's notify filter for as long as this component lives.
 */
using UnityEngine;

public class PopUpDialog : MonoBehaviour
{
    void Start()
    {
        UICamera.filterEventNotifyByTag.Add(typeof(PopUpDialog).Name);
    }

    void OnDestroy()
    {
        UICamera.filterEventNotifyByTag.Remove(typeof(PopUpDialog).Name);
    }
}
