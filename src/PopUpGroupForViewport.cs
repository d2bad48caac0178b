/*
 * Disables entries of a group/ungroup popup menu that cannot apply right now. Start finds five
 * menu items under the "FlowLayout" child by object name, asks MenuHandler once for four
 * availability flags, and disables each item whose flag is false; nothing rechecks them later.
 */
using UnityEngine;

public class PopUpGroupForViewport : MonoBehaviour {
    private SBMenuItem_Style4 m_groupMenu;
    private SBMenuItem_Style4 m_ungroupMenu;
    private SBMenuItem_Style4 m_ungroupAllMenu;

    private SBMenuItem_Style4 m_putMenu;
    private SBMenuItem_Style4 m_removeMenu;

    void Start() {

        Transform items = transform.Find("FlowLayout");

        m_groupMenu = items.Find("Group").GetComponent<SBMenuItem_Style4>();
        m_ungroupMenu = items.Find("Ungroup").GetComponent<SBMenuItem_Style4>();
        m_ungroupAllMenu = items.Find("UngroupAll").GetComponent<SBMenuItem_Style4>();
        m_putMenu = items.Find("Put in Near Group").GetComponent<SBMenuItem_Style4>();
        m_removeMenu = items.Find("Remove from Group").GetComponent<SBMenuItem_Style4>();

        bool groupPossible, ungroupPossible, putInGroupPossible, removeFromGroupPossible;
        MenuHandler.GetIsGroupUngroupPossible(out groupPossible, out ungroupPossible, out putInGroupPossible, out removeFromGroupPossible);

        if (!groupPossible) m_groupMenu.disable();
        // One ungroup flag governs both Ungroup and UngroupAll, so these two items are always
        // enabled or disabled together.
        if (!ungroupPossible) { m_ungroupMenu.disable(); m_ungroupAllMenu.disable(); }
        if (!putInGroupPossible) m_putMenu.disable();
        if (!removeFromGroupPossible) m_removeMenu.disable();
    }
}
