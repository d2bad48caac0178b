/*
 * A scrolling table of NGUI widgets that builds objects only for rows near the visible window.
 * Callers define columns with createTable and add rows of cell data; these public calls only set
 * dirty flags. Update then works through the flags in a fixed order: rebuild the header, recompute
 * total height and scrollbar size, then redraw the visible rows. RedrawAll maps a small pool of
 * row slots onto row indexes from the panel's clip offset, instantiating rows and cells from
 * prefabs under Resources. Header clicks either sort the row data by that column or go to
 * onClickHeaderCell, and scrolling or screen-size changes schedule another redraw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SBTable : MonoBehaviour
{
  /// <summary>
  /// Maps a column index to the direction flag used on its last sort; each header click flips it.
  /// </summary>
  private Dictionary<int, bool> sortingStateDic = new Dictionary<int, bool>();
  private List<SBTable_CellHeaderData> headerDataList = new List<SBTable_CellHeaderData>();
  /// <summary>
  /// One list of cells per row, in the same column order as headerDataList.
  /// </summary>
  private List<List<SBTable_CellData>> rowDataList = new List<List<SBTable_CellData>>();
  /// <summary>
  /// Grows on each redraw; entries whose objects were destroyed are pruned at the end of RedrawAll.
  /// </summary>
  private List<SBTable_Row> rowList = new List<SBTable_Row>();
  /// <summary>
  /// Sum of the widths of every column but the last; the last column is anchored from this offset
  /// to the right edge.
  /// </summary>
  private int mLastColumnLeftAnchorOffset;
  public Transform trsHeader;
  public Transform trsScrollView;
  public Transform trsFlowLayout;
  public SBTable.SBTableRowDelegate onClickedRow;
  public SBTable.SBTableRowDelegate onDoubleClickedRow;
  public SBTable.SBTableHeaderDelegate onClickHeaderCell;
  public SBTable.VoidDelegate onCompleteDrawContents;
  public UIScrollBar verticalScrollBar;
  private UIFlow bodyFlowLayout;
  private UIScrollView uiScrollViewForBody;
  private UIPanel uiPanel;
  private UIWidget scrollViewWidget;
  private List<SBTable_Row> currentVisibleRow = new List<SBTable_Row>();
  private bool mUseSorting;
  public Color selectingColor;
  public int rowHeight;
  /// <summary>
  /// Widget height at the last redraw; Update compares it to detect a resize.
  /// </summary>
  private int m_scrollViewHeight;
  /// <summary>
  /// Row count times rowHeight, set in CalculateIndexingOfItems.
  /// </summary>
  private float m_totalHeight;
  private bool m_isNeedReDrawAll;
  private bool m_isNeedRebuildAll;
  private bool m_isNeedToRecalucateItemIndex;

  public List<SBTable_Row> RowList
  {
    get
    {
      return this.rowList;
    }
  }

  public bool IsInitialized
  {
    get
    {
      // False while a rebuild is still pending for the next Update.
      return !this.m_isNeedRebuildAll;
    }
  }

  private void OnClickRow(SBTable_Row row)
  {
    if (this.onClickedRow == null)
      return;
    this.onClickedRow(row);
  }

  private void OnDoubleClickRow(SBTable_Row row)
  {
    if (this.onDoubleClickedRow == null)
      return;
    this.onDoubleClickedRow(row);
  }

  /// <summary>
  /// Clears columns as well as rows and resets the last-column offset, since createTable appends
  /// columns and adds to that offset.
  /// </summary>
  public void resetTable()
  {
    this.headerDataList.Clear();
    this.rowDataList.Clear();
    this.mLastColumnLeftAnchorOffset = 0;
    this.m_isNeedRebuildAll = true;
  }

  /// <summary>
  /// Keeps the column definitions and header; only the rows are cleared.
  /// </summary>
  public void resetTableContents()
  {
    this.rowDataList.Clear();
    this.m_isNeedRebuildAll = true;
  }

  public void addRow(List<SBTable_CellData> cellDataList)
  {
    this.rowDataList.Add(cellDataList);
    this.m_isNeedRebuildAll = true;
  }

  /// <summary>
  /// Example: view height 100 and rowHeight 30 give visibleRowCount 4 and poolSize 6. With 20 rows
  /// and clipOffset.y = -95, firstRowIndex is 2 and lastRowIndex is 7. slotBaseIndex is 0, slots 0
  /// and 1 wrap to rows 6 and 7, and slots 2 to 5 show rows 2 to 5.
  /// </summary>
  private void RedrawAll()
  {
    this.currentVisibleRow.Clear();
    this.m_scrollViewHeight = this.scrollViewWidget.height;
    int maxRowCountPerScreen = Mathf.FloorToInt(this.m_scrollViewHeight * 1f / this.rowHeight);
    // Rounded up so a partly visible row counts; two extra slots let the row above and below the
    // window be built too.
    int visibleRowCount = Mathf.CeilToInt(this.m_scrollViewHeight * 1f / this.rowHeight);
    if (visibleRowCount < 1)
      visibleRowCount = 1;
    int poolSize = visibleRowCount + 2;
    // clipOffset.y is negative when scrolled down; the cast and integer division give the top
    // visible row, and one is subtracted to start a row above it.
    int firstRowIndexUnclamped = (int) (-this.uiPanel.clipOffset.y) / this.rowHeight - 1;
    int firstRowIndex = Mathf.Max(firstRowIndexUnclamped, 0);
    int lastRowIndexUnclamped = firstRowIndex + this.rowDataList.Count - 1;
    int lastRowIndex = Mathf.Min(Mathf.Min(lastRowIndexUnclamped, this.rowDataList.Count - 1), firstRowIndex + poolSize - 1);
    // Rounds down to a multiple of poolSize, so with the wrapping below a row r lands in slot r
    // mod poolSize and keeps that slot while the window moves.
    int slotBaseIndex = firstRowIndex / poolSize * poolSize;
    int rowTopOffset = -this.rowHeight;
    List<Transform> childList = this.bodyFlowLayout.GetChildList();
    Transform rowTransform;
    for (int slotIndex = 0; slotIndex <= poolSize - 1; ++slotIndex)
    {
      int rowIndex = slotBaseIndex + slotIndex;
      // Slots before the window wrap forward one pool and slots after it wrap back, as long as the
      // wrapped index stays inside the row data.
      if (rowIndex < firstRowIndex && rowIndex + poolSize < this.rowDataList.Count)
        rowIndex += poolSize;
      else if (rowIndex > lastRowIndex && rowIndex - poolSize >= 0)
        rowIndex -= poolSize;
      // The existing child at this slot position, if any, is the object this slot replaces.
      if (slotIndex >= childList.Count)
        rowTransform = null;
      else
        rowTransform = childList[slotIndex];
      // Every visible slot is destroyed and rebuilt from its prefab on each redraw. Row objects
      // are appended to rowList on every redraw, and destroyed ones are dropped after the loop.
      if (rowIndex < this.rowDataList.Count)
      {
        if (rowTransform != null)
          UnityEngine.Object.DestroyImmediate(rowTransform.gameObject);
        GameObject rowObject = UnityEngine.Object.Instantiate(Resources.Load("UI Elements/Table/Row")) as GameObject;
        SBTable_Row row = rowObject.GetComponent<SBTable_Row>();
        this.rowList.Add(row);
        row.onClick = new SBTable_Row.SBTable_RowDelegate(this.OnClickRow);
        row.onDoubleClick = new SBTable_Row.SBTable_RowDelegate(this.OnDoubleClickRow);
        UIWidget rowWidget = rowObject.GetComponent<UIWidget>();
        rowObject.transform.SetParent(this.trsFlowLayout);
        rowObject.transform.localScale = Vector3.one;
        rowObject.transform.localPosition = Vector3.zero;
        rowWidget.height = this.rowHeight;
        rowWidget.leftAnchor.target = this.trsScrollView;
        rowWidget.leftAnchor.absolute = 0;
        rowWidget.rightAnchor.target = this.trsScrollView;
        rowWidget.rightAnchor.absolute = 0;
        rowWidget.UpdateAnchors();
        rowObject.transform.Find("SpriteForSelection").GetComponent<UISprite>().color = this.selectingColor;
        List<SBTable_CellData> cellDataList = this.rowDataList[rowIndex];
        for (int columnIndex = 0; columnIndex < cellDataList.Count; ++columnIndex)
        {
          SBTable_CellData cellData = cellDataList[columnIndex];
          GameObject cellObject;
          // Number and Text cells both use the text cell prefab.
          if (cellData.CellType == SBTable.CellType.Image)
            cellObject = this.addCell_Image(rowObject, columnIndex, cellData);
          else if (cellData.CellType == SBTable.CellType.TextWithIcon)
            cellObject = this.addCell_TextWithIcon(rowObject, columnIndex, cellData);
          else if (cellData.CellType == SBTable.CellType.ForColorInModelInfo)
            cellObject = this.addCell_ForColorInModelInfo(rowObject, columnIndex, cellData);
          else if (cellData.CellType == SBTable.CellType.Link)
            cellObject = this.addCell_Link(rowObject, columnIndex, cellData);
          else
            cellObject = this.addCell_Text(rowObject, columnIndex, cellData);
          UIWidget cellWidget = cellObject.GetComponent<UIWidget>();
          // Only the last cell is anchored to the row, from the summed width of the other columns
          // to the right edge; the other cells keep the width copied from their header.
          if (columnIndex == cellDataList.Count - 1)
          {
            cellWidget.SetAnchor(rowObject);
            cellWidget.rightAnchor.absolute = 0;
            cellWidget.leftAnchor.absolute = this.mLastColumnLeftAnchorOffset;
            cellWidget.topAnchor.absolute = 0;
            cellWidget.bottomAnchor.absolute = 0;
          }
          cellWidget.UpdateAnchors();
          row.CellList.Add(cellObject.GetComponent<SBTable_ICell>());
        }
        rowTransform = rowObject.transform;
        // updateScrollPosForRow parses this name back into the row's data index.
        rowTransform.name = rowIndex.ToString();
        rowTransform.SetSiblingIndex(slotIndex);
        this.currentVisibleRow.Add(row);
      }
      else if (rowTransform != null)
        UnityEngine.Object.DestroyImmediate(rowTransform.gameObject);
      // Rows stack downward one rowHeight apart; row 3 with height 30 sits at y = -90 - 30 = -120.
      // A destroyed transform compares equal to null in Unity, so a slot cleared above is skipped.
      if (rowTransform != null)
        rowTransform.GetComponent<UIWidget>().SetRect(0.0f, -rowIndex * this.rowHeight + rowTopOffset, this.scrollViewWidget.width, this.rowHeight);
    }
    // Removes the rows destroyed during this redraw, which Unity reports as null.
    this.rowList.RemoveAll(row => row == null);
    this.uiScrollViewForBody.InvalidateBounds();
    if (this.verticalScrollBar == null)
      return;
    // Scrolled distance over scrollable range: total 600, view 100 and clipOffset.y -250 give 0.5.
    if (this.m_totalHeight > this.scrollViewWidget.height)
      this.verticalScrollBar.value = -this.uiPanel.clipOffset.y / (this.m_totalHeight - this.scrollViewWidget.height);
    // The bar is hidden when it covers almost the whole track.
    if ((double) this.verticalScrollBar.barSize > 0.999000012874603)
      this.verticalScrollBar.gameObject.SetActive(false);
    else
      this.verticalScrollBar.gameObject.SetActive(true);
    // When all rows fit within the view, scrolling is reset to the top and the bar is made
    // full.
    if (this.m_totalHeight > this.scrollViewWidget.height)
      return;
    this.uiPanel.clipOffset = Vector2.zero;
    this.uiPanel.transform.localPosition = Vector3.zero;
    this.verticalScrollBar.barSize = 1f;
    this.verticalScrollBar.value = 0.0f;
  }

  /// <summary>
  /// Each cell factory copies the column's width and alignment and the row height into the caller's
  /// cell data, so headerDataList needs an entry for every cell index in the row. Image cells with
  /// no texture get one generated from their Part.
  /// </summary>
  private GameObject addCell_Image(GameObject goRowContainer, int columnIndex, SBTable_CellData cellData)
  {
    GameObject gameObject = UnityEngine.Object.Instantiate(Resources.Load("UI Elements/Table/Cell_Image")) as GameObject;
    gameObject.transform.parent = goRowContainer.transform.Find("Container");
    gameObject.transform.localScale = Vector3.one;
    gameObject.transform.localPosition = Vector3.zero;
    gameObject.transform.name = this.headerDataList[columnIndex].Text;
    SBTable_Cell_Image component = gameObject.GetComponent<SBTable_Cell_Image>();
    cellData.Width = this.headerDataList[columnIndex].Width;
    cellData.Alignment = this.headerDataList[columnIndex].Alignment;
    cellData.Height = this.rowHeight;
    if (cellData.Texture == null)
      cellData.Texture = RenderTextureGenerator.makeTexture(cellData.Part);
    component.CellData = cellData;
    return gameObject;
  }

  /// <summary>
  /// Same steps as the image factory, with the text prefab and no texture generation.
  /// </summary>
  private GameObject addCell_Text(GameObject goRowGO, int columnIndex, SBTable_CellData cellData)
  {
    GameObject gameObject = UnityEngine.Object.Instantiate(Resources.Load("UI Elements/Table/Cell_Text")) as GameObject;
    gameObject.transform.parent = goRowGO.transform.Find("Container");
    gameObject.transform.localScale = Vector3.one;
    gameObject.transform.localPosition = Vector3.zero;
    gameObject.transform.name = this.headerDataList[columnIndex].Text;
    SBTable_Cell_Text component = gameObject.GetComponent<SBTable_Cell_Text>();
    cellData.Width = this.headerDataList[columnIndex].Width;
    cellData.Alignment = this.headerDataList[columnIndex].Alignment;
    cellData.Height = this.rowHeight;
    component.CellData = cellData;
    return gameObject;
  }

  private GameObject addCell_Link(GameObject goRowGO, int columnIndex, SBTable_CellData cellData)
  {
    GameObject gameObject = UnityEngine.Object.Instantiate(Resources.Load("UI Elements/Table/Cell_Link")) as GameObject;
    gameObject.transform.parent = goRowGO.transform.Find("Container");
    gameObject.transform.localScale = Vector3.one;
    gameObject.transform.localPosition = Vector3.zero;
    gameObject.transform.name = this.headerDataList[columnIndex].Text;
    SBTable_Cell_Link component = gameObject.GetComponent<SBTable_Cell_Link>();
    cellData.Width = this.headerDataList[columnIndex].Width;
    cellData.Alignment = this.headerDataList[columnIndex].Alignment;
    cellData.Height = this.rowHeight;
    component.CellData = cellData;
    return gameObject;
  }

  private GameObject addCell_TextWithIcon(GameObject goRowGO, int columnIndex, SBTable_CellData cellData)
  {
    GameObject gameObject = UnityEngine.Object.Instantiate(Resources.Load("UI Elements/Table/Cell_TextWithIcon")) as GameObject;
    gameObject.transform.parent = goRowGO.transform.Find("Container");
    gameObject.transform.localScale = Vector3.one;
    gameObject.transform.localPosition = Vector3.zero;
    gameObject.transform.name = this.headerDataList[columnIndex].Text;
    SBTable_Cell_TextWithIcon component = gameObject.GetComponent<SBTable_Cell_TextWithIcon>();
    cellData.Width = this.headerDataList[columnIndex].Width;
    cellData.Alignment = this.headerDataList[columnIndex].Alignment;
    cellData.Height = this.rowHeight;
    component.CellData = cellData;
    return gameObject;
  }

  private GameObject addCell_ForColorInModelInfo(GameObject goRowGO, int columnIndex, SBTable_CellData cellData)
  {
    GameObject gameObject = UnityEngine.Object.Instantiate(Resources.Load("UI Elements/Table/Cell_ForColorInModelInfo")) as GameObject;
    gameObject.transform.parent = goRowGO.transform.Find("Container");
    gameObject.transform.localScale = Vector3.one;
    gameObject.transform.localPosition = Vector3.zero;
    gameObject.transform.name = this.headerDataList[columnIndex].Text;
    SBTable_Cell_ForColorInModelInfo component = gameObject.GetComponent<SBTable_Cell_ForColorInModelInfo>();
    cellData.Width = this.headerDataList[columnIndex].Width;
    cellData.Alignment = this.headerDataList[columnIndex].Alignment;
    cellData.Height = this.rowHeight;
    component.CellData = cellData;
    return gameObject;
  }

  public void redrawTable()
  {
    // Schedules a full rebuild on the next Update, header included.
    this.m_isNeedRebuildAll = true;
  }

  private void removeHeader()
  {
    if (this.trsHeader.childCount == 0)
      return;
    NGUITools.DestroyChildren(this.trsHeader);
  }

  /// <summary>
  /// All four lists are indexed together, so each must be at least as long as listColumnName.
  /// Widths 100, 80 and 120 add 180 to the last-column offset; the last width is left out because
  /// that column stretches.
  /// </summary>
  public void createTable(List<string> listColumnName, List<int> listColumnWidth, List<SBTable.CellType> listColumnType, List<NGUIText.Alignment> listColumnAlignment, int heightRow, bool useSorting)
  {
    this.mUseSorting = useSorting;
    this.rowHeight = heightRow;
    for (int index = 0; index < listColumnName.Count; ++index)
    {
      SBTable_CellHeaderData sbTableCellHeaderData = new SBTable_CellHeaderData();
      sbTableCellHeaderData.Text = listColumnName[index];
      sbTableCellHeaderData.Width = listColumnWidth[index];
      sbTableCellHeaderData.CellType = listColumnType[index];
      sbTableCellHeaderData.Alignment = listColumnAlignment[index];
      if (index != listColumnName.Count - 1)
        this.mLastColumnLeftAnchorOffset += listColumnWidth[index];
      this.headerDataList.Add(sbTableCellHeaderData);
    }
  }

  protected void repositionHeader()
  {
    this.trsHeader.BroadcastMessage("UpdateAnchors");
    this.trsHeader.GetComponent<UITable>().Reposition();
  }

  protected void resizeTableWidget()
  {
    // Broadcasts a message to every component on this object and its children.
    this.transform.BroadcastMessage("UpdateAnchros");
  }

  protected void redrawHeader()
  {
    // Header cells are recreated from the prefab on each rebuild.
    this.removeHeader();
    using (List<SBTable_CellHeaderData>.Enumerator enumerator = this.headerDataList.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        SBTable_CellHeaderData current = enumerator.Current;
        GameObject child = UnityEngine.Object.Instantiate(Resources.Load("UI Elements/Table/Cell_Header")) as GameObject;
        child.transform.parent = this.trsHeader;
        child.transform.localScale = Vector3.one;
        child.transform.localPosition = Vector3.zero;
        child.transform.name = current.Text;
        SBTable_CellHeader component = child.GetComponent<SBTable_CellHeader>();
        component.HeaderData = current;
        // Header buttons are enabled and routed to OnClickHeader only when sorting was requested
        // in createTable.
        if (this.mUseSorting)
        {
          component.enableButton();
          component.onClick += new SBTable_CellHeader.CellHeaderDelegate(this.OnClickHeader);
        }
        // Only the last header is stretched to the right edge, matching the last body column.
        if (component.HeaderData == this.headerDataList[this.headerDataList.Count - 1])
        {
          UIWidget uiWidget = child.GetComponent<UIWidget>();
          uiWidget.SetAnchor(this.trsHeader);
          uiWidget.rightAnchor.absolute = 0;
          uiWidget.leftAnchor.absolute = this.mLastColumnLeftAnchorOffset;
        }
      }
    }
    this.repositionHeader();
  }

  private void OnClickHeader(SBTable_CellHeader cellHeader)
  {
    // The built-in sort runs only when no external header handler is set; otherwise the caller
    // decides what a click does.
    if (this.onClickHeaderCell == null)
    {
      this.sortTableBy(cellHeader);
    }
    else
    {
      if (this.onClickHeaderCell == null)
        return;
      this.onClickHeaderCell(cellHeader);
    }
  }

  public void updateScrollPos()
  {
    if (this.uiScrollViewForBody == null)
      return;
    this.uiScrollViewForBody.UpdatePosition();
  }

  /// <summary>
  /// Scrolls just enough to bring the row into view. With 20 rows, 5 visible and scrollbar value
  /// 0.5, the top row is 7.5. Row 15 lies past 7.5 + 4, so the drag amount becomes (15 - 5 + 1) /
  /// 15, about 0.733, which puts rows 11 to 15 in view. A row above the top is made the first
  /// visible row instead.
  /// </summary>
  public void updateScrollPosForRow(SBTable_Row table_row)
  {
    float rowIndex = int.Parse(table_row.name);
    int count = this.rowDataList.Count;
    float visibleRowCount = this.uiScrollViewForBody.panel.height / table_row.CellList[0].CellData.Height;
    float topRowIndex = this.uiScrollViewForBody.verticalScrollBar.value * (count - visibleRowCount);
    if (rowIndex < topRowIndex)
    {
      float dragAmount = rowIndex / (count - visibleRowCount);
      this.uiScrollViewForBody.SetDragAmount(0.0f, dragAmount, false);
    }
    else
    {
      if ((double) rowIndex <= (double) topRowIndex + (double) visibleRowCount - 1.0)
        return;
      float dragAmount = (rowIndex - visibleRowCount + 1f) / (count - visibleRowCount);
      this.uiScrollViewForBody.SetDragAmount(0.0f, dragAmount, false);
    }
  }

  private void sortTableBy(SBTable_CellHeader cellHeader)
  {
    // The column index is the key for both the stored direction and the cell picked from each row.
    int key = this.headerDataList.IndexOf(cellHeader.HeaderData);
    bool isSortedIncr = false;
    if (!this.sortingStateDic.TryGetValue(key, out isSortedIncr))
      isSortedIncr = false;
    // The stored flag is flipped, but the comparers use the previous value, so the first click on
    // a column orders it from largest to smallest and the next click reverses that.
    this.sortingStateDic[key] = !isSortedIncr;
    this.bodyFlowLayout.sorting = UIFlow.Sorting.Custom;
    // Number columns compare ValueForSorting; every other type compares Text as strings. List.Sort
    // is not stable, so rows with equal keys may change order.
    if (cellHeader.CellType == SBTable.CellType.Number)
    {
      this.rowDataList.Sort((x, y) =>
      {
        double valueForSorting1 = x[key].ValueForSorting;
        double valueForSorting2 = y[key].ValueForSorting;
        if (valueForSorting1 > valueForSorting2)
          return isSortedIncr ? 1 : -1;
        if (valueForSorting1 == valueForSorting2)
          return 0;
        return (isSortedIncr ? 1 : -1) * -1;
      });
    }
    else
      this.rowDataList.Sort((x, y) => (isSortedIncr ? 1 : -1) * string.Compare(x[key].Text, y[key].Text));
    // The new row order reaches the screen through recalculation and then a redraw on the next
    // Update.
    this.m_isNeedToRecalucateItemIndex = true;
  }

  private void DestroyAllVisibleItem()
  {
    // Used after a resize so every slot is rebuilt for the new pool size.
    List<Transform> childList = this.bodyFlowLayout.GetChildList();
    for (int index = 0; index < childList.Count; ++index)
      UnityEngine.Object.DestroyImmediate(childList[index].gameObject);
  }

  private void ReBuildAll()
  {
    this.redrawHeader();
    this.m_isNeedToRecalucateItemIndex = true;
  }

  private void CalculateIndexingOfItems()
  {
    this.m_totalHeight = (float) this.rowDataList.Count * this.rowHeight;
    if (this.verticalScrollBar != null)
      this.verticalScrollBar.barSize = Mathf.Max(this.scrollViewWidget.height / this.m_totalHeight, 0.05f);
    this.m_isNeedReDrawAll = true;
  }

  private void OnScrollViewMove()
  {
    // Content shorter than the panel is snapped back to the top.
    if (this.uiScrollViewForBody.GetComponent<UIPanel>().height > this.m_totalHeight)
    {
      this.uiPanel.clipOffset = Vector2.zero;
      this.uiPanel.transform.localPosition = Vector3.zero;
      if (this.verticalScrollBar != null)
      {
        this.verticalScrollBar.barSize = 1f;
        this.verticalScrollBar.value = 0.0f;
      }
    }
    this.m_isNeedReDrawAll = true;
  }

  private void OnHandleVerticalScrollBarValueChanged()
  {
    if (this.verticalScrollBar == null)
      return;
    // Inverse of the mapping in RedrawAll: value 0.5, total 600 and view 100 give clipOffset.y
    // -250. The panel moves opposite to its clip offset so the rows shift while the visible area
    // stays put.
    this.uiPanel.clipOffset = new Vector2(0.0f, -this.verticalScrollBar.value * (this.m_totalHeight - this.scrollViewWidget.height));
    this.uiPanel.transform.localPosition = new Vector3(0.0f, -this.uiPanel.clipOffset.y, 0.0f);
    this.m_isNeedReDrawAll = true;
  }

  private void getChildComponents()
  {
    this.bodyFlowLayout = this.trsFlowLayout.GetComponent<UIFlow>();
    this.uiScrollViewForBody = this.trsScrollView.GetComponent<UIScrollView>();
    // The visible area is the widget on the scroll view's parent, not the scroll view itself.
    this.scrollViewWidget = this.trsScrollView.parent.GetComponent<UIWidget>();
    this.uiPanel = this.trsScrollView.GetComponent<UIPanel>();
  }

  private void initEventHandler()
  {
    this.uiScrollViewForBody.onMomentumMove += new UIScrollView.OnDragNotification(this.OnScrollViewMove);
    if (this.verticalScrollBar != null)
      EventDelegate.Add(this.verticalScrollBar.onChange, new EventDelegate.Callback(this.OnHandleVerticalScrollBarValueChanged));
    // A screen size change only schedules a redraw.
    ScreenSizeManager.Instance.onScreenSizeChanged += () => this.m_isNeedReDrawAll = true;
  }

  private void Start()
  {
    // Components must be found before Update reads them; Unity runs Start before the first Update.
    this.getChildComponents();
    this.initEventHandler();
  }

  private void Update()
  {
    if (this.m_scrollViewHeight != this.scrollViewWidget.height)
    {
      // A changed view height changes the pool size, so all rows are destroyed and rebuilt.
      this.DestroyAllVisibleItem();
      this.m_isNeedReDrawAll = true;
    }
    // The flags are handled in order, so one frame can rebuild, recalculate and redraw.
    if (this.m_isNeedRebuildAll)
    {
      this.m_isNeedRebuildAll = false;
      this.ReBuildAll();
      this.m_isNeedReDrawAll = true;
    }
    if (this.m_isNeedToRecalucateItemIndex)
    {
      this.m_isNeedToRecalucateItemIndex = false;
      this.CalculateIndexingOfItems();
    }
    if (!this.m_isNeedReDrawAll)
      return;
    this.m_isNeedReDrawAll = false;
    this.RedrawAll();
  }

  public enum CellType
  {
    Text,
    TextWithIcon,
    Image,
    Number,
    ForColorInModelInfo,
    Link,
  }

  public delegate void SBTableHeaderDelegate(SBTable_CellHeader cellHeader);

  public delegate void SBTableRowDelegate(SBTable_Row row);

  public delegate void VoidDelegate();
}
