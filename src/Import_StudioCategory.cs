/*
 * Builds a scrollable tree of category items from BucketLibrary: two fixed top entries for recent
 * items and custom parts, then two collapsible trees, one from CategoriesForXPMode and one from
 * CategoriesForBLMode. Library events only set flags, and Update then rebuilds the tree or resizes
 * it at most once per frame. Expanding or clicking a top-level root switches Preferences'
 * IsEasyModeCategory to that root's mode and collapses the other root. Size changes bubble up from
 * items through onUpdateSize into OnUpdateChildSize, which schedules a relayout that shows or
 * hides the scrollbar depending on whether the content fits.
 */
using System.Collections.Generic;
using UnityEngine;


public class Import_StudioCategory : MonoBehaviour {
    /// <summary>
    /// Set in Start to the instance that started last; nothing in this class clears it.
    /// </summary>
    public static Import_StudioCategory Current;

    private UIFlow m_flowlayout;
    private UIScrollBar m_verticalScrollBar;

    /// <summary>
    /// Dirty flags set by event handlers and consumed in Update, so several events in one frame
    /// cause a single rebuild or relayout.
    /// </summary>
    private bool m_isNeedUpdateSize;
    private bool m_isNeedUpdateCategories = false;

    private UIScrollView m_scrollView;

    private Import_StudioCategoryItem m_blCategory;
    private Import_StudioCategoryItem m_shape;
    private Import_StudioCategoryItem m_xpCategory;

    /// <summary>
    /// Visible height of this widget, read once in getComponents; content taller than this turns
    /// scrolling on.
    /// </summary>
    private int m_height;

    // Item creation function
    private Import_StudioCategoryItem CreateItem(Transform parent, int depth, Bucket bucket, string text = null) {
        // The GameObject name is the explicit text, else the bucket's name, else "empty". Bucket
        // is assigned before Text because the Bucket setter writes the bucket name (and any result
        // count) to the label, so a given text overrides it. Items created with a null parent are
        // placed later by addSubCategory.
        GameObject item = null;
        Import_StudioCategoryItem importStudioCategoryItem;

        string name;
        if (string.IsNullOrEmpty(text)) {
            name = bucket != null ? bucket.BucketName : "empty";
        }
        else {
            name = text;
        }

        importStudioCategoryItem = Import_StudioCategoryItem.Instantiate(depth);
        item = importStudioCategoryItem.gameObject;
        item.name = name;

        if (parent != null) {
            item.transform.SetParent(parent);
            item.transform.localScale = Vector3.one;
            item.transform.localPosition = Vector3.zero;
        }

        importStudioCategoryItem.Bucket = bucket;

        if (!string.IsNullOrEmpty(text)) {
            importStudioCategoryItem.Text = text;
        }

        return importStudioCategoryItem;
    }

    // Update tree function
    private void UpdateCategories() {
        // DestroyImmediate rather than Destroy, so the old children are gone before the new ones
        // are created and repositioned in this same call.
        foreach (Transform childTransform in m_flowlayout.GetChildList()) {
            DestroyImmediate(childTransform.gameObject);
        }

        Import_StudioCategoryItem recentItems = CreateItem(m_flowlayout.transform, 0, BucketLibrary.Instance.RecentItemsBucket, "Recent items");
        recentItems.transform.localPosition = new Vector3(-111, -28, 0);
        CreateItem(m_flowlayout.transform, 0, BucketLibrary.Instance.CustomPartsBucket, "Studio custom parts");

        UpdateCateogories_XPCategory();
        UpdateCateogories_BLCategory();

        // Laid out immediately here; Start also sets m_isNeedUpdateSize, so sizing runs again on
        // the next Update.
        UpdateChildSize();
    }

    // Create the tree of BL categories
    private void UpdateCateogories_BLCategory() {
        m_blCategory = CreateItem(m_flowlayout.transform, 0, BucketLibrary.Instance.BucketAll, "By BL Category");
        m_blCategory.onUpdateSize += OnUpdateChildSize;
        m_blCategory.IsBLCategoryParent = true;
        // Runs after the item has set CurrentBucket to its own bucket: switches to BL mode, and if
        // the library then reports a system bucket as current, clears the selection.
        m_blCategory.onClicked += () => {
            OnClickShapeOrBLCategory(false);

            if (BucketLibrary.Instance.IsCurrentSystemBucket) {
                BucketLibrary.Instance.CurrentBucket = null;
            }
        };

        Import_StudioCategoryItem category;
        Dictionary<int, Import_StudioCategoryItem> categoryDictionary = new Dictionary<int, Import_StudioCategoryItem>();
        // For BLCategorized parts
        foreach (Bucket bucket in BucketLibrary.Instance.CategoriesForBLMode) {
            if (bucket == BucketLibrary.Instance.BucketAll) {
                continue;
            }

            // SubIndex above zero marks a sub-category, indented at depth 2; zero or below hangs
            // directly under the root at depth 1. Only SubIndex exactly 0 registers as a parent,
            // keyed by Index, the first one winning on duplicates.
            int depth = 1;
            if (bucket.SubIndex > 0) {
                depth = 2;
            }

            category = CreateItem(null, depth, bucket);

            if (bucket.SubIndex <= 0) {
                m_blCategory.addSubCategory(category);

                if (bucket.SubIndex == 0 && !categoryDictionary.ContainsKey(bucket.Index)) {
                    categoryDictionary.Add(bucket.Index, category);
                }
            } else {
                // A sub-category whose Index has no registered parent is logged with its name and
                // SortingIndex and is not added to the tree, instead of stopping the build.
                try {
                    categoryDictionary[bucket.Index].addSubCategory(category);
                } catch {
                    UnityEngine.Debug.Log(bucket.BucketName + ", " + bucket.SortingIndex);
                }
            }
        }
        // The root and each parent are repositioned once all children are attached; false keeps
        // these passes from raising onUpdateSize during the build.
        m_blCategory.UpdateLayout(false);

        foreach (var pair in categoryDictionary) {
            pair.Value.UpdateLayout(false);
        }
    }

    // Create the tree of shape categories
    private void UpdateCateogories_Shape() {
        // Builds a flat, one-level tree from CategoriesForEasyMode under a root that acts as the
        // shape-mode parent.
        m_shape = CreateItem(m_flowlayout.transform, 0, BucketLibrary.Instance.BucketAll, "By Shape");
        m_shape.onUpdateSize += OnUpdateChildSize;
        m_shape.IsShapeParent = true;
        m_shape.onClicked += () => {
            OnClickShapeOrBLCategory(true);

            if (BucketLibrary.Instance.IsCurrentSystemBucket) {
                BucketLibrary.Instance.CurrentBucket = null;
            }
        };

        Import_StudioCategoryItem category;

        // For shape categorized parts
        int depth = 1;
        foreach (Bucket bucket in BucketLibrary.Instance.CategoriesForEasyMode) {
            if (bucket == BucketLibrary.Instance.BucketAll) {
                continue;
            }
            category = CreateItem(null, depth, bucket);
            m_shape.addSubCategory(category);
        }
    }

    // Create the tree of XP categories
    private void UpdateCateogories_XPCategory() {
        // Same structure as the BL tree, built from CategoriesForXPMode, but this root is the
        // shape-mode parent, so expanding or clicking it sets IsEasyModeCategory to true.
        m_xpCategory = CreateItem(m_flowlayout.transform, 0, BucketLibrary.Instance.BucketAll, "By Shape");
        m_xpCategory.onUpdateSize += OnUpdateChildSize;
        m_xpCategory.IsShapeParent = true;
        m_xpCategory.onClicked += () => {
            OnClickShapeOrBLCategory(true);

            if (BucketLibrary.Instance.IsCurrentSystemBucket) {
                BucketLibrary.Instance.CurrentBucket = null;
            }
        };

        Import_StudioCategoryItem category;
        Dictionary<int, Import_StudioCategoryItem> categoryDictionary = new Dictionary<int, Import_StudioCategoryItem>();
        foreach (Bucket bucket in BucketLibrary.Instance.CategoriesForXPMode) {
            if (bucket == BucketLibrary.Instance.BucketAll) {
                continue;
            }

            int depth = 1;
            if (bucket.SubIndex > 0) {
                depth = 2;
            }

            category = CreateItem(null, depth, bucket);

            if (bucket.SubIndex <= 0) {
                m_xpCategory.addSubCategory(category);

                if (bucket.SubIndex == 0 && !categoryDictionary.ContainsKey(bucket.Index)) {
                    categoryDictionary.Add(bucket.Index, category);
                }
            } else {
                // Here a sub-category requires its parent (SubIndex 0, same Index) to appear
                // earlier in the list; otherwise the lookup throws KeyNotFoundException out of the
                // rebuild.
                categoryDictionary[bucket.Index].addSubCategory(category);
            }
        }
        m_xpCategory.UpdateLayout(false);

        foreach (var pair in categoryDictionary) {
            pair.Value.UpdateLayout(false);
        }
    }

    // Handler for switching the mode of category between shape and BL category
    private void OnClickShapeOrBLCategory(bool isShape) {
        // Returning when the mode already matches also ends the call chain: collapsing a root
        // below calls back into OnUpdateChildSize, but a collapsed item never leads here again.
        if (Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory == isShape) {
            return;
        }
        Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory = isShape;
        BucketLibrary.Instance.CurrentBucket = null;

        if (isShape) {
            // Collapsing the other root raises its onUpdateSize through UpdateLayout(true);
            // OnUpdateChildSize sees it collapsed and only schedules a resize.
            m_blCategory.IsCollapsed = true;
        } else {
            m_xpCategory.IsCollapsed = true;
        }

        ResetScrollBarPos();
    }

    // Handler to update the widget's size
    private void OnUpdateChildSize(Import_StudioCategoryItem item) {
        // An expanded top-level root selects its mode: the XP root switches to shape mode (true),
        // the BL root to BL mode (false). Collapses and nested items only schedule the resize for
        // the next Update.
        if (item != null && !item.IsCollapsed) {
            if (item == m_xpCategory) {
                OnClickShapeOrBLCategory(true);
            } else if (item == m_blCategory) {
                OnClickShapeOrBLCategory(false);
            }
        }

        m_isNeedUpdateSize = true;
    }

    // Update the widget's size
    private void UpdateChildSize() {
        m_flowlayout.Reposition();

        if (m_flowlayout.height == 0) {
            // 1st reposition is for updating children's height
            // 2nd is for updating parent's
            m_flowlayout.Reposition();
        }

        m_scrollView.UpdateScrollbars();

        // Content that fits, e.g. 250 units of items in a 300-unit widget, resets the bar to the
        // top, hides it and disables scrolling; taller content re-enables both.
        if (m_flowlayout.height <= m_height) {
            ResetScrollBarPos();
            m_verticalScrollBar.gameObject.SetActive(false);

            m_scrollView.enabled = false;
        } else {
            m_verticalScrollBar.gameObject.SetActive(true);

            m_scrollView.enabled = true;
        }
    }

    // Component getter function
    private void getComponents() {
        // Child paths are fixed names in the prefab hierarchy; if one is missing, Find returns
        // null and the GetComponent call on it throws.
        m_height = transform.GetComponent<UIWidget>().height;

        m_scrollView = transform.Find("CategoryPanel").GetComponent<UIScrollView>();
        m_flowlayout = m_scrollView.transform.Find("flowlayout").GetComponent<UIFlow>();
        m_verticalScrollBar = transform.Find("OverlayPanelForScrollBar").Find("Scrollbar").GetComponent<UIScrollBar>();
    }

    // Event handler registerer.
    private void initEventHandler() {
        // Search results and favourites both invalidate the whole tree, since the Bucket setter
        // bakes result counts into each label.
        BucketLibrary.Instance.onCachedSearchResultUpdated += () => {
            m_isNeedUpdateCategories = true;
        };

        BucketLibrary.Instance.onFavoriteBucketLibraryChanged += () => {
            m_isNeedUpdateCategories = true;
        };

        // Selecting another bucket clears the gallery selection.
        BucketLibrary.Instance.onCurrentBucketChanged += ClearSelectedGalleryItem;
    }

    private void Update() {
        if (m_isNeedUpdateCategories) {
            UpdateCategories();

            m_isNeedUpdateCategories = false;
        }

        if (m_isNeedUpdateSize) {
            UpdateChildSize();

            m_isNeedUpdateSize = false;
        }
    }

    private void Start() {
        // Components must be resolved before UpdateCategories, which uses m_flowlayout and
        // m_scrollView.
        getComponents();
        initEventHandler();

        m_isNeedUpdateSize = true;

        Current = this;
        UpdateCategories();
    }

    private void OnDestroy() {
        BucketLibrary.Instance.onCurrentBucketChanged -= ClearSelectedGalleryItem;
    }

    // Unselect the item
    private void ClearSelectedGalleryItem() {
        // Assigning null through Selected unchecks the old item and also clears
        // SelectedBucketItem.
        if (Import_StudioGalleryItem.Selected != null) {
            Import_StudioGalleryItem.Selected = null;
        }
    }

    // Reposition the UIScrollbar
    public void ResetScrollBarPos() {
        // barSize 1 with value 0 shows a full-length bar at the top, matching content that no
        // longer scrolls.
        m_verticalScrollBar.barSize = 1;
        m_verticalScrollBar.value = 0f;
    }
}
