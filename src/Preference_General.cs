/*
 * Drives the general page of the preferences window. It reads the Preferences singleton into radio
 * buttons, size inputs, checkboxes, a color tile and a length-unit drop-down, and writes each user
 * change straight back to Preferences as it happens. Start runs getComponents, then
 * initComponenets, then initEventListener. initComponenets also snapshots the starting values into
 * the m_original fields. Almost every handler marks PreferencesWindow.Current as changed. Because
 * edits are live, HandleCancel restores the snapshot when the window's cancel event fires.
 * HandleApply only commits the background color confirmed in the color picker.
 */
using UnityEngine;
using System;

public class Preference_General : MonoBehaviour
{
    Transform baseplate_autoResizeOnRadio_Tr;
    Transform baseplate_autoResizeChooseSizeRadio_Tr;
    Transform baseplate_Size_Tr;
    Transform baseplate_Size_Xvalue_Tr;
    Transform baseplate_Size_Zvalue_Tr;
    Transform backgroundColor_Tile_Tr;

    /// <summary>
    /// Snapshot values taken once in initComponenets and written back by HandleCancel.
    /// </summary>
    bool m_originalIsAutoResizable;
    int m_originalDefaultStudSizeX;
    int m_originalDefaultStudSizeZ;

    /// <summary>
    /// Color last confirmed with Okay in the color picker; HandleApply writes it to Preferences,
    /// while the picker's live preview writes Preferences directly.
    /// </summary>
    Color m_backgroundColor;
    Color m_originalBackgroundColor;

    /// <summary>
    /// Holds the opposite of BasePlate.Cull, matching the checkbox, which shows on when Cull is
    /// false.
    /// </summary>
    bool m_originalDuplexGround;
    UISprite m_duplexGroundSprite;

    bool m_originalOpenCreateNew;
    UISprite m_openCreateNewSprite;

    bool m_originalAutoConnLoad;
    UISprite m_autoConnLoadSprite;

    LengthUnitT m_originalLengthUnit;

    /// <summary>
    /// If clicks "Cancel" button than this will be called.
    /// </summary>
    void HandleCancel()
    {
        // Restores every snapshot, undoing the live edits this page made since it started; Cull is
        // inverted back from the stored duplex flag.
        Preferences.Instance.BasePlate.IsAutoResizable = m_originalIsAutoResizable;
        Preferences.Instance.BasePlate.DefaultStudSizeX = m_originalDefaultStudSizeX;
        Preferences.Instance.BasePlate.DefaultStudSizeZ = m_originalDefaultStudSizeZ;
        Preferences.Instance.BasePlate.Cull = !m_originalDuplexGround;

        Preferences.Instance.Appearance.BackGroundColor = m_originalBackgroundColor;

        Preferences.Instance.BLPartEditorConfig.OpenCreateNew = m_originalOpenCreateNew;

        Preferences.Instance.BLPartEditorConfig.AutoConnLoad = m_originalAutoConnLoad;

        Preferences.Instance.BLPartEditorConfig.LengthUnit = m_originalLengthUnit;
    }

    /// <summary>
    /// If clicks "Apply" button than this will be called.
    /// </summary>
    void HandleApply()
    {
        // BasePlate.IsAutoResizable still same with original due to User Preference Updates real time.
        Preferences.Instance.Appearance.BackGroundColor = m_backgroundColor;
    }

    // Use this for initialization
    void Start()
    {
        // Order matters: initComponenets and initEventListener dereference the transforms and
        // sprites that getComponents looks up.
        getComponents();
        initComponenets();
        initEventListener();
    }

    /// <summary>
    /// Subscribed to BasePlate.onChangedAutoResize so the page redraws when the auto-resize setting
    /// changes from anywhere; removed again in OnDestroy.
    /// </summary>
    void OnAutoResizeBasePlate()
    {
        UpdateBaseplateOption();
    }

    void UpdateEtcOpitions()
    {
        if (Preferences.Instance.BLPartEditorConfig.OpenCreateNew) {
            m_openCreateNewSprite.spriteName = "checkbox-on";
        } else {
            m_openCreateNewSprite.spriteName = "checkbox-off";
        }

        if (Preferences.Instance.BLPartEditorConfig.AutoConnLoad) {
            m_autoConnLoadSprite.spriteName = "checkbox-on";
        } else {
            m_autoConnLoadSprite.spriteName = "checkbox-off";
        }
    }

    void UpdateBaseplateOption()
    {
        // The two radio buttons are always set opposite to each other from the single
        // IsAutoResizable flag.
        baseplate_autoResizeOnRadio_Tr.Find("RadioButton").GetComponent<SBButton>().IsChecked = Preferences.Instance.BasePlate.IsAutoResizable; ;
        baseplate_autoResizeChooseSizeRadio_Tr.Find("RadioButton").GetComponent<SBButton>().IsChecked = !Preferences.Instance.BasePlate.IsAutoResizable;

        // In auto-resize mode the size fields show the current stud size, are greyed out and lose
        // their colliders so they cannot be clicked; otherwise they show and accept the default
        // size. Example: with IsAutoResizable true and a current size of 32 by 48, the labels read
        // 32 and 48 and ignore clicks.
        if (Preferences.Instance.BasePlate.IsAutoResizable) {
            foreach (SBButtonColor sbColor in baseplate_Size_Tr.GetComponents<SBButtonColor>()) {
                sbColor.SetState(SBButtonColor.State.Disabled, false);
            }
            baseplate_Size_Xvalue_Tr.GetComponent<UILabel>().text = Preferences.Instance.BasePlate.CurrentStudSizeX.ToString();
            baseplate_Size_Zvalue_Tr.GetComponent<UILabel>().text = Preferences.Instance.BasePlate.CurrentStudSizeZ.ToString();
            baseplate_Size_Xvalue_Tr.GetComponent<BoxCollider>().enabled = false;
            baseplate_Size_Zvalue_Tr.GetComponent<BoxCollider>().enabled = false;
        } else {
            foreach (SBButtonColor sbColor in baseplate_Size_Tr.GetComponents<SBButtonColor>()) {
                sbColor.SetState(SBButtonColor.State.Normal, false);
            }
            baseplate_Size_Xvalue_Tr.GetComponent<BoxCollider>().enabled = true;
            baseplate_Size_Zvalue_Tr.GetComponent<BoxCollider>().enabled = true;
            baseplate_Size_Xvalue_Tr.GetComponent<UILabel>().text = Preferences.Instance.BasePlate.DefaultStudSizeX.ToString();
            baseplate_Size_Zvalue_Tr.GetComponent<UILabel>().text = Preferences.Instance.BasePlate.DefaultStudSizeZ.ToString();
        }

        // The duplex checkbox is drawn on when Cull is false, and off when it is true.
        if (Preferences.Instance.BasePlate.Cull) {
            m_duplexGroundSprite.spriteName = "checkbox-off";
        } else {
            m_duplexGroundSprite.spriteName = "checkbox-on";
        }
    }

    void getComponents()
    {
        // Every path is a fixed child name in the page's hierarchy, so these children must exist
        // before Start runs.
        Transform t = transform.Find("Baseplate");
        baseplate_autoResizeOnRadio_Tr = t.Find("AutoResize");
        baseplate_autoResizeChooseSizeRadio_Tr = t.Find("ChooseSize");
        baseplate_Size_Tr = t.Find("Size");
        baseplate_Size_Xvalue_Tr = baseplate_Size_Tr.Find("XValue").Find("Input");
        baseplate_Size_Zvalue_Tr = baseplate_Size_Tr.Find("ZValue").Find("Input");
        backgroundColor_Tile_Tr = transform.Find("BackgroundColor").Find("Tile").Find("Tile");
        m_duplexGroundSprite = transform.Find("DuplexGround").Find("CheckBox").Find("Sprite").GetComponent<UISprite>();
        m_openCreateNewSprite = transform.Find("NewWizard").Find("CheckBox").Find("Sprite").GetComponent<UISprite>();
        m_autoConnLoadSprite = transform.Find("AutoConnLoad").Find("CheckBox").Find("Sprite").GetComponent<UISprite>();
    }

    void initComponenets()
    {
        UpdateBaseplateOption();
        // Seeds the editable inputs with the default size after UpdateBaseplateOption has drawn
        // the labels.
        baseplate_Size_Xvalue_Tr.GetComponent<UIInput>().value = Preferences.Instance.BasePlate.DefaultStudSizeX.ToString();
        baseplate_Size_Zvalue_Tr.GetComponent<UIInput>().value = Preferences.Instance.BasePlate.DefaultStudSizeZ.ToString();

        m_originalIsAutoResizable = Preferences.Instance.BasePlate.IsAutoResizable;
        m_originalDefaultStudSizeX = Preferences.Instance.BasePlate.DefaultStudSizeX;
        m_originalDefaultStudSizeZ = Preferences.Instance.BasePlate.DefaultStudSizeZ;
        m_originalDuplexGround = !Preferences.Instance.BasePlate.Cull;
        backgroundColor_Tile_Tr.GetComponent<UISprite>().color = Preferences.Instance.Appearance.BackGroundColor;
        // Working and original colors start equal, so Apply without using the picker writes back
        // the same color.
        m_originalBackgroundColor = m_backgroundColor = Preferences.Instance.Appearance.BackGroundColor;

        m_originalOpenCreateNew = Preferences.Instance.BLPartEditorConfig.OpenCreateNew;
        m_originalAutoConnLoad = Preferences.Instance.BLPartEditorConfig.AutoConnLoad;
        m_originalLengthUnit = Preferences.Instance.BLPartEditorConfig.LengthUnit;
        // Draws both checkboxes from the stored settings before any click handler exists.
        UpdateEtcOpitions();
    }

    void OnLengthUnitSelected(SBMenuItem item)
    {
        // Falls back to the unit the page opened with when no enum value's selection string
        // matches the item's text.
        LengthUnitT nextUnit = m_originalLengthUnit;
        foreach (LengthUnitT unit in Enum.GetValues(typeof(LengthUnitT))) {
            if (item.OriginalText == LengthExtenstions.UnitStringToSelection(unit)) {
                nextUnit = unit;
                break;
            }
        }

        // Re-selecting the current unit leaves Preferences untouched and does not mark the window
        // as changed.
        if (Preferences.Instance.BLPartEditorConfig.LengthUnit == nextUnit) {
            return;
        }

        Preferences.Instance.BLPartEditorConfig.LengthUnit = nextUnit;

        if (PreferencesWindow.Current != null) {
            PreferencesWindow.Current.IsChanged = true;
        }
    }
    
    void initEventListener()
    {
        // Each radio handler returns early when its mode is already active, so clicking the
        // checked radio flags no change.
        EventDelegate.Add(baseplate_autoResizeOnRadio_Tr.Find("RadioButton").GetComponent<SBButton>().onClick, delegate () {
            if (Preferences.Instance.BasePlate.IsAutoResizable) {
                return;
            }

            Preferences.Instance.BasePlate.IsAutoResizable = true;
            UpdateBaseplateOption();

            if (PreferencesWindow.Current != null) {
                PreferencesWindow.Current.IsChanged = true;
            }
        });
        EventDelegate.Add(baseplate_autoResizeChooseSizeRadio_Tr.Find("RadioButton").GetComponent<SBButton>().onClick, delegate () {
            if (!Preferences.Instance.BasePlate.IsAutoResizable) {
                return;
            }
            
            Preferences.Instance.BasePlate.IsAutoResizable = false;
            UpdateBaseplateOption();

            if (PreferencesWindow.Current != null) {
                PreferencesWindow.Current.IsChanged = true;
            }
        });
        // Empty text is skipped, so clearing the field keeps the last default size, though the
        // window is still flagged as changed.
        EventDelegate.Add(baseplate_Size_Xvalue_Tr.GetComponent<UIInput>().onChange, delegate () {
            if (baseplate_Size_Xvalue_Tr.GetComponent<UIInput>().value != "") {
                Preferences.Instance.BasePlate.DefaultStudSizeX = int.Parse(baseplate_Size_Xvalue_Tr.GetComponent<UIInput>().value);
            }
            if (PreferencesWindow.Current != null) {
                PreferencesWindow.Current.IsChanged = true;
            }
        });
        EventDelegate.Add(baseplate_Size_Zvalue_Tr.GetComponent<UIInput>().onChange, delegate () {
            if (baseplate_Size_Zvalue_Tr.GetComponent<UIInput>().value != "") {
                Preferences.Instance.BasePlate.DefaultStudSizeZ = int.Parse(baseplate_Size_Zvalue_Tr.GetComponent<UIInput>().value);
            }
            if (PreferencesWindow.Current != null) {
                PreferencesWindow.Current.IsChanged = true;
            }
        });
        Preferences.Instance.BasePlate.onChangedAutoResize += OnAutoResizeBasePlate;

        /////////////////////////////////////////////////////////////////////////
        // Background Color
        backgroundColor_Tile_Tr.GetComponent<UIEventListener>().onClick += (GameObject obj) => {
            // Captured per click at the moment the picker opens, so the picker's cancel reverts to
            // this color.
            Color prevColor = m_backgroundColor;
            ColorPickerDialog colorPicker = ColorPickerDialog.Instantiate(prevColor);
            // Each picker change previews the color live in Preferences; only Okay updates the
            // tile and m_backgroundColor, which HandleApply later commits.
            colorPicker.onColorChange += delegate (Color color) {
                Preferences.Instance.Appearance.BackGroundColor = color;
            };
            colorPicker.onOkay += delegate (Color color) {
                backgroundColor_Tile_Tr.GetComponent<UISprite>().color = color;
                m_backgroundColor = color;
            };
            colorPicker.onCancel += delegate () {
                Preferences.Instance.Appearance.BackGroundColor = prevColor;

                if (PreferencesWindow.Current != null) {
                    PreferencesWindow.Current.IsChanged = true;
                }
            };
        };

        /////////////////////////////////////////////////////////////////////////
        // Duplex Plate
        m_duplexGroundSprite.transform.parent.GetComponent<UIEventListener>().onClick += (GameObject item) => {
            // Toggles Cull, then UpdateBaseplateOption redraws the duplex checkbox from the new
            // value.
            Preferences.Instance.BasePlate.Cull = !Preferences.Instance.BasePlate.Cull;
            UpdateBaseplateOption();

            if (PreferencesWindow.Current != null) {
                PreferencesWindow.Current.IsChanged = true;
            }
        };

        /////////////////////////////////////////////////////////////////////////
        // New Wizard
        m_openCreateNewSprite.transform.parent.GetComponent<UIEventListener>().onClick += (GameObject item) => {
            // Toggles the stored setting and lets UpdateEtcOpitions redraw both checkboxes from
            // Preferences.
            Preferences.Instance.BLPartEditorConfig.OpenCreateNew = !Preferences.Instance.BLPartEditorConfig.OpenCreateNew;
            UpdateEtcOpitions();

            if (PreferencesWindow.Current != null) {
                PreferencesWindow.Current.IsChanged = true;
            }
        };

        /////////////////////////////////////////////////////////////////////////
        // AutoConn and Load
        m_autoConnLoadSprite.transform.parent.GetComponent<UIEventListener>().onClick += (GameObject item) => {
            Preferences.Instance.BLPartEditorConfig.AutoConnLoad = !Preferences.Instance.BLPartEditorConfig.AutoConnLoad;
            UpdateEtcOpitions();

            if (PreferencesWindow.Current != null) {
                PreferencesWindow.Current.IsChanged = true;
            }
        };

        /////////////////////////////////////////////////////////////////////////
        // LengthUnit
        SBPopupListRoot lengthUnitController = transform.Find("LengthUnit").Find("PanelforDropDownMenu").Find("DropDownMenu").GetComponent<SBPopupListRoot>();
        lengthUnitController.onSelectMenuItem += OnLengthUnitSelected;
        // The drop-down label starts from the unit saved at start, not from any later selection.
        lengthUnitController.transform.Find("name").GetComponent<UILabel>().text = LengthExtenstions.UnitStringToSelection(m_originalLengthUnit);

        // Static window events; OnDestroy removes these handlers so a destroyed page is not
        // called.
        PreferencesWindow.onCancel += HandleCancel;
        PreferencesWindow.onOkay += HandleApply;
    }

    void OnEnable()
    {
        // Unity runs OnEnable before Start, when the transforms are still null; the check skips
        // that first call, and later re-enables redraw from settings changed while hidden.
        if (baseplate_autoResizeOnRadio_Tr != null) {
            UpdateBaseplateOption();
        }
    }

    void OnDestroy()
    {
        Preferences.Instance.BasePlate.onChangedAutoResize -= OnAutoResizeBasePlate;

        PreferencesWindow.onCancel -= HandleCancel;
        PreferencesWindow.onOkay -= HandleApply;
    }
}
