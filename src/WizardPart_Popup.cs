/*
 * Fills the part dropdown of WizardPartWindow: init sizes background and border to the popup
 * list's width and adds one menu item per entry of WizardPartWindow.CurrentBucket, which must be
 * set before init runs.
 */
using UnityEngine;

public class WizardPart_Popup : MonoBehaviour
{
    private SBPopUpList popUpList;
    private UIFlow flowLayout;
    private Transform trsBackGnd;
    private Transform trsBorder;

    void Start()
    {
        init();
    }

    void getComponents()
    {
        popUpList = transform.GetComponent<SBPopUpList>();
        flowLayout = transform.GetChild(0).GetChild(0).GetComponent<UIFlow>();
        trsBackGnd = transform.Find("background");
        trsBorder = transform.Find("border");
    }
    public void init()
    {
        getComponents();

        trsBackGnd.GetComponent<UISprite>().width = popUpList.mWidth;
        trsBorder.GetComponent<UISprite>().width = popUpList.mWidth;
        CreateMenuItems(popUpList.mWidth);
    }

    private void CreateMenuItems(int width)
    {
        GameObject go = null;
        foreach (BucketItem bi in WizardPartWindow.CurrentBucket.CachedBucketItemList)
        {
            go = Instantiate(Resources.Load("Prefabs/PopUpList/MenuItem_Style1")) as GameObject;

            SBMenuItem_Style1 menuItem = go.GetComponent<SBMenuItem_Style1>();
            menuItem.OriginalText = bi.Description;
            // Only an item whose description is exactly "Selected" gets the checkmark icon.
            if (bi.Description == "Selected")
            {
                menuItem.showIcon(true, "checkmark_white");
            }
            else
            {
                menuItem.showIcon(false, null);
            }
            menuItem.showIndicator(false);
            // WizardPartWindow.OnSelectPartItem matches this name against ModelFileName to find
            // the chosen part.
            go.name = bi.ModelFileName;
            go.transform.Find("name").GetComponent<UILabel>().text = bi.Description;
            go.GetComponent<UIWidget>().width = width;
            go.GetComponent<UIWidget>().depth = 250;

            popUpList.addMenuItem(go);
            // The layout is redone after every addition; popUpList.init runs once all items are
            // in.
            flowLayout.Reposition();
        }
        popUpList.init();
    }

    void OnDestroy()
    {
    }
}
