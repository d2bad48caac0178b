/*
 * Shows a scrollable grid of rendered part previews for the current bucket, split into titled
 * category sections, while keeping only enough tile objects for the visible rows. Event handlers
 * only set flags, and Update consumes them in order: a re-init clears textures and scrolling, then
 * prepareCategoryTitles builds the index and Y-offset maps, prepareTextures sizes the tile pool,
 * and repositionTextures binds each tile to an item index. Each frame, Update renders any tile
 * whose preview is stale into a per-item RenderTexture and copies it into that tile's Texture2D. A
 * background thread debounces search keystrokes and runs the search once input has been quiet for
 * 200 ms.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;

/// <summary>
/// Gallery panel that shows rendered previews of the parts in the Studio.
/// Only the visible rows get textures, and searching runs on a background thread.
/// </summary>
public class GalleryPanel : MonoBehaviour
{
    /// <summary>
    /// Set in Start to the most recently started instance.
    /// </summary>
    public static GalleryPanel current;
    
    /// <summary>
    /// Number of index slots in the grid, including the padding slots that fill out each category's
    /// last row; set by prepareCategoryTitles.
    /// </summary>
    private int numOfItem = 0;
    /// <summary>
    /// Number of pooled tile objects under the grid; texture2dList holds one Texture2D per tile at
    /// the same position.
    /// </summary>
    private int numOfImage = 0;
    /// <summary>
    /// Side length in pixels of each square tile, also used as the row height.
    /// </summary>
    private int mItemWidth = 94;
    private int m_titleHeight = 32;
    /// <summary>
    /// Visible range from the last repositionTextures pass; -1 forces the next pass to run.
    /// </summary>
    private int prevStartIndex = -1;
    private int prevEndIndex = -1;
    /// <summary>
    /// Last code seen by OnCurrentColorChanged; starting at -1 makes its first call mark every
    /// preview as changed.
    /// </summary>
    private int previouseColorCode = -1;
    /// <summary>
    /// One Texture2D per pooled tile, filled from the render targets in Update.
    /// </summary>
    private List<Texture2D> texture2dList = null;
    /// <summary>
    /// One render target per item, created lazily in Update and released by resizeTexture.
    /// </summary>
    private Dictionary<BucketItem, RenderTexture> renderTextureMap;
    /// <summary>
    /// Camera state returned by the first render of an item, reused for later renders and for
    /// right-button drags.
    /// </summary>
    private Dictionary<BucketItem, CameraControlInfo> cameraTransformMap;
    private Bucket defaultBucket;

    private UIGrid uiGridForBrickTexture;
    private UIGrid uiGridForCategoryTitles;
    private UIWidget scrollViewWidget;
    private UIPanel uiPanel;
    private UIScrollView uiScrollView;
    private GameObject m_noSearchGo;
    private UIScrollBar verticalScrollBar;

    private bool isNeedReposition = true;
    private bool isNeedReInit = true;
    private bool isNeedRedrawCategoryTitles = true;
    /// <summary>
    /// Maps a grid index to its item; padding slots have no entry, so tiles at those indexes are
    /// hidden.
    /// </summary>
    private Dictionary<int, BucketItem> indexToBucketItemMap = new Dictionary<int, BucketItem>();
    /// <summary>
    /// Maps a grid index to the total title space above its category, which is added to the row
    /// position in repositionTextures.
    /// </summary>
    private Dictionary<int, int> indexToYOffsetMap = new Dictionary<int, int>();
    private List<Bucket> categoryList = new List<Bucket>();
    /// <summary>
    /// Y offset of each category's title row, used for the title widget anchors.
    /// </summary>
    private Dictionary<Bucket, int> categoryYOffsetForTitleMap = new Dictionary<Bucket, int>();

    /// <summary>
    /// Bucket currently shown; null until Update first finds a current bucket.
    /// </summary>
    public Bucket Bucket
    {
        get
        {
            return defaultBucket;
        }
    }


    /// <summary>
    /// Builds the category titles and the index and offset maps of the gallery.
    /// </summary>
    private void prepareCategoryTitles()
    {
        // Does nothing until getComponents has run, and rebuilds only when
        // isNeedRedrawCategoryTitles is set. It must run before prepareTextures and
        // repositionTextures, which read numOfItem and the maps it fills.
        if (uiPanel == null || uiGridForCategoryTitles == null)
        {
            return;
        }
        if (!this.isNeedRedrawCategoryTitles)
        {
            return;
        }
        this.indexToBucketItemMap.Clear();
        this.indexToYOffsetMap.Clear();
        this.categoryYOffsetForTitleMap.Clear();
        this.categoryList.Clear();

        this.m_LastOffset = 0;

        // A non-meta bucket is shown as one section: every item sits under a single title 32
        // pixels high, and numOfItem equals the item count.
        if (!BucketLibrary.Instance.CurrentBucket.IsMetaCategory)
        {
            this.numOfItem = defaultBucket.CachedBucketItemList.Count;

            int curOffset = this.m_titleHeight;

            this.categoryList.Add(defaultBucket);
            this.categoryYOffsetForTitleMap.Add(defaultBucket, curOffset);

            for (int i = 0; i < defaultBucket.CachedBucketItemList.Count; ++i)
            {
                this.indexToBucketItemMap.Add(i, defaultBucket.CachedBucketItemList[i]);
                this.indexToYOffsetMap.Add(i, curOffset);
            }
            
            this.m_LastOffset = curOffset;
        }
        else
        {
            // In a meta category each child category starts on a new row. Its index range is
            // padded up to a full row, and the title space grows by m_titleHeight + 10 per
            // section. Example with 3 columns, category A of 4 items and B of 2: A uses indexes 0
            // to 3 with offset 32 and title offset 32; B starts at index 6 with offset 74 and
            // title offset 74 + 2 * 94 = 262; numOfItem becomes 8.
            int numOfColumn = this.getNumOfColumn();
            int idxOfBucketItemWithoutTitle = 0;
            
            int curOffset = this.m_titleHeight;

            // Which sections appear depends on the current bucket: the all-parts bucket uses one
            // of two category sets chosen by the editor preference, the open custom parts bucket
            // uses its own set, and any other bucket uses its sub-categories.
            ICollection categoryCollection = null;
            if (BucketLibrary.Instance.CurrentBucket == BucketLibrary.Instance.BucketAll)
            {
                if (Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory)
                {
                    categoryCollection = BucketLibrary.Instance.CategoriesForXPMode;
                }
                else
                {
                    categoryCollection = BucketLibrary.Instance.CategoriesForBLMode;
                }
            }
            else if (BucketLibrary.Instance.CurrentBucket == BucketLibrary.Instance.OpenCustomPartsBucket) // Open Custom Parts all category
            {
                categoryCollection = BucketLibrary.Instance.CategoriesForOpenCustomParts;
            }
            else
            {
                categoryCollection = BucketLibrary.Instance.getSubCategories(BucketLibrary.Instance.CurrentBucket.Index);
            }

            foreach (Bucket bucket in categoryCollection)
            {
                // Empty categories and nested meta categories get no section and no title.
                if (bucket.CachedBucketItemList.Count == 0)
                {
                    continue;
                }

                if (bucket.IsMetaCategory)
                {
                    continue;
                }

                this.categoryList.Add(bucket);
                this.categoryYOffsetForTitleMap.Add(bucket, curOffset + idxOfBucketItemWithoutTitle / numOfColumn * this.mItemWidth);
                for (int i = 0; i < bucket.CachedBucketItemList.Count; ++i)
                {
                    this.indexToBucketItemMap.Add(idxOfBucketItemWithoutTitle + i, bucket.CachedBucketItemList[i]);
                    this.indexToYOffsetMap.Add(idxOfBucketItemWithoutTitle + i, curOffset);
                }

                // Rounds the item count up to whole rows, so 4 items in 3 columns take 6 slots.
                idxOfBucketItemWithoutTitle += Mathf.CeilToInt(bucket.CachedBucketItemList.Count * 1.0f / numOfColumn) * numOfColumn;

                // Remembers the offset of the latest section; repositionTextures uses it for
                // indexes that have no entry.
                this.m_LastOffset = curOffset;

                curOffset += this.m_titleHeight + 10;
            }

            this.numOfItem = idxOfBucketItemWithoutTitle;
        }

        // Old title objects are destroyed before new ones are created for categoryList.
        foreach (Transform child in uiGridForCategoryTitles.GetChildList())
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }

        foreach (Bucket bucket in this.categoryList)
        {
            GameObject go = Instantiate(Resources.Load("Prefabs/Windows/Import/Import_StudioGalleryTitle")) as GameObject;
            go.transform.SetParent(uiGridForCategoryTitles.transform);
            go.transform.localScale = Vector3.one;
            go.transform.position = Vector3.zero;

            go.transform.Find("Label").GetComponent<UILabel>().text = bucket.BucketName + " (" + bucket.CachedBucketItemList.Count.ToString() + ")";

            UIWidget uiWidget = go.GetComponent<UIWidget>();
            uiWidget.topAnchor.target = uiGridForCategoryTitles.transform;
            uiWidget.bottomAnchor.target = uiGridForCategoryTitles.transform;
            uiWidget.leftAnchor.target = uiGridForCategoryTitles.transform;
            uiWidget.rightAnchor.target = uiGridForCategoryTitles.transform;
            // Anchors place the title in an m_titleHeight band that ends 4 pixels below its
            // offset. For an offset of 262 the title spans -234 to -266, which is the line where
            // that section's first row of tiles begins.
            uiWidget.topAnchor.absolute = -this.categoryYOffsetForTitleMap[bucket] + this.m_titleHeight - 4;
            uiWidget.bottomAnchor.absolute = -this.categoryYOffsetForTitleMap[bucket] - 4;
            uiWidget.leftAnchor.absolute = 0;
            uiWidget.rightAnchor.absolute = 0;
            // Anchors resolve once on start rather than every frame.
            uiWidget.updateAnchors = UIRect.AnchorUpdate.OnStart;
        }

        // Cleared so titles are rebuilt only when Update requests it on re-init.
        isNeedRedrawCategoryTitles = false;
    }

    /// <summary>
    /// Prepare images to be included in a game object, such as UITexture, which is then 
    /// added to a game object.
    /// </summary>
    private void prepareTextures()
    {
        // Sizes the tile pool to the visible rows plus two spare rows, but never more than
        // numOfItem. Example: a view 300 pixels high gives ceil(300 / 94) = 4 rows, so with 3
        // columns the pool holds 18 tiles.
        if (uiPanel == null || uiGridForBrickTexture == null)
        {
            return;
        }

        int numOfColumn = this.getNumOfColumn();
        int numOfVisibleRows = Mathf.CeilToInt(scrollViewWidget.height * 1.0f / this.mItemWidth);
        if (numOfVisibleRows < 1)
        {
            numOfVisibleRows = 1;
        }
        int numOfTexture = (numOfVisibleRows + 2) * numOfColumn;
        numOfTexture = Mathf.Min(numOfTexture, this.numOfItem);

        //fix: reset index when texture change
        prevStartIndex = -1;
        prevEndIndex = -1;

        if (numOfImage == numOfTexture)
        {
            return;
        }

        // Shrinking removes the tile at index numOfTexture on each pass, because later tiles shift
        // down after every removal. DestroyImmediate detaches the object at once, so the next
        // GetChild call finds the next tile.
        if (numOfImage > numOfTexture)
        {
            for (int i = numOfTexture; i < this.numOfImage; ++i)
            {
                Texture2D tex = texture2dList[numOfTexture];
                UnityEngine.Object.Destroy(tex);
                texture2dList.RemoveAt(numOfTexture);
                UnityEngine.Object.DestroyImmediate(uiGridForBrickTexture.GetChild(numOfTexture).gameObject);
            }
        }
        else
        {
            // Each new tile is named by its index and sized to one cell. It also gets a matching
            // Texture2D, so texture2dList and the grid children stay aligned.
            for (int i = numOfImage; i < numOfTexture; ++i)
            {
                GameObject go = GameObject.Instantiate(Resources.Load("Prefabs/Windows/Import/Import_StudioGalleryItem")) as GameObject;
                go.transform.SetParent(uiGridForBrickTexture.transform);
                go.name = i.ToString();
                UITexture uiTexture = go.GetComponent<UITexture>();
                uiTexture.mainTexture = null;
                go.transform.localScale = Vector3.one;
                go.transform.position = Vector3.zero;

                //make tiles draw on top of the defaultTextureForLoading
                uiTexture.depth = 1;
                UIWidget uiWidget = uiTexture.GetComponent<UIWidget>();
                uiWidget.width = this.mItemWidth;
                uiWidget.height = this.mItemWidth;
                uiWidget.BroadcastMessage("UpdateAnchors");

                texture2dList.Add(new Texture2D(this.mItemWidth, this.mItemWidth));
            }
        }
        numOfImage = numOfTexture;
    }

    /// <summary>
    /// Places the recycled tiles on the parts that are visible within the Studio. 
    /// </summary>
    private void repositionTextures()
    {
        // Binds each pooled tile to a grid index near the scroll position and updates the scroll
        // bar. It returns early when the visible range has not changed since the last call.
        if (uiPanel == null || uiGridForBrickTexture == null)
        {
            return;
        }

        int numOfColumn = this.getNumOfColumn();
        int numOfVisibleRows = Mathf.CeilToInt(scrollViewWidget.height * 1.0f / this.mItemWidth);
        int visibleRows = Mathf.FloorToInt(scrollViewWidget.height * 1.0f / this.mItemWidth);
        if (numOfColumn < 1)
        {
            numOfColumn = 1;
        }

        int curOffset = 0;
        if (this.indexToYOffsetMap.TryGetValue(this.numOfItem - 1, out curOffset) == false)
        {
            curOffset = this.m_LastOffset;
        }

        // Content height is full rows of items plus the title space of the last index's section.
        // It sets the bar size (at least 0.05) and maps the clip offset to a bar value from 0 to
        // 1.
        float totalHeight = Mathf.CeilToInt(this.numOfItem * 1.0f / numOfColumn) * mItemWidth + curOffset;
        verticalScrollBar.barSize = Mathf.Max((float)scrollViewWidget.height / totalHeight, 0.05f);
        verticalScrollBar.value = -uiPanel.clipOffset.y / (totalHeight - scrollViewWidget.height);

        // The bar is hidden when the content fits in the view.
        if (verticalScrollBar.barSize > 1f - 0.0000001f)
        {
            verticalScrollBar.gameObject.SetActive(false);
        }
        else
        {
            verticalScrollBar.gameObject.SetActive(true);
        }

        // make a center of grids
        Vector2 gridPosition = uiGridForBrickTexture.transform.localPosition;
        gridPosition.y = this.scrollViewWidget.height / 2;
        uiGridForBrickTexture.transform.localPosition = gridPosition;

        gridPosition = uiGridForCategoryTitles.transform.localPosition;
        gridPosition.y = this.scrollViewWidget.height / 2;
        uiGridForCategoryTitles.transform.localPosition = gridPosition;

        int visibleStartIndex = 0;
        int visibleEndIndex = 0;

        // With no items, the scroll bar and grids are updated but no tile is moved.
        if (this.numOfItem == 0)
        {
            return;
        }

        // The first estimate ignores title space. The offset of the section at that index is then
        // subtracted and the start row recomputed. Example: scrolled 300 pixels with 3 columns,
        // 300 / 94 gives row 3 and index 9; if index 9 has offset 74, (300 - 74) / 94 gives row 2
        // and index 6.
        visibleStartIndex = (int)(-uiPanel.clipOffset.y) / this.mItemWidth * numOfColumn;
        visibleStartIndex = Mathf.Max(visibleStartIndex, 0);

        curOffset = 0;
        if (this.indexToYOffsetMap.TryGetValue(visibleStartIndex, out curOffset) == false)
        {
            curOffset = this.m_LastOffset;
        }
        visibleStartIndex = (int)(-uiPanel.clipOffset.y - curOffset) / this.mItemWidth * numOfColumn;
        visibleStartIndex = Mathf.Max(visibleStartIndex, 0);
        // The end is capped by the last item and by the pool size, so no more indexes are bound
        // than there are tiles.
        visibleEndIndex = visibleStartIndex + numOfVisibleRows * numOfColumn - 1;
        visibleEndIndex = Mathf.Min(new int[] { visibleEndIndex, this.numOfItem - 1, visibleStartIndex + numOfImage - 1 });

        if (prevStartIndex == visibleStartIndex && prevEndIndex == visibleEndIndex)
        {
            return;
        }
        prevStartIndex = visibleStartIndex;
        prevEndIndex = visibleEndIndex;

        // The start is rounded down to a multiple of the pool size. Tile i then covers an index
        // congruent to i modulo the pool, so a tile keeps its item while scrolling until it wraps.
        int numOfLoopIteration = visibleStartIndex / numOfImage * numOfImage;

        int startX = -this.scrollViewWidget.width / 2 + this.mItemWidth / 2;
        int startY = this.scrollViewWidget.height / 2 - this.mItemWidth / 2;
        startX = 14;
        startY = -4;

        for (int i = this.numOfImage - 1; i >= 0; --i)
        {
            UITexture uiTexture = uiGridForBrickTexture.GetChildList()[i].GetComponent<UITexture>();
            Import_StudioGalleryItem studioGalleryItem = uiTexture.GetComponent<Import_StudioGalleryItem>();

            int row = 0;
            int column = 0;

            int idx = numOfLoopIteration + i;
            // A tile more than one row before the start moves one pool forward, and a tile more
            // than one row past the end moves one pool back, as long as the new index stays in
            // range. Example with 18 tiles, 3 columns and start 24: the base is 18, so tile 0 at
            // index 18 is below 21 and becomes 36.
            if (idx < visibleStartIndex - numOfColumn && (idx + numOfImage) < this.numOfItem)
            {
                idx = idx + numOfImage;
            }
            else if (idx > visibleEndIndex + numOfColumn && (idx - numOfImage) >= 0)
            {
                idx = idx - numOfImage;
            }

            row = idx / numOfColumn;
            column = idx % numOfColumn;

            // Indexes without a section entry use the last section's offset; the 4 pixels match
            // the title anchors.
            if (this.indexToYOffsetMap.TryGetValue(idx, out curOffset))
            {
                startY = -curOffset - 4;
            }
            else
            {
                startY = -this.m_LastOffset - 4;    // last offset for out of data
            }

            BucketItem tempTileData = null;

            // Padding slots and indexes past the data have no item, so their tiles are hidden.
            if (this.indexToBucketItemMap.TryGetValue(idx, out tempTileData))
            {
                uiTexture.gameObject.SetActive(true);
                studioGalleryItem.BucketItem = tempTileData;
            }
            else
            {
                studioGalleryItem.BucketItem = null;
                uiTexture.gameObject.SetActive(false);
            }
            // Tile x starts 14 pixels in. Tile y puts the bottom edge one row below the row top,
            // shifted down by the section's title space.
            uiTexture.SetRect(column * this.mItemWidth + startX, -(row * this.mItemWidth + this.mItemWidth) + startY, mItemWidth, mItemWidth);

            //check if model is loaded
            if (studioGalleryItem.BucketItem != null)
            {
                // Only the call is made here; its return value is not read.
                PEModelLibrary.Instance.IsModelLoaded(studioGalleryItem.BucketItem.ModelFileName, false);
            }
        }

        // When all items fit within the fully visible rows, the view scrolls back to the top and
        // the bar shows full size.
        if (this.numOfItem < visibleRows * numOfColumn)
        {
            uiPanel.clipOffset = Vector2.zero;
            uiPanel.transform.localPosition = Vector3.zero;
            verticalScrollBar.barSize = 1f;
            verticalScrollBar.value = 0;
        }

        uiScrollView.InvalidateBounds();
        
        // Listeners run after each pass in which the visible range changed.
        if (this.onGalleryPanelUpdated != null)
        {
            this.onGalleryPanelUpdated();
        }
    }

    void OnScrollViewMove()
    {
        // Momentum scrolling only flags a reposition; Update does the work.
        this.isNeedReposition = true;
    }

    void UpdateAnchors()
    {
        // Puts both grids at the panel's top-left corner and requests a reposition.
        uiGridForBrickTexture.transform.localPosition = new Vector2(-uiPanel.width / 2, uiPanel.height / 2);
        uiGridForCategoryTitles.transform.localPosition = new Vector2(-uiPanel.width / 2, uiPanel.height / 2);
        this.isNeedReposition = true;
    }

    void OnMouseMove(Vector2 delta)
    {
        // Reacts only while the right button is held on its own and a tile is pressed.
        if (Input.GetMouseButton(0))
        {
            return;
        }
        if (Input.GetMouseButton(2))
        {
            return;
        }
        if (!Input.GetMouseButton(1))
        {
            return;
        }

        Collider collider = UICamera.lastHit.collider;
        if (collider != null && collider.gameObject.GetComponent<UITexture>() != null)
        {
            if (!UICamera.IsPressed(collider.gameObject))
            {
                return;
            }
            Import_StudioGalleryItem studioGalleryItem = collider.gameObject.GetComponent<Import_StudioGalleryItem>();
            if (studioGalleryItem == null)
            {
                return;
            }

            BucketItem item = studioGalleryItem.BucketItem;
            if (item == null)
            {
                return;
            }

            CameraControlInfo tempCameraInfo;
            // Drag deltas go to the item's camera state, which exists only after the item has been
            // rendered once.
            if (cameraTransformMap.TryGetValue(item, out tempCameraInfo))
            {
                tempCameraInfo.OnMouseMove(delta);
            }
        }
    }

    /// <summary>
    /// Gets the specific components from the Studio to allow for generating the image 
    /// preview.
    /// </summary>
    private void getComponents()
    {
        // These lookups depend on fixed child names in the hierarchy: Grid and
        // CategoryTitleContainer below this object, the scroll bar in a sibling panel, and the
        // no-results label two levels up.
        uiGridForBrickTexture = transform.Find("Grid").GetComponent<UIGrid>();
        uiGridForCategoryTitles = transform.Find("CategoryTitleContainer").GetComponent<UIGrid>();
        uiPanel = this.GetComponent<UIPanel>();
        scrollViewWidget = uiPanel.GetComponentInParent<UIWidget>();
        uiScrollView = transform.GetComponent<UIScrollView>();
        verticalScrollBar = transform.parent.Find("OverlayPanelForScrollBar").Find("Scrollbar").GetComponent<UIScrollBar>();
        this.m_noSearchGo = transform.parent.parent.Find("OverPanel").Find("NoSearchResults").gameObject;
    }

    void initEventHanlder()
    {
        // Most handlers only set flags or forward input; the scroll bar's change handler
        // recomputes the panel position.
        UICamera.onMouseMove += this.OnMouseMove;
        gameObject.GetComponent<UIScrollView>().onMomentumMove += this.OnScrollViewMove;
        BuildingPaletteSearch.Instance.onChanged += this.OnSearchKeywordChanged;
        BucketLibrary.Instance.onCachedSearchResultUpdated += this.OnSearchResultChanged;
        BucketLibrary.Instance.onCurrentBucketChanged += this.OnCurrentBucketChanged;
        Preferences.Instance.BLPartEditorConfig.onChangedHideDecoratedPart += this.OnCurrentBucketChanged;
        EventDelegate.Add(verticalScrollBar.onChange, this.UpdateUIPanelTransformBasedOnScrollBarPosition);
    }

    int getNumOfColumn()
    {
        // 8 pixels are kept as margin. A view 300 pixels wide gives 292 / 94 = 3 columns, and very
        // narrow views still get one.
        int columnNum = (this.scrollViewWidget.width - 8) / this.mItemWidth;
        if (columnNum < 1)
        {
            columnNum = 1;
        }
        return columnNum;
    }

    protected virtual void Start()
    {
        // The collections are created before getComponents and initEventHanlder, because the
        // handlers and Update use them.
        cameraTransformMap = new Dictionary<BucketItem, CameraControlInfo>();
        texture2dList = new List<Texture2D>();
        renderTextureMap = new Dictionary<BucketItem, RenderTexture>();
        getComponents();
        initEventHanlder();

        current = this;

        // The search thread runs its polling loop for the panel's lifetime; OnDestroy aborts it.
        this.threadForSearch = new System.Threading.Thread(current.threadWorkForSearch);
        this.threadForSearch.Start();
    }

    void OnCurrentBucketChanged()
    {
        this.isNeedReInit = true;
    }

    void OnCurrentColorChanged()
    {
        // Marks every cached preview as changed when the code differs from the last call, so the
        // previews re-render on a later Update.
        int colorCode = 19; //org
        if (previouseColorCode != colorCode)
        {
            foreach (CameraControlInfo cameraInfo in cameraTransformMap.Values)
            {
                cameraInfo.isChanged = true;
            }
        }
        previouseColorCode = colorCode;
    }

    void OnItemSizeChanged()
    {
        isNeedReInit = true;
    }

    void OnBucketUpdated()
    {
        isNeedReInit = true;
    }

    private bool mIsNeedtoUpdateSearch = false;

    Stopwatch sw = Stopwatch.StartNew();
    long prevSearchTime = 0;

    void OnSearchKeywordChanged()
    {
        // Records the time of the keystroke that the search thread debounces against. While a
        // category is shown, the current bucket switches to the all-parts bucket so the search
        // covers every part.
        this.prevSearchTime = sw.ElapsedMilliseconds;
        this.mIsNeedtoUpdateSearch = true;
        if (this.defaultBucket != null && this.defaultBucket.IsCategory)
        {
            BucketLibrary.Instance.CurrentBucket = BucketLibrary.Instance.BucketAll;
            if (Import_StudioCategory.Current != null)
            {
                Import_StudioCategory.Current.ResetScrollBarPos();
            }
        }
    }

    Thread threadForSearch = null;

    private void threadWorkForSearch()
    {
        while (true)
        {
            // Polls every 50 ms while no search is pending.
            if (!this.mIsNeedtoUpdateSearch)
            {
                Thread.Sleep(50);
                continue;
            }

            // Runs only once 200 ms have passed since the last keystroke. Keystrokes at 0 and 150
            // ms give one search at about 350 ms.
            if (this.sw.ElapsedMilliseconds - this.prevSearchTime >= 200)
            {
                // The flag is cleared before the search, so a keystroke during the search sets it
                // again and starts one more run.
                this.mIsNeedtoUpdateSearch = false;
                BucketLibrary.Instance.updateCachedSearchResult(BuildingPaletteSearch.Instance.SearchKeyword);
            }
        }
    }

    void OnSearchResultChanged()
    {
        // A new search result changes the items, so both a re-init and a reposition are requested.
        this.isNeedReInit = true;
        this.isNeedReposition = true;
    }


    void resizeTexture()
    {
        // Releases every render target and recreates one Texture2D per pooled tile, so
        // texture2dList keeps numOfImage entries. Previews are drawn again once Update creates new
        // render targets.
        foreach (RenderTexture renderTexture in renderTextureMap.Values)
        {
            renderTexture.Release();
        }
        renderTextureMap.Clear();

        foreach (Texture2D tex in texture2dList)
        {
            UnityEngine.Object.Destroy(tex);
        }
        texture2dList.Clear();

        for (int i = 0; i < numOfImage; ++i)
        {
            Texture2D tex = new Texture2D(this.mItemWidth, this.mItemWidth);

            Transform transform = uiGridForBrickTexture.GetChild(i);
            UITexture uiTexture = transform.GetComponent<UITexture>();
            uiTexture.mainTexture = null;
            texture2dList.Add(tex);
        }
    }

    protected virtual void Update()
    {
        // Nothing is drawn until colors have loaded. The bucket is picked up lazily on the first
        // frame that has one.
        if (!ColorLibrary.Instance.IsLoaded)
        {
            return;
        }

        if (defaultBucket == null)
        {
            defaultBucket = BucketLibrary.Instance.CurrentBucket;
            if (defaultBucket == null)
            {
                return;
            }
            defaultBucket.onChange += this.OnBucketUpdated;
        }

        // Re-init resets scrolling, moves the onChange subscription from the old bucket to the
        // current one, and marks all previews as changed. The new bucket is subscribed only if it
        // is loaded.
        if (isNeedReInit)
        {
            isNeedReInit = false;
            resizeTexture();

            uiPanel.clipOffset = Vector2.zero;
            uiPanel.transform.localPosition = Vector3.zero;
            verticalScrollBar.barSize = 1f;
            verticalScrollBar.value = 0;

            if (defaultBucket != null)
            {
                defaultBucket.onChange -= this.OnBucketUpdated;
            }

            defaultBucket = BucketLibrary.Instance.CurrentBucket;

            foreach (CameraControlInfo info in cameraTransformMap.Values)
            {
                if (info != null)
                {
                    info.isChanged = true;
                }
            }

            if (defaultBucket != null && defaultBucket.IsLoaded)
            {
                defaultBucket.onChange += this.OnBucketUpdated;

                uiPanel.transform.localPosition = Vector3.zero;
                uiPanel.clipOffset = Vector2.zero;
            }
            isNeedReposition = true;
            isNeedRedrawCategoryTitles = true;
        }

        if (this.m_isNeedUpdateBuildingPaletteSizeChanged)
        {
            // When this flag is set, the scroll bar position and the grid anchors are applied
            // again.
            this.m_isNeedUpdateBuildingPaletteSizeChanged = false;

            this.UpdateUIPanelTransformBasedOnScrollBarPosition();
            uiGridForBrickTexture.GetComponent<UIWidget>().UpdateAnchors();
            uiGridForCategoryTitles.GetComponent<UIWidget>().UpdateAnchors();
        }

        if (isNeedReposition)
        {
            // Order matters here: the titles set numOfItem and the maps, prepareTextures sizes the
            // pool and clears the cached range, and then repositionTextures binds the tiles.
            this.prepareCategoryTitles();
            this.prepareTextures();
            this.repositionTextures();
            isNeedReposition = false;

            // The no-results label shows only when a non-empty keyword yields no items.
            if (BuildingPaletteSearch.Instance.SearchKeyword.Length > 0 && this.numOfItem == 0)
            {
                m_noSearchGo.SetActive(true);
            }
            else
            {
                m_noSearchGo.SetActive(false);
            }
        }

        GameObject go = null;

        CameraControlInfo cameraInfo = null;
        List<Transform> childList = uiGridForBrickTexture.GetChildList();
        // Each pooled tile is drawn from its bound item; tiles without an item show nothing.
        for (int i = 0; i < this.numOfImage; ++i)
        {
            cameraInfo = null;
            go = childList[i].gameObject;
            Import_StudioGalleryItem studioGalleryItem = go.GetComponent<Import_StudioGalleryItem>();
            UITexture uiTexture = go.GetComponent<UITexture>();
            BucketItem item = studioGalleryItem.BucketItem;
            Texture2D renderTexture2d = texture2dList[i];

            if (item == null)
            {
                uiTexture.mainTexture = null;
                continue;
            }

            cameraTransformMap.TryGetValue(item, out cameraInfo);

            // A tile is skipped when its item has camera state that is unchanged and the tile is
            // not flagged for redraw.
            if (cameraInfo != null && cameraInfo.isChanged == false)
            {
                if (studioGalleryItem.IsNeedReDraw == false)
                {
                    continue;
                }
            }

            // Until the mesh is ready, the tile shows the loading texture and is retried on the
            // next frame.
            if (PEModelLibrary.Instance.IsModelMeshReady(item.ModelFileName) == false)
            {
                uiTexture.mainTexture = defaultTextureForLoading;
                continue;
            }

            if (PEModelLibrary.Instance.IsModelMeshReady(item.ModelFileName) == false)
            {
                uiTexture.mainTexture = defaultTextureForLoading;
                continue;
            }
          

            RenderTexture renderTexture;
            // A new render target means the preview must be drawn, so any existing camera state is
            // marked as changed.
            if (renderTextureMap.TryGetValue(item, out renderTexture) == false)
            {
                renderTexture = RenderTextureGenerator.generateRenderTexture(this.mItemWidth, this.mItemWidth, 8);
                renderTexture.name = "RenderTexture for " + item.ModelName;
                renderTextureMap.Add(item, renderTexture);

                if (cameraInfo != null)
                {
                    cameraInfo.isChanged = true;
                }
            }

            if (cameraInfo == null || cameraInfo.isChanged)
            {
                // The part object is built once per item and then reused. Color code 16 is
                // rendered as 19; any other code is used as is.
                if (item.iPart == null)
                {
                    item.iPart = new PEPart();
                    item.iPart.IModel = PEModelLibrary.Instance.GetModel(item.ModelFileName, false);
                    item.iPart.FileName = item.ModelFileName;
                }
                if (item.ColorCode == 16)
                {
                    item.iPart.ColorCode = 19;
                }
                else
                {
                    item.iPart.ColorCode = item.ColorCode;
                }
                // The first render stores the camera state it returns; later renders reuse it.
                if (cameraInfo == null)
                {
                    this.cameraTransformMap[item] = RenderTextureWorld.current.RenderToRenderTexture(item.iPart, cameraInfo, renderTexture, null, 0.15f);
                }
                else
                {
                    RenderTextureWorld.current.RenderToRenderTexture(item.iPart, cameraInfo, renderTexture, null, 0.15f);
                }
            }

            // Pixels are copied only once the render target exists on the GPU. The active render
            // target is swapped in for ReadPixels and restored afterwards, and Apply uploads the
            // copied pixels before the tile shows them.
            if (renderTexture.IsCreated())
            {
                RenderTexture saveRT = RenderTexture.active;
                RenderTexture.active = renderTexture;
                renderTexture2d.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
                renderTexture2d.Apply();
                RenderTexture.active = saveRT;
                go.GetComponent<UITexture>().mainTexture = renderTexture2d;
                go.name = item.ModelFileName;
                studioGalleryItem.BucketItem = item;
                studioGalleryItem.IsNeedReDraw = false;
            }
        }
    }

    /// <summary>
    /// Offset of the last section, used for grid indexes that have no entry in indexToYOffsetMap.
    /// </summary>
    private int m_LastOffset = 0;

    private void UpdateUIPanelTransformBasedOnScrollBarPosition()
    {
        int numOfColumn = this.getNumOfColumn();

        int curOffset = 0;
        if (this.indexToYOffsetMap.TryGetValue(this.numOfItem - 1, out curOffset) == false)
        {
            curOffset = this.m_LastOffset;
        }

        float totalHeight = Mathf.CeilToInt(this.numOfItem * 1.0f / numOfColumn) * mItemWidth + curOffset;
        // This is the inverse of the mapping in repositionTextures. Example: with content 1000
        // high, a view 300 high and a bar value of 0.5, the clip offset becomes -350 and the panel
        // y becomes 350. The view then shows content starting 350 pixels below the top.
        uiPanel.clipOffset = new Vector2(0, -verticalScrollBar.value * (totalHeight - scrollViewWidget.height));
        uiPanel.transform.localPosition = new Vector3(0, -uiPanel.clipOffset.y, 0);

        this.isNeedReposition = true;
    }

    void OnDestroy()
    {
        UICamera.onMouseMove -= this.OnMouseMove;

        if (this.threadForSearch != null)
        {
            // Stops the polling loop, which never exits by itself.
            this.threadForSearch.Abort();
        }
    }
    
    public delegate void VoidDelegate();
    /// <summary>
    /// Invoked after each repositionTextures pass that moved tiles.
    /// </summary>
    public VoidDelegate onGalleryPanelUpdated;
    
    /// <summary>
    /// Shown on tiles whose model mesh is not ready yet.
    /// </summary>
    public Texture2D defaultTextureForLoading;

    private bool m_isNeedUpdateBuildingPaletteSizeChanged;
}
