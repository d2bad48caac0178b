/*
 * Edits the texture of one part in a modal window and, on confirmation, swaps the edited copy into
 * the editor in place of the original. Start either copies the original at once, when UVMapManager
 * gives the same file name for its texture, or starts loading a part by that other name. Update
 * finishes setup once the model library reports that part loaded, then re-renders the preview
 * whenever the camera is missing or flagged changed.
 */
using UnityEngine;

public class EditTexWindow : WizardBaseForOnePart
{
	private PEPart m_origPart;
	private bool m_hasOrigPartTexture = false;

	public static EditTexWindow Instantiate(PEPart origPart)
	{
		GameObject wizardWindow = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/Windows/TexWizard/EditTexWindow"));
		wizardWindow.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
		wizardWindow.transform.localScale = Vector3.one;
		wizardWindow.transform.localPosition = new Vector3(0f, 0f, 0f);
		UIDragObject dragObject = wizardWindow.transform.Find("Title").GetComponent<UIDragObject>();
		dragObject.restrictWithinPanel = true;
		dragObject.contentRect = wizardWindow.GetComponent<UIWidget>();
		dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

		PanelForOverlay.ShowShadow();

		EditTexWindow editTexWindow = wizardWindow.GetComponent<EditTexWindow>();
		editTexWindow.m_origPart = origPart;

		return editTexWindow;
	}

    void Replace(PEPart origPart, PEPart newPart)
    {
        UVMapManager.AssignTransformToNewPart(origPart, newPart);
        BLPartEditor.Instance.ReplacePart(origPart, newPart);
    }

    protected override void MainButtonClicked()
    {
        if (!m_hasChanged)
        {
            Close();
            return;
        }

        // With no item texture and no atlas on the original there is nothing to commit, so the
        // window closes without replacing the part.
        if (!HasTextureAssinged() && !m_hasOrigPartTexture)
        {
            Close();
            return;
        }

        // The original had a texture but every item was cleared, so the atlas is stripped from the
        // copy and all its descendants before the copy replaces the original.
        if (!HasTextureAssinged())
        {
            PETextureAtlas.RemoveAtlasForAllDescendent(m_part.Model, m_atlas);
        }

        Replace(m_origPart, m_part);

        Close();
    }

	protected override void SubButtonClicked()
	{
		Close();
	}

	void Start()
	{
		BaseInit();
		BaseInitEventListener();

		string fileName = UVMapManager.Instance.GetTexFileName(m_origPart);
		// With matching names the original is copied now, so it stays untouched until the main
		// button commits; otherwise only the file name is set here and Update completes setup
		// after loading.
		if (fileName == m_origPart.FileName)
		{
			if (m_origPart.Model.Atlas != null)
			{
				m_hasOrigPartTexture = true;
			}

			m_part = m_origPart.Copy();
			PrepareAtlasAndWizardItem();
			m_isPartReady = true;
		}
		else
		{
			m_part = new PEPart();
			m_part.FileName = fileName;
		}
	}

	void OnDestroy()
	{
        BaseOnDestroy();
		PanelForOverlay.HideShadow();
    }

	void Update()
	{
        // BaseInit sets m_loadCount to 1, so the first Update call returns here without doing any
        // work.
        if (m_loadCount > 0)
        {
            --m_loadCount;
            return;
        }

        if (!m_isPartReady && m_part != null && PEModelLibrary.Instance.IsPartLoaded(m_part))
        {
            m_part.Instantiate();
            StudioPartConverter.ConvertStudioPart(m_part);
            PrepareAtlasAndWizardItem();
            m_isPartReady = true;
        }

        if (m_isPartReady)
        {
            if (m_cameraInfo == null || m_cameraInfo.isChanged)
            {
                RenderModel(m_part.Model);
            }
        }

        ApplyRenderTextureToTexture();
	}
}
