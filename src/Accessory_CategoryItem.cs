/*
 * Drives one category button. Assigning a bucket shows its name and either its icon sprite or,
 * when there is no icon, a rendered preview of the bucket's first default item. The button listens
 * for the library's current-bucket change so it looks pressed while its bucket is current. A click
 * makes its bucket current, and hover colors change only while it is not current. AddNumChecked
 * keeps a running count appended to the label.
 */
using UnityEngine;

public class Accessory_CategoryItem : MonoBehaviour {
    Bucket m_bucket;

    /// <summary>
    /// Child components are looked up lazily because Bucket can be set before Start runs, as
    /// Accessory_Category does right after instantiating the prefab.
    /// </summary>
    public string Text
    { 
        get 
        {
            if (m_label == null)
            {
                GetComponents();
            }
            return m_label.text; 

        } 
        set
        {
            if (m_label == null)
            {
                GetComponents();
            }
            m_label.text = value;
        }
    }

    /// <summary>
    /// Bucket
    /// </summary>
    public Bucket Bucket 
    {
        get { return m_bucket; }
        set 
        {
            // Reassigning the same bucket does nothing, so the preview is not rendered again.
            if (value == m_bucket)
            {
                return;
            }
            m_bucket = value;
            Text = m_bucket.BucketName;

            // The Text assignment above has already run GetComponents, so the sprite and texture
            // fields are set by this point. With neither an icon nor default items, both children
            // are left as they are.
            if (!string.IsNullOrEmpty(m_bucket.IconName))
            {
                m_sprite.spriteName = m_bucket.IconName;
                m_texture.gameObject.SetActive(false);

            }
            else if (m_bucket.DefaultBucketItemList.Count > 0)
            {
                m_sprite.gameObject.SetActive(false);
                // The preview uses the first default item's model file and a fixed color code. The
                // coroutine renders it into the texture at the texture's own width and height.
                PEPart part = new PEPart() as PEPart;
                part.FileName = m_bucket.DefaultBucketItemList[0].ModelFileName;
                part.ColorCode = 15;
                StartCoroutine(RenderTextureWorld.LoadTextureOfPartCo(m_texture, part, m_texture.width, m_texture.height, null));
            }
        } 
    }

	// Use this for initialization
	void Start () 
     {
         GetComponents();

         // State is refreshed whenever the library's current bucket changes; OnDestroy removes
         // this handler from the long-lived library.
         BucketLibrary.Instance.onCurrentBucketChanged += UpdateState;
	}

    void OnDestroy()
    {
        BucketLibrary.Instance.onCurrentBucketChanged -= UpdateState;
    }
    
    /// <summary>
    /// get component
    /// </summary>
    void GetComponents()
    {
        // The label serves as the marker that all four lookups have already run.
        if (m_label != null)
        {
            return;
        }
        m_label = transform.Find("Label").GetComponent<UILabel>();
        m_buttonColor = transform.GetComponent<SBButtonColor>();
        m_sprite = transform.Find("Sprite").GetComponent<UISprite>();
        m_texture = transform.Find("Texture").GetComponent<UITexture>();
    }
    
    /// <summary>
    /// Executed when the left mouse button is clicked.
    /// </summary>
    void OnClick()
    {

        if (m_bucket != null)
        {
            // Setting CurrentBucket raises the change event that UpdateState listens to, which is
            // how the pressed look moves to this button.
            BucketLibrary.Instance.CurrentBucket = m_bucket;
        }

    }

    /// <summary>
    /// OnHover
    /// </summary>
    /// <param name="isOver">Flag for whether the mouse cursor is hovering  </param>
    void OnHover(bool isOver)
    {
        // The current bucket's button keeps its pressed look, so hover changes are skipped for it.
        if (BucketLibrary.Instance.CurrentBucket == m_bucket && m_bucket != null)
        {
            return;
        }
        else
        {
            if (isOver)
            {
                m_buttonColor.SetState(SBButtonColor.State.Hover, false);
            }
            else
            {
                m_buttonColor.SetState(SBButtonColor.State.Normal, false);
            }
        }
    }

    /// <summary>
    /// Update State
    /// </summary>
    public void UpdateState() {
        if (m_bucket == null) {
            return;
        }

        // Accessory_Category calls UpdateState right after creating the item, before this item's
        // Start runs, so the components are fetched here when needed.
        if (m_buttonColor == null)
        {
            GetComponents();
        }

        if (BucketLibrary.Instance.CurrentBucket == m_bucket && m_bucket != null)
        {
            m_buttonColor.SetState(SBButtonColor.State.Pressed, false);
        }
        else
        {
            m_buttonColor.SetState(SBButtonColor.State.Normal, false);
        }
    }

    /// <summary>
    /// Add the number of the checked 
    /// </summary>
    public void AddNumChecked(int value)
    {
        // Example: a count of 2 plus -3 gives -1, which is clamped to 0 and restores the plain
        // name. A count of 0 plus 3 shows "Name (3)".
        if (value == 0)
        {
            return;
        }
        m_numChecked += value;
        if (m_numChecked < 0)
        {
            m_numChecked = 0;
        }
        if (m_numChecked == 0)
        {
            Text = m_bucket.BucketName;
        }
        else
        {
            Text = m_bucket.BucketName + " (" + m_numChecked.ToString() + ")";
        }
    }

    /// <summary>
    /// label of the component
    /// </summary>
    UILabel m_label;
    
    /// <summary>
    /// SBButtonColor
    /// </summary>
    SBButtonColor m_buttonColor;

    /// <summary>
    /// texture
    /// </summary>
    UITexture m_texture;

    /// <summary>
    /// sprite
    /// </summary>
    UISprite m_sprite;
    
    /// <summary>
    /// number of items checked
    /// </summary>
    int m_numChecked = 0;
}
