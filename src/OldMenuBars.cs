/*
 * Controllers for the in-window View, Edit, File, Export and Model menus. Each finds its menu
 * items under a FlowLayout child by their object names. View and Edit poll editor state every
 * frame. File, Export and Model set enablement once in Start, so they reflect the state at the
 * moment the menu object starts.
 */
using UnityEngine;
using System.Text.RegularExpressions;
using Zalvevio.Library.Commands;

/// <summary>
/// Each frame, relabels the ground item from the world's hidden state and enables the three zoom
/// items only while there is a current viewport.
/// </summary>
public class MenuBar_View : MonoBehaviour
{
    private SBMenuItem_Style6 zoomInMenu;
    private SBMenuItem_Style6 zoomOutMenu;
    private SBMenuItem_Style6 zoomToFitMenu;
    private SBMenuItem_Style6 hideGroundMenu;

    private void getComponents()
    {
        Transform list = transform.Find("FlowLayout");
        zoomInMenu = list.Find("Zoom In").GetComponent<SBMenuItem_Style6>();
        zoomOutMenu = list.Find("Zoom Out").GetComponent<SBMenuItem_Style6>();
        zoomToFitMenu = list.Find("Zoom to Fit").GetComponent<SBMenuItem_Style6>();
        hideGroundMenu = list.Find("Hide Ground").GetComponent<SBMenuItem_Style6>();
    }

    void Start()
    {
        getComponents();
        // Applies the state once as soon as the items are found.
        Update();
    }

    void Update()
    {
        if (GameWorld.Current.IsHidedGround)
            hideGroundMenu.OriginalText = "Show Ground";
        else
            hideGroundMenu.OriginalText = "Hide Ground";

        if (ViewportsManager.Instance.CurrentViewport == null)
        {
            zoomInMenu.disable();
            zoomOutMenu.disable();
            zoomToFitMenu.disable();
        }
        else
        {
            zoomInMenu.enable();
            zoomOutMenu.enable();
            zoomToFitMenu.enable();
        }
    }
}

/// <summary>
/// Starts with all seven items disabled. Each frame it then enables or disables them from undo and
/// redo emptiness, the selection count and the clipboard.
/// </summary>
public class Menubar_Edit : MonoBehaviour
{
    private SBMenuItem_Style6 undoMenu;
    private SBMenuItem_Style6 redoMenu;
    private SBMenuItem_Style6 cutMenu;
    private SBMenuItem_Style6 copyMenu;
    private SBMenuItem_Style6 duplicateMenu;
    private SBMenuItem_Style6 pasteMenu;
    private SBMenuItem_Style6 delMenu;

    void Start()
    {
        Transform list = transform.Find("FlowLayout");

        undoMenu = list.Find("Undo").GetComponent<SBMenuItem_Style6>();
        redoMenu = list.Find("Redo").GetComponent<SBMenuItem_Style6>();
        cutMenu = list.Find("Cut").GetComponent<SBMenuItem_Style6>();
        copyMenu = list.Find("Copy").GetComponent<SBMenuItem_Style6>();
        duplicateMenu = list.Find("Duplicate").GetComponent<SBMenuItem_Style6>();
        pasteMenu = list.Find("Paste").GetComponent<SBMenuItem_Style6>();
        delMenu = list.Find("Delete").GetComponent<SBMenuItem_Style6>();

        // Setting IsDisable directly gives the first frame's comparisons a known starting point,
        // so only what applies gets enabled.
        undoMenu.IsDisable = true;
        redoMenu.IsDisable = true;
        cutMenu.IsDisable = true;
        copyMenu.IsDisable = true;
        duplicateMenu.IsDisable = true;
        pasteMenu.IsDisable = true;
        delMenu.IsDisable = true;
    }

    void Update()
    {
        OnUpdateSelectionOrCopyPaste();
    }

    /// <summary>
    /// An item is switched only when its IsDisable differs from the wanted state, so enable and
    /// disable run on changes rather than every frame. Example: selecting one part makes
    /// SelectingCount 1, so copy, duplicate, cut and delete are enabled once. On later frames
    /// IsDisable is already false, so nothing is called.
    /// </summary>
    void OnUpdateSelectionOrCopyPaste()
    {
        if (UndoRedoManager.Instance.IsEmpty_Redo)
        {
            if (!redoMenu.IsDisable)
                redoMenu.disable();
        }
        else
        {
            if (redoMenu.IsDisable)
                redoMenu.enable();
        }

        if (UndoRedoManager.Instance.IsEmpty_Undo)
        {
            if (!undoMenu.IsDisable)
                undoMenu.disable();
        }
        else
        {
            if (undoMenu.IsDisable)
                undoMenu.enable();
        }


        if (SelectionManager.Instance.SelectingCount != 0)
        {
            if (copyMenu.IsDisable)
                copyMenu.enable();
            if (duplicateMenu.IsDisable)
                duplicateMenu.enable();
            if (cutMenu.IsDisable)
                cutMenu.enable();
            if (delMenu.IsDisable)
                delMenu.enable();
        }
        else
        {
            if (!copyMenu.IsDisable)
                copyMenu.disable();
            if (!duplicateMenu.IsDisable)
                duplicateMenu.disable();
            if (!cutMenu.IsDisable)
                cutMenu.disable();
            if (!delMenu.IsDisable)
                delMenu.disable();
        }

        if (CopyNPasteManager.Instance.IsEmpty)
        {
            if (!pasteMenu.IsDisable)
                pasteMenu.disable();
        }
        else
        {
            if (pasteMenu.IsDisable)
                pasteMenu.enable();
        }
    }
}

/// <summary>
/// Sets the File menu once at start. Export is disabled when no descendant of the loaded model has
/// a face mesh or connectivity. Save is disabled while the loaded file is unchanged. LoadedModel
/// must be non-null when this runs.
/// </summary>
public class Menubar_File : MonoBehaviour
{
    private SBMenuItem_Style6 saveMenu;

    void Start()
    {
        Transform list = transform.Find("FlowLayout");

        saveMenu = list.Find("Save").GetComponent<SBMenuItem_Style6>();

        if (!BLPartEditor.Instance.LoadedModel.HasFaceMeshIncludingDescendent && !BLPartEditor.Instance.LoadedModel.HasConnIncludingDescendent)
            list.Find("Export").GetComponent<SBMenuItem_Style6>().IsDisable = true;
        if (!BLPartEditor.Instance.IsLoadedFileChanged)
            saveMenu.IsDisable = true;
    }
}

/// <summary>
/// Disables the three mesh exports when no descendant has a face mesh, and the conn export when
/// none has connectivity. Items are only ever disabled here, so the rest keep whatever state they
/// already had.
/// </summary>
public class Menubar_File_Export : MonoBehaviour
{
    void Start()
    {
        Transform list = transform.Find("FlowLayout");

        if (!BLPartEditor.Instance.LoadedModel.HasFaceMeshIncludingDescendent)
        {
            list.Find("Export As LDraw").GetComponent<SBMenuItem_Style3>().IsDisable = true;
            list.Find("Export As Obj").GetComponent<SBMenuItem_Style3>().IsDisable = true;
            list.Find("Export to Studio").GetComponent<SBMenuItem_Style3>().IsDisable = true;
        }

        if (!BLPartEditor.Instance.LoadedModel.HasConnIncludingDescendent)
            list.Find("Export As Conn").GetComponent<SBMenuItem_Style3>().IsDisable = true;
    }
}

/// <summary>
/// Reads group and outline possibilities once at start, through the same MenuHandler calls
/// MenubarForMac uses, and sets the items to match.
/// </summary>
public class Menubar_Model : MonoBehaviour
{
    private SBMenuItem_Style6 m_group;
    private SBMenuItem_Style6 m_ungroup;
    private SBMenuItem_Style6 m_ungroupAll;
    private SBMenuItem_Style6 m_putInGroup;
    private SBMenuItem_Style6 m_removeFromGroup;
    private SBMenuItem_Style6 m_generateOutlines;
    private SBMenuItem_Style6 m_removeOutlines;

    private void getComponents()
    {
        Transform list = transform.Find("FlowLayout");
        m_group = list.Find("Group").GetComponent<SBMenuItem_Style6>();
        m_ungroup = list.Find("Ungroup").GetComponent<SBMenuItem_Style6>();
        m_ungroupAll = list.Find("Ungroup All").GetComponent<SBMenuItem_Style6>();
        m_putInGroup = list.Find("Put in Near Group").GetComponent<SBMenuItem_Style6>();
        m_removeFromGroup = list.Find("Remove from Group").GetComponent<SBMenuItem_Style6>();
        m_generateOutlines = list.Find("Generate Outlines").GetComponent<SBMenuItem_Style6>();
        m_removeOutlines = list.Find("Remove All Outlines").GetComponent<SBMenuItem_Style6>();
    }

    void Start()
    {
        getComponents();

        bool isGroupPossible, isUngroupPossible, isAddToGroupPossible, isRemoveFromGroupPossible;
        MenuHandler.GetIsGroupUngroupPossible(out isGroupPossible, out isUngroupPossible, out isAddToGroupPossible, out isRemoveFromGroupPossible);

        // Allowed items are turned on with enable(), while refused ones only get IsDisable set.
        // Ungroup and Ungroup All share one flag, as do the two outline items.
        if (isGroupPossible)
            m_group.enable();
        else
            m_group.IsDisable = true;
        if (isUngroupPossible)
        {
            m_ungroup.enable();
            m_ungroupAll.enable();
        }
        else
        {
            m_ungroup.IsDisable = true;
            m_ungroupAll.IsDisable = true;
        }
        if (isAddToGroupPossible)
            m_putInGroup.enable();
        else
            m_putInGroup.IsDisable = true;
        if (isRemoveFromGroupPossible)
            m_removeFromGroup.enable();
        else
            m_removeFromGroup.IsDisable = true;

        if (MenuHandler.GetIsGenerateOutlinesPossible())
        {
            m_generateOutlines.enable();
            m_removeOutlines.enable();
        }
        else
        {
            m_generateOutlines.IsDisable = true;
            m_removeOutlines.IsDisable = true;
        }
    }
}
