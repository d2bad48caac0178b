/*
 * Previews a subtract operation through MenuHandler.Current while the pointer hovers this menu
 * item and the item is enabled. It clears that preview when hover ends or the item is destroyed,
 * and does nothing while no current handler exists.
 */
using UnityEngine;

public class PopUpSubtractElem : MonoBehaviour
{
    private SBMenuItem_Style4 m_menuItem;

    void Start()
    {
        m_menuItem = transform.GetComponent<SBMenuItem_Style4>();
    }

    private void OnHover(bool value)
    {
        if (MenuHandler.Current == null) return;

        if (value && m_menuItem.enabled)
            MenuHandler.Current.UpdateTempSubtractPart();
        else
            MenuHandler.Current.ResetTempSubtractPart();
    }

    private void OnDestroy()
    {
        if (MenuHandler.Current != null) MenuHandler.Current.ResetTempSubtractPart();
    }
}
