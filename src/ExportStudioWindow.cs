/*
 * Runs a modal dialog that exports a model as a custom part or submits it, and shows progress
 * while it does. The static Instantiate loads one of two prefabs, prefills the BLItemNo, part name
 * and file name fields, and places the window on the overlay panel. Start then looks up the
 * widgets, wires the buttons, focus and key handlers, and runs both field validators once.
 * OnClickOkay settles the part name and file name, either checking the typed name or generating a
 * free one, and may first ask before overwriting. Finish then stores the item number in a static
 * field and starts one of two coroutines, which export, close the window and show a result window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ExportStudioWindow : MonoBehaviour
{
    /// <summary>
    /// A null part means the whole loaded model is the source. A non-null set selects the minifig
    /// path, where the item number starts blank and the description is fixed. Start runs later, so
    /// it can read the fields assigned below.
    /// </summary>
    public static ExportStudioWindow Instantiate(bool submit, PEPart part = null, HashSet<string> modifiedFileNameListSet = null)
    {
        GameObject exportStudio = null;

        if (submit)
        {
            exportStudio = UnityEngine.Object.Instantiate(Resources.Load("Prefabs/Windows/Export/SubmitWindow")) as GameObject;
        }
        else
        {
            exportStudio = UnityEngine.Object.Instantiate(Resources.Load("Prefabs/Windows/Export/ExportStudioWindow")) as GameObject;
        }

        ExportStudioWindow exportStudioWindow = exportStudio.GetComponent<ExportStudioWindow>();

        // On the minifig path the blank item number falls through to the session value below.
        string blItemNo;
        string desc;
        if (modifiedFileNameListSet != null)
        {
            blItemNo = "";
            desc = "Custom Minifig";
        }
        else
        {
            GetBLItemNoAndDesc(part, out blItemNo, out desc);
        }

        // Missing item numbers and placeholder ones from unsaved models are replaced with the value
        // last used in this session, or left blank.
        if (!string.IsNullOrEmpty(blItemNo) && !blItemNo.StartsWith("UntitledModel"))
        {
            exportStudioWindow.DefaultBLItemNo = blItemNo;
        }
        else
        {
            if (!string.IsNullOrEmpty(s_lastBLItemNo))
            {
                exportStudioWindow.DefaultBLItemNo = s_lastBLItemNo;
            }
            else
            {
                exportStudioWindow.DefaultBLItemNo = "";
            }
        }
        // The part name setter also stores the value as the input's default text, which
        // OnClickOkay falls back to when the field is left empty.
        exportStudioWindow.DefaultPartName = desc;

        // Each dialog gets a fresh timestamped name, but only prefabs with a FileName child show
        // it.
        exportStudioWindow.DefaultFileName = CreateDefaultFileName();

        exportStudioWindow.m_part = part;
        exportStudioWindow.m_modifiedFileNameSet = modifiedFileNameListSet;

        exportStudioWindow.m_submit = submit;

        // SetParent keeps the world transform, so scale and position are reset afterwards to
        // centre the window at unit scale inside the overlay.
        GameObject panelForOberlay = GameObject.Find("PanelForOverlay");
        if (panelForOberlay != null)
        {
            exportStudio.transform.SetParent(panelForOberlay.transform);
        }
        exportStudio.transform.localScale = Vector3.one;
        exportStudio.transform.localPosition = Vector3.zero;

        // Dragging is clamped to the panel of the first UI root.
        UIDragObject dragObj = exportStudio.GetComponent<UIDragObject>();
        dragObj.restrictWithinPanel = true;
        dragObj.contentRect = exportStudio.GetComponent<UIWidget>();
        dragObj.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        // The shadow stays until OnDestroy calls HideShadow.
        PanelForOverlay.ShowShadow();
        return exportStudioWindow;
    }

    protected UIInput m_inputPartName;
    protected UIInput m_inputBLItemNo;
    protected UIInput m_inputFileName;
    protected UISprite m_selectedOnly;

    /// <summary>
    /// Border tints for the input fields: one while focused, one at rest and one on a failed check,
    /// all at half alpha.
    /// </summary>
    private Color ColorActive = new Color(0.016f, 0.016f, 0.02f, 0.5f);
    private Color ColorNormal = new Color(0.016f, 0.016f, 0.02f, 0.5f);
    private Color ColorError = new Color(0.953f, 0.359f, 0.25f, 0.5f);

    private UISprite m_borderPartName;
    private UISprite m_borderBlItemNo;
    private UISprite m_borderFileName;

    private UILabel m_fileNameDescLabel;
    private UILabel m_fileNameErrorLabel;

    private UILabel m_blItemNoDescLabel;
    private UILabel m_blItemNoErrorLabel;

    /// <summary>
    /// Filled in by OnClickOkay and read by the export coroutines, so they always see the resolved
    /// name, never the raw input.
    /// </summary>
    private string m_fileName = "";
    private string m_partName = "";
    private PEPart m_part;

    /// <summary>
    /// Holds the child file names to export one by one on the minifig path; null on every other
    /// path.
    /// </summary>
    private HashSet<string> m_modifiedFileNameSet;

    /// <summary>
    /// Starts from the part's model, or the loaded model when there is none. If that model has
    /// exactly one child and no description of its own, the loaded model's first child is used.
    /// Otherwise, when exactly one component is selected, its model is used. The description is the
    /// model's description when it differs from the file name, else the item number, else the file
    /// name without extension.
    /// </summary>
    private static void GetBLItemNoAndDesc(PEPart part, out string blItemNo, out string desc)
    {
        PEModel model = null;
        if (part != null)
        {
            model = part.Model;
        }

        if (model == null)
        {
            model = BLPartEditor.Instance.LoadedModel;
        }

        if (model.ChildCount == 1 && (string.IsNullOrEmpty(model.Description) || model.Description == model.FileName))
        {
            // has only one component
            model = BLPartEditor.Instance.LoadedModel.ChildAt(0).Model;
        }
        else if (SelectionManager.Instance.SelectingCount == 1)
        {
            model = SelectionManager.Instance.SelectingList[0].Model;
        }

        blItemNo = model.BLItemNo;

        desc = "";

        if (model.Description != model.FileName)
        {
            desc = model.Description;
        }
        else if (!string.IsNullOrEmpty(blItemNo))
        {
            desc = blItemNo;
        }
        else
        {
            desc = model.FileName;
            int n = desc.LastIndexOf(".");
            // Only a dot past the first character counts, so a name such as ".ldr" is kept whole.
            if (n > 0)
            {
                desc = desc.Substring(0, n);
            }
            // UntitledModel_123.ldr
        }
    }

    /// <summary>
    /// The three properties are setters only. They find the inputs by path because the m_input
    /// fields stay null until Start runs.
    /// </summary>
    public string DefaultBLItemNo
    {
        set
        {
            Transform panel = transform.Find("Panel");
            UIInput input = panel.Find("BLItemNo").GetComponent<UIInput>();
            input.value = value;
        }
    }

    public string DefaultPartName
    {
        set
        {
            Transform panel = transform.Find("Panel");
            UIInput input = panel.Find("PartName").GetComponent<UIInput>();
            input.defaultText = value;
            input.value = value;
        }
    }

    public string DefaultFileName
    {
        set
        {
            Transform panel = transform.Find("Panel");
            Transform fileNameTransform = panel.Find("FileName");
            if (fileNameTransform != null)
            {
                UIInput input = panel.Find("FileName").GetComponent<UIInput>();
                input.value = value;
            }
        }
    }

    /// <summary>
    /// Appends ".dat" when missing, so "abc" and "abc.dat" are checked alike. The match is
    /// case-sensitive, so "ABC.DAT" is looked up as "ABC.DAT.dat". Returns true when the library
    /// has no path for the name.
    /// </summary>
    protected bool IsNewCustomFileName(string fileName)
    {
        if (!fileName.EndsWith(".dat"))
        {
            fileName += ".dat";
        }

        if (LDrawPathLibrary.Instance.getPartPath(fileName) == null)
        {
            // new file name
            return true;
        }

        return false;
    }

    protected bool IsProperName(string fileName)
    {
        // Accepts one or more word characters, hyphens, dots or spaces. "my part.dat" passes,
        // "a/b" fails, and an empty string fails.
        return System.Text.RegularExpressions.Regex.IsMatch(fileName, "^[\\w\\-. ]+$");
    }

    /// <summary>
    /// Applies the same ".dat" rule, then checks the parts subfolder of the custom parts directory
    /// on disk.
    /// </summary>
    protected bool IsCustomFileAlreadyExists(string fileName)
    {
        if (!fileName.EndsWith(".dat"))
        {
            fileName += ".dat";
        }

        //check if the file name already exists
        return System.IO.File.Exists(StudioPathInfoManager.CustomPartsDir + "parts/" + fileName);
    }

    /// <summary>
    /// Runs from the OK button and from Return on the last field. Every exit either stops with an
    /// error shown or ends in Finish, directly or through the overwrite prompt.
    /// </summary>
    protected virtual void OnClickOkay()
    {
        // exporting whole model but there's no model to export
        if (m_part == null && Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly)
        {
            // Applies only when the whole model is exported with selected-only on. At least one
            // selected component must have a face mesh itself or in a descendant. An empty
            // selection also shows the message.
            bool hasModel = false;
            foreach (var comp in SelectionManager.Instance.SelectingList)
            {
                if (comp.Model.HasFaceMeshIncludingDescendent)
                {
                    hasModel = true;
                    break;
                }
            }

            if (!hasModel)
            {
                string msg = "None of the selected components have a model to ";
                if (m_submit)
                {
                    msg += "submit";

                }
                else
                {
                    msg += "export";
                }
                OkayWindow.Instantiate(msg, "No model", false);
                return;
            }
        }

        m_partName = m_inputPartName.value;
        if (string.IsNullOrEmpty(m_partName))
        {
            // user did not  select text box
            // onPartNameDeselected is not called by UIInput
            m_partName = m_inputPartName.defaultText;
        }

        m_fileName = "";
        if (m_inputFileName != null)
        {
            m_fileName = m_inputFileName.value;
        }

        // An empty file name is generated instead of validated. The generated name skips the
        // proper-name check and the overwrite prompt, because the loop below only stops on a name
        // that is free everywhere.
        if (string.IsNullOrEmpty(m_fileName))
        {
            if (m_modifiedFileNameSet != null)
            {
                // for minifigure
                // figure_head_head.dat
                string dest = m_inputPartName.value.ToLower();
                dest = dest.Replace(" ", "_");
                dest = dest.Replace("\t", "_");
                m_fileName = dest;
            }
            else
            {
                if (m_submit)
                {
                    // create from BLItemNo
                    if (!string.IsNullOrEmpty(m_inputBLItemNo.value))
                    {
                        m_fileName = m_inputBLItemNo.value;
                        m_fileName = m_fileName.Replace(" ", "_");
                        m_fileName = m_fileName.Replace("\t", "_");
                        m_fileName = m_fileName.Trim();
                    }

                    // user may not specify BLItemNo if the user are not registered as privinex member
                    // use random number
                    if (string.IsNullOrEmpty(m_fileName))
                    {
                        // Range on ints excludes the upper bound, and "X" formats as upper-case
                        // hex, so a draw of 10000 gives "r2710".
                        m_fileName = "r" + UnityEngine.Random.Range(10000, 9999999).ToString("X");
                    }
                }
                else
                {
                    // default file name
                    m_fileName = CreateDefaultFileName();
                }
            }

            // add number postfix
            string prefix = m_fileName;
            // The suffix loop first tests the name as it is, then prefix_0.dat, prefix_1.dat and
            // so on. Example: if "r2710" is taken in the library or the folder, the next try is
            // "r2710_0.dat".
            if (prefix.EndsWith(".dat"))
            {
                prefix = prefix.Substring(0, prefix.Length - 4);
            }
            int iName = 0;
            while (!IsNewCustomFileName(m_fileName) || IsCustomFileAlreadyExists(m_fileName))
            {
                m_fileName = prefix + "_" + (iName++) + ".dat";
            }

            Finish();
            return;
        }

        // Only plain exports must avoid library part names; submissions skip this check. On
        // failure the validator shows the reason in the field, and the dialog stays open.
        if (!m_submit)
        {
            // must be different from official parts
            if (!IsNewCustomFileName(m_fileName))
            {
                OnFileNameDeselected();
                return;
            }
        }

        //check if file name is valid
        if (!IsProperName(m_fileName))
        {
            OnFileNameDeselected();
            return;
        }

        // new file name & proper
        if (!m_submit)
        {
            // only studio part
            if (IsCustomFileAlreadyExists(m_fileName))
            {
                // Confirming overwrites through Finish. Cancelling reruns the validator, which
                // shows the "already in the custom parts folder" error.
                UpdateCancelWindow win = UpdateCancelWindow.Instantiate(m_fileName + " is already in the custom parts folder.\nDo you want to overwrite it?", "Warning");
                win.onSubmit += Finish;
                win.onCancel += OnFileNameDeselected;
                win.UpdateNowText = "Okay";
                win.CancelText = "Cancel";
                return;
            }
        }
        Finish();
    }

    /// <summary>
    /// Stores a non-empty item number in the static field so the next dialog in this session can
    /// prefill it. An empty value keeps the previous one.
    /// </summary>
    protected virtual void Finish()
    {
        if (!string.IsNullOrEmpty(m_inputBLItemNo.value))
        {
            s_lastBLItemNo = m_inputBLItemNo.value;
        }

        ExportAndExit();
    }

    private void ExportAndExit()
    {
        if (PriviNexManager.Instance.IsLoggedIn)
        {
            // Writes the author to the loaded model as "name [id]" before any export path reads
            // it.
            BLPartEditor.Instance.LoadedModel.Author = PriviNexManager.Instance.UserName + " [" + PriviNexManager.Instance.UserId + "]";
        }

        // update file name since the user may leave it blank
        if (m_inputFileName != null)
        {
            // Writes the resolved name back so the field shows a generated name too.
            m_inputFileName.value = m_fileName;
        }

        if (m_modifiedFileNameSet != null)
        {
            // for minifigure
            StartCoroutine(ExportAndExitForMinifigCo());
            return;
        }

        StartCoroutine(ExportAndExitCo());
    }

    /// <summary>
    /// The progress total is the modified children plus one for the whole model. Each yield of null
    /// gives the progress box a frame to redraw.
    /// </summary>
    IEnumerator ExportAndExitForMinifigCo()
    {
        if (ProgressBox.current == null)
        {
            ProgressBox.Instance(false, true);
            ProgressBox.current.Text = "Exporting";
        }
        int currentCount = 0;
        int totalCount = m_modifiedFileNameSet.Count + 1 /* for whole model*/;

        ProgressBox.current.TotalCount = totalCount;
        ProgressBox.current.CurrentCount = currentCount;

        yield return null;

        // export components
        string prefix = m_fileName.ToLower();
        if (prefix.EndsWith(".dat"))
        {
            prefix = prefix.Substring(0, prefix.Length - 4);
        }

        // for studio
        string desc = m_inputPartName.value;
        if (string.IsNullOrEmpty(desc))
        {
            // may not specify if export as  the minifigure of e.g. pirate or ninja
            desc = "Custom Minifig"; 
        }

        // Children not in the set are skipped. Each exported child is renamed on both the
        // component and its model, so the whole-model export below refers to the new names.
        // Example: child "head.dat" becomes "pirate_head.dat".
        foreach (var comp in m_part.Model.ChildList)
        {
            if (!m_modifiedFileNameSet.Contains(comp.FileName))
            {
                continue;
            }

            string filename = prefix + "_" + comp.FileName;
            string submodelDesc = desc + " " + UVMapManager.Instance.GetName(comp);


            BLPartEditor.Instance.ExportPartToStudio(comp, filename, submodelDesc, "", false);

            comp.Model.FileName = filename;
            comp.Model.Description = submodelDesc;

            comp.FileName = filename;

            ProgressBox.current.CurrentCount = ++currentCount;
            yield return null;
        }

        // export whole model
        BLPartEditor.Instance.ExportPartToStudio(m_part, prefix + ".dat", desc, m_inputBLItemNo.value, false);

        ProgressBox.current.CurrentCount = ++currentCount;

        yield return null;

        ProgressBox.current.Complete();

        // Destroy takes effect at the end of the frame, so the lines after it still run before
        // OnDestroy.
        Destroy(gameObject);

        if (Preferences.Instance.BLPartEditorConfig.ShowExportSuccess)
        {
            ExportSuccessWindow.Instantiate(m_partName);
        }
        
    }

    /// <summary>
    /// Two empty frames come before the export, so the progress box is drawn before the blocking
    /// call. Submit uploads. Otherwise a given part is exported alone, or the whole model is
    /// exported with the selected-only preference. Invisible faces are never included.
    /// </summary>
    IEnumerator ExportAndExitCo()
    {
        if (ProgressBox.current == null)
        {
            ProgressBox.Instance(false, true);
            ProgressBox.current.Text = "Exporting";
        }
        int currentCount = 0;
        int totalCount = 1;
        ProgressBox.current.TotalCount = totalCount;
        ProgressBox.current.CurrentCount = currentCount;

        yield return null;

        yield return null;

        bool exportSelectedOnly = Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly;
        bool includesInvisibleFaces = false;
        if (m_submit)
        {
            BLPartEditor.Instance.UploadModel(m_part, m_fileName, m_partName, m_inputBLItemNo.value, exportSelectedOnly, includesInvisibleFaces);
        }
        else
        {
            if (m_part != null)
            {
                // export selected
                BLPartEditor.Instance.ExportPartToStudio(m_part, m_fileName, m_partName, m_inputBLItemNo.value, false);
            }
            else
            {
                // export all
                BLPartEditor.Instance.ExportModelToStudioWithFileNameAndDesc(m_fileName, m_partName, m_inputBLItemNo.value, exportSelectedOnly, includesInvisibleFaces, false);
            }
        }

        yield return null;

        ProgressBox.current.CurrentCount = ++currentCount;

        yield return null;

        EventTrackingHelper.Instance.ReportExportOrSubmit(m_submit);

        ProgressBox.current.Complete();

        Destroy(gameObject);

        // A submission always gets a confirmation. An export shows the success window only when
        // the preference allows it.
        if (m_submit)
        {
            string title = "Submit to register as an official Studio part";
            string desc = "\"" + m_partName + "\" is successfully submitted to Studio Parts Admins for a review.";
            OkayWindow.Instantiate(desc, title, false);
        }
        else
        {
            if (Preferences.Instance.BLPartEditorConfig.ShowExportSuccess)
            {
                ExportSuccessWindow.Instantiate(m_partName);
            }
        }
    }

    /// <summary>
    /// Mirrors the preference on the checkbox sprite. The sprite is null when the prefab has no
    /// SelectedOnly row.
    /// </summary>
    void UpdateExportSelectedOnly()
    {
        if (m_selectedOnly == null)
        {
            return;
        }

        if (Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly)
        {
            m_selectedOnly.spriteName = "checkbox-on";
        }
        else
        {
            m_selectedOnly.spriteName = "checkbox-off";
        }
    }

    /// <summary>
    /// Removes the tag filter Start added and the key hook from InitEventListener, and hides the
    /// shadow shown in Instantiate. This runs however the window closes.
    /// </summary>
    void OnDestroy()
    {
        // make child UIInput interactable
        UICamera.filterEventNotifyByTag.Remove("PopUpMessage");
        UICamera.onKey -= OnKey;
        PanelForOverlay.HideShadow();
    }

    void OnBLItemNoSelected()
    {
        m_borderBlItemNo.color = ColorActive;
        m_blItemNoErrorLabel.gameObject.SetActive(false);
        m_blItemNoDescLabel.gameObject.SetActive(true);
    }

    /// <summary>
    /// close error message
    /// </summary>
    protected void OnBLItemNoDeselected()
    {
        m_borderBlItemNo.color = ColorNormal;
        if (string.IsNullOrEmpty(m_inputBLItemNo.value))
        {
            m_borderBlItemNo.color = ColorNormal;
        }
        else if (PartIdInfoManager.Instance.GetFirstMappingInfoFromBLItemNo(m_inputBLItemNo.value) == null && IsNewCustomFileName(m_inputBLItemNo.value))
        {
            // look unique
            m_borderBlItemNo.color = ColorNormal;
        }
        else
        {
            // already registered
            m_blItemNoErrorLabel.text = "Warning: " + m_inputBLItemNo.value + " is already used.";
            m_blItemNoErrorLabel.gameObject.SetActive(true);
            m_blItemNoDescLabel.gameObject.SetActive(false);
        }
    }

    void OnPartNameSelected()
    {
        m_borderPartName.color = ColorActive;
    }

    void OnPartNameDeselected()
    {
        m_borderPartName.color = ColorNormal;
    }

    void OnFileNameSelected()
    {
        m_borderFileName.color = ColorActive;
        m_fileNameErrorLabel.gameObject.SetActive(false);
        m_fileNameDescLabel.gameObject.SetActive(true);
    }

    /// <summary>
    /// close error message
    /// </summary>
    void OnFileNameDeselected()
    {
        if (m_inputFileName == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(m_inputFileName.value))
        {
            m_borderFileName.color = ColorNormal;
            return;
        }

        if (!IsNewCustomFileName(m_inputFileName.value))
        {
            m_borderFileName.color = ColorError;
            m_fileNameErrorLabel.text = m_inputFileName.value + " is already used.";
            m_fileNameErrorLabel.gameObject.SetActive(true);
            m_fileNameDescLabel.gameObject.SetActive(false);
            return;
        }

        m_borderFileName.color = ColorNormal;

        if (!IsProperName(m_inputFileName.value))
        {
            m_borderFileName.color = ColorError;
            m_fileNameErrorLabel.text = m_inputFileName.value + " contains invalid characters";
            m_fileNameErrorLabel.gameObject.SetActive(true);
            m_fileNameDescLabel.gameObject.SetActive(false);
        }
        else if (IsCustomFileAlreadyExists(m_inputFileName.value))
        {
            m_borderFileName.color = ColorError;
            m_fileNameErrorLabel.text = m_inputFileName.value + " is already in the custom parts folder";
            m_fileNameErrorLabel.gameObject.SetActive(true);
            m_fileNameDescLabel.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Expects Panel/BLItemNo and Panel/PartName, each with a border child. BLItemNo also needs
    /// description and error children. FileName and SelectedOnly are optional, and their fields
    /// stay null when absent. The part name field takes the initial focus.
    /// </summary>
    protected void GetComponents()
    {
        Transform panel = transform.Find("Panel");

        m_inputBLItemNo = panel.Find("BLItemNo").GetComponent<UIInput>();
        m_inputBLItemNo.selectAllTextOnFocus = true;
        EventDelegate.Add(m_inputBLItemNo.onSelected, OnBLItemNoSelected);
        EventDelegate.Add(m_inputBLItemNo.onDeselected, OnBLItemNoDeselected);
        m_borderBlItemNo = m_inputBLItemNo.transform.Find("border").GetComponent<UISprite>();
        m_blItemNoDescLabel = m_inputBLItemNo.transform.Find("description").GetComponent<UILabel>();
        m_blItemNoErrorLabel = m_inputBLItemNo.transform.Find("error").GetComponent<UILabel>();
        m_blItemNoErrorLabel.gameObject.SetActive(false);

        m_inputPartName = panel.Find("PartName").GetComponent<UIInput>();
        m_inputPartName.selectAllTextOnFocus = true;
        m_inputPartName.isSelected = true;
        EventDelegate.Add(m_inputPartName.onSelected, OnPartNameSelected);
        EventDelegate.Add(m_inputPartName.onDeselected, OnPartNameDeselected);
        m_borderPartName = m_inputPartName.transform.Find("border").GetComponent<UISprite>();

        // optional
        Transform fileName = panel.Find("FileName");
        if (fileName != null)
        {
            m_inputFileName = fileName.GetComponent<UIInput>();
            m_inputFileName.selectAllTextOnFocus = true;
            EventDelegate.Add(m_inputFileName.onSelected, OnFileNameSelected);
            EventDelegate.Add(m_inputFileName.onDeselected, OnFileNameDeselected);
            m_borderFileName = m_inputFileName.transform.Find("border").GetComponent<UISprite>();
            m_fileNameDescLabel = m_inputFileName.transform.Find("description").GetComponent<UILabel>();
            m_fileNameErrorLabel = m_inputFileName.transform.Find("error").GetComponent<UILabel>();
            m_fileNameErrorLabel.gameObject.SetActive(false);
        }

        // optional
        Transform selectedOnly = panel.Find("SelectedOnly");
        if (selectedOnly != null)
        {
            m_selectedOnly = selectedOnly.Find("Value").GetComponent<UISprite>();
        }
    }

    /// <summary>
    /// init event listener
    /// </summary>
    protected void InitEventListener()
    {
        Transform panel = transform.Find("Panel");

        // okay button

        UIButton okayBtn = panel.Find("Okay").GetComponent<UIButton>();
        EventDelegate.Add(okayBtn.onClick, OnClickOkay);

        // cancel button
        UIButton cancelBtn = panel.Find("Cancel").GetComponent<UIButton>();
        EventDelegate.Add(cancelBtn.onClick, () =>
        {
            Destroy(gameObject);
        });

        // selected only button
        if (m_selectedOnly != null)
        {
            m_selectedOnly.transform.GetComponent<UIEventListener>().onClick += (GameObject item) =>
            {
                Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly = !Preferences.Instance.BLPartEditorConfig.ExportSelectedOnly;
                UpdateExportSelectedOnly();
            };
        }

        // close button
        panel.Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += (GameObject obj) =>
        {
            Destroy(gameObject);
        };

        UICamera.onKey += OnKey;
    }


    /// <summary>
    /// Use this for initialization
    /// </summary>
    protected virtual void Start()
    {
        UICamera.filterEventNotifyByTag.Add("PopUpMessage");
        GetComponents();
        InitEventListener();

        if (m_selectedOnly != null && m_part != null)
        {
            // specifies the focused part
            DisableSelectedOnly();
        }
        else
        {
            UpdateExportSelectedOnly();
        }

        OnBLItemNoDeselected();
        OnFileNameDeselected();

    }

    /// <summary>
    /// Hides the whole row, not just the checkbox sprite.
    /// </summary>
    protected void DisableSelectedOnly()
    {
        m_selectedOnly.transform.parent.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds "u" plus the user id when logged in, or "m" plus the hex hash of the device id. Then
    /// "_", a timestamp and ".dat" are added. In the format, month and day are unpadded and hours
    /// use the 12-hour clock.
    /// </summary>
    private static string CreateDefaultFileName()
    {
        string postfix = "";
        if (PriviNexManager.Instance.IsLoggedIn)
        {
            postfix = "u" + PriviNexManager.Instance.UserId;
        }
        else
        {
            postfix = "m" + SystemInfo.deviceUniqueIdentifier.GetHashCode().ToString("X");
        }

        postfix = postfix + "_" + DateTime.Now.ToString("yyyyMd_hhmmss") + ".dat";
        return postfix;
    }

    /// <summary>
    /// Tab and Return move focus from part name to BLItemNo to file name, when present, and Tab
    /// wraps back to part name. Return on the last field acts as OK. With no field focused, Tab
    /// focuses part name and Return does nothing.
    /// </summary>
    void OnKey(GameObject obj, KeyCode key)
    {
        switch (key)
        {
            case KeyCode.Tab:
            case KeyCode.Return:
                if (m_inputPartName.isSelected)
                {
                    m_inputPartName.isSelected = false;
                    m_inputBLItemNo.isSelected = true;
                }
                else if (m_inputBLItemNo.isSelected)
                {
                    m_inputBLItemNo.isSelected = false;
                    if (m_inputFileName != null)
                    {
                        m_inputFileName.isSelected = true;
                    }
                    else
                    {
                        if (key == KeyCode.Return)
                        {
                            OnClickOkay();
                        }
                        else
                        {
                            m_inputPartName.isSelected = true;
                        }
                    }
                }
                else if (m_inputFileName != null && m_inputFileName.isSelected)
                {
                    m_inputFileName.isSelected = false;
                    if (key == KeyCode.Return)
                    {
                        OnClickOkay();
                    }
                    else
                    {
                        m_inputPartName.isSelected = true;
                    }
                }
                else
                {
                    if (key == KeyCode.Tab)
                    {
                        m_inputPartName.isSelected = true;
                    }
                }
                break;
        }
    }

    private bool m_submit = false;

    /// <summary>
    /// Shared by every dialog in the process. Finish writes it, and Instantiate reads it when no
    /// usable item number is found.
    /// </summary>
    private static string s_lastBLItemNo;


}
