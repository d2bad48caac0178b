/*
 * A part tile in the gallery that shows a BucketItem's description and a tooltip. A static
 * Selected slot keeps at most one tile checked across all instances and mirrors its item into
 * SelectedBucketItem. The checked state lives in the first SBButtonColor's Pressed state, and
 * hovering restyles the buttons and lifts the border one depth step unless the tile is checked.
 */
using UnityEngine;

public class Import_StudioGalleryItem : MonoBehaviour {
    public delegate void VoidDelegate();

    /// <summary>
    /// Raised on a second left click within 0.3 s, after the tile has become Selected.
    /// </summary>
    public static event VoidDelegate onDoubleClicked;

    private static Import_StudioGalleryItem s_selected;

    private bool mNeedReDraw;

    private BucketItem m_bucketItem;
    private Bucket m_bucket;

    // Button color components
    private SBButtonColor[] m_buttons;

    private UIWidget m_border;

    private bool m_isHover = false;

    private int m_baseDepth = 5;

    public static Import_StudioGalleryItem Selected {
        get { return s_selected; }
        set {
            // The previous tile is unchecked first, so reselecting the same tile leaves it checked
            // again.
            if (s_selected != null) {
                s_selected.IsChecked = false;
            }

            if (value == null) {
                s_selected = null;
                SelectedBucketItem = null;
                return;
            }

            s_selected = value;
            value.IsChecked = true;
            SelectedBucketItem = value.BucketItem;
        }
    }   // Selected state of gallery item

    public static BucketItem SelectedBucketItem;    // Corresponding bucket item of selected gallery item

    public bool IsNeedReDraw {
        get {
            return mNeedReDraw;
        }
        set {
            mNeedReDraw = value;
        }
    }

    // BucketItem Getter
    public BucketItem BucketItem {
        get {
            return m_bucketItem;
        }
        set { 
            // The same item is a no-op; a null item clears the description without flagging a
            // redraw.
            if (m_bucketItem == value) {
                return;
            }
            m_bucketItem = value;

            if (m_bucketItem == null) {
                transform.Find("Desc").GetComponent<UILabel>().text = "";
                return;
            }
            transform.Find("Desc").GetComponent<UILabel>().text = m_bucketItem.Description;

            mNeedReDraw = true;
        }
    }

    // Bucket getter
    public Bucket Bucket {
        get {
            return m_bucket;
        }
        set {
            m_bucket = value;
        }
    }

    //last time this component gets clicked
    private float m_lastClickedTime = 0;

    // Show caption
    private void OnTooltip(bool isShow) {
        if (isShow && m_bucketItem != null) {
            UITooltip.Show(m_bucketItem.ModelName + ": " + m_bucketItem.Description);
        }
    }

    // Update UIWidget sizes of this component
    public void updateSize() {
        GetComponents();

        m_border.UpdateAnchors();
        transform.Find("Desc").GetComponent<UIWidget>().UpdateAnchors();
        transform.Find("background").GetComponent<UIWidget>().UpdateAnchors();
    }

    private void Start() {
        GetComponents();
    }

    // Component getter
    private void GetComponents() {
        // The lookup runs once; IsChecked and updateSize call it because they may run before
        // Start.
        if (m_buttons != null) {
            return;
        }
        m_buttons = GetComponents<SBButtonColor>();

        m_border = transform.Find("border").GetComponent<UIWidget>();
        // The prefab's border depth becomes the base that hovering raises by one.
        m_baseDepth = m_border.depth;
    }

    // Event Handler when this component get cursor on
    private void OnHover(bool value) {
        m_isHover = value;

        if (IsChecked) {
            return;
        }

        SBButtonColor.State state = SBButtonColor.State.Normal;

        if (value) {
            state = SBButtonColor.State.Hover;
        }

        foreach (SBButtonColor button in m_buttons) {
            button.SetState(state, false);
        }

        if (value) {
            m_border.depth = m_baseDepth + 1;
        } else {
            m_border.depth = m_baseDepth;
        }
    }

    // Event handler when this component gets clicked
    private void OnClick() {
        // Reacts only to the frame in which the left button is released.
        if (!Input.GetMouseButtonUp(0)) {
            return;
        }

        // Clicks at 10.0 s and 10.2 s are 0.2 s apart, below 0.3, so the second fires
        // onDoubleClicked. The time is not updated on a double click, and with no listener every
        // click toggles selection.
        if (Time.time - m_lastClickedTime < 0.3f && onDoubleClicked != null) {
            Selected = this;
            onDoubleClicked();
        } else {
            m_lastClickedTime = Time.time;

            if (IsChecked) {
                Selected = null;
            } else {
                Selected = this;
            }
        }
    }

    // Selected state getter
    public bool IsChecked {
        get {
            GetComponents();

            return (m_buttons[0].state == SBButtonColor.State.Pressed);
        }
        set {
            GetComponents();

            if (value) {
                foreach (SBButtonColor button in m_buttons) {
                    button.SetState(SBButtonColor.State.Pressed, false);
                }
            } else {
                // Only the first button is reset, as IsChecked reads it; OnHover then restyles all
                // buttons for the current hover state.
                m_buttons[0].state = SBButtonColor.State.Normal;
                OnHover(m_isHover);
            }
        }
    }
}
