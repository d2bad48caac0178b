/*
 * One shape button in WizardPartWindow's bucket row, showing the bucket's icon with its name as
 * tooltip. It keeps its own pressed state: hover changes the look only when not pressed, and a
 * release over the same object presses it and raises onClicked. The owner resets the other buttons
 * with SetNormal.
 */
using UnityEngine;

public class WizardPart_ShapeItem : ToolBar_TooltipOnly
{ 
    public delegate void VoidDelegate(WizardPart_ShapeItem go);
    public event VoidDelegate onClicked;

    private bool m_isPressed = false;
    private GameObject m_bar;

    public bool IsPressed
    {
        get { return m_isPressed; }
    }

    public static WizardPart_ShapeItem Instantiate(Bucket bucket)
    {
        WizardPart_ShapeItem wizardPart_ShapeItem = (Instantiate(Resources.Load("Prefabs/Windows/TexWizard/WizardPart_ShapeItem")) as GameObject)
            .GetComponent<WizardPart_ShapeItem>();
        wizardPart_ShapeItem.transform.localScale = Vector3.one;
        wizardPart_ShapeItem.transform.localPosition = Vector3.zero;
        wizardPart_ShapeItem.TooltipStr = bucket.BucketName;

        wizardPart_ShapeItem.transform.Find("Sprite").GetComponent<UISprite>().spriteName = bucket.IconName;
        return wizardPart_ShapeItem;
    }

    public void SetState(SBButtonColor.State state, bool immediate)
    {

        // Every SBButtonColor gets the same state, and the bar is shown only while pressed.
        foreach (SBButtonColor btn in m_buttons)
            btn.SetState(state, immediate);

        if (state == SBButtonColor.State.Pressed)
        {
            m_isPressed = true;
            m_bar.SetActive(true);
        }
        else
        {
            m_isPressed = false;
            m_bar.SetActive(false);
        }
    }

    public void SetNormal()
    {
        this.SetState(SBButtonColor.State.Normal, false);
    }

    void OnHover(bool isOver)
    {
        if (!m_isPressed)
            SetState(isOver ? SBButtonColor.State.Hover : SBButtonColor.State.Normal, false);
    }

    void OnPress(bool isPressed)
    {
        if (isPressed)
            SetState(SBButtonColor.State.Pressed, false);
        else
        {
            // A press counts as a click only when released over this object; otherwise the button
            // reverts to normal.
            if (UICamera.currentTouch.current == gameObject)
            {
                SetState(SBButtonColor.State.Pressed, false);
                if (onClicked != null)
                    onClicked(this);
            }
            else
                SetState(SBButtonColor.State.Normal, false);
        }
    }

    protected virtual void GetComponents()
    {
        // Runs once; SetParent calls it because the owner positions the item before Start.
        if (m_buttons != null)
            return;
        m_buttons = GetComponents<SBButtonColor>();
        m_bar = this.transform.Find("bar").gameObject;

    }

    public int SetParent(Transform parent, int left)
    {
        GetComponents();
        UIWidget widget = transform.GetComponent<UIWidget>();
        int width = widget.width;
        this.transform.SetParent(parent);
        this.transform.localScale = Vector3.one;
        this.transform.localPosition = Vector3.zero;
        widget.updateAnchors = UIRect.AnchorUpdate.OnUpdate;
        // Anchored at the parent's left edge plus the offset, spanning its own width and the full
        // height. With width 40 and left 0 it covers 0 to 40 and returns 41, leaving a one-unit
        // gap.
        widget.leftAnchor.Set(parent, 0, left);
        widget.rightAnchor.Set(parent, 0, left + width);
        widget.topAnchor.Set(parent, 1, 0);
        widget.bottomAnchor.Set(parent, 0, 0);
        widget.ResetAndUpdateAnchors();
        widget.ResetAndUpdateAnchors();

        return left + width + 1;
    }
    void Start()
    {
        GetComponents();
    }
}
