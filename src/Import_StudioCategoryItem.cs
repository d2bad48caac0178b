/*
 * A single node in the category tree: a prefab instance with a title row (indent, label, collapse
 * icon) and a nested flow layout holding child nodes. Nodes are built and given their Bucket
 * before Unity calls Start, so components are looked up lazily from the Text setter and
 * UpdateState. Size changes travel upward: UpdateLayout(true) raises onUpdateSize, each parent
 * subscribed in addSubCategory relayouts itself and raises its own event, up to the panel's
 * handler. The highlight follows BucketLibrary.CurrentBucket through onCurrentBucketChanged and
 * the IsShapeParent and IsBLCategoryParent flags.
 */
using UnityEngine;

public class Import_StudioCategoryItem : MonoBehaviour {
    public delegate void VoidDelegate();

    public delegate void ItemDelegate(Import_StudioCategoryItem item);

    /// <summary>
    /// Raised with this node after a layout pass that should propagate; parent nodes and the owning
    /// panel subscribe.
    /// </summary>
    public event ItemDelegate onUpdateSize;

    public event VoidDelegate onClicked;

    private Bucket m_bucket;

    private Transform m_titleTr;

    private SBButtonColor m_buttonColor;

    private UILabel m_textLabel;
    private UISprite m_collapseIcon;

    private CollapsableWidget m_collapsableWidget;
    private UIFlow m_flowLayout;

    /// <summary>
    /// Setting the current value does nothing; a change goes through the same toggle path as a
    /// click on the collapse icon, so the indicator and the ancestors' layout update too.
    /// </summary>
    public bool IsCollapsed {
        get { return m_collapsableWidget.isCollapsed; }
        set {
            if (value == m_collapsableWidget.isCollapsed) {
                return;
            }
            OnToggleCollapse(gameObject);
        }
    }

    /// <summary>
    /// Top-level roots share BucketAll, so these flags decide which root may show as pressed in the
    /// current mode.
    /// </summary>
    public bool IsShapeParent = false;

    public bool IsBLCategoryParent = false;

    // Widget constructor
    public static Import_StudioCategoryItem Instantiate(int depth) {
        // The prefab is loaded from Resources on each call and left unparented; callers place the
        // result.
        var eventCategoryItem = Instantiate(Resources.Load("Prefabs/Windows/Import/Import_StudioCategoryItem")) as GameObject;

        var eventCategoryItemComp = eventCategoryItem.GetComponent<Import_StudioCategoryItem>();
        eventCategoryItem.transform.localScale = Vector3.one;
        eventCategoryItem.transform.localPosition = Vector3.zero;

        UIWidget widget = eventCategoryItem.transform.Find("Title").Find("Depth").GetComponent<UIWidget>();
        // Indent grows by 10 per depth level: roots at 0, depth-2 sub-categories at 20.
        widget.leftAnchor.absolute = depth * 10;
        widget.UpdateAnchors();

        return eventCategoryItemComp;
    }

    // Text Label Getter
    public string Text {
        get {
            if (m_textLabel == null) {
                getComponents();
            }
            return m_textLabel.text;
        }
        set {
            if (m_textLabel == null) {
                getComponents();
            }
            m_textLabel.text = value;
        }
    }

    // Corresponding Bucket Getter
    public Bucket Bucket {
        get {
            return m_bucket;
        }
        set {
            m_bucket = value;

            if (m_bucket != null) {
                // With an active search keyword, labels other than BucketAll show a count from the
                // cached item lists; a meta category adds its sub-categories' counts, e.g. 3 own
                // items plus 2 and 4 below gives "Name ( 9 results )".
                Text = m_bucket.BucketName;

                if(BuildingPaletteSearch.Instance.SearchKeyword == null || BuildingPaletteSearch.Instance.SearchKeyword == "" || m_bucket == BucketLibrary.Instance.BucketAll) {
                    Text = this.Bucket.BucketName;
                }
                else {
                    int items = this.Bucket.CachedBucketItemList.Count;
                    if(m_bucket.IsMetaCategory && BucketLibrary.Instance.getSubCategories(m_bucket.Index) != null) {
                        foreach (Bucket bucket in BucketLibrary.Instance.getSubCategories(m_bucket.Index)) {
                            items += bucket.CachedBucketItemList.Count;
                        }
                    }

                    Text = this.Bucket.BucketName + " ( " + items + " results )";
                }
            }

            // Runs even when the bucket is null, and is what first resolves components on a
            // freshly instantiated node.
            UpdateState();
        }
    }

    // Add subcategory
    public void addSubCategory(Import_StudioCategoryItem subCategory) {
        GameObject childGO = subCategory.gameObject;
        // Renaming by bucket name requires the child to have a non-null Bucket.
        childGO.name = subCategory.Bucket.BucketName;

        childGO.transform.SetParent(m_flowLayout.transform);
        childGO.transform.localScale = Vector3.one;
        childGO.transform.localPosition = Vector3.zero;

        // Reassign the text
        subCategory.Text = subCategory.Text;

        // Each child's size change relayouts this node and passes the change further up, so a deep
        // expand resizes every ancestor.
        subCategory.onUpdateSize += delegate (Import_StudioCategoryItem item) {
            UpdateLayout(true);
        };
    }

    // Update indicator's state
    private void UpdateIndicatorSprite() {
        // Leaf nodes hide the icon; its sprite follows the collapse state.
        if (m_flowLayout.transform.childCount == 0) {
            m_collapseIcon.gameObject.SetActive(false);
        } else {
            m_collapseIcon.gameObject.SetActive(true);
        }

        if (m_collapsableWidget.isCollapsed) {
            m_collapseIcon.spriteName = "expand-default";
        } else {
            m_collapseIcon.spriteName = "expand-expanded";
        }
    }

    // Updat this widget's layout
    public void UpdateLayout(bool propagateToParent) {
        m_flowLayout.Reposition();
        // Called after Reposition so the collapsible widget records the height of the freshly
        // laid-out children.
        m_collapsableWidget.updateOriginalHeight();

        if (propagateToParent) {
            onUpdateSize?.Invoke(this);
        }
    }

    // Event handler to be called when this widget is clicked
    private void OnClick(GameObject obj) {
        // Selection happens before onClicked, so listeners already see the new CurrentBucket.
        if (m_bucket != null) {
            BucketLibrary.Instance.CurrentBucket = m_bucket;
        }

        onClicked?.Invoke();
    }

    // Event handler to be called when this widget is overed
    private void OnHover(GameObject obj , bool isOver) {
        // Skips hover colouring only for the node UpdateState would show pressed: the current
        // bucket's node, where a root counts only if it belongs to the active mode. Other nodes
        // switch between Hover and Normal.
        if (BucketLibrary.Instance.CurrentBucket != this.m_bucket || m_bucket == null || (!((IsShapeParent && Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory) || (IsBLCategoryParent && !Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory)) && (IsShapeParent || IsBLCategoryParent))) {
            if (isOver) {
                m_buttonColor.SetState(SBButtonColor.State.Hover, false);
            } else {
                m_buttonColor.SetState(SBButtonColor.State.Normal, false);
            }
        }
    }

    // Update this widget's apparence depending on the state
    private void UpdateState() {
        if (m_buttonColor == null) {
            getComponents();
        }

        if (BucketLibrary.Instance.CurrentBucket == m_bucket) {
            // Pressed when this bucket is current and the node is either an ordinary category or
            // the root for the active mode; the other mode's root, also holding BucketAll, stays
            // Normal.
            if (m_bucket != BucketLibrary.Instance.BucketAll || IsShapeParent && Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory || IsBLCategoryParent && !Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory) {
                m_buttonColor.SetState(SBButtonColor.State.Pressed, false);
                return;
            }
        }
        m_buttonColor.SetState(SBButtonColor.State.Normal, false);
    }

    // Event handler to be called when the Toggle Collapse button is clicked
    private void OnToggleCollapse(GameObject obj) {
        if (!m_collapsableWidget.isCollapsed) {
            m_collapsableWidget.collapse();
        } else {
            m_collapsableWidget.expand();

            // Expanding refreshes the highlight of each direct child before the layout pass.
            foreach (Transform child in m_flowLayout.transform) {
                Import_StudioCategoryItem item = child.GetComponent<Import_StudioCategoryItem>();
                if (item != null) {
                    item.UpdateState();
                }
            }
        }
        UpdateIndicatorSprite();
        UpdateLayout(true);
    }

    private void OnDestroy() {
        // Nodes are destroyed on every rebuild, while the library's event keeps its subscriber
        // list.
        BucketLibrary.Instance.onCurrentBucketChanged -= UpdateState;
    }

    // Component getter
    private void getComponents() {
        m_titleTr = transform.Find("Title");

        m_buttonColor = GetComponent<SBButtonColor>();

        m_textLabel = m_titleTr.Find("Depth").Find("Label").GetComponent<UILabel>();
        m_collapseIcon = m_titleTr.Find("Depth").Find("CollapseIcon").GetComponent<UISprite>();

        m_collapsableWidget = GetComponent<CollapsableWidget>();

        m_flowLayout = transform.Find("Container").Find("Flow").GetComponent<UIFlow>();
    }

    // Event handler registerer
    private void initEventHandler() {
        // The icon's handler is assigned, replacing any earlier one; the title's handlers are
        // added.
        m_collapseIcon.GetComponent<UIEventListener>().onClick = OnToggleCollapse;
        m_titleTr.GetComponent<UIEventListener>().onClick += OnClick;
        m_titleTr.GetComponent<UIEventListener>().onHover += OnHover;

        BucketLibrary.Instance.onCurrentBucketChanged += UpdateState;
    }

    private void Start() {
        getComponents();
        initEventHandler();

        UpdateIndicatorSprite();

        UpdateState();
    }

    /// <summary>
    /// OnEnable can run before Start; UpdateState resolves components itself when needed.
    /// </summary>
    private void OnEnable(){
        UpdateState();
    }
}
