/*
 * Turns key presses into editor commands through a table of user-editable bindings. Each binding
 * is a lowercase string of the form "shift+cmd+ctrl+alt+key", with modifiers always in that order.
 * initDictionary fills the live table from preferences, adds the fixed per-platform bindings, and
 * adds the default custom ones when the saved table was empty. It then drops extra strings for one
 * item and builds a per-item KeyCode list that GetKey and GetKeyUpOrDown poll. OnKey builds the
 * string for each UICamera key event and dispatches it through handleKey to menus, tools,
 * selection moves and rotations. Repeated keyboard moves and rotations are merged into one undo
 * action until the selection changes or an undo or redo happens.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class KeyboardShortCutManager : MonoBehaviour {

    #region IMPLEMENT SINGLETON

    /// <summary>
    /// Assigned at the end of Start and cleared in OnDestroy, so it is null before Start has run
    /// and after the object is destroyed.
    /// </summary>
    public static KeyboardShortCutManager Current;
    public static OverwriteNotoficationDelegate onShortcutOverwrited;

    /// <summary>
    /// Mirrors Start: it removes the same three handlers. Any handler added in Start must also be
    /// removed here, or the singletons would keep calling into a destroyed component.
    /// </summary>
    void OnDestroy() {
        UICamera.onKey -= OnKey;
        EventDelegate.Remove(SelectionManager.Instance.onChanged, HandleSelectionStateChanged);
        UndoRedoManager.Instance.onUndoRedo -= HandleSelectionStateChanged;

        Current = null;
    }

    /// <summary>
    /// The tables are built before OnKey is subscribed, so the first key event already finds
    /// bindings.
    /// </summary>
    void Start() {
        initDictionary();
        UICamera.onKey += OnKey; // The key event to handle keyboard function call
        EventDelegate.Add(SelectionManager.Instance.onChanged, HandleSelectionStateChanged);
        UndoRedoManager.Instance.onUndoRedo += HandleSelectionStateChanged;

        Current = this;
    }

    #endregion

    #region SHORTCUT

    /// <summary>
    /// Maps a family name ("Control", "File", "Edit", "Model", "View", "Toolbar") to its items, in
    /// the order initDictionary adds them. Some items, such as the Drag_ ones, get no default key
    /// string.
    /// </summary>
    Dictionary<string, List<KeyboardShortcutItemT>> m_familyNameToCustomShortcutItemListDic = new Dictionary<string, List<KeyboardShortcutItemT>>();

    public Dictionary<string, List<KeyboardShortcutItemT>> FamilyNameToCustomShortcutItemListDic {
        get { return m_familyNameToCustomShortcutItemListDic;}
        }

    /// <summary>
    /// Live binding table keyed by the lowercase string that GetKeyString builds. handleKey,
    /// CheckIsValid and UpdateShortcutItemToKeyCodeDic all read it, and UpdateShortcut replaces its
    /// contents.
    /// </summary>
    Dictionary<string, KeyboardShortcutItemT> m_keyStringToShortcutItemDic = new Dictionary<string, KeyboardShortcutItemT>();

    /// <summary>
    /// Derived from the live table by UpdateShortcutItemToKeyCodeDic. It must be rebuilt after
    /// every change to the table, or GetKey and GetKeyUpOrDown keep polling old keys.
    /// </summary>
    Dictionary<KeyboardShortcutItemT, List<KeyCode>> m_shortcutItemToKeyCodeDic = new Dictionary<KeyboardShortcutItemT, List<KeyCode>>();

    public Dictionary<string, KeyboardShortcutItemT> KeyStringToShortcutItemDic {
        get{ return m_keyStringToShortcutItemDic;}
        }

    /// <summary>
    /// Built lazily by the property below and then cached. Later edits to the live table never
    /// reach it.
    /// </summary>
    Dictionary<string, KeyboardShortcutItemT> m_DefaultKeyStringToShortcutItemDic;

    /// <summary>
    /// Builds the factory bindings into a new dictionary with the same steps initDictionary uses on
    /// the live one (fixed, then default custom, then duplicates dropped). The live table is left
    /// untouched.
    /// </summary>
    public Dictionary<string, KeyboardShortcutItemT> DefaultKeyStringToShortcutItemDic {
        get{
            if (m_DefaultKeyStringToShortcutItemDic == null) {
                m_DefaultKeyStringToShortcutItemDic = new Dictionary<string, KeyboardShortcutItemT>();
                // reset the shortcut
                if (Application.platform == RuntimePlatform.OSXEditor ||Application.platform == RuntimePlatform.OSXPlayer) {
                    initStaticShortcut_Mac(m_DefaultKeyStringToShortcutItemDic);
                    resetCustomShortcut_Mac(m_DefaultKeyStringToShortcutItemDic);
                }
                else {
                    initStaticShortcut_Window(m_DefaultKeyStringToShortcutItemDic);
                    resetCustomShortcut_Win(m_DefaultKeyStringToShortcutItemDic);
                }

                // Passing the dictionary explicitly keeps the live table out of this pass.
                removeDuplicatedKeyMap(m_DefaultKeyStringToShortcutItemDic);
            }
            return m_DefaultKeyStringToShortcutItemDic;
        }
    }

    /// <summary>
    /// Runs once from Start. The family lists only group items and carry no keys. The key strings
    /// come from preferences plus the platform-specific adds below.
    /// </summary>
    private void initDictionary() {

        /// Customized Keymap...
        List<KeyboardShortcutItemT> customKeyList = new List<KeyboardShortcutItemT>();
        // Add throws if a family name repeats, so each name may be added only once per call.
        m_familyNameToCustomShortcutItemListDic.Add("Control", customKeyList);

        // control
        customKeyList.Add(KeyboardShortcutItemT.Escape);
        customKeyList.Add(KeyboardShortcutItemT.MoveFine);
        customKeyList.Add(KeyboardShortcutItemT.UniformScale);

        customKeyList.Add(KeyboardShortcutItemT.SelectAllBricks);
        customKeyList.Add(KeyboardShortcutItemT.SelectInTurn);


        customKeyList.Add(KeyboardShortcutItemT.Move_Left);
        customKeyList.Add(KeyboardShortcutItemT.Move_Right);
        customKeyList.Add(KeyboardShortcutItemT.Move_Forward);
        customKeyList.Add(KeyboardShortcutItemT.Move_Backward);
        
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Forward);
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Backward);
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Left);
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Right);
        
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Forward_45);
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Backward_45);
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Left_45);
        customKeyList.Add(KeyboardShortcutItemT.Rotate_Right_45);
        
        customKeyList.Add(KeyboardShortcutItemT.ActionPalette_Translation);
        customKeyList.Add(KeyboardShortcutItemT.ActionPalette_Rotation);


        // These items get no default key string in either reset method, so they stay unbound until
        // the user assigns one.
        customKeyList.Add(KeyboardShortcutItemT.Drag_IgnoreGuide);
        customKeyList.Add(KeyboardShortcutItemT.Drag_SecondaryGuide);
        customKeyList.Add(KeyboardShortcutItemT.Drag_AutoRotate);

        customKeyList.Add(KeyboardShortcutItemT.Drag_GlobalGrid);
        
        // File
        customKeyList = new List<KeyboardShortcutItemT>();
        m_familyNameToCustomShortcutItemListDic.Add("File", customKeyList);

        customKeyList.Add(KeyboardShortcutItemT.New);
        customKeyList.Add(KeyboardShortcutItemT.Open);
        customKeyList.Add(KeyboardShortcutItemT.Save);
        customKeyList.Add(KeyboardShortcutItemT.SaveAs);
        customKeyList.Add(KeyboardShortcutItemT.Quit);

        customKeyList.Add(KeyboardShortcutItemT.ImportModel);
        customKeyList.Add(KeyboardShortcutItemT.ExportToStudio);
        

        // Edit
        customKeyList = new List<KeyboardShortcutItemT>();
        m_familyNameToCustomShortcutItemListDic.Add("Edit", customKeyList);

        customKeyList.Add(KeyboardShortcutItemT.Undo);
        customKeyList.Add(KeyboardShortcutItemT.Redo);
        customKeyList.Add(KeyboardShortcutItemT.Cut);
        customKeyList.Add(KeyboardShortcutItemT.Copy);
        customKeyList.Add(KeyboardShortcutItemT.Delete);
        customKeyList.Add(KeyboardShortcutItemT.Paste);
        customKeyList.Add(KeyboardShortcutItemT.Duplicate);


        // model
        customKeyList = new List<KeyboardShortcutItemT>();
        m_familyNameToCustomShortcutItemListDic.Add("Model", customKeyList);

        customKeyList.Add(KeyboardShortcutItemT.Group);
        customKeyList.Add(KeyboardShortcutItemT.Ungroup);
        customKeyList.Add(KeyboardShortcutItemT.PutInNearGroup);
        customKeyList.Add(KeyboardShortcutItemT.RemoveFromGroup);
        customKeyList.Add(KeyboardShortcutItemT.GenerateOutline);


        // view
        customKeyList = new List<KeyboardShortcutItemT>();
        m_familyNameToCustomShortcutItemListDic.Add("View", customKeyList);

        customKeyList.Add(KeyboardShortcutItemT.ZoomIn);
        customKeyList.Add(KeyboardShortcutItemT.ZoomOut);
        customKeyList.Add(KeyboardShortcutItemT.ZoomToFit);

        customKeyList.Add(KeyboardShortcutItemT.EnterFullScreen);
        customKeyList.Add(KeyboardShortcutItemT.HideGround);


        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Free);
        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Front);
        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Back);
        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Left);
        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Right);
        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Top);
        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Bottom);
        customKeyList.Add(KeyboardShortcutItemT.CameraRotation_Ortho);




        // toolbar
        customKeyList = new List<KeyboardShortcutItemT>();
        m_familyNameToCustomShortcutItemListDic.Add("Toolbar", customKeyList);


        customKeyList.Add(KeyboardShortcutItemT.MainMode_Shape);
        customKeyList.Add(KeyboardShortcutItemT.MainMode_Conn);
        customKeyList.Add(KeyboardShortcutItemT.MainMode_Change);

        customKeyList.Add(KeyboardShortcutItemT.SelectMode_Default);
        customKeyList.Add(KeyboardShortcutItemT.SelectMode_Stud);
        customKeyList.Add(KeyboardShortcutItemT.SelectMode_Bottom);
        customKeyList.Add(KeyboardShortcutItemT.SelectMode_Acc);
        
        customKeyList.Add(KeyboardShortcutItemT.ToolDrawBrick);
        customKeyList.Add(KeyboardShortcutItemT.ToolDrawStud);
        customKeyList.Add(KeyboardShortcutItemT.ToolDrawBottom);
        customKeyList.Add(KeyboardShortcutItemT.ToolDrawAcc);
        customKeyList.Add(KeyboardShortcutItemT.ToolCutHoles);

        customKeyList.Add(KeyboardShortcutItemT.SnapToGrid);

        customKeyList.Add(KeyboardShortcutItemT.Preferences);



        /// static shortcut..

        // we have to store it as member variable , only that we can know which one is the static shortcut
        // thus we can remove duplicated keymap...
        m_keyStringToShortcutItemDic = Preferences.Instance.KeyboardShortcutPref.KeyStringToShortcutItemDic;

        // and if user change it outside, thus if we wanna get it back to default, we should reset custom shortcut
        bool needResetCustom = false;
        // Measured before the fixed bindings are added, because those adds would make the count
        // non-zero. Only a table that was empty in preferences gets the default custom bindings.
        needResetCustom = m_keyStringToShortcutItemDic.Count == 0;

        // Command-key bindings apply in both the macOS editor and the macOS player. Every other
        // platform gets Ctrl-based ones.
        if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer) {
            initStaticShortcut_Mac();

            if(needResetCustom)
                resetCustomShortcut_Mac();
        }
        else {
            initStaticShortcut_Window();

            if(needResetCustom)
                resetCustomShortcut_Win();
        }


        // Dropping duplicates must come before building the KeyCode lists, so that each item's
        // polled keys come from the string that is kept.
        removeDuplicatedKeyMap();
        // Without this rebuild, GetKey and GetKeyUpOrDown would find no entries for any item.
        UpdateShortcutItemToKeyCodeDic();
    }


    // static shortcut shouldnt be changed
    void initStaticShortcut_Window(Dictionary<string, KeyboardShortcutItemT> keyStringToShortcutItemDic = null) {
        // With no argument it fills the live table. DefaultKeyStringToShortcutItemDic passes its
        // own new dictionary instead.
        if(keyStringToShortcutItemDic == null)
            keyStringToShortcutItemDic = m_keyStringToShortcutItemDic;

        // NOT NECESSARY to initStatic, if already init.. The saved preferences keep Escape, Alt and
        // Shift (user-assignable) but never a static binding, so a static one marks it.
        if (keyStringToShortcutItemDic.ContainsKey(("Ctrl+" + KeyCode.N.ToString()).ToLower()))
            return;

        // Add throws on a key string that is already present. The catch logs it, and the bindings
        // after that point in the block are not added.
        try {
            // Escape, Alt and Shift are guarded with ContainsKey because saved preferences can
            // already hold them.
            if (!keyStringToShortcutItemDic.ContainsKey(KeyCode.Escape.ToString().ToLower()))
                keyStringToShortcutItemDic.Add(KeyCode.Escape.ToString().ToLower(), KeyboardShortcutItemT.Escape);

            if (!keyStringToShortcutItemDic.ContainsKey("Alt".ToLower()))
                keyStringToShortcutItemDic.Add("Alt".ToLower(), KeyboardShortcutItemT.MoveFine);
            if (!keyStringToShortcutItemDic.ContainsKey("shift".ToLower()))
                keyStringToShortcutItemDic.Add("shift".ToLower(), KeyboardShortcutItemT.UniformScale);


            //File
            keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.N.ToString()).ToLower(), KeyboardShortcutItemT.New);
            keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.O.ToString()).ToLower(), KeyboardShortcutItemT.Open);
            keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.S.ToString()).ToLower(), KeyboardShortcutItemT.Save);
            // The modifier order matches GetKeyString (shift before ctrl), so this string,
            // lowercased to "shift+ctrl+s", equals the one built when Shift, Ctrl and S are
            // pressed.
            keyStringToShortcutItemDic.Add(("shift+Ctrl+" + KeyCode.S.ToString()).ToLower(), KeyboardShortcutItemT.SaveAs);

            keyStringToShortcutItemDic.Add(("Alt+" + KeyCode.F4.ToString()).ToLower(), KeyboardShortcutItemT.Quit);

            // Edit
            keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.Z.ToString()).ToLower(), KeyboardShortcutItemT.Undo);
            keyStringToShortcutItemDic.Add(("shift+Ctrl+" + KeyCode.Z.ToString()).ToLower(), KeyboardShortcutItemT.Redo);
            keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.X.ToString()).ToLower(), KeyboardShortcutItemT.Cut);
            keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.C.ToString()).ToLower(), KeyboardShortcutItemT.Copy);
            // Delete and Backspace both map to Delete. Only the first string met in the table gets
            // KeyCodes in UpdateShortcutItemToKeyCodeDic.
            keyStringToShortcutItemDic.Add(KeyCode.Delete.ToString().ToLower(), KeyboardShortcutItemT.Delete);
            keyStringToShortcutItemDic.Add(KeyCode.Backspace.ToString().ToLower(), KeyboardShortcutItemT.Delete);
            keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.V.ToString()).ToLower(), KeyboardShortcutItemT.Paste);


            // View
            keyStringToShortcutItemDic.Add(("Alt+" + KeyCode.Return.ToString()).ToLower(), KeyboardShortcutItemT.EnterFullScreen);
        }
        catch (System.Exception e) {
            // The exception is logged and swallowed, so start-up continues with a partly filled
            // table.
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// Mac version of the fixed bindings, using Cmd where Windows uses Ctrl, with the same guards.
    /// </summary>
    void initStaticShortcut_Mac(Dictionary<string, KeyboardShortcutItemT> keyStringToShortcutItemDic = null) {
        // Same defaulting as the Windows version: no argument means the live table.
        if(keyStringToShortcutItemDic == null)
            keyStringToShortcutItemDic = m_keyStringToShortcutItemDic;

        // NOT NECESSARY to initStatic, if already init.. The saved preferences keep Escape, Alt and
        // Shift (user-assignable) but never a static binding, so a static one marks it.
        if (keyStringToShortcutItemDic.ContainsKey(("Cmd+" + KeyCode.N.ToString()).ToLower()))
            return;

        try {
            if (!keyStringToShortcutItemDic.ContainsKey(KeyCode.Escape.ToString().ToLower()))
                keyStringToShortcutItemDic.Add(KeyCode.Escape.ToString().ToLower(), KeyboardShortcutItemT.Escape);

            if (!keyStringToShortcutItemDic.ContainsKey("Alt".ToLower()))
                keyStringToShortcutItemDic.Add("Alt".ToLower(), KeyboardShortcutItemT.MoveFine);
            if (!keyStringToShortcutItemDic.ContainsKey("shift".ToLower()))
                keyStringToShortcutItemDic.Add("shift".ToLower(), KeyboardShortcutItemT.UniformScale);


            //File
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.N.ToString()).ToLower(), KeyboardShortcutItemT.New);
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.O.ToString()).ToLower(), KeyboardShortcutItemT.Open);
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.S.ToString()).ToLower(), KeyboardShortcutItemT.Save);
            keyStringToShortcutItemDic.Add(("shift+Cmd+" + KeyCode.S.ToString()).ToLower(), KeyboardShortcutItemT.SaveAs);

            // macOS quits with Cmd+Q where Windows uses Alt+F4.
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.Q.ToString()).ToLower(), KeyboardShortcutItemT.Quit);

            // Edit
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.Z.ToString()).ToLower(), KeyboardShortcutItemT.Undo);
            keyStringToShortcutItemDic.Add(("shift+Cmd+" + KeyCode.Z.ToString()).ToLower(), KeyboardShortcutItemT.Redo);
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.X.ToString()).ToLower(), KeyboardShortcutItemT.Cut);
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.C.ToString()).ToLower(), KeyboardShortcutItemT.Copy);
            keyStringToShortcutItemDic.Add(KeyCode.Delete.ToString().ToLower(), KeyboardShortcutItemT.Delete);
            keyStringToShortcutItemDic.Add(KeyCode.Backspace.ToString().ToLower(), KeyboardShortcutItemT.Delete);
            keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.V.ToString()).ToLower(), KeyboardShortcutItemT.Paste);


            // View
            keyStringToShortcutItemDic.Add(("shift+Cmd+" + KeyCode.F.ToString()).ToLower(), KeyboardShortcutItemT.EnterFullScreen);
        }
        catch (System.Exception e) {
            Debug.LogError(e);
        }

    }


    // can be reseted...
    void resetShortcut_Common(Dictionary<string, KeyboardShortcutItemT> keyStringToShortcutItemDic = null) {
        // Uses Add with no guard or catch, so the target must not already hold any of these
        // strings. initDictionary only calls it when the saved table was empty; the default
        // builder calls it on a dictionary holding only the fixed bindings.
        if(keyStringToShortcutItemDic == null)
            keyStringToShortcutItemDic = m_keyStringToShortcutItemDic;

        // The plain arrow keys rotate by 90 degrees, and Shift plus an arrow rotates by 45
        // degrees.
        keyStringToShortcutItemDic.Add(KeyCode.LeftArrow.ToString().ToLower(), KeyboardShortcutItemT.Rotate_Left);
        keyStringToShortcutItemDic.Add(KeyCode.RightArrow.ToString().ToLower(), KeyboardShortcutItemT.Rotate_Right);
        keyStringToShortcutItemDic.Add(KeyCode.UpArrow.ToString().ToLower(), KeyboardShortcutItemT.Rotate_Forward);
        keyStringToShortcutItemDic.Add(KeyCode.DownArrow.ToString().ToLower(), KeyboardShortcutItemT.Rotate_Backward);

        keyStringToShortcutItemDic.Add(("shift+" + KeyCode.LeftArrow.ToString()).ToLower(), KeyboardShortcutItemT.Rotate_Left_45);
        keyStringToShortcutItemDic.Add(("shift+" + KeyCode.RightArrow.ToString()).ToLower(), KeyboardShortcutItemT.Rotate_Right_45);
        keyStringToShortcutItemDic.Add(("shift+" + KeyCode.UpArrow.ToString()).ToLower(), KeyboardShortcutItemT.Rotate_Forward_45);
        keyStringToShortcutItemDic.Add(("shift+" + KeyCode.DownArrow.ToString()).ToLower(), KeyboardShortcutItemT.Rotate_Backward_45);


        // These bare letters do not clash with the modifier bindings. For example, "s" is
        // Move_Backward while "ctrl+s" is Save.
        keyStringToShortcutItemDic.Add(KeyCode.A.ToString().ToLower(), KeyboardShortcutItemT.Move_Left);
        keyStringToShortcutItemDic.Add(KeyCode.D.ToString().ToLower(), KeyboardShortcutItemT.Move_Right);
        keyStringToShortcutItemDic.Add(KeyCode.W.ToString().ToLower(), KeyboardShortcutItemT.Move_Forward);
        keyStringToShortcutItemDic.Add(KeyCode.S.ToString().ToLower(), KeyboardShortcutItemT.Move_Backward);

        keyStringToShortcutItemDic.Add(KeyCode.T.ToString().ToLower(),KeyboardShortcutItemT.ActionPalette_Translation);
        keyStringToShortcutItemDic.Add(KeyCode.R.ToString().ToLower(),KeyboardShortcutItemT.ActionPalette_Rotation);




        // Keypad digits pick fixed camera views, and the back-quote key picks the free perspective
        // view.
        keyStringToShortcutItemDic.Add(KeyCode.BackQuote.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Free);
        keyStringToShortcutItemDic.Add(KeyCode.Keypad1.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Front);
        keyStringToShortcutItemDic.Add(KeyCode.Keypad2.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Back);
        keyStringToShortcutItemDic.Add(KeyCode.Keypad3.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Left);
        keyStringToShortcutItemDic.Add(KeyCode.Keypad4.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Right);
        keyStringToShortcutItemDic.Add(KeyCode.Keypad5.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Top);
        keyStringToShortcutItemDic.Add(KeyCode.Keypad6.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Bottom);
        keyStringToShortcutItemDic.Add(KeyCode.Keypad7.ToString().ToLower(), KeyboardShortcutItemT.CameraRotation_Ortho);


        //mode and submode
        keyStringToShortcutItemDic.Add(KeyCode.Tab.ToString().ToLower(),		KeyboardShortcutItemT.MainMode_Change);

        // Bare "v" selects the default selection mode, while "ctrl+v" or "cmd+v" stays Paste.
        keyStringToShortcutItemDic.Add(KeyCode.V.ToString().ToLower(),			KeyboardShortcutItemT.SelectMode_Default);

        keyStringToShortcutItemDic.Add(KeyCode.M.ToString().ToLower(),			KeyboardShortcutItemT.ToolDrawBrick);
        keyStringToShortcutItemDic.Add(KeyCode.O.ToString().ToLower(),			KeyboardShortcutItemT.ToolDrawStud);

        keyStringToShortcutItemDic.Add(KeyCode.H.ToString().ToLower(),			KeyboardShortcutItemT.ToolCutHoles);
    }


    /// <summary>
    /// Adds the shared defaults first, then the Cmd-based ones. It throws if any string is already
    /// present.
    /// </summary>
    void resetCustomShortcut_Mac(Dictionary<string, KeyboardShortcutItemT> keyStringToShortcutItemDic = null) {
        if(keyStringToShortcutItemDic == null)
            keyStringToShortcutItemDic = m_keyStringToShortcutItemDic;

        resetShortcut_Common(keyStringToShortcutItemDic);

        keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.A.ToString()).ToLower(), KeyboardShortcutItemT.SelectAllBricks);

        keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.Equals.ToString()).ToLower(), KeyboardShortcutItemT.ZoomIn);
        keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.Minus.ToString()).ToLower(), KeyboardShortcutItemT.ZoomOut);
        keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.Alpha0.ToString()).ToLower(), KeyboardShortcutItemT.ZoomToFit);

        keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.G.ToString()).ToLower(), KeyboardShortcutItemT.Group);
        keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.U.ToString()).ToLower(), KeyboardShortcutItemT.Ungroup);

        keyStringToShortcutItemDic.Add(("Cmd+" + KeyCode.B.ToString()).ToLower(), KeyboardShortcutItemT.HideGround);

        keyStringToShortcutItemDic.Add(("shift+Cmd+" + KeyCode.Quote.ToString()).ToLower(), KeyboardShortcutItemT.SnapToGrid);
    }

    /// <summary>
    /// Windows counterpart of resetCustomShortcut_Mac, with Ctrl in place of Cmd.
    /// </summary>
    void resetCustomShortcut_Win(Dictionary<string, KeyboardShortcutItemT> keyStringToShortcutItemDic = null) {
        if(keyStringToShortcutItemDic == null)
            keyStringToShortcutItemDic = m_keyStringToShortcutItemDic;

        resetShortcut_Common(keyStringToShortcutItemDic);

        keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.A.ToString()).ToLower(), KeyboardShortcutItemT.SelectAllBricks);

        keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.Equals.ToString()).ToLower(), KeyboardShortcutItemT.ZoomIn);
        keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.Minus.ToString()).ToLower(), KeyboardShortcutItemT.ZoomOut);
        keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.Alpha0.ToString()).ToLower(), KeyboardShortcutItemT.ZoomToFit);

        keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.G.ToString()).ToLower(), KeyboardShortcutItemT.Group);
        keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.U.ToString()).ToLower(), KeyboardShortcutItemT.Ungroup);

        keyStringToShortcutItemDic.Add(("Ctrl+" + KeyCode.B.ToString()).ToLower(), KeyboardShortcutItemT.HideGround);

        keyStringToShortcutItemDic.Add(("shift+Ctrl+" + KeyCode.Quote.ToString()).ToLower(), KeyboardShortcutItemT.SnapToGrid);
    }

    /// <summary>
    /// We might want to remove the duplicated keymaps
    /// </summary>
    void removeDuplicatedKeyMap(Dictionary<string, KeyboardShortcutItemT> keyStringToShortcutItemDic = null) {
        // No argument means the live table. The default builder passes its own dictionary.
        if(keyStringToShortcutItemDic == null)
            keyStringToShortcutItemDic = m_keyStringToShortcutItemDic;


        // Records the first key string met for each item. Any later string for the same item is
        // queued for removal.
        Dictionary<KeyboardShortcutItemT, string> shortcutKeyStringDic = new Dictionary<KeyboardShortcutItemT, string>();
        List<string> duplicatedKeyStringList = new List<string>();

        // Removals are collected first and applied after the loop, because removing entries while
        // enumerating a Dictionary throws.
        foreach (KeyValuePair<string, KeyboardShortcutItemT> kvP in keyStringToShortcutItemDic) {
            // Items for which IsStaticShortcut returns true are skipped, so they may keep several
            // key strings.
            if (kvP.Value.IsStaticShortcut())
                continue;

            // Example: if "a" and "j" both map to Move_Left, whichever is enumerated first stays
            // and the other is removed.
            if(!shortcutKeyStringDic.ContainsKey(kvP.Value))
                shortcutKeyStringDic[kvP.Value] = kvP.Key;
            else 
                duplicatedKeyStringList.Add(kvP.Key);
        }

        // Removing by key string leaves the kept string for each item in place.
        foreach (string key in duplicatedKeyStringList) {
            keyStringToShortcutItemDic.Remove(key);
        }
    }

    /// <summary>
    /// Rebuilds the item-to-KeyCode lists from the live table. Only the first key string met for an
    /// item is used; later strings for that item add nothing.
    /// </summary>
    void UpdateShortcutItemToKeyCodeDic() {
        m_shortcutItemToKeyCodeDic.Clear();
        // Parallel arrays: the modifier prefix at each index stands for the KeyCode at the same
        // index. The left-hand codes only mark which modifier to test, and GetKey accepts either
        // side.
        string[] keyStringArray = new string[] { "shift+", "cmd+", "ctrl+", "alt+" };
        KeyCode [] keyCodeArray = new KeyCode[] { KeyCode.LeftShift, KeyCode.LeftCommand, KeyCode.LeftControl, KeyCode.LeftAlt};

        foreach (KeyValuePair<string, KeyboardShortcutItemT> kvp in m_keyStringToShortcutItemDic) {
            KeyboardShortcutItemT shortcutItem = kvp.Value;
            string keyString = kvp.Key;

            // An item that already has a list is skipped. A second string for the same item, such
            // as Backspace for Delete, is never polled.
            if(!m_shortcutItemToKeyCodeDic.ContainsKey(shortcutItem)){
                //Do not allow multiple key mapping to a single  shortcut.
                //Only update keyMap if this item has multiple mapping.

                List<KeyCode> keycodeList = new List<KeyCode>();
                // Counts the characters taken by the modifier prefixes so that they can be cut off
                // the front. Example: "shift+ctrl+s" matches "shift+" (6) and "ctrl+" (5), so trim
                // is 11 and the rest is "s".
                int trim = 0;
                for (int i = 0; i < keyStringArray.Length; i++) {
                    // Contains is used, not StartsWith, so this relies on modifiers being written
                    // before the key name, as every string built here is.
                    if (keyString.Contains(keyStringArray[i])) {
                        keycodeList.Add(keyCodeArray[i]);
                        trim += keyStringArray[i].Length;
                    }
                }
                // A bare "shift" or "alt" does not contain "shift+" or "alt+", so trim stays 0 and
                // the whole string is compared with KeyCode names below.
                keyString = keyString.Substring(trim);

                // Scans all KeyCode values for a lowercase name equal to the rest. If none
                // matches, the list holds only modifiers, or nothing at all.
                foreach (KeyCode kc in System.Enum.GetValues(typeof(KeyCode))) {
                    if (keyString.Equals(kc.ToString().ToLower())) {
                        keycodeList.Add(kc);
                        break;
                    }
                }

                // Each item gets exactly one list, possibly empty. An empty list makes both
                // polling methods return false.
                m_shortcutItemToKeyCodeDic.Add(shortcutItem, keycodeList);

            }
        }
    }

    /// <summary>
    /// True when every listed modifier is held, on either side, and the main key went up or down
    /// this frame. An unknown item or an empty list gives false.
    /// </summary>
    public bool GetKeyUpOrDown(KeyboardShortcutItemT item) {
        List<KeyCode> kcList;
        if (m_shortcutItemToKeyCodeDic.TryGetValue(item, out kcList)) {
            // Without this check an empty list would fall through the loop and return true for
            // every frame.
            if (kcList.Count == 0) {
                return false;
            }

            foreach (KeyCode kc in kcList) {
                switch (kc) {
                    // Modifiers are tested as held, not as changing this frame, so holding Ctrl
                    // first and then pressing Z still counts for "ctrl+z".
                    case KeyCode.LeftShift: {
                            if (!IsShift) {
                                return false;
                            }
                            break;
                        }
                    case KeyCode.LeftCommand: {
                            if (!IsCommand) {
                                return false;
                            }
                            break;
                        }
                    case KeyCode.LeftControl: {
                            if (!IsCtrl) {
                                return false;
                            }
                            break;
                        }
                    case KeyCode.LeftAlt: {
                            if (!IsAlt) {
                                return false;
                            }
                            break;
                        }
                    // Any non-modifier code must have gone up or down in this very frame. A key
                    // that is merely held down fails.
                    default: {
                            if (!Input.GetKeyUp(kc) && !Input.GetKeyDown(kc)) {
                                return false;
                            }
                            break;
                        }
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same walk as GetKeyUpOrDown, but the main key only has to be held. A list of only modifiers
    /// is true for as long as they are held.
    /// </summary>
    public bool GetKey(KeyboardShortcutItemT item) {
        List<KeyCode> kcList;
        if (m_shortcutItemToKeyCodeDic.TryGetValue(item, out kcList)) {
            if (kcList.Count == 0) {
                return false;
            }

            foreach (KeyCode kc in kcList) {
                switch(kc){
                case KeyCode.LeftShift:{
                        if (!IsShift) {
                            return false;
                        }
                        break;
                    }
                case KeyCode.LeftCommand:{
                        if (!IsCommand) {
                            return false;
                        }
                        break;
                    }
                case KeyCode.LeftControl:{
                        if (!IsCtrl) {
                            return false;
                        }
                        break;
                    }
                case KeyCode.LeftAlt:{
                        if (!IsAlt) {
                            return false;
                        }
                        break;
                    }
                default:{
                        if (!Input.GetKey(kc)) {
                            return false;
                        }
                        break;
                    }
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// A key string is valid for an item when it is unused, or is already bound to that same item.
    /// Example: "ctrl+g" is valid for Group but not for Ungroup while Group owns it.
    /// </summary>
    public bool CheckIsValid(KeyboardShortcutItemT item, string newKeyString) {

        KeyboardShortcutItemT shortcut;
        if (m_keyStringToShortcutItemDic.TryGetValue(newKeyString, out shortcut)) {
            if (shortcut != item) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clears the live table and copies every entry from the argument. The KeyCode lists are then
    /// rebuilt so that polling follows the new bindings at once.
    /// </summary>
    public void UpdateShortcut(Dictionary<string, KeyboardShortcutItemT> keyStringToShortcutItemDic) {
        m_keyStringToShortcutItemDic.Clear();

        foreach(KeyValuePair<string, KeyboardShortcutItemT> kvp in keyStringToShortcutItemDic){
            m_keyStringToShortcutItemDic.Add(kvp.Key, kvp.Value);
        }
        UpdateShortcutItemToKeyCodeDic();
    }

    #endregion

    #region KEYINPUT
    /// <summary>
    /// While true, OnKey returns at once, before even the static onKey listeners are called.
    /// </summary>
    public bool IgnoreEvent {  get; set;}

    /// <summary>
    /// Read only on the text-box path in handleKey_inTextBox_Window. handleKey does not check it.
    /// </summary>
    public bool IsTutorialModeOn {  get; set; }

	/// <summary>
	/// Each modifier is true if either its left or its right key is held.
	/// </summary>
	public static bool IsCommand { get { return Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand); } }
	public static bool IsCtrl { get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); } }
	public static bool IsShift { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }
	public static bool IsAlt { get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); } }
	/// <summary>
	/// Alias of IsShift. The Shift binding maps to UniformScale in the fixed tables.
	/// </summary>
	public static bool IsConstrainAspectRatio { get { return IsShift; } }
	public static bool IsFineMove { get { return IsAlt; } }
	/// <summary>
	/// Holding Alt picks the fine grid for keyboard moves; otherwise moves use the medium grid.
	/// </summary>
	public static GridType MoveGrid {
		get {
			// Check speed first since it's smaller grid.
			if (IsFineMove) { return GridType.Fine; }
			else { return GridType.Medium; }
		}
	}
    

    /// <summary>
    /// Signature of the static onKey listeners. They receive the raw KeyCode before any binding
    /// lookup.
    /// </summary>
    public delegate void KeyCodeDelegate(KeyCode key);

    //It's nothing related with Event System, Just SHORTCUT
	public static KeyCodeDelegate onKey;// filter the focus event

    /// <summary>
    /// Set on each OnKey call to whether a UIInput had focus when that key arrived.
    /// </summary>
    bool isLastSelectedItemTextBox;
    
    /// <summary>
    /// Order of checks: IgnoreEvent, then the raw onKey listeners, then the tag filter, then
    /// text-box focus, then platform. Listeners therefore see keys even when a tag filter or a text
    /// box stops the binding dispatch.
    /// </summary>
    public void OnKey(GameObject obj, KeyCode key)
    {
        if (IgnoreEvent) {
            return;
        }

        // Called before the tag-filter check, so listeners still get keys while
        // UICamera.filterEventNotifyByTag holds entries.
        if (onKey != null) {
            onKey(key);
        }

        // Any entry in the filter list stops all binding dispatch for this key.
        if (UICamera.filterEventNotifyByTag.Count != 0) { 
			return;
		}

        // Decides between full dispatch and the reduced text-box handling below.
        isLastSelectedItemTextBox = IsFocusInTextBox();


		if(Application.platform == RuntimePlatform.OSXEditor ||Application.platform == RuntimePlatform.OSXPlayer)
        {
			if(!isLastSelectedItemTextBox)
            {
                // In the macOS editor only, a bare U calls Undo and a bare Z calls Redo directly.
                // handleKey then still runs for the same key.
                if (Application.platform == RuntimePlatform.OSXEditor) {
                    if (key == KeyCode.U)
                    {
                        UndoRedoManager.Instance.Undo();
                    }
                    else if (key == KeyCode.Z)
                    {
                        UndoRedoManager.Instance.Redo();
                    }
                }
				// Outside a text box, macOS uses the same dispatch as other platforms. Menu-bar
				// items are filtered inside handleKey.
				handleKey(key);

            }else
                handleKey_inTextBox_Mac(key);

		}else
        {
			if(!isLastSelectedItemTextBox)
				handleKey(key);
			else
				handleKey_inTextBox_Window(key);
		}

    }

	/// <summary>
	/// A key goes to a text box when UICamera's selected object carries a UIInput component. With
	/// no selected object this is false.
	/// </summary>
	public static bool IsFocusInTextBox(){

		if(UICamera.selectedObject != null && UICamera.selectedObject.transform.GetComponent<UIInput>()!=null )
			return true;

		return false;
	}

	/// <summary>
	/// On macOS the only key handled in a text box is Escape, which moves UI selection to the first
	/// child of the object named "Viewports".
	/// </summary>
	public void handleKey_inTextBox_Mac(KeyCode key)
    {
		if(key == KeyCode.Escape)
			UICamera.selectedObject = GameObject.Find("Viewports").transform.GetChild(0).gameObject;	//Go back to viewport
	}

	/// <summary>
	/// Maps an arrow key to a world axis for moving parts, based on how the viewport camera faces.
	/// E and Q, and any other key, give Vector3.zero.
	/// </summary>
	Vector3 getRelativeAxisForTranslation(KeyCode keycode)
	{
		Vector3 v = Vector3.zero;

		switch(keycode)
		{
		// Up and Down choose a horizontal world axis when the camera looks clearly up or down, and
		// a vertical axis otherwise.
		case KeyCode.UpArrow:
		case KeyCode.DownArrow:
			float worldUpDot = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.forward, Vector3.up);
			float worldLeftDot = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.forward, Vector3.left);
			float worldForwardDot = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.forward, Vector3.forward);

			v = Vector3.down;

			// Example: a camera looking 45 degrees down toward +Z has forward (0, -0.707, 0.707).
			// The up dot is -0.707, beyond 0.3, and the forward dot 0.707 beats the left dot 0, so
			// UpArrow gives Vector3.forward.
			if(Math.Abs(worldUpDot) > 0.3f)//delta between of axis and base axis must greater than 45degree
			{
				if(Math.Abs(worldForwardDot) > Math.Abs(worldLeftDot))
				{//foward axis is closer
					if(worldForwardDot < 0)//decide foward or backward
						v = Vector3.back;
					else
						v = Vector3.forward;
				}
				else
				{//left axis is closer
					if(worldLeftDot < 0)
						v = Vector3.right;
					else
						v = Vector3.left;
				}
			}else
			{//look from bottom
				// With a near-horizontal camera the axis stays vertical, and the orbit control's
				// m_isInverted flag flips its sign.
				if(ViewportsManager.Instance.CurrentViewport.OrbitControl.m_isInverted)
					v *= -1;
			}

			// DownArrow always gives the opposite of the UpArrow axis.
			if(keycode == KeyCode.DownArrow)
				v *= -1;
			break;
		case KeyCode.LeftArrow:
		case KeyCode.RightArrow:
			// The camera's left direction (its right vector negated) is compared with world left
			// and world forward, and the larger absolute dot picks the axis.
			float right = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right*-1, Vector3.left);
			float forward = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right*-1, Vector3.forward);

			// Example: camera right (1,0,0) gives a left dot of 1 and a forward dot of 0, so v is
			// Vector3.left for LeftArrow and Vector3.right once flipped for RightArrow.
			if(Math.Abs(forward)>Math.Abs(right))
			{
				if(forward < 0)
					v = Vector3.back;
				else
					v = Vector3.forward;
			}else
			{
				if(right < 0)
					v = Vector3.right;
				else
					v = Vector3.left;
			}

			if(keycode == KeyCode.RightArrow)
				v *= -1;
			break;
		// E and Q return zero here, so moving with them shifts nothing.
		case KeyCode.E:
		case KeyCode.Q:
			return v;
		}
		return v;
	}

	/// <summary>
	/// Chooses a world rotation axis for a key by finding which of the four horizontal world
	/// directions the camera's right vector is most aligned with. Unlisted keys give Vector3.zero.
	/// </summary>
	Vector3 getRelativeAxisForRotation(KeyCode keycode)
	{
		Vector3 v;

		switch(keycode)
		{
		case KeyCode.UpArrow:
		case KeyCode.DownArrow:
			v = Vector3.left;
			// The candidates are tried in order with strictly greater dots. On a tie the earlier
			// candidate stays: left, then forward, right, back.
			float right = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.right);
			float forward = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.back);

			if(forward > right)
			{
				right = forward;
				v = Vector3.forward;
			}
			
			forward = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.left);
			if(forward > right)
			{
				right = forward;
				v = Vector3.right;
			}
			
			forward = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.forward);
			if(forward > right)
			{
				right = forward;
				v = Vector3.back;
			}

			// Example: camera right (1,0,0) keeps v = Vector3.left, so DownArrow rotates about
			// left and UpArrow about right.
			return v*(keycode == KeyCode.UpArrow ? -1:1);
		// E and Q reuse the same alignment test but pair each direction with a different axis:
		// right gives forward, back gives right, left gives back, forward gives left.
		case KeyCode.E:
		case KeyCode.Q:
			float forward2 = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.right);
			v = Vector3.forward;

			float right2 = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.back);
			if(right2 > forward2)
			{
				forward2 = right2;
				v = Vector3.right;
			}
			
			right2 = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.left);
			if(right2 > forward2)
			{
				forward2 = right2;
				v = Vector3.back;
			}
			
			right2 = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.right, Vector3.forward);
			if(right2 > forward2)
			{
				forward2 = right2;
				v = Vector3.left;
			}
			
			return v*(keycode == KeyCode.Q ? -1:1);
		// Left and Right rotate about world up or down, whichever the camera's up vector points
		// more toward. LeftArrow negates the result.
		case KeyCode.LeftArrow:
		case KeyCode.RightArrow:
			v = Vector3.down;
			float up = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.up, Vector3.down);

			float up2 = Vector3.Dot(ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.transform.up, Vector3.up);
			if(up2 > up)
			{
				up = up2;
				v = Vector3.up;
			}
			// Example: an upright camera has an up dot of 1 against 0 for down, so v = Vector3.up,
			// LeftArrow gives down, and RightArrow gives up.
			return v * (keycode == KeyCode.LeftArrow ? -1:1);
		default:
			return Vector3.zero;
		}
	}


	/// <summary>
	/// Pans the current viewport by 30 units per key press, but only when nothing is selected.
	/// HandleMove sends WASD here with no selection.
	/// </summary>
	void HandleViewportPanning(KeyCode keyCode)
	{
        // With parts selected, HandleMove translates them instead, so panning is skipped.
        if (SelectionManager.Instance.SelectingCount != 0) 
			return;

		if (ViewportsManager.Instance.CurrentViewport != null)
		{
			switch(keyCode)
			{
			case KeyCode.LeftArrow:
				// Left pans with Vector2.right, and each arrow pans with the opposite 2D vector in
				// the same way.
				ViewportsManager.Instance.CurrentViewport.OrbitControl.pan(Vector2.right*30);
				break;
			case KeyCode.RightArrow:
				ViewportsManager.Instance.CurrentViewport.OrbitControl.pan(Vector2.left*30);
				break;
			case KeyCode.UpArrow:
				ViewportsManager.Instance.CurrentViewport.OrbitControl.pan(Vector2.down*30);
				break;
			case KeyCode.DownArrow:
				ViewportsManager.Instance.CurrentViewport.OrbitControl.pan(Vector2.up*30);
				break;
			}
		}
	}

    /// <summary>
    /// Inside a text box on Windows, only New, Save, Save As and Open act. Every other bound key is
    /// ignored so that typing is not turned into commands.
    /// </summary>
    public void handleKey_inTextBox_Window(KeyCode keycode)
    {
        string keyString = GetKeyString(keycode);
        KeyboardShortcutItemT shortcut;
        if (!m_keyStringToShortcutItemDic.TryGetValue(keyString, out shortcut)) {
            return;
        }

        // Reached only when the key string maps to some item. Unbound keys returned above, before
        // this check.
        if (IsTutorialModeOn) {
            HandleUnSupportedShortcut(keycode);
            return;
        }
        
		switch(shortcut) {
            // File
            case KeyboardShortcutItemT.New: 
                if (MenuHandler.Current != null) {
                    MenuHandler.Current.handleMenuSelection("New", null, true);
                }
                break;
            case KeyboardShortcutItemT.Save:
                if (MenuHandler.Current != null) {
                    MenuHandler.Current.handleMenuSelection("Save", null, true);
                }
                break;
            case KeyboardShortcutItemT.SaveAs:
                if (MenuHandler.Current != null) {
                    MenuHandler.Current.handleMenuSelection("Save As", null, true);
                }
                break;
            case KeyboardShortcutItemT.Open:
                if (MenuHandler.Current != null) {
                    MenuHandler.Current.handleMenuSelection("Open", null, true);
                }
                break;
		}
    }


    /// <summary>
    /// Builds the lookup string from the current modifier state plus the key name. exceptAlt leaves
    /// Alt out so handleKey can retry moves without it.
    /// </summary>
    string GetKeyString(KeyCode keycode, bool exceptAlt = false)
    {
        bool isCmd = IsCommand;
        bool isShift = IsShift;
        bool isAlt = IsAlt;
        bool isCtrl = IsCtrl;

        if (exceptAlt)
        {
            isAlt = false;
        }

        // Example: Shift, Ctrl and S held gives "Shift+Ctrl+S", lowercased to "shift+ctrl+s",
        // which is the Windows SaveAs binding.
        string keyString = (isShift ? "Shift+" : "") + (isCmd ? "Cmd+" : "") + (isCtrl ? "Ctrl+" : "") + (isAlt ? "Alt+" : "") + keycode.ToString();
        return keyString.ToLower().Trim();
    }

    /// <summary>
    /// Returns None for an unbound string, so callers can test one value instead of TryGetValue.
    /// </summary>
    KeyboardShortcutItemT GetShortcutItem(string keystring)
    {
        KeyboardShortcutItemT si;
        if (!m_keyStringToShortcutItemDic.TryGetValue(keystring, out si)) return KeyboardShortcutItemT.None;
        return si;
    }

	/// <summary>
	/// Looks up the full chord, then routes the item to its action. Most items go through
	/// MenuHandler.Current.handleMenuSelection; tool items set ToolManager modes; moves and
	/// rotations act on the selection.
	/// </summary>
	public void handleKey(KeyCode keycode) {
        KeyboardShortcutItemT shortcut = GetShortcutItem(GetKeyString(keycode));
       
        /// we should allow these key always..
        if (shortcut == KeyboardShortcutItemT.None) {
            // Retry without Alt so that Alt, which selects the fine grid, can be held while
            // moving. Example: Alt+W finds no "alt+w", then finds "w" as Move_Forward and moves by
            // the fine step. Any other unbound chord stops here.
            shortcut = GetShortcutItem(GetKeyString(keycode, true));

            if (shortcut != KeyboardShortcutItemT.Move_Backward && shortcut != KeyboardShortcutItemT.Move_Forward && shortcut != KeyboardShortcutItemT.Move_Left && shortcut != KeyboardShortcutItemT.Move_Right) {
                return;
            }
        }



        // On macOS, items for which IsHandledBySystemMenubar returns true are left alone here and
        // not run a second time.
        if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer) {
            // check whether shortcut is handled by system menu bar
            if (shortcut.IsHandledBySystemMenubar()) {
                return;
            }
        }

        // Without a MenuHandler nothing is dispatched, not even the moves, rotations and tool
        // changes that do not use it.
        if (MenuHandler.Current == null) {
            return;
        }

        // Each Move_ item passes an arrow KeyCode, because getRelativeAxisForTranslation only
        // understands arrow keys.
        switch (shortcut) {
            case KeyboardShortcutItemT.Escape:
                HandleEscape();
                break;
            case KeyboardShortcutItemT.SelectAllBricks:
                HandleSelectAllParts();
                break;
            case KeyboardShortcutItemT.SelectInTurn:
                SelectionManager.Instance.SelectInTurn();
                break;

            // Move
            case KeyboardShortcutItemT.Move_Left: HandleMove(KeyCode.LeftArrow); break;
            case KeyboardShortcutItemT.Move_Right: HandleMove(KeyCode.RightArrow); break;
            case KeyboardShortcutItemT.Move_Forward: HandleMove(KeyCode.UpArrow); break;
            case KeyboardShortcutItemT.Move_Backward: HandleMove(KeyCode.DownArrow); break;

            // Rotate
            case KeyboardShortcutItemT.Rotate_Left: HandleRotateSelectingBricks(90f, KeyCode.LeftArrow); break;
            case KeyboardShortcutItemT.Rotate_Right: HandleRotateSelectingBricks(90f, KeyCode.RightArrow); break;
            case KeyboardShortcutItemT.Rotate_Forward: HandleRotateSelectingBricks(90f, KeyCode.UpArrow); break;
            case KeyboardShortcutItemT.Rotate_Backward: HandleRotateSelectingBricks(90f, KeyCode.DownArrow); break;

            case KeyboardShortcutItemT.Rotate_Left_45: HandleRotateSelectingBricks(45f, KeyCode.LeftArrow); break;
            case KeyboardShortcutItemT.Rotate_Right_45: HandleRotateSelectingBricks(45f, KeyCode.RightArrow); break;
            case KeyboardShortcutItemT.Rotate_Forward_45: HandleRotateSelectingBricks(45f, KeyCode.UpArrow); break;
            case KeyboardShortcutItemT.Rotate_Backward_45: HandleRotateSelectingBricks(45f, KeyCode.DownArrow); break;


            case KeyboardShortcutItemT.ActionPalette_Rotation:
                HandleShowActionPalette_Rotation();
                break;
            case KeyboardShortcutItemT.ActionPalette_Translation:
                HandleShowActionPalette_Translation();
                break;

            //----------------File------------------
            case KeyboardShortcutItemT.New:					MenuHandler.Current.handleMenuSelection("New", null, true);						break;
            case KeyboardShortcutItemT.Open:				MenuHandler.Current.handleMenuSelection("Open", null, true);					break;
            case KeyboardShortcutItemT.Save:				MenuHandler.Current.handleMenuSelection("Save", null, true);					break;
            case KeyboardShortcutItemT.SaveAs:				MenuHandler.Current.handleMenuSelection("Save As", null, true);					break;
            case KeyboardShortcutItemT.Quit:				MenuHandler.Current.handleMenuSelection("Exit", null, true);					break;
            case KeyboardShortcutItemT.ImportModel:			MenuHandler.Current.handleMenuSelection("Import", null, true);					break;
            case KeyboardShortcutItemT.ExportToStudio:		MenuHandler.Current.handleMenuSelection("Export to Studio", null, true);		break;

            //------------------Edit----------------
            case KeyboardShortcutItemT.Undo:				MenuHandler.Current.handleMenuSelection("Undo", null, true);					break;
            case KeyboardShortcutItemT.Redo:				MenuHandler.Current.handleMenuSelection("Redo", null, true);					break;
            case KeyboardShortcutItemT.Cut:					MenuHandler.Current.handleMenuSelection("Cut", null, true);						break;
            case KeyboardShortcutItemT.Copy:				MenuHandler.Current.handleMenuSelection("Copy", null, true);					break;
            case KeyboardShortcutItemT.Delete:				MenuHandler.Current.handleMenuSelection("Delete", null, true);					break;
            case KeyboardShortcutItemT.Paste:				MenuHandler.Current.handleMenuSelection("Paste", null, true);					break;
            case KeyboardShortcutItemT.Duplicate:			MenuHandler.Current.handleMenuSelection("Duplicate", null, true);				break;

            //-------------------model--------------
            case KeyboardShortcutItemT.Group:				MenuHandler.Current.handleMenuSelection("Group", null, true);					break;
            case KeyboardShortcutItemT.Ungroup:				MenuHandler.Current.handleMenuSelection("Ungroup", null, true);					break;
            case KeyboardShortcutItemT.PutInNearGroup:		MenuHandler.Current.handleMenuSelection("Put in Near Group", null, true);		break;
            case KeyboardShortcutItemT.RemoveFromGroup:		MenuHandler.Current.handleMenuSelection("Remove from Group", null, true);		break;
            case KeyboardShortcutItemT.GenerateOutline:		MenuHandler.Current.handleMenuSelection("Generate Outlines", null, true);		break;

            //-------------------view--------------
            case KeyboardShortcutItemT.ZoomIn:				MenuHandler.Current.handleMenuSelection("Zoom In", null, true);					break;
            case KeyboardShortcutItemT.ZoomOut:				MenuHandler.Current.handleMenuSelection("Zoom Out", null, true);				break;
            case KeyboardShortcutItemT.ZoomToFit:			MenuHandler.Current.handleMenuSelection("Zoom to Fit", null, true);				break;
            // Full screen toggles: the menu entry is chosen from the current Screen.fullScreen
            // state.
            case KeyboardShortcutItemT.EnterFullScreen:        
                if (!Screen.fullScreen)
                {
                    MenuHandler.Current.handleMenuSelection("Enter Full Screen", null, true);                    
                }
                else
                {
                    MenuHandler.Current.handleMenuSelection("Exit Full Screen", null, true);

                }                       
                break;
            // Chooses "Hide Ground" or "Show Ground" from GameWorld.Current.IsHidedGround, so one
            // key toggles both ways.
            case KeyboardShortcutItemT.HideGround:
                if (!GameWorld.Current.IsHidedGround)
                {
                    MenuHandler.Current.handleMenuSelection("Hide Ground", null, true);
                }
                else
                {
                    MenuHandler.Current.handleMenuSelection("Show Ground", null, true);
                }                                
                break;

            case KeyboardShortcutItemT.CameraRotation_Free:		MenuHandler.Current.handleMenuSelection("Perspective", null, true);			break;
            case KeyboardShortcutItemT.CameraRotation_Front:	MenuHandler.Current.handleMenuSelection("Front", null, true);				break;
            case KeyboardShortcutItemT.CameraRotation_Back:		MenuHandler.Current.handleMenuSelection("Back", null, true);				break;
            case KeyboardShortcutItemT.CameraRotation_Left:		MenuHandler.Current.handleMenuSelection("Left", null, true);				break;
            case KeyboardShortcutItemT.CameraRotation_Right:	MenuHandler.Current.handleMenuSelection("Right", null, true);				break;
            case KeyboardShortcutItemT.CameraRotation_Top:		MenuHandler.Current.handleMenuSelection("Top", null, true);					break;
            case KeyboardShortcutItemT.CameraRotation_Bottom:	MenuHandler.Current.handleMenuSelection("Bottom", null, true);				break;
            case KeyboardShortcutItemT.CameraRotation_Ortho:	MenuHandler.Current.handleMenuSelection("Orthogonal", null, true);			break;

            //------------------toolbar----------------
            case KeyboardShortcutItemT.MainMode_Shape:			ToolManager.Instance.Mode = ToolModeT.Shape;								break;
            case KeyboardShortcutItemT.MainMode_Conn:			ToolManager.Instance.Mode = ToolModeT.Conn;									break;
            // Flips between Shape and Conn. Any other mode also becomes Shape.
            case KeyboardShortcutItemT.MainMode_Change:																							
                if (ToolManager.Instance.Mode == ToolModeT.Shape) 
                {																												
                    ToolManager.Instance.Mode = ToolModeT.Conn;																	
                }else 
                {																												
                    ToolManager.Instance.Mode = ToolModeT.Shape;																
                }																												
                break;

            //--------------submode --------------
            case KeyboardShortcutItemT.SelectMode_Default:		ToolManager.Instance.SubMode = ToolSubModeT.Select;											break;
            // The element modes share the Element submode. The detail string is the
            // PEModel.ModelTypeT name that picks stud, bottom tube or accessory.
            case KeyboardShortcutItemT.SelectMode_Stud:			
                ToolManager.Instance.SubMode = ToolSubModeT.Element;
                ToolManager.Instance.SetDetail(ToolManager.Instance.Mode, ToolSubModeT.Element, PEModel.ModelTypeT.Stud.ToString());
                break;
            case KeyboardShortcutItemT.SelectMode_Bottom:		
                ToolManager.Instance.SubMode = ToolSubModeT.Element;
                ToolManager.Instance.SetDetail(ToolManager.Instance.Mode, ToolSubModeT.Element, PEModel.ModelTypeT.BottomTube.ToString());
                break;
            case KeyboardShortcutItemT.SelectMode_Acc:			
                ToolManager.Instance.SubMode = ToolSubModeT.Element;
                ToolManager.Instance.SetDetail(ToolManager.Instance.Mode, ToolSubModeT.Element, PEModel.ModelTypeT.Accessory.ToString());
                break;

            case KeyboardShortcutItemT.ToolDrawBrick:			ToolManager.Instance.SubMode = ToolSubModeT.Brick;											break;
            case KeyboardShortcutItemT.ToolDrawStud:			ToolManager.Instance.SubMode = ToolSubModeT.Stud;											break;
            case KeyboardShortcutItemT.ToolDrawBottom:			ToolManager.Instance.SubMode = ToolSubModeT.Bottom;											break;
            case KeyboardShortcutItemT.ToolDrawAcc:				ToolManager.Instance.SubMode = ToolSubModeT.Acc;											break;
            case KeyboardShortcutItemT.ToolCutHoles:			ToolManager.Instance.SubMode = ToolSubModeT.Hole;											break;
                                                
            case KeyboardShortcutItemT.SnapToGrid:				MenuHandler.Current.handleMenuSelection("Snap to Grid", null, true);						break;

            case KeyboardShortcutItemT.Preferences:				MenuHandler.Current.handleMenuSelection("Preferences", null, true);							break;

            // These items have no action on a key press, so the switch ignores them.
            case KeyboardShortcutItemT.MoveFine:																													
            case KeyboardShortcutItemT.UniformScale:																												
            case KeyboardShortcutItemT.Drag_IgnoreGuide:																											
            case KeyboardShortcutItemT.Drag_SecondaryGuide:																										
            case KeyboardShortcutItemT.Drag_AutoRotate:																											
            case KeyboardShortcutItemT.Drag_GlobalGrid:																											
                break;																																	
        }
    }

    /// <summary>
    /// Adds every part that SelectionManager reports as selectable to the current selection.
    /// </summary>
    void HandleSelectAllParts()
    {

        SelectionManager.Instance.AddToSelection(SelectionManager.Instance.GetSelectableParts());
    }

    /// <summary>
    /// Escape handling in priority order: the import-scale tool, then the decal tool, then
    /// selection or tool state. Each active tool consumes the key and stops the rest.
    /// </summary>
    public void HandleEscape()
    {
        // clear box lines
        BoundBoxes_drawLines.ClearGlobalBoxes(3);
        // Global boxes 3 and 1 are cleared on every Escape, before any tool check.
        BoundBoxes_drawLines.ClearGlobalBoxes(1);

        // In the import-scale and decal tools, Escape cancels when at the base state and otherwise
        // resets the tool by one step.
        if (ImportScaleManager.Instance.IsOn) {
            if (ImportScaleManager.Instance.IsBaseState) {
                ImportScaleManager.Instance.Cancel();
            }
            else {
                ImportScaleManager.Instance.ResetTool();
            }

            return;
        }

        if (DecalManager.Instance.IsOn) {
            if (DecalManager.Instance.IsBaseState) {
                DecalManager.Instance.Cancel();
            }
            else {
                DecalManager.Instance.ResetTool();
            }

            return;
        }

        // The selection and tool handling runs only while no onKey listener is attached.
        if (onKey == null) {
            if (ToolManager.Instance.IsSelectionMode) {
                // While a part is being dragged, Escape undoes the action and clears the dragged
                // part.
                if (SelectionManager.Instance.IsOnDraggingPart) {
                    UndoRedoManager.Instance.Undo();
                    SelectionManager.Instance.ClearDraggingPart();
                } else {
                    if (SelectionManager.Instance.SelectingCount != 0) {
                    SelectionManager.Instance.ClearSelection();
                }
                // Element submode falls back to Select unless area selection is active. Area
                // selection is switched off right after in either case.
                if(ToolManager.Instance.SubMode == ToolSubModeT.Element &&
                   !ViewportsManager.Instance.CurrentViewport.ViewportBrickControl.IsOnAreaSelectionMode)
                {
                    ToolManager.Instance.SubMode = ToolSubModeT.Select;
                }

				// Runs whenever no drag was in progress, even when nothing was selected.
				ViewportsManager.Instance.CurrentViewport.ViewportBrickControl.IsOnAreaSelectionMode = false;
                }

            } else {
                // Outside selection mode, a tool at its base state returns to Select; otherwise
                // StartOwnTool is called.
                if (ToolManager.Instance.IsBaseState()) {
                    ToolManager.Instance.SubMode = ToolSubModeT.Select;
                }
                else {
                    ToolManager.Instance.StartOwnTool();
                }
            }
        }
    }

    /// <summary>
    /// Any open palette is destroyed first, so pressing the key with nothing selected simply closes
    /// it.
    /// </summary>
    void HandleShowActionPalette_Rotation()
    {
        if(ActionPalette.IsInstantiated)
            ActionPalette.Destroy();
        
        if (SelectionManager.Instance.SelectingCount == 0) {
            return;
        }

        ViewportsManager.Instance.CurrentViewport.ViewportBrickControl.ActivateActionPalette();
        // Set after ActivateActionPalette so that the new palette instance opens in rotation mode.
        ActionPalette.Instance.ForceManualModeOnStart = ActionPalette.ActionPaletteStateT.Rotation;
    }

	/// <summary>
	/// Translation twin of HandleShowActionPalette_Rotation; it differs only in the forced start
	/// state.
	/// </summary>
	void HandleShowActionPalette_Translation()
	{
		if(ActionPalette.IsInstantiated)
			ActionPalette.Destroy();
		
		if (SelectionManager.Instance.SelectingCount == 0) {
			return;
		}
		
		ViewportsManager.Instance.CurrentViewport.ViewportBrickControl.ActivateActionPalette();
		ActionPalette.Instance.ForceManualModeOnStart = ActionPalette.ActionPaletteStateT.Translation;
	}

    /// <summary>
    /// Checks whether the part rests on something below it by casting a ray from its center against
    /// its global up vector. A hit counts if it is close enough and its surface normal faces nearly
    /// the same way as up.
    /// </summary>
    bool IsPartAttached(PEPart part) {
        // Up vector and size are taken to world space. The size is made absolute so that its
        // projection onto up gives the part's extent along that axis.
        Vector3 upVector = part.GlobalTransformMatrix.MultiplyVector(part.Model.UpVector).normalized;
        Vector3 dimensions = Vector3Util.Abs(part.GlobalTransformMatrix.MultiplyVector(part.Model.Size));
        float lengthInUpVector = Mathf.Abs(Vector3.Dot(upVector, dimensions));
        Ray r = new Ray(part.Center, -upVector);
        // Example: an extent of 8 along up gives a reach of 15 + 4 = 19 units from the center.
        float maxLength = 15f + 0.5f * lengthInUpVector;
        bool ignoreRayCast = part.Drawable.GetIgnoreRayCast();
        // The part's own drawable is set to ignore raycasts during the test so that the ray does
        // not hit the part itself. The earlier flag is restored afterwards.
        if (part.Drawable != null) {
            part.Drawable.SetIgnoreRayCast(true, true);
        }

        RaycastHit hit;
        // The ray itself is unbounded; the distance limit and the normal test (dot above 0.8) are
        // applied to the first hit on the given layers.
        bool isAttached = Physics.Raycast(r, out hit, float.PositiveInfinity, BLPartEditor.LayerMaskDefaultAndBody) &&
            hit.distance < maxLength && Vector3.Dot(hit.normal, upVector) > 0.8f;

        if (part.Drawable != null) {
            part.Drawable.SetIgnoreRayCast(ignoreRayCast, true);
        }
        return isAttached;
    }

    /// <summary>
    /// Rotates the selection either about the sole part's own up axis (auto-rotate) or about a
    /// camera-relative world axis about the selection center. Auto-rotate needs one selected part
    /// whose model allows it and which IsPartAttached confirms.
    /// </summary>
    void Rotate(float degree, KeyCode keyCode) {
        bool isAutoRotate = true;
        // With several parts selected, the first in the list is used as the reference and
        // auto-rotate is turned off.
        PEPart autoRotatePart = SelectionManager.Instance.GetSolePartSelected();
        if (autoRotatePart == null) {
            autoRotatePart = SelectionManager.Instance.SelectingList[0];
            isAutoRotate = false;
        }
        if (!autoRotatePart.Model.IsAutoRotating) {
            isAutoRotate = false;
        }
        if (autoRotatePart != null & isAutoRotate) {
            isAutoRotate = IsPartAttached(autoRotatePart);
        }
        // Primitive submode asks the editor to keep joints while rotating.
        bool needKeepJoints = ToolManager.Instance.SubMode == ToolSubModeT.Primitive;
        if (isAutoRotate) {
            Vector3 modelUpVector = autoRotatePart.Model.UpVector;
            // Left and Down turn the other way by negating the model up vector before it is taken
            // to world space.
            if (keyCode == KeyCode.LeftArrow || keyCode == KeyCode.DownArrow) {
                modelUpVector *= -1;
            }
            Vector3 globalUp = autoRotatePart.GlobalTransformMatrix.MultiplyVector(modelUpVector);
            Vector3 globalForward = autoRotatePart.GlobalTransformMatrix.MultiplyVector(Vector3.forward);
            Matrix4x4 normalMat = Matrix4x4Util.GetNormalMatrixOfUpVector(modelUpVector, globalUp);
            Vector3 newForward = normalMat.MultiplyVector(Vector3.forward);
            // Angle from the part's current forward to the forward implied by the up vector. The
            // cross-product test turns it into 0 to 360 degrees in one turning direction.
            float angle = Vector3.Angle(globalForward, newForward);
            if (Vector3.Dot(Vector3.Cross(globalForward, newForward), globalUp) < 0) {
                angle = 360 - angle;
            }
            // Brings the angle into half a step to one and a half steps. Example with degree 90:
            // 200 becomes 110, then 20, and 20 is below 45, so 110 is used; an angle of 0 becomes
            // 90.
            while (angle > degree) { angle -= degree; }
            if (angle < 0.5f * degree) { angle += degree; }

            degree = angle;
            BLPartEditor.Instance.RotateSelectingParts(globalUp, degree, autoRotatePart.Center,
                needKeepJoints, false);
        } else {
            // The non-auto path uses getRelativeAxisForRotation and pivots on the center of the
            // whole selection. CheckAndFlip is then called on the reference part.
            Vector3 relativeAxis = getRelativeAxisForRotation(keyCode);
            BLPartEditor.Instance.RotateSelectingParts(relativeAxis, degree, SelectionManager.Instance.CenterOfSelectingList,
                needKeepJoints, false);
            PEModelTexture.CheckAndFlip(autoRotatePart);
        }
    }

    /// <summary>
    /// Rotates the selection by the given step and keeps one undo entry for a run of key presses.
    /// The entry lives until HandleSelectionStateChanged clears m_lastTransformAction.
    /// </summary>
    void HandleRotateSelectingBricks(float degree, KeyCode keyCode)
    {
        // With nothing selected, rotation keys do nothing; unlike moves, there is no panning
        // fallback.
        if (SelectionManager.Instance.SelectingCount == 0) return;

        // save to history only once, and do not do it during the process.
        if (m_lastTransformAction == null && !SelectionManager.Instance.IsOnDraggingPart && !DecalManager.Instance.IsOn)
        {
            // Created with the selection's state before the first rotation, and added to undo
            // right away. Later presses only update the same action.
            m_lastTransformAction = new ActionTransformParts(SelectionManager.Instance.SelectingList);
            UndoRedoManager.Instance.AddAction(m_lastTransformAction);
        }

        // perform the rotation
        Rotate(degree, keyCode);

        // record to history
        if (m_lastTransformAction != null) {
            // Stores the post-rotation transforms. Example: three Rotate_Left presses give one
            // undo step that reverses all 270 degrees.
            m_lastTransformAction.UpdateToTransform(SelectionManager.Instance.SelectingList);
        }
    }

    /// <summary>
    /// Moves the selection by one grid step along a camera-relative axis, or pans the view when
    /// nothing is selected. Undo merging works as in HandleRotateSelectingBricks.
    /// </summary>
    void HandleMove(KeyCode keyCode)
    {
		// With an empty selection the key pans the viewport, and no undo entry is created.
		if(SelectionManager.Instance.SelectingCount == 0)
		{
			HandleViewportPanning(keyCode);
			return;
		}
        // Unlike rotation, this does not check the decal tool before creating the merged action.
        if (m_lastTransformAction == null && !SelectionManager.Instance.IsOnDraggingPart)
        {
            m_lastTransformAction = new ActionTransformParts(SelectionManager.Instance.SelectingList);
            UndoRedoManager.Instance.AddAction(m_lastTransformAction);
        }

        // getRelativeAxis
        Vector3 v = (float)Extenstions.UnitValueXZ(MoveGrid) * getRelativeAxisForTranslation(keyCode);
        // With several parts selected, the first listed part is the reference whose position gets
        // the offset.
        PEPart p = SelectionManager.Instance.GetSolePartSelected();
        if (p == null) {
            p = SelectionManager.Instance.SelectingList[0];
        }

            bool needKeepJoints = ToolManager.Instance.SubMode == ToolSubModeT.Primitive;
            // Translation is expressed as a new position for the reference part. The other
            // selected parts follow by the same offset through TranslateSelectingParts. No undo
            // step of its own is recorded: the merged action above holds the move.
            BLPartEditor.Instance.TranslateSelectingParts(p, p.GlobalPosition + v,
                needKeepJoints, false);


        // Updates the merged action to the new transforms so that one undo reverts every step
        // since it was created.
        if (m_lastTransformAction != null)
        {
            m_lastTransformAction.UpdateToTransform(SelectionManager.Instance.SelectingList);
        }
    }

    /// <summary>
    /// Shared by moves and rotations. While non-null, keyboard transforms extend this action
    /// instead of adding new undo entries.
    /// </summary>
    ActionTransformParts m_lastTransformAction = null;

    /// <summary>
    /// Subscribed to selection changes and to undo/redo in Start. Clearing the field makes the next
    /// keyboard transform start a new undo entry.
    /// </summary>
    void HandleSelectionStateChanged()
    {
        m_lastTransformAction = null;
    }

    /// <summary>
    /// Removes OnKey from UICamera.onKey. Nothing in this class subscribes it again, so later keys
    /// no longer reach this manager.
    /// </summary>
    void HandleUnSupportedShortcut(KeyCode keycode) {
        UICamera.onKey -= OnKey;
    }

    #endregion


    /// <summary>
    /// Signature for reporting that a key string was reassigned: the new command, the key string,
    /// and the command that held it before.
    /// </summary>
    public delegate void OverwriteNotoficationDelegate(KeyboardShortcutItemT command, string shortcut, KeyboardShortcutItemT oldCommand);


}
