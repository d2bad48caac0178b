/*
 * Wizard step for adding a textured custom part. A row of shape items, one per texture-part
 * bucket, picks a bucket. A dropdown picks a part from it, and Update loads, instantiates and
 * renders that part once the model library reports it loaded. The static CurrentBucket is shared
 * with WizardPart_Popup, which builds the dropdown from it, and is cleared in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

public class WizardPartWindow : WizardBaseForOnePart
{
    public delegate void VoidDelegate();
    public event VoidDelegate onFinishAddPart;
    public static Bucket CurrentBucket;

    private Dictionary<WizardPart_ShapeItem, Bucket> m_shapeBucketDic = new Dictionary<WizardPart_ShapeItem, Bucket>();
    private SBPopupListRoot m_typeDropDown;
    private bool m_hasShadow = false;
    private bool m_failed = false;

    public static WizardPartWindow Instantiate()
    {
        GameObject go = Instantiate(Resources.Load("Prefabs/Windows/TexWizard/WizardPartWindow")) as GameObject;
        go.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        go.transform.localScale = Vector3.one;
        go.transform.localPosition = new Vector3(0, 0, 0);
        UIDragObject uiDragObject = go.transform.Find("Title").GetComponent<UIDragObject>();
        uiDragObject.restrictWithinPanel = true;
        uiDragObject.contentRect = go.GetComponent<UIWidget>();
        uiDragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();
        PanelForOverlay.ShowShadow();
        WizardPartWindow win = go.GetComponent<WizardPartWindow>();
        // Marks that this window showed the shadow, so OnDestroy hides it only for windows made
        // here.
        win.m_hasShadow = true;

        return win;
    }

    protected override void MainButtonClicked()
    {
        if (!HasTextureAssinged())
        {
            OkayWindow.Instantiate("There is no customized part to export.", "No custom part");
            return;
        }

        // Items leave modify state before the part is converted and handed to the export window.
        foreach (WizardMinifig_Item item in m_itemList)
            item.IsModifyState = false;
        StudioPartConverter.ConvertStudioPart(m_part);
        ExportStudioWindow.Instantiate(false, m_part);
    }
    public void AddPart()
    {
        SubButtonClicked();
    }
    protected override void SubButtonClicked()
    {
        if (!HasTextureAssinged())
        {
            // Without an assigned texture the user must confirm: confirming removes the atlas from
            // all descendants before adding, and cancel does nothing.
            UpdateCancelWindow win = this.InstantiateWarningWindow();
            win.onCancel = delegate () { };
            win.onSubmit = delegate ()
            {
                PETextureAtlas.RemoveAtlasForAllDescendent(m_part.Model, m_atlas);
                FinishAddPart(m_part);
            };
        }
        else
            this.FinishAddPart(this.m_part);
    }

    private void FinishAddPart(PEPart part)
    {
        StudioPartConverter.ConvertStudioPart(part);
        // onFinishAddPart fires after placement, and InitEventListener subscribes Close to it, so
        // the window closes once the part is added.
        BLPartEditor.Instance.AddPartAtEmptySpace(part, true);
        if (onFinishAddPart != null)
            onFinishAddPart();
    }

    void Start()
    {
        BaseInit();
        GetComponents();
        InitEventListener();
        InitShape();
    }
    private void InitShape()
    {
        Transform shapeTrans = transform.Find("Body").Find("Shape");
        int left = 0;
        WizardPart_ShapeItem selectedItem = null;
        // Items are laid out left to right: each SetParent returns the next offset, and the first
        // item becomes the initial selection.
        foreach (Bucket bucket in BucketLibrary.Instance.TexturePartBucketList)
        {
            WizardPart_ShapeItem item = WizardPart_ShapeItem.Instantiate(bucket);
            m_shapeBucketDic.Add(item, bucket);
            item.onClicked += OnClickShapeItem;
            left = item.SetParent(shapeTrans, left);
            if (selectedItem == null)
                selectedItem = item;
        }

        // With no buckets, selectedItem stays null, and the call returns at the CurrentBucket
        // check while CurrentBucket is still null.
        OnClickShapeItem(selectedItem);
    }
    private void OnClickShapeItem(WizardPart_ShapeItem typeItem)
    {
        Bucket bucket = null;
        foreach (var pair in m_shapeBucketDic)
        {
            if (pair.Key == typeItem)
                bucket = pair.Value;
            else
                pair.Key.SetNormal();
        }
        // Clicking the current bucket again keeps the selected part.
        if (bucket == CurrentBucket)
            return;

        // A missing or empty bucket shows the failure message and leaves CurrentBucket unchanged.
        if (bucket == null ||
            bucket.CachedBucketItemList.Count == 0)
        {
            ShowFailMessage();
            return;
        }

        typeItem.SetState(SBButtonColor.State.Pressed, false);
        CurrentBucket = bucket;
        SelectPart(bucket.CachedBucketItemList[0]);
    }
    private void OnDestroy()
    {
        BaseOnDestroy();
        if (m_hasShadow)
            PanelForOverlay.HideShadow();
        CurrentBucket = null;
    }

    void GetComponents()
    {
        m_typeDropDown = transform.Find("Body").Find("TypePanel").Find("TypeDropDown").GetComponent<SBPopupListRoot>();
    }

    void InitEventListener()
    {
        BaseInitEventListener();
        m_typeDropDown.onSelectMenuItem += OnSelectPartItem;
        onFinishAddPart += Close;
    }

    void Update()
    {
        // While m_loadCount is positive, each frame only counts it down, postponing the load
        // check.
        if (m_loadCount > 0)
        {
            m_loadCount--;
            return;
        }
        // Runs once per selected part, because SelectPart clears m_isPartReady and this sets it.
        if (!m_isPartReady && m_part != null && PEModelLibrary.Instance.IsPartLoaded(m_part))
        {
            m_part.Instantiate();
            PrepareAtlasAndWizardItem();
            if (m_cameraInfo != null)
                m_cameraInfo.isChanged = true;
            m_isPartReady = true;
        }
        if (m_isPartReady)
        {
            if (m_cameraInfo == null || m_cameraInfo.isChanged)
            {
                RenderModel(m_part.Model);
            }
        }
        ApplyRenderTextureToTexture();
    }

    void OnSelectPartItem(SBMenuItem menuItem)
    {
        if (CurrentBucket == null)
            return;
        foreach (BucketItem bucketItem in CurrentBucket.CachedBucketItemList)
        {
            // WizardPart_Popup names menu items after ModelFileName, so this name match finds the
            // chosen bucket item.
            if (menuItem.gameObject.name == bucketItem.ModelFileName)
                SelectPart(bucketItem);
        }
    }

    void SelectPart(BucketItem bucketItem)
    {
        if (string.IsNullOrEmpty(LDrawPathLibrary.Instance.getPartPath(bucketItem.ModelFileName)))
        {
            ShowFailMessage();
            return;
        }

        // Resets part, atlas, ready flag and camera info so Update loads and renders the new part
        // from scratch.
        m_part = new PEPart();
        m_part.FileName = bucketItem.ModelFileName;
        m_atlas = null;
        m_isPartReady = false;
        m_cameraInfo = null;
        m_typeDropDown.transform.Find("name").GetComponent<UILabel>().text = bucketItem.Description;
    }

    public void Clear()
    {
        GetComponents();
        ClearAllResources();
    }

    void OnEnable()
    {
        // A recorded failure is shown again each time the window is enabled.
        if (m_failed)
            ShowFailMessage();
    }

    void ShowFailMessage()
    {
        m_failed = true;
        if (ProgressBox.current != null)
            ProgressBox.current.Complete();
        // Confirming returns Import_Main to its previous tab if one is current, otherwise destroys
        // this window.
        OkayWindow.Instantiate(UpdateStudioMessage, UpdateStudioTitle).onSubmit += () =>
        {
            if (Import_Main.Current != null)
                Import_Main.Current.SetToPrevTab();
            else
                Destroy(this.gameObject);
        };
    }
}
