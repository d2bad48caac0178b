/*
 * Fills a flow layout with one category button per bucket, taking the accessory buckets in Build
 * mode and the connector buckets otherwise. A bucket-to-button map lets AddNumChecked update the
 * count shown on a button's label. Start makes the library's current bucket the selected one, or
 * the first bucket if the current one is not in the list. It then lays out the buttons and turns
 * on scrolling and the scroll-bar overlay only when the layout is at least as tall as the parent
 * widget.
 */
using System.Collections.Generic;
using UnityEngine;

public class Accessory_Category : MonoBehaviour
{
    UIFlow m_flowLayout;

    /// <summary>
    /// bucket component map
    /// </summary>
    private Dictionary<Bucket, Accessory_CategoryItem> m_bucketToItemDic;

    /// <summary>
    /// start
    /// </summary>
    private void Start()
    {
        GetComponents();
        m_bucketToItemDic = new Dictionary<Bucket, Accessory_CategoryItem>();

        Accessory_CategoryItem selectedCategoryItem = null, firstCategoryItem = null;
        List<Bucket> bucketList;
        if (ToolManager.Instance.Mode == ToolModeT.Build)
        {
            bucketList = BucketLibrary.Instance.AccessoryBucketList;
        }
        else // connector
        {
            bucketList = BucketLibrary.Instance.ConnBucketList;
        }
        foreach (Bucket bucket in bucketList)
        {
            selectedCategoryItem = InstantiateFolderItem(bucket);
            // The first bucket seeds firstCategoryItem, and a later bucket replaces it only if it
            // is the library's current bucket. So the current bucket wins when listed; otherwise
            // the first bucket becomes current.
            if (firstCategoryItem == null || BucketLibrary.Instance.CurrentBucket == bucket)
            {
                firstCategoryItem = selectedCategoryItem;
            }

            // Dictionary.Add throws on a repeated key, so each bucket may appear only once in the
            // list.
            m_bucketToItemDic.Add(bucket, selectedCategoryItem);
        }

        BucketLibrary.Instance.CurrentBucket = firstCategoryItem.Bucket;
        firstCategoryItem.UpdateState();

        // Reposition must run before the height test, so m_flowLayout.height reflects every button
        // just added.
        m_flowLayout.Reposition();

        UIWidget parentWidget = transform.parent.GetComponent<UIWidget>();
        // Example: a 300-high layout inside a 400-high parent disables scrolling and hides the
        // bar. Equal heights, or a taller layout, enable both.
        if (m_flowLayout.height < parentWidget.height)
        {
            this.GetComponent<UIScrollView>().enabled = false;
            transform.parent.Find("OverlayPanelForScrollBar").gameObject.SetActive(false);
        }
        else
        {
            this.GetComponent<UIScrollView>().enabled = true;
            transform.parent.Find("OverlayPanelForScrollBar").gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// get component
    /// </summary>
    private void GetComponents()
    {
        m_flowLayout = transform.Find("flowlayout").GetComponent<UIFlow>();
    }

    /// <summary>
    /// Add the number to the checked 
    /// </summary>
    public void AddNumChecked(Bucket bucket, int value)
    {
        Accessory_CategoryItem item;
        // A bucket that has no button in this category list is ignored.
        if (m_bucketToItemDic.TryGetValue(bucket, out item))
        {
            item.AddNumChecked(value);
        }
    }

    /// <summary>
    /// instantiate category item component
    /// </summary>
    /// <param name="bucket">bucket</param>
    /// <returns>item component</returns>
    private Accessory_CategoryItem InstantiateFolderItem(Bucket bucket)
    {
        GameObject instance = UnityEngine.GameObject.Instantiate(Resources.Load("Prefabs/Windows/Accessory/AccessoryCategoryItem")) as GameObject;
        instance.name = bucket.BucketName;
        instance.transform.SetParent(m_flowLayout.transform);
        instance.transform.localScale = Vector3.one;
        instance.transform.localPosition = Vector3.zero;
        Accessory_CategoryItem folderItem = instance.GetComponent<Accessory_CategoryItem>();
        folderItem.Bucket = bucket;
        return folderItem;
    }
}
