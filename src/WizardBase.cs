/*
 * Shared base for texture wizard windows: renders a part model into an off-screen texture shown as
 * the preview, lets the user orbit and zoom it, and keeps the list of texture items the user
 * fills. BaseInit sizes the render target to the preview widget, opens a loading progress box,
 * blocks undo and subscribes to static UICamera events, all of which BaseOnDestroy undoes except
 * the progress box. Subclasses call RenderModel when the camera changes and
 * ApplyRenderTextureToTexture every frame; the first copy after a render completes the progress
 * box.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WizardBase : MonoBehaviour
{
    protected delegate void PartDelegate(PEPart part);

    private UITexture m_preview;
    private RenderTexture m_previewRenderTexture;
    private Texture2D m_previewTexture;
    protected CameraControlInfo m_cameraInfo;
    /// <summary>
    /// False from RenderModel until the next copy into the preview texture succeeds.
    /// </summary>
    private bool m_isRendered = true;

	protected List<WizardMinifig_Item> m_itemList = new List<WizardMinifig_Item>();

    /// <summary>
    /// Subclass Update calls return early while this is positive, so their first Update after
    /// BaseInit does nothing.
    /// </summary>
    protected int m_loadCount = 1;

    protected const string UpdateStudioMessage = "There are no part resources. Please update Studio and restart Part Designer.";
    protected const string UpdateStudioTitle = "No Resources";

    protected virtual void BaseInit()
    {
        m_preview = transform.Find("Body").Find("Preview").Find("Texture").GetComponent<UITexture>();
        UIWidget texWidget = m_preview.transform.GetComponent<UIWidget>();
        m_previewRenderTexture = RenderTextureGenerator.generateRenderTexture(texWidget.width, texWidget.height);
        m_previewTexture = new Texture2D(texWidget.width, texWidget.height);

	    // Block the undo and redo buttons.
	    ProgressBox.Instance(false, true);
	    ProgressBox.current.Text = "Loading parts";
	    ProgressBox.current.setProgressInfo(0, 1);

	    m_loadCount = 1;

	    UndoRedoManager.Instance.IsBlocked = true;

		// Static events keep these handlers alive, so BaseOnDestroy must remove them or a
		// destroyed window would keep receiving input.
		UICamera.onMouseMove += OnMouseMove;
		UICamera.onKey += OnKey;
    }

    protected void BaseOnDestroy()
    {
	    UndoRedoManager.Instance.IsBlocked = false;
	    UICamera.onMouseMove -= OnMouseMove;
	    UICamera.onKey -= OnKey;
	    ToolManager.Instance.SubMode = ToolSubModeT.Select;
    }

    protected virtual void Close()
    {
        Destroy(gameObject);
    }

    protected virtual void SubButtonClicked()
    {
        Close();
    }

    protected virtual void MainButtonClicked()
    {
        Close();
    }

    protected virtual void BaseInitEventListener()
    {
        transform.Find("Background").GetComponent<UIEventListener>().onClick += OnCickEmptySpace;

        // Title and Bottom are optional in the prefab, so their buttons are wired only when
        // present.
        if (transform.Find("Title") != null)
        {
            EventDelegate.Add(transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, Close);
        }

        if (transform.Find("Bottom") != null)
        {
            EventDelegate.Add(transform.Find("Bottom").Find("Sub").GetComponent<UIButton>().onClick, SubButtonClicked);
            EventDelegate.Add(transform.Find("Bottom").Find("Main").GetComponent<UIButton>().onClick, MainButtonClicked);
        }

        m_preview.transform.GetComponent<UIEventListener>().onScroll += OnScrollPreview;
    }

    protected void RenderModel(PEModel model)
    {
        m_isRendered = false;
        // The returned camera info is kept and passed back on the next call.
        m_cameraInfo = RenderTextureWorld.current.RenderToRenderTexture(model, m_cameraInfo, m_previewRenderTexture);
    }

    protected void ApplyRenderTextureToTexture()
    {
        // Copies at most once per render and only after the render texture exists; ReadPixels
        // reads from the active render texture, so this one is made active and the previous one
        // restored afterwards.
        if (!m_isRendered && m_previewRenderTexture.IsCreated())
        {
            m_isRendered = true;
            RenderTexture saveRT = RenderTexture.active;
            RenderTexture.active = m_previewRenderTexture;
            m_previewTexture.ReadPixels(new Rect(0, 0, m_previewRenderTexture.width, m_previewRenderTexture.height), 0, 0);
            m_previewTexture.Apply();
            RenderTexture.active = saveRT;
            m_preview.mainTexture = m_previewTexture;

            if (ProgressBox.current != null)
            {
                ProgressBox.current.Complete();
            }
        }
    }

    void OnScrollPreview(GameObject go, float delta)
    {
        if (m_cameraInfo != null)
        {
            m_cameraInfo.OnScroll(delta);
        }
    }

	void OnKey(GameObject obj, KeyCode code)
	{
		// Only Delete or Backspace clear a texture, and only on items in modify state.
		if (code != KeyCode.Delete && code != KeyCode.Backspace)
		{
			return;
		}

		foreach (WizardMinifig_Item item in m_itemList)
		{
			if (item.Texture != null && item.IsModifyState)
			{
				item.Texture = null;
				MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Normal);
			}
		}
	}

	void OnMouseMove(Vector2 delta)
	{
		// Orbiting needs the right button alone; holding left or middle as well cancels it.
		if (Input.GetMouseButton(0))
		{
			return;
		}

		if (Input.GetMouseButton(2))
		{
			return;
		}

		if (!Input.GetMouseButton(1))
		{
			return;
		}

		Collider lastCollider = UICamera.lastHit.collider;
		// The camera moves only while the preview itself was the last hit and is pressed.
		if (lastCollider.gameObject == m_preview.gameObject)
		{
			if (UICamera.IsPressed(lastCollider.gameObject))
			{
				if (m_cameraInfo != null)
				{
					m_cameraInfo.OnMouseMove(delta);
				}
			}
		}
	}


    protected PETextureAtlas AddAtlas(PEPart part, Vector2 size)
    {
        // A blank texture of the given size becomes the part's atlas, which is then read back from
        // the model.
        PETextureAtlas.AddTextureForUVMappedModel(PETexture.CreateWithTexture(PETexture.CreateTexture((int)size.x, (int)size.y)), part);

        return part.Model.Atlas;
    }

    protected UpdateCancelWindow InstantiateWarningWindow()
    {
        UpdateCancelWindow window = UpdateCancelWindow.Instantiate("There is no customized part. Do you still want to proceed?", "No custom part");
        window.CancelText = "No";
        window.UpdateNowText = "Yes";

        return window;
    }

    #region item

    /// <summary>
    /// The longer side takes the matching maximum and both sides are rounded to even numbers. For a
    /// 512x256 texture and max 200x150: ratio 2, width 200, height round(50)*2 = 100. For 200x500:
    /// ratio 0.4, height 150, width round(30)*2 = 60. A square texture takes the else branch.
    /// </summary>
    protected void GetItemSizeFromTextureSize(Vector2 size, Vector2 maxItemSize, out int width, out int height)
    {
        float ratio = size.x / size.y;

        width = 1;
        height = 1;

        if (ratio > 1f)
        {
            width = Mathf.RoundToInt(0.5f * maxItemSize.x) * 2;
            height = Mathf.RoundToInt(0.5f * width / ratio) * 2;
        }
        else
        {
            height = Mathf.RoundToInt(0.5f * maxItemSize.y) * 2;
            width = Mathf.RoundToInt(0.5f * height * ratio) * 2;
        }
    }

    protected void UpdateTexture(PETextureAtlas atlas, Texture2D texture, Vector4 uvMinMax, Vector4 drawingRange, Vector4 clearRange)
    {
        // The clear range is erased first so a removed or moved image leaves nothing behind; a
        // null texture only erases. Flagging the camera makes the owner re-render, so m_cameraInfo
        // must already exist.
        atlas.GetFirstInfo().Erase(clearRange);

        if (texture != null)
        {
            atlas.GetFirstInfo().DrawTextureOverTexture(texture, uvMinMax, drawingRange);
        }

        atlas.RearrangeAtlas();
        m_cameraInfo.isChanged = true;
    }

    void RemoveAtlasFromPart(PEPart part)
    {
        PEPart targetPart = part;

        // When the part itself is not UV mapped, the first UV-mapped child is cleared instead;
        // with none, the part itself is used.
        if (!part.Model.IsUVMapped)
        {
            // For multi-part.
            foreach (PEPart child in part.Model.ChildList)
            {
                if (child.Model.IsUVMapped)
                {
                    targetPart = child;
                    break;
                }
            }
        }

        if (targetPart.Model.Atlas != null)
        {
            targetPart.Model.Atlas = null;
        }
    }

    /// <summary>
    /// Coroutine: with no original file name the atlas is stripped and the same part is passed back
    /// at once; otherwise a new part holding only that name is polled each frame until the library
    /// has it loaded.
    /// </summary>
    protected IEnumerator CreateOrigPart(PEPart part, PartDelegate onFinish)
    {
        string fileName = UVMapManager.Instance.GetOrigFileName(part);
        if (string.IsNullOrEmpty(fileName))
        {
            // May add texture at runtime. Need to remove texture.
            RemoveAtlasFromPart(part);

            if (onFinish != null)
            {
                onFinish.Invoke(part);
            }

            yield break;
        }

        PEPart newPart = new PEPart();
        newPart.FileName = fileName;
        while (!PEModelLibrary.Instance.IsPartLoaded(newPart))
        {
            yield return null;
        }

        if (onFinish != null)
        {
            onFinish.Invoke(newPart);
        }
    }
    #endregion


	#region Click other item

	protected void OnCickEmptySpace(GameObject go)
	{
		foreach (WizardMinifig_Item item in m_itemList)
		{
			if (item.Texture != null)
			{
				item.IsModifyState = false;
			}
		}
	}

	protected bool ModifyingItemExists()
	{
		foreach (WizardMinifig_Item item in m_itemList)
		{
			if (item.Texture != null && item.IsModifyState)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns true when some textured item was in modify state and has now left it.
	/// </summary>
	protected bool OnClickOtherItem()
	{
		if (ModifyingItemExists())
		{
			OnCickEmptySpace(gameObject);
			return true;
		}

		return false;
	}

	#endregion
}
