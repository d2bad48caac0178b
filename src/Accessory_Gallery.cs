/*
 * Shows the current bucket's default items as a virtualized thumbnail grid. It creates only enough
 * Import_StudioGalleryItem cells for the visible rows plus two, and reuses them while the panel
 * scrolls. Event handlers only raise flags; Update consumes them in order, re-reading the bucket,
 * rebuilding the index-to-item map, resizing the cell pool and remapping cells to item indices.
 * Every frame Update renders each bound item whose model is ready into a per-item RenderTexture
 * and copies it into the cell's Texture2D. It also caches the camera info returned by an item's
 * first render. A right-button drag on a pressed cell forwards the mouse delta to that item's
 * camera info.
 */
using System.Collections.Generic;
using UnityEngine;

public class Accessory_Gallery : MonoBehaviour
{
    /// <summary>
    /// Shown in a cell while its model is not ready to render.
    /// </summary>
    public Texture2D defaultTextureForLoading;

    /// <summary>
    /// number of items
    /// </summary>
    int m_numOfItem = 0;

    /// <summary>
    /// number of images
    /// </summary>
    int m_numOfImage = 0;

    /// <summary>
    /// list of texture2d
    /// </summary>
    List<Texture2D> m_texture2dList;

    /// <summary>
    /// bucketitem component to render texture map
    /// </summary>
    Dictionary<BucketItem, RenderTexture> m_renderTextureMap;
    
    /// <summary>
    /// bucketitem component to camera matrix map
    /// </summary>
    Dictionary<BucketItem, CameraControlInfo> m_cameraTransformMap;

    /// <summary>
    /// Bucket
    /// </summary>
    Bucket m_bucket = null;

    /// <summary>
    /// Bucket
    /// </summary>
    public Bucket Bucket
    {
        get { return m_bucket; }
    }

    /// <summary>
    /// start
    /// </summary>
    void Start()
    {
        // Start only builds the containers and hooks up events. All three flags start true, so the
        // first Update does the full layout.
        m_cameraTransformMap = new Dictionary<BucketItem, CameraControlInfo>();
        m_texture2dList = new List<Texture2D>();
        m_renderTextureMap = new Dictionary<BucketItem, RenderTexture>();
        GetComponents();
        InitEventHanlder();



    }
    
    /// <summary>
    /// update item width
    /// </summary>
    private int m_itemWidth = 94;
    
    /// <summary>
    /// map bucket item to cell index
    /// </summary>
    Dictionary<int, BucketItem> m_indexToBucketItemMap = new Dictionary<int, BucketItem>();
    /// <summary>
    /// m_itemList and m_texture2dList are parallel: slot j's cell and its readback texture share
    /// index j, and each list holds m_numOfImage entries after PrepareTextures.
    /// </summary>
    List<Import_StudioGalleryItem> m_itemList = new List<Import_StudioGalleryItem>();
    /// <summary>
    /// This is the last mapped index window. PrepareTextures resets it to -1, so the next
    /// RepositionTextures always remaps.
    /// </summary>
    int m_prevStartIndex = -1;
    int m_prevEndIndex = -1;
    /// <summary>
    /// Pixel offsets for the title band above the grid, the padding under the last row, and the
    /// left padding before the first column.
    /// </summary>
    int m_typeNameOffset = 38;
    int m_bottomOffset = 10;
    int m_leftOffset = 11;
    UIGrid m_uiGridForBrickTexture;
    UIWidget m_scrollViewWidget;
    UIPanel m_uiPanel;
    UIScrollView m_uiScrollView;
    UIScrollBar m_verticalScrollBar;
    UIWidget m_boundsWidget;
    UILabel m_title;
    
    /// <summary>
    /// prepare bucket items
    /// </summary>
    private void PrepareBucketItems()
    {
        // The map is rebuilt once per reinit. The flag is cleared at the end and set again only in
        // Update's reinit branch.
        if (m_uiPanel == null)
        {
            return;
        }

        if (!isNeedRedrawCategoryTitles)
        {
            return;
        }

        m_indexToBucketItemMap.Clear();

        m_numOfItem = m_bucket.DefaultBucketItemList.Count;
        int indexOffset = 0;

        for (int j = 0; j < m_bucket.DefaultBucketItemList.Count; j++)
        {
            // With indexOffset at 0, the keys are list positions 0 to Count-1, which
            // RepositionTextures treats as grid indices. A missing key hides the cell.
            m_indexToBucketItemMap.Add(j + indexOffset, m_bucket.DefaultBucketItemList[j]);
        }

        isNeedRedrawCategoryTitles = false;
    }

    /// <summary>
    /// prepare title
    /// </summary>
    private void PrepareTitle()
    {
        // The count comes from CachedBucketItemList, while the grid is built from
        // DefaultBucketItemList.
        m_title.text = m_bucket.BucketName + " (" + m_bucket.CachedBucketItemList.Count.ToString() + ")";
    }
    
    /// <summary>
    /// prepare textures
    /// </summary>
    private void PrepareTextures()
    {
        if (m_uiPanel == null || m_uiGridForBrickTexture == null)
        {
            return;
        }
        int numOfColumnf = getNumOfColumn();
        int numOfVisibleRowf = Mathf.CeilToInt(m_scrollViewWidget.height * 1.0f / m_itemWidth);
        if (numOfVisibleRowf < 1)
        {
            numOfVisibleRowf = 1;
        }

        // Example: a 400-wide, 300-high view gives (400-11)/94 = 4 columns and ceil(300/94) = 4
        // visible rows. That makes (4+2)*4 = 24 cells, capped at the item count. The two extra
        // rows let cells sit one row above and below the view.
        int numOfNeededImagef = (numOfVisibleRowf + 2) * numOfColumnf;
        numOfNeededImagef = Mathf.Min(numOfNeededImagef, m_numOfItem);

        // Resetting the previous window forces a remap even when the pool size is unchanged.
        m_prevStartIndex = -1;
        m_prevEndIndex = -1;

        if (m_numOfImage == numOfNeededImagef)
        {
            return;
        }
        else if (m_numOfImage > numOfNeededImagef)
        {
            // Each pass removes the element at index numOfNeededImagef, which drops the next
            // surplus slot as the lists shrink. DestroyImmediate takes the cell out of the grid
            // within this frame.
            for (int j = numOfNeededImagef; j < m_numOfImage; j++)
            {
                UnityEngine.GameObject.Destroy(m_texture2dList[numOfNeededImagef]);
                m_texture2dList.RemoveAt(numOfNeededImagef);

                DestroyImmediate(m_itemList[numOfNeededImagef].gameObject);
                m_itemList.RemoveAt(numOfNeededImagef);
            }
        }
        else
        {
            for (int j = m_numOfImage; j < numOfNeededImagef; j++)
            {
                GameObject tn = UnityEngine.GameObject.Instantiate(Resources.Load("Prefabs/Windows/Import/Import_StudioGalleryItem")) as GameObject;

                tn.transform.SetParent(m_uiGridForBrickTexture.transform);
                // Cells are named by slot index; Update renames them to the model file once they
                // are rendered.
                tn.name = j.ToString();
                UITexture uit = tn.GetComponent<UITexture>();
                uit.mainTexture = null;

                tn.transform.localScale = Vector3.one;
                tn.transform.position = Vector3.zero;

                uit.depth = 1;
                UIWidget uiw = uit.GetComponent<UIWidget>();
                uiw.width = m_itemWidth;
                uiw.height = m_itemWidth;

                uiw.BroadcastMessage("UpdateAnchors");

                // Each new cell gets a matching readback texture, so the two lists stay parallel.
                m_texture2dList.Add(new Texture2D(m_itemWidth, m_itemWidth));
                m_itemList.Add(uit.GetComponent<Import_StudioGalleryItem>());
            }
        }

        m_numOfImage = numOfNeededImagef;
        // Example: 50 items in 4 columns need ceil(50/4)*94 = 1222 pixels, so a 300-high view
        // gives a bar size of about 0.245. The bar is never smaller than 0.05, and a size of about
        // 1 hides it.
        float WidthNeeded = Mathf.Ceil(m_numOfItem * 1.0f / numOfColumnf) * m_itemWidth;
        m_verticalScrollBar.barSize = Mathf.Max(m_scrollViewWidget.height / WidthNeeded, 0.05f);
        m_verticalScrollBar.value = 0;
        if (m_verticalScrollBar.barSize > 0.9999999f)
        {
            m_verticalScrollBar.gameObject.SetActive(false);
        }
        else
        {
            m_verticalScrollBar.gameObject.SetActive(true);
        }
    }
    
    /// <summary>
    /// RepositionTextures
    /// </summary>
    private void RepositionTextures()
    {
        if (m_uiPanel == null || m_uiGridForBrickTexture == null)
        {
            return;
        }
        
        int numOfColumn = getNumOfColumn();  
        int numOfVisibleRow = Mathf.CeilToInt(m_scrollViewWidget.height * 1.0f / m_itemWidth);
        if (numOfColumn < 1)
        {
            numOfColumn = 1;
        }

        int startIndex = 0;
        int endIndex = 0;
        if (m_numOfItem == 0)
        {
            return;
        }
        // Example: clipOffset.y = -500 gives 500/94 = 5 whole rows scrolled, so startIndex is 20
        // with 4 columns. endIndex is then 20+4*4-1 = 35, capped by the last item and by the
        // pool's reach from startIndex.
        startIndex = (int)(-m_uiPanel.clipOffset.y) / m_itemWidth * numOfColumn;
        startIndex = Mathf.Max(startIndex, 0);

        endIndex = startIndex + numOfVisibleRow * numOfColumn - 1;
        endIndex = Mathf.Min(endIndex, m_numOfItem - 1, startIndex + m_numOfImage - 1);

        // An unchanged window means the cells already show the right items.
        if (m_prevStartIndex == startIndex && m_prevEndIndex == endIndex)
        {
            return;
        }
        m_prevStartIndex = startIndex;
        m_prevEndIndex = endIndex;

        UITexture uit;
        // Slot j stands for item preRenderStartIndex+j, shifted by one pool length when that item
        // lies more than a row outside the window. Example with 24 slots, startIndex 20 and
        // endIndex 35: preRenderStartIndex is 0. Slot 0 (item 0, below 16) moves to 24, slot 15
        // moves to 39, and slot 16 stays at 16. The pool therefore covers items 16 to 39.
        int preRenderStartIndex = startIndex / m_numOfImage * m_numOfImage;
        for (int j = m_numOfImage - 1; j >= 0; j--)
        {
            Import_StudioGalleryItem importItem = m_itemList[j];
            uit = importItem.GetComponent<UITexture>();
            int rowIndex = 0;
            int columnIndex = 0;
            int itemIndex = preRenderStartIndex + j;
            if (itemIndex < startIndex - numOfColumn && itemIndex + m_numOfImage < m_numOfItem)
            {
                itemIndex += m_numOfImage;
            }
            else if (itemIndex > endIndex + numOfColumn && itemIndex - m_numOfImage >= 0)
            {
                itemIndex -= m_numOfImage;
            }
            rowIndex = itemIndex / numOfColumn;
            columnIndex = itemIndex % numOfColumn;

            BucketItem bucketItem;
            // An index with no map entry hides the cell and clears its item, so Update skips that
            // cell.
            if (m_indexToBucketItemMap.TryGetValue(itemIndex, out bucketItem))
            {
                uit.gameObject.SetActive(true);
                importItem.BucketItem = bucketItem;
                importItem.Bucket = m_bucket;
                // Cells are reused for other items while scrolling, so the static selection is
                // re-bound to whichever cell now shows the selected item.
                if (Import_StudioGalleryItem.SelectedBucketItem == bucketItem)
                {
                    Import_StudioGalleryItem.Selected = importItem;
                }
            }
            else
            {
                importItem.BucketItem = null;
                uit.gameObject.SetActive(false);
                continue;
            }
            // Cells are placed by hand. With the default sizes, x = column*94+11 and y =
            // -(row+1)*94-38, so row 0 sits just below the title band.
            uit.SetRect(columnIndex * m_itemWidth + m_leftOffset, -rowIndex * m_itemWidth - m_itemWidth - m_typeNameOffset,m_itemWidth, m_itemWidth);

            // The return values are discarded here; Update checks readiness again before rendering
            // each cell.
            if (importItem != null && importItem.BucketItem != null)
            {
                if (importItem.BucketItem.ModelFileName.ToLower().EndsWith(".dat"))
                {
                    LDrawModelLibrary.Instance.isModelOptimized(importItem.BucketItem.ModelFileName);
                }
                else
                {
                    PEModelLibrary.Instance.IsModelLoaded(importItem.BucketItem.ModelFileName, false);
                }
            }
        }

        // The scroll view's bounds are recalculated because the cell rects have just changed.
        m_uiScrollView.InvalidateBounds();

    }

    /// <summary>
    /// OnScrollViewMove
    /// </summary>
    private void OnScrollViewMove()
    {
        // Momentum scrolling only flags a remap; Update does the work on its next frame.
        isNeedReposition = true;
    }

    /// <summary>
    /// UpdateAnchors
    /// </summary>
    private void UpdateAnchors()
    {
        // An UpdateAnchors message reaching this object also flags a relayout.
        isNeedReposition = true;
    }

    /// <summary>
    /// OnMouseMove
    /// </summary>
    /// <param name="delta">delta point </param>
    private void OnMouseMove(Vector2 delta)
    {
        // Only a right-button drag with the left and middle buttons up gets through. It must also
        // be over a pressed cell that is bound to an item. Items that have not been rendered yet
        // have no camera info, so their drags are ignored.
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

        Collider hitCollider = UICamera.lastHit.collider;

        if (hitCollider != null && hitCollider.gameObject.GetComponent<UITexture>() != null)
        {
            if (!UICamera.IsPressed(hitCollider.gameObject))
            {
                return;
            }
            Import_StudioGalleryItem importItem = hitCollider.gameObject.GetComponent<Import_StudioGalleryItem>();
            if (importItem == null)
            {
                return;
            }
            BucketItem item = importItem.BucketItem;
            if (item == null)
            {
                return;
            }
            CameraControlInfo info;
            if (m_cameraTransformMap.TryGetValue(item, out info))
            {
                info.OnMouseMove(delta);
            }
        }
    }

    /// <summary>
    /// get component
    /// </summary>
    private void GetComponents()
    {
        m_uiGridForBrickTexture = transform.Find("Grid").GetComponent<UIGrid>();
        m_uiPanel = this.gameObject.GetComponent<UIPanel>();
        // The nearest UIWidget at or above the panel supplies the width and height that drive the
        // column and row counts.
        m_scrollViewWidget = m_uiPanel.GetComponentInParent<UIWidget>();
        m_uiScrollView = this.gameObject.GetComponent<UIScrollView>();

        m_boundsWidget = this.transform.Find("bounds").GetComponent<UIWidget>();
        m_title = this.transform.Find("Title").GetComponent<UILabel>();
        m_verticalScrollBar = transform.parent.Find("OverlayPanelForScrollBar").Find("Scrollbar").GetComponent<UIScrollBar>();
    }

    /// <summary>
    /// initialize event handler
    /// </summary>
    private void InitEventHanlder()
    {
        UICamera.onMouseMove += OnMouseMove;
        GetComponent<UIScrollView>().onMomentumMove += OnScrollViewMove;
        BucketLibrary.Instance.onCurrentBucketChanged += OnCurrentBucketChanged;
    }

    public void OnDestroy()
    {

        // Update subscribes to the bucket's change event, so that handler is removed here along
        // with the static UICamera and library handlers.
        if (m_bucket != null)
        {
            m_bucket.onChange -= OnBucketUpdated;
        }

        UICamera.onMouseMove -= OnMouseMove;
        BucketLibrary.Instance.onCurrentBucketChanged -= OnCurrentBucketChanged;
    }
    private int getNumOfColumn()
    {
        // Example: integer division gives (400-11)/94 = 4 columns. Any width below 105 is clamped
        // to one column.
        int numOfColumn = (m_scrollViewWidget.width - m_leftOffset) / m_itemWidth;
        if (numOfColumn < 1)
        {
            numOfColumn = 1;
        }
        return numOfColumn;
    }
    
    
    /// <summary>
    /// OnCurrentBucketChanged
    /// </summary>
    void OnCurrentBucketChanged()
    {
        // Clearing the selection keeps a cell from the old bucket from staying selected. The
        // rebuild itself waits for Update.
        isNeedReInit = true;
        Import_StudioGalleryItem.Selected = null;
    }
    
    /// <summary>
    /// is need to reposition
    /// </summary>
    bool isNeedReposition = true;

    /// <summary>
    /// is need to reinitialize
    /// </summary>
    bool isNeedReInit = true;
    bool isNeedRedrawCategoryTitles = true;
    
    /// <summary>
    /// OnBucketUpdated
    /// </summary>
    void OnBucketUpdated()
    {
        // A change to the bucket's contents triggers the same full reinit as switching buckets.
        isNeedReInit = true;
    }
    
    /// <summary>
    /// resize texture
    /// </summary>
    void resizeTexture()
    {
        // Releases every cached RenderTexture and readback texture, then creates one fresh texture
        // per existing cell at the current item width. Every item is therefore rendered again from
        // scratch.
        foreach (RenderTexture renderTexture in m_renderTextureMap.Values)
        {
            renderTexture.Release();
        }
        m_renderTextureMap.Clear();
        foreach (Texture2D texture2d in m_texture2dList)
        {
            Object.Destroy(texture2d);
        }
        m_texture2dList.Clear();
        foreach (Import_StudioGalleryItem importItem in m_itemList)
        {
            UIWidget uiw = importItem.GetComponent<UIWidget>();
            uiw.width = m_itemWidth;
            uiw.height = m_itemWidth;
            importItem.updateSize();
            importItem.GetComponent<UITexture>().mainTexture = null;
            m_texture2dList.Add(new Texture2D(m_itemWidth, m_itemWidth));
        }
    }

    /// <summary>
    /// update
    /// </summary>
    void Update()
    {
        // The bucket is picked up lazily; until the library has a current bucket, nothing is
        // drawn.
        if (m_bucket == null)
        {
            m_bucket = BucketLibrary.Instance.CurrentBucket;
            if (m_bucket == null)
            {
                return;
            }
            else
            {
                m_bucket.onChange += OnBucketUpdated;
            }
        }

        if (isNeedReInit)
        {
            isNeedReInit = false;
            resizeTexture();
            // The change handler moves from the old bucket to the new one. The new bucket is
            // subscribed only when it reports IsLoaded.
            if (m_bucket != null)
            {
                m_bucket.onChange -= OnBucketUpdated;
            }
            m_bucket = BucketLibrary.Instance.CurrentBucket;
            
            // Marking every cached camera info as changed makes each item render again into the
            // freshly created textures.
            foreach (CameraControlInfo info in m_cameraTransformMap.Values)
            {
                if (info != null)
                {
                    info.isChanged = true;
                }
            }
            
            if (m_bucket != null && m_bucket.IsLoaded)
            {
                m_bucket.onChange += OnBucketUpdated;
            }
            isNeedReposition = true;
            isNeedRedrawCategoryTitles = true;
        }
        if (isNeedReposition)
        {

            // The order matters. PrepareBucketItems sets the item count, PrepareTextures sizes the
            // pool from that count, and RepositionTextures needs the pool before it maps cells.
            PrepareTitle();
            PrepareBucketItems();
            PrepareTextures();
            RepositionTextures();
            isNeedReposition = false;
                
            // Example: 50 items in 4 columns give 13*94+38+10 = 1270. The bounds widget then
            // starts at y = 94+38-1270 = -1138, and scrolling stays enabled while 1270 is at least
            // the parent's height.
            int heightNeeded = Mathf.CeilToInt(GetTotalHeight());
            m_boundsWidget.SetRect(0, m_itemWidth + m_typeNameOffset - heightNeeded, 100, heightNeeded);
            
            UIWidget scrollVeiwWidget = this.transform.parent.GetComponent<UIWidget>();

            if (heightNeeded < scrollVeiwWidget.height)
            {
                m_uiScrollView.enabled = false;
            }
            else
            {
                m_uiScrollView.enabled = true;
            }               
        }

        GameObject obj = null;
        RenderTexture renderTexture;

        CameraControlInfo cameraInfo = null;

        // Runs every frame over all pool slots. A cell is rendered when it has no camera info yet,
        // its info is marked changed, or the cell asks for a redraw. Cells whose model is not
        // ready show the loading texture and are retried next frame.
        for (int j = 0; j < m_numOfImage; j++)
        {
            cameraInfo = null;
            Import_StudioGalleryItem item = m_itemList[j];
            UITexture uit = item.GetComponent<UITexture>();
            obj = uit.gameObject;

            BucketItem bItem = item.BucketItem;
            Texture2D texture2d = m_texture2dList[j];

            if (bItem == null)
            {
                uit.mainTexture = null;
                continue;
            }

            m_cameraTransformMap.TryGetValue(bItem, out cameraInfo);
            if(cameraInfo == null || cameraInfo.isChanged || item.IsNeedReDraw)
            {
                bool isLDraw = bItem.ModelFileName.ToLower().EndsWith(".dat");
                if (isLDraw)
                {
                    if (!LDrawModelLibrary.Instance.isModelOptimized(bItem.ModelFileName))
                    {
                        uit.mainTexture = defaultTextureForLoading;
                        continue;
                    }
                }
                else
                {
                    if (!PEModelLibrary.Instance.IsModelMeshReady(bItem.ModelFileName))
                    {
                        uit.mainTexture = defaultTextureForLoading;
                        continue;
                    }
                }

                // A new RenderTexture also marks an existing camera info as changed. An item whose
                // texture was released by resizeTexture is therefore rendered again.
                if (!m_renderTextureMap.TryGetValue(bItem, out renderTexture))
                {
                    renderTexture = RenderTextureGenerator.generateRenderTexture(m_itemWidth, m_itemWidth, 8);
                    renderTexture.name = "RenderTexture for " + bItem.ModelName;
                    m_renderTextureMap.Add(bItem, renderTexture);
                    if (cameraInfo != null)
                    {
                        cameraInfo.isChanged = true;
                    }
                }

                if (cameraInfo == null || cameraInfo.isChanged == true)
                {
                    // The part is built once per bucket item and cached on it. Connector items
                    // also take their icon matrix as the part's transform.
                    if (bItem.iPart == null)
                    {
                        if (isLDraw)
                        {
                            bItem.iPart = new LDrawPart();
                            bItem.iPart.IModel = LDrawModelLibrary.Instance.getModelForFileName(bItem.ModelFileName);
                        }
                        else
                        {
                            bItem.iPart = new PEPart();
                            bItem.iPart.IModel = PEModelLibrary.Instance.GetModel(bItem.ModelFileName, true);
                        }
                        bItem.iPart.FileName = bItem.ModelFileName;
                        ConnBucketItem connItem = bItem as ConnBucketItem;
                        if (connItem != null)
                        {
                            bItem.iPart.TransformMatrix = connItem.IconMatrix;
                        }
                    }
                    if (bItem.ColorCode == 16)
                    {
                        bItem.iPart.ColorCode = 19;
                    }
                    else
                    {
                        bItem.iPart.ColorCode = bItem.ColorCode;
                    }

                    // The camera info returned by the item's first render is stored for that item,
                    // and later renders pass the stored info back in.
                    if (cameraInfo == null)
                    {
                        m_cameraTransformMap[bItem] = RenderTextureWorld.current.RenderToRenderTexture(bItem.iPart, cameraInfo, renderTexture, null, 0.15f);
                    }
                    else
                    {
                        RenderTextureWorld.current.RenderToRenderTexture(bItem.iPart, cameraInfo, renderTexture, null, 0.15f);
                    }
                }
                // ReadPixels copies from the active render target, so the item's texture is made
                // active for the copy and the previous target is restored afterwards. If the
                // texture is not created yet, nothing is copied this frame.
                if (renderTexture.IsCreated())
                {
                    RenderTexture tempNow = RenderTexture.active;
                    RenderTexture.active = renderTexture;
                    texture2d.ReadPixels(new Rect(0f, 0f, (float)renderTexture.width, (float)renderTexture.height), 0, 0);
                    texture2d.Apply();
                    RenderTexture.active = tempNow;

                    obj.GetComponent<UITexture>().mainTexture = texture2d;
                    obj.name = bItem.ModelFileName;
                    item.BucketItem = bItem;
                    item.IsNeedReDraw = false;
                }                
            }
        }
    }

    /// <summary>
    /// get total height
    /// </summary>
    private int GetTotalHeight()
    {
        int numOfColumn = getNumOfColumn();
           
        // The total is the whole rows times the item width, plus the title band and the bottom
        // padding.
        return Mathf.CeilToInt((float)m_numOfItem / numOfColumn) * m_itemWidth + m_typeNameOffset + m_bottomOffset;
    }
}
