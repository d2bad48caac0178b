/*
 * Adds single-part editing to the wizard base: one part, one atlas, and either a default texture
 * item or a per-part set of items loaded from a prefab. Subclasses set m_part, call
 * PrepareAtlasAndWizardItem, then set m_isPartReady; until then texture updates from items are
 * dropped. Each accepted update marks m_hasChanged and draws into m_atlas.
 */
using UnityEngine;
using System;

public class WizardBaseForOnePart : WizardBase
{
    WizardMinifig_Item m_item;
    Vector2 m_itemMaxSize;
    Transform m_wizardItemContainer;

	protected PETextureAtlas m_atlas;
    protected bool m_isPartReady;
    protected PEPart m_part;

	/// <summary>
	/// Set by any accepted texture edit; reset after preparation and by ClearAllResources.
	/// </summary>
	protected bool m_hasChanged;

	protected override void BaseInit()
    {
        base.BaseInit();

		m_item = transform.Find("Body").Find("Images").Find("Item").GetComponent<WizardMinifig_Item>();
		UIWidget widget = m_item.transform.GetComponent<UIWidget>();
		m_itemMaxSize = new Vector2(widget.width, widget.height);
        // Stays null until a per-part item set has been loaded.
        m_wizardItemContainer = null;
    }

    protected override void BaseInitEventListener()
    {
        base.BaseInitEventListener();
        m_item.onTextureUpdated += OnUpdateTexture;
    }

	void OnUpdateTexture(Texture2D texture, Vector4 uvMinMax, string fileName, Vector4 drawingRange, Vector4 clearRange)
	{
        if (!m_isPartReady)
        {
            return;
        }

        m_hasChanged = true;

		UpdateTexture(m_atlas, texture, uvMinMax, drawingRange, clearRange);
	}

	private bool LoadWizardItemSet(string fileName)
	{
		// Loading again discards the previous set and its items.
		if (m_wizardItemContainer != null)
		{
			Destroy(m_wizardItemContainer.gameObject);
			m_wizardItemContainer = null;
			m_itemList.Clear();
		}

		// For example "part.dat" looks up the prefab "Prefabs/Windows/WizardItems/part".
		if (fileName.EndsWith(".dat"))
		{
			fileName = fileName.Substring(0, fileName.Length - 4);
		}

		Transform folder = transform.Find("Body").Find("Images");
		UnityEngine.Object obj = Resources.Load("Prefabs/Windows/WizardItems/" + fileName);
		// With no prefab for this part, the default item is shown and becomes the only list entry.
		if (obj == null)
		{
			m_item.gameObject.SetActive(true);
			m_itemList.Add(m_item);
			return false;
		}

		// With a prefab, the default item is hidden and each child carrying an item component is
		// wired and listed.
		m_item.gameObject.SetActive(false);

		m_wizardItemContainer = (GameObject.Instantiate(obj) as GameObject).transform;
		m_wizardItemContainer.SetParent(folder);
		m_wizardItemContainer.localScale = Vector3.one;
		m_wizardItemContainer.localPosition = Vector3.zero;

		int count = m_wizardItemContainer.childCount;

		for (int i = 0; i < count; ++i)
		{
			WizardMinifig_Item item = m_wizardItemContainer.GetChild(i).GetComponent<WizardMinifig_Item>();
			if (item != null)
			{
				item.onTextureUpdated += OnUpdateTexture;
				item.onClickOther += OnClickOtherItem;
				m_itemList.Add(item);
			}
		}

		return true;
	}

    protected void PrepareAtlasAndWizardItem()
    {
        bool existing = false;

        // An existing atlas fills the items from its texture; otherwise a blank atlas sized by
        // UVMapManager is added and the items start empty.
        m_atlas = m_part.Model.Atlas;
        if (m_atlas != null)
        {
            existing = true;
        }
        else
        {
			m_atlas = AddAtlas(m_part, UVMapManager.Instance.GetSize(m_part));
        }

        Texture2D texture = m_atlas.GetFirstTex().Texture;
        if (LoadWizardItemSet(m_part.FileName))
        {
            if (existing)
            {
                foreach (WizardMinifig_Item item in m_itemList)
                {
                    item.CreateAndSetTextureFromAtlasTexture(texture);
                }
            }
        }
        else
        {
            // The default item is resized to the texture's aspect within its original widget size.
            Vector2 textureSize = new Vector2(texture.width, texture.height);
            int width, height;
            GetItemSizeFromTextureSize(textureSize, m_itemMaxSize, out width, out height);
			m_item.SetSize(width, height);

			if (existing)
            {
                m_item.Texture = texture;
                m_item.IsModifyState = false;
            }
        }

		// Filling items from an existing atlas does not count as a user edit.
		m_hasChanged = false;
    }

	protected bool HasTextureAssinged()
	{
		foreach (WizardMinifig_Item item in m_itemList)
		{
			if (item.Texture != null)
			{
				return true;
			}
		}

		return false;
	}

	protected void ClearAllResources()
	{
		foreach (WizardMinifig_Item item in m_itemList)
		{
			item.Texture = null;
		}

		m_hasChanged = false;
	}
}
