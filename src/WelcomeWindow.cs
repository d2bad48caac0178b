/*
 * Startup window listing up to four recently opened models, filling any free slots with sample
 * models. It also has buttons to create, open or import a model, help and forum links, and a
 * checkbox for whether it opens at launch. Instantiate places it under PanelForOverlay and shows
 * the shadow, which OnDestroy hides. Create, import, open and the recent and sample slots go
 * through MenuHandler.Current and destroy this window only inside the callback they pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class WelcomeWindow : MonoBehaviour
{
    private UISprite m_openCheckBox;

    public static WelcomeWindow Instantiate()
    {
        GameObject go = Instantiate(Resources.Load("Prefabs/Windows/WelcomeWindow")) as GameObject;

        // Unlike UpdateCancelWindow, this assumes PanelForOverlay exists.
        go.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        go.transform.localScale = Vector3.one;
        go.transform.localPosition = Vector3.zero;
        UIDragObject uiDragObject = go.GetComponent<UIDragObject>();
        uiDragObject.restrictWithinPanel = true;
        uiDragObject.contentRect = go.GetComponent<UIWidget>();
        uiDragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();
        PanelForOverlay.ShowShadow();
        return go.GetComponent<WelcomeWindow>();
    }

    void Start()
    {
        // GetComponents must run first, because InitEventHandlers and UpdateOpenCheckBox both read
        // m_openCheckBox.
        GetComponents();
        InitEventHandlers();
        InitRecents();
        UpdateOpenCheckBox();

        VersionInfoForClient versionInfo = LocalRepository.Instance.getVersionInfo();
        transform.Find("Left").Find("Version").GetComponent<UILabel>().text = "v." + versionInfo.version.ToStringForDisplay();
    }

    void Awake()
    {
    }

    void GetComponents()
    {
        m_openCheckBox = transform.Find("Left").Find("CheckBox").Find("Value").GetComponent<UISprite>();
    }

    void InitEventHandlers()
    {
        EventDelegate.Add(transform.Find("OK").GetComponent<UIButton>().onClick, OnCreateNewClicked);
        EventDelegate.Add(transform.Find("Open").GetComponent<UIButton>().onClick, OnOpenBrowserClicked);
        EventDelegate.Add(transform.Find("Close").GetComponent<UIButton>().onClick, OnCloseClicked);

        Transform quickMenu = transform.Find("QuickMenu");
        EventDelegate.Add(quickMenu.Find("CreateNew").GetComponent<SBButton>().onClick, OnCreateNewClicked);
        EventDelegate.Add(quickMenu.Find("Import").GetComponent<SBButton>().onClick, OnImportClicked);

        Transform resourcesTrans = transform.Find("Left").Find("Resources");
        EventDelegate.Add(resourcesTrans.Find("Help").GetComponent<SBButton>().onClick, OnHelpClicked);
        EventDelegate.Add(resourcesTrans.Find("Forum").GetComponent<SBButton>().onClick, OnForumClicked);

        m_openCheckBox.transform.GetComponent<UIEventListener>().onClick += OnOpenCheckBoxClicked;
    }

    void InitRecents()
    {
        Transform recentsTrans = transform.Find("Recents");
        RecentlyOpenedModels recents = Preferences.Instance.RecentlyOpenedModels;
        int count = recents.Count;
        int maxCount = Mathf.Min(4, recents.Count);
        int actualCount = 0;

        List<string> toRemove = new List<string>();
        List<int> removedIndices = new List<int>();
        // Walks the list from the newest end (highest index) down; count is fixed up front because
        // entries are removed only after the loop.
        for (int i = 0; i < count; i++)
        {
            int index = recents.Count - 1 - i;

            string path = recents.GetPath(index);
            Texture2D texture = recents.GetTexture(index);
            try
            {
                // Keeps the part after the last directory separator, so a full path shows just its
                // file name.
                string fileName = path.Contains(System.IO.Path.DirectorySeparatorChar.ToString()) ?
                    path.Substring(path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1) :
                    path;
                // actualCount, not i, picks the slot, so a failed entry leaves no gap.
                Transform item = recentsTrans.Find("item" + (actualCount + 1));
                UITexture uiTexture = item.Find("Preview").GetComponent<UITexture>();
                uiTexture.mainTexture = texture;
                uiTexture.color = Color.white;
                item.Find("FileName").GetComponent<UILabel>().text = fileName;
                UIEventListener eventListener = item.GetComponent<UIEventListener>();
                if(eventListener != null)
                {
                    eventListener.onClick += delegate
                    {
                        // Runs at click time, when removedIndices holds every failed entry, and
                        // subtracts those below this index. Example: indices 4 and 2 shown, 3
                        // failed; clicking index 4 opens 4 - 1 = 3, index 2 opens 2.
                        OnRecentClicked(index - removedIndices.Count(r => r < index));
                    };
                    eventListener.onHover += delegate (GameObject obj, bool value)
                    {
                        item.Find("Preview").Find("Hover").gameObject.SetActive(value);
                    };
                }
                actualCount++;
            }
            catch
            {
                // Any exception, such as from a null path or a missing slot transform, marks the
                // entry for removal without using a slot.
                toRemove.Add(path);
                removedIndices.Add(index);
                continue;
            }

            // Stops once min(4, count) previews are placed; older entries stay in the list
            // untouched.
            if (actualCount == maxCount)
                break;
        }
        // Failed entries are dropped only after the loop, so indices stay stable while iterating.
        recents.RemoveModels(toRemove);

        // Remaining slots show samples numbered from 1: with two recents, slots 3 and 4 get
        // samples 1 and 2.
        for(int i = actualCount; i < 4; ++i)
        {
            int sampleId = i - actualCount + 1;
            Transform item = recentsTrans.Find("item" + (i + 1));
            item.Find("FileName").GetComponent<UILabel>().text = "Sample " + sampleId;
            // The preview is sampleN.png in the app's Sample folder; without it the placeholder
            // sprite is shown.
            string path = StudioPathInfoManager.AppFolderPath + "Sample/sample" + sampleId + ".png";
            UITexture uiTexture = item.Find("Preview").GetComponent<UITexture>();
            Texture tex = null;
            if (File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes != null)
                {
                    Texture2D tmpTex = new Texture2D(uiTexture.width, uiTexture.height);
                    tmpTex.LoadImage(bytes);
                    tex = tmpTex;
                }  
            }
            if (tex != null)
            {
                uiTexture.mainTexture = tex;
                uiTexture.color = Color.white;
            }
            else
            {
                item.Find("Preview").Find("Sprite").gameObject.SetActive(true);
            }
            UIEventListener eventListener = item.GetComponent<UIEventListener>();
            if (eventListener != null)
            {
                eventListener.onClick += delegate
                {
                    OnSampleClicked(sampleId);
                };
                eventListener.onHover += delegate(GameObject obj, bool value)
                {
                    item.Find("Preview").Find("Hover").gameObject.SetActive(value);
                };
            }
        }
    }

    #region event handler
    void OnCloseClicked()
    {
        Destroy(this.gameObject);
    }

    void OnCreateNewClicked()
    {
        MenuHandler.Current.handleMenuSelection("NewFromWelcome", delegate() { Destroy(this.gameObject); });
    }

    void OnImportClicked()
    {
        MenuHandler.Current.handleMenuSelection("Import Studio", delegate () { Destroy(this.gameObject); });
    }

    void OnOpenBrowserClicked()
    {
        // Only Open guards against a missing MenuHandler.Current.
        if (MenuHandler.Current == null)
            return;
        MenuHandler.Current.handleMenuSelection("Open", delegate () { Destroy(this.gameObject); });
    }

    void OnHelpClicked()
    {
        MenuHandler.HandleHelp();
    }

    void OnForumClicked()
    {
        MenuHandler.HandleUserForum();
    }

    void OnOpenCheckBoxClicked(GameObject go)
    {
        // Flips the stored preference, then refreshes the sprite to match.
        Preferences.Instance.BLPartEditorConfig.OpenWelcomeMain = !Preferences.Instance.BLPartEditorConfig.OpenWelcomeMain;
        UpdateOpenCheckBox();
    }

    void OnRecentClicked(int recentModelIndex)
    {
        // CheckSave receives a delegate, so the path and quick-open flag are read when it runs,
        // using the adjusted index.
        MenuHandler.Current.CheckSave(delegate
        {
            string path = Preferences.Instance.RecentlyOpenedModels.GetPath(recentModelIndex);
            bool isQuickOpen = Preferences.Instance.RecentlyOpenedModels.ByOpenCustomPartWindow(recentModelIndex);
            BLPartEditor.Instance.openModelByPath(path,null, isQuickOpen);
            Destroy(this.gameObject);
        }, false);
    }

    void OnSampleClicked(int sampleId)
    {
        string path = StudioPathInfoManager.AppFolderPath + "Sample/sample" + sampleId + ".part";
        MenuHandler.Current.CheckSave(delegate
        {
            BLPartEditor.Instance.newEmptyModel();
            // newEmptyModel runs first so the sample is imported into a fresh model; only samples
            // 1 and 2 set the ungroup flag.
            MenuHandler.Current.UngroupNextImportedFile = sampleId == 1 || sampleId == 2;
            MenuHandler.Current.ImportFile(path);
            Destroy(this.gameObject);
        }, false);
    }

    void UpdateOpenCheckBox()
    {
        if (Preferences.Instance.BLPartEditorConfig.OpenWelcomeMain)
            m_openCheckBox.spriteName = "checkbox-on";
        else
            m_openCheckBox.spriteName = "checkbox-off";
    }
    #endregion

    void OnDestroy()
    {
        PanelForOverlay.HideShadow();
    }
}
