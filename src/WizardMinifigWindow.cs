/*
 * Lets the user texture the pieces of the minifigure loaded from "_minifig.part" through a fixed
 * set of items, then exports a copy or adds its pieces to the editor. Update waits for the model
 * library, checks that each child piece has an LDraw path, and registers each child with a
 * positive UV size in m_nameToAtlasMap. An item's texture update is routed by file name to that
 * child's atlas, created on first use. Export gathers the file names targeted by textured items,
 * asks for confirmation when there are none, and FinishExport hands a converted clone, with
 * atlases kept only on those children, to the chosen action.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System;

public class WizardMinifigWindow : WizardBase
{
    delegate void MinifigDelegate(PEPart part, HashSet<string> modifiedFileNameSet);

    PEPart m_minfigPart;

    /// <summary>
    /// Keys are editable child file names; a null value means no atlas has been created for that
    /// piece yet.
    /// </summary>
    Dictionary<string, PETextureAtlas> m_nameToAtlasMap = new Dictionary<string, PETextureAtlas>();

    /// <summary>
    /// Set while an export waits for confirmation; Close and both buttons do nothing meanwhile.
    /// </summary>
    bool m_isExporting;
    bool m_isPartLoaded;

    SBButton m_resetButton;

    public static WizardMinifigWindow Instantiate()
    {
        GameObject wizardWindow = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/Windows/TexWizard/WizardMinifigWindow"));
        wizardWindow.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        wizardWindow.transform.localScale = Vector3.one;
        wizardWindow.transform.localPosition = new Vector3(0f, 0f, 0f);
        UIDragObject dragObject = wizardWindow.transform.Find("Title").GetComponent<UIDragObject>();
        dragObject.restrictWithinPanel = true;
        dragObject.contentRect = wizardWindow.GetComponent<UIWidget>();
        dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        PanelForOverlay.ShowShadow();

        return wizardWindow.GetComponent<WizardMinifigWindow>();
    }

    /// <summary>
    /// Also covers the title close button, since it is wired to Close.
    /// </summary>
    protected override void Close()
    {
        if (m_isExporting)
        {
            return;
        }

        base.Close();
    }

    protected override void MainButtonClicked()
    {
        if (m_isExporting)
        {
            return;
        }

        // For outlining.
        foreach (WizardMinifig_Item item in m_itemList)
        {
            item.IsModifyState = false;
        }

        // Need to get modified file names.
        Export(delegate(PEPart clone, HashSet<string> modifiedFileNameSet)
        {
            ExportStudioWindow.Instantiate(false, clone, modifiedFileNameSet);
        });
    }

    protected override void SubButtonClicked()
    {
        if (m_isExporting)
        {
            return;
        }

        Export(delegate(PEPart clone, HashSet<string> modifiedFileNameSet)
        {
            // Pieces are placed behind anything already loaded and lowered by the clone's top.
            // With loaded MaxPoint.z 40 and clone MaxPoint.y 32, each child moves by (0, -32, 50).
            float zOffset = 0f;
            if (BLPartEditor.Instance.LoadedModel.ChildCount > 0)
            {
                zOffset = BLPartEditor.Instance.LoadedModel.MaxPoint.z + 10f;
            }

            Vector3 offset = new Vector3(0f, -clone.MaxPoint.y, zOffset);
            List<PEPart> partList = new List<PEPart>();
            foreach (PEPart part in clone.Model.ChildList)
            {
                part.Position += offset;
                // Detached from the clone so each piece is added as a top-level part.
                part.ParentPart = null;
                partList.Add(part);
            }

            BLPartEditor.Instance.AddParts(partList, true);

            Close();
        });
    }
    #region char
    void Start()
    {
        BaseInit();
        GetComponents();
        InitEventListener();

        m_minfigPart = new PEPart();
        m_minfigPart.FileName = "_minifig.part";

        // Enabled only once some item holds a texture; Update re-evaluates it.
        m_resetButton.isEnabled = false;
    }

    private void GetComponents()
    {
        Transform container = transform.Find("Body").Find("Images").Find("Container");
        int count = container.childCount;

        for (int i = 0; i < count; ++i)
        {
            WizardMinifig_Item item = container.GetChild(i).GetComponent<WizardMinifig_Item>();
            if (item != null)
            {
                m_itemList.Add(item);
                item.onTextureUpdated += OnUpdateTexture;
                item.onClickOther += OnClickOtherItem;
            }
        }

        m_resetButton = transform.Find("Body").Find("Images").Find("Reset").GetComponent<SBButton>();
    }
    #endregion

    void InitEventListener()
    {
        BaseInitEventListener();
        EventDelegate.Add(m_resetButton.onClick, OnResetClicked);
    }

    void OnDestroy()
    {
        BaseOnDestroy();

        PanelForOverlay.HideShadow();
    }

    void Update()
    {
        if (m_loadCount > 0)
        {
            --m_loadCount;
            return;
        }

        // Runs once after loading: if any child piece has no LDraw path, the progress box is
        // closed and an OK window destroys this window instead of registering atlases.
        if (!m_isPartLoaded && m_minfigPart != null && PEModelLibrary.Instance.IsPartLoaded(m_minfigPart))
        {
            m_isPartLoaded = true;
            m_minfigPart.Instantiate();

            bool hasMatchingFiles = true;
            foreach (PEPart childPart in m_minfigPart.Model.ChildList)
            {
                if (string.IsNullOrEmpty(LDrawPathLibrary.Instance.getPartPath(childPart.FileName)))
                {
                    hasMatchingFiles = false;
                    break;
                }
            }

            if (!hasMatchingFiles)
            {
                if (ProgressBox.current != null)
                {
                    ProgressBox.current.Complete();
                }

                OkayWindow.Instantiate(UpdateStudioMessage, UpdateStudioTitle, false).onSubmit += delegate()
                {
                    Destroy(gameObject);
                };

                return;
            }

            CreateAtlasForPart(m_minfigPart);
        }

        if (m_minfigPart != null)
        {
            if (m_cameraInfo == null || m_cameraInfo.isChanged)
            {
                // Nothing is rendered until the part has been instantiated above.
                if (m_minfigPart.IsInstantiated)
                {
                    RenderModel(m_minfigPart.Model);
                }
            }
        }

        ApplyRenderTextureToTexture();

        // The reset button is re-evaluated only after a texture update, enabled when any item
        // still holds a texture.
        if (m_textureModified)
        {
            bool hasTexture = false;
            foreach (WizardMinifig_Item item in m_itemList)
            {
                hasTexture = (item.Texture != null) || hasTexture;
            }

            m_resetButton.isEnabled = hasTexture;

            m_textureModified = false;
        }
    }

    void CreateAtlasForPart(PEPart part)
    {
        foreach (PEPart childPart in part.Model.ChildList)
        {
            Vector2 octupleSize = UVMapManager.Instance.GetSize(childPart);
            // Only children with a positive UV size on both axes are editable; Dictionary.Add
            // throws if two of them share a file name.
            if (octupleSize.x > 0 && octupleSize.y > 0)
            {
                m_nameToAtlasMap.Add(childPart.FileName, null);
            }
        }
    }

    PETextureAtlas AddAtlasWithFileName(string fileName)
    {
        // Uses the first child with that file name; returns null when none matches.
        foreach (PEPart childPart in m_minfigPart.Model.ChildList)
        {
            if (childPart.FileName == fileName)
            {
                Vector2 octupleSize = UVMapManager.Instance.GetSize(childPart);

                return AddAtlas(childPart, octupleSize);
            }
        }

        return null;
    }

    bool m_textureModified;

    void OnUpdateTexture(Texture2D texture, Vector4 uvMinMax, string fileName, Vector4 drawingRange, Vector4 clearRange)
    {
        PETextureAtlas value;
        if (!m_nameToAtlasMap.TryGetValue(fileName, out value))
        {
            // Doesn't match.
            return;
        }

        // The atlas is created on the first edit of that piece and cached for later edits.
        if (value == null)
        {
            value = AddAtlasWithFileName(fileName);
            m_nameToAtlasMap[fileName] = value;
        }

		UpdateTexture(value, texture, uvMinMax, drawingRange, clearRange);

        m_textureModified = true;
    }

    void OnResetClicked()
    {
        foreach (WizardMinifig_Item item in m_itemList)
        {
            item.Texture = null;
        }
    }

    void Export(MinifigDelegate onFinish)
    {
        m_isExporting = true;

        // Collects each file name targeted by any item holding a texture; duplicates collapse in
        // the set.
        HashSet<string> modifiedFileNameSet = new HashSet<string>();

        foreach (WizardMinifig_Item item in m_itemList)
        {
            if (item.Texture == null)
            {
                continue;
            }

            foreach (string fileName in item.TargetFileList)
            {
                if (!modifiedFileNameSet.Contains(fileName))
                {
                    modifiedFileNameSet.Add(fileName);
                }
            }
        }

        // If nothing is modified, verify to export.
        if (modifiedFileNameSet.Count == 0)
        {
            // Yes finishes the export with an empty set, so every child of the clone loses its
            // atlas; No only clears the exporting flag.
            UpdateCancelWindow window = InstantiateWarningWindow();
            window.onSubmit += delegate()
            {
                FinishExport(modifiedFileNameSet, onFinish);
            };
            window.onCancel += delegate()
            {
                m_isExporting = false;
            };
        }
        else
        {
            FinishExport(modifiedFileNameSet, onFinish);
        }
    }

    void FinishExport(HashSet<string> modifiedFileNameSet, MinifigDelegate onFinish)
    {
        // Cleared first so the callback may close this window, which Close otherwise refuses.
        m_isExporting = false;

        if (onFinish != null)
        {
            PEPart clone = m_minfigPart.Copy();

            foreach (PEPart childPart in clone.Model.ChildList)
            {
                if (!modifiedFileNameSet.Contains(childPart.FileName))
                {
                    // Not modified.
                    childPart.Model.Atlas = null;
                }

                // Every child is converted, with or without an atlas.
                StudioPartConverter.ConvertStudioPart(childPart);
            }

            onFinish(clone, modifiedFileNameSet);
        }
    }

    /// <summary>
    /// Coroutine that waits, one frame at a time, until the model of each unmodified child's
    /// original file name is loaded, then swaps those originals into a clone.
    /// </summary>
    IEnumerator PreparePartsCo(HashSet<string> modifiedFileNameSet, MinifigDelegate onFinish)
    {
        PEPart clone = m_minfigPart.Copy();

        // For loading original parts.
        bool isAllOrigPartLoaded = false;

        // For original parts.
        while (!isAllOrigPartLoaded)
        {
            isAllOrigPartLoaded = true;

            foreach (PEPart childPart in clone.Model.ChildList)
            {
                if (modifiedFileNameSet.Contains(childPart.FileName))
                {
                    // Newly created.
                    continue;
                }

                string origFileName = UVMapManager.Instance.GetOrigFileName(childPart);
                if (string.IsNullOrEmpty(origFileName))
                {
                    continue;
                }

                if (!PEModelLibrary.Instance.IsModelLoaded(origFileName, false))
                {
                    isAllOrigPartLoaded = false;
                }
            }

            if (!isAllOrigPartLoaded)
            {
                yield return null;
            }
        }

        Dictionary<PEPart, PEPart> map = new Dictionary<PEPart, PEPart>();

        foreach (PEPart childPart in clone.Model.ChildList)
        {
            if (!modifiedFileNameSet.Contains(childPart.FileName))
            {
                string origFileName = UVMapManager.Instance.GetOrigFileName(childPart);
                if (!string.IsNullOrEmpty(origFileName))
                {
                    PEPart origPart = new PEPart();
                    origPart.FileName = origFileName;
                    origPart.Model = PEModelLibrary.Instance.GetModel(origFileName, false);
                    // The original takes the child's transform and is then shifted so both model
                    // centers coincide. With child center y 10, original center y 4 and no
                    // rotation, the offset is (0, 6, 0).
                    origPart.TransformMatrix = childPart.TransformMatrix;
                    origPart.Instantiate();
                    StudioPartConverter.ConvertStudioPart(origPart);

                    // Need to move to the position that selected part has.
                    Vector3 offset = childPart.TransformMatrix.MultiplyVector(childPart.Model.Center - origPart.Model.Center);
                    origPart.Position += offset;

                    // Replacements are recorded and applied after the loop, since the child list
                    // cannot change while it is being enumerated.
                    map.Add(childPart, origPart);
                    continue;
                }
            }
            
            // Modified children, and unmodified ones with no original, are converted in place.
            StudioPartConverter.ConvertStudioPart(childPart);
        }

        foreach (KeyValuePair<PEPart, PEPart> kv in map)
        {
            PEPart key = kv.Key;
            PEPart value = kv.Value;
            // Each original takes its child's index, so child order is kept.
            int index = clone.Model.IndexOfChild(key);
            clone.Model.RemoveChildAt(index);
            clone.Model.InsertChild(index, value);
        }

        clone.SetParentPartOfChildren();

        m_isExporting = false;

        if (onFinish != null)
        {
            onFinish(clone, modifiedFileNameSet);
        }
    }
}
