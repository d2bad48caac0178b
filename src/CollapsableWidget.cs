/*
 * Shows or hides a panel's content by switching its UIWidget height between the title's height and
 * a stored full height, and toggles the container's active state and the indicator sprite along
 * with it. isCollapsed is the only state flag. Start applies it once, and every later toggle goes
 * through CollapseNExpansion, which collapse and expand call only when the state would actually
 * change. updateOriginalHeight recomputes the full height from the title and the container, so
 * call it after the container's content changes size.
 */
using UnityEngine;

public class CollapsableWidget : MonoBehaviour
{
    public delegate void VoidDelegator(bool state);
    public VoidDelegator onFinishTween;
    public int originalHeight;
    public GameObject goTitle;
    public GameObject goContainer;
    public UISprite m_sprite;
    public string m_SpriteCollapsedName;
    public string m_SpriteExpandingName;
    public UIEventListener eventListener;
    public int Margin_Bottom;
    public bool isCollapsed;

    /// <summary>
    /// Applies the serialized isCollapsed state without flipping it, and adds the click handler, so
    /// the listener is wired once per Start.
    /// </summary>
    void Start()
    {
        if (isCollapsed == true)
        {
            transform.GetComponent<UIWidget>().height = goTitle.transform.GetComponent<UIWidget>().height;
            goContainer.SetActive(false);
        }
        else
        {
            transform.GetComponent<UIWidget>().height = originalHeight;
        }

        if (eventListener != null)
        {
            eventListener.onClick += OnClickCollapseButton;
        }
    }

    public void OnClickCollapseButton(GameObject obj)
    {
        CollapseNExpansion();
        // The callback receives the state after the toggle, so true means the panel has just
        // collapsed.
        if (onFinishTween != null)
        {
            onFinishTween(isCollapsed);
        }
    }

    public void CollapseNExpansion()
    {
        if (isCollapsed == false)
        {
            transform.GetComponent<UIWidget>().height = goTitle.transform.GetComponent<UIWidget>().height;
            isCollapsed = true;
            goContainer.SetActive(false);
            if (m_sprite != null)
            {
                m_sprite.spriteName = m_SpriteCollapsedName;
            }
        }
        else
        {

            transform.GetComponent<UIWidget>().height = originalHeight;
            isCollapsed = false;
            goContainer.SetActive(true);
            if (m_sprite != null)
            {
                m_sprite.spriteName = m_SpriteExpandingName;
            }
        }
    }

    public void updateOriginalHeight()
    {
        int totalHeight = 0;

        totalHeight += goTitle.GetComponent<UIWidget>().height;

        // Without a CollapsableWidget_Container on the container, only the title counts: a title
        // of 30 gives 30 plus Margin_Bottom.
        if (goContainer.GetComponent<CollapsableWidget_Container>() != null)
        {
            totalHeight += goContainer.GetComponent<CollapsableWidget_Container>().getHeight();
        }


        ChangeOriginalHeight(totalHeight);
    }

    public void ChangeOriginalHeight(int desiredValue)
    {
        // Example: desiredValue 230 with Margin_Bottom 10 stores 240. A collapsed widget keeps the
        // title height until it is expanded.
        originalHeight = desiredValue + Margin_Bottom;
        if (isCollapsed == false)
        {
            transform.GetComponent<UIWidget>().height = originalHeight;
        }
    }



    public void collapse()
    {
        if(isCollapsed == true)
        {
            return;
        }
        CollapseNExpansion();
    }

    public void expand()
    {
        if (isCollapsed == false)
        {
            return;
        }
        CollapseNExpansion();
    }
}
