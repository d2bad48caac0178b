/*
 * Runs a modal window that previews an outlined version of a part and, on confirm, swaps it into
 * the part editor. Instantiate builds the window from a prefab, stores the input part and a
 * working copy, blocks undo/redo and switches the tool to shape selection. Moving the sensitivity
 * slider maps the slider value to an outliner sensitivity, generates a result or reuses a cached
 * one, and flags the camera as changed. Update then re-renders the part into a render texture and
 * copies it into the preview texture. Scrolling and right-dragging on the preview adjust the
 * camera, and OnDestroy lifts the undo block and the overlay shadow.
 */
using System.Collections.Generic;
using Ionic.Zlib;
using UnityEngine;

public class GenerateOutlinesWindow : MonoBehaviour {
    private const float ConvertPowerFactor = 4f;

    private PEPart m_inputPart;
    /// <summary>
    /// Result shown in the preview and handed to ReplacePart on confirm; it starts as a copy of the
    /// input part.
    /// </summary>
    private PEPart m_currentPart;
    /// <summary>
    /// Keyed by the exact float slider value; a repeated value returns the same part object, which
    /// the reference comparison in OnHandlePreview relies on.
    /// </summary>
    private Dictionary<float, PEPart> m_scrollValueToOutputDic = new Dictionary<float, PEPart>(); // Cache previously generated parts

    private UITexture m_preview;
    private RenderTexture m_renderTexture;
    private Texture2D m_texture;

    private UIScrollBar m_sensitivityScroll;

    private CameraControlInfo m_cameraInfo;

    /// <summary>
    /// The window is parented under the overlay panel, and its title bar can be dragged only within
    /// the root panel.
    /// </summary>
    public static GenerateOutlinesWindow Instantiate(PEPart part) {
        var go = (GameObject)Instantiate(Resources.Load("Prefabs/Windows/GenerateOutlinesWindow"));

        go.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        go.transform.localScale = Vector3.one;
        go.transform.localPosition = new Vector3(0, 0, 0);

        var dragObject = go.transform.Find("Title").GetComponent<UIDragObject>();
        dragObject.restrictWithinPanel = true;
        dragObject.contentRect = go.GetComponent<UIWidget>();
        dragObject.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        PanelForOverlay.ShowShadow();

        var script = go.GetComponent<GenerateOutlinesWindow>();
        script.m_inputPart = part;
        script.m_currentPart = part.Copy(null);

        // Undo/redo stays blocked while the window exists; OnDestroy releases it, so every way of
        // closing restores it.
        UndoRedoManager.Instance.IsBlocked = true;
        ToolManager.Instance.Mode = ToolModeT.Shape;
        ToolManager.Instance.SubMode = ToolSubModeT.Select;

        return script;
    }

    /// <summary>
    /// With no input part there is nothing to replace, so the window just closes; otherwise the
    /// input part is replaced by the current result first.
    /// </summary>
    public void OnHandleOkay() {
        if (m_inputPart == null) {
            Destroy(gameObject);
            return;
        }

        BLPartEditor.Instance.ReplacePart(m_inputPart, m_currentPart, true, false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Generates with the outliner only on a cache miss; PEOutliner.Sensitivity is a static
    /// setting, so it is set right before GenerateOutlines reads it.
    /// </summary>
    public void OnHandlePreview() {
        PEPart output;

        // Note: Should works, but the dictionary stores more and more parts as Sensitivty changes
        if (!m_scrollValueToOutputDic.TryGetValue(m_sensitivityScroll.value, out output)) {
            // Get the Outliner
            PEOutliner.Sensitivity = ScrollValueToSensitivity(m_sensitivityScroll.value);
            output = PEOutliner.GenerateOutlines(m_inputPart);

            m_scrollValueToOutputDic.Add(m_sensitivityScroll.value, output);
        }
        // Don't do anything if they are equals
        if (output == m_currentPart) {
            return;
        }
        m_currentPart = output;

        // Setting isChanged makes the next Update re-render the new part with the current camera.
        m_cameraInfo.isChanged = true;
    }

    /// <summary>
    /// The close and cancel buttons both end here, so the current result is dropped and the input
    /// part is not replaced.
    /// </summary>
    private void Close() {
        Destroy(gameObject);
    }

    // Use this for initialization
    private void Start() {
        GetComponents();

        // Set Slider's value to default Sensitivity before listening to it, as the preview
        // handler needs the camera info assigned below.
        m_sensitivityScroll.value = SensitivityToScrollValue(PEOutliner.Sensitivity);
        InitEventListener();

        // UITexturePreview
        UIWidget texture_widget = m_preview.transform.GetComponent<UIWidget>();
        // The render texture is sized to the preview widget so the pixel copy in Update fills the
        // texture one to one.
        m_renderTexture = RenderTextureGenerator.generateRenderTexture(texture_widget.width, texture_widget.height, 8);
        // This first render creates m_cameraInfo; OnHandlePreview and Update dereference it, so it
        // has to exist before either runs.
        m_cameraInfo = RenderTextureWorld.current.RenderToRenderTexture(m_currentPart.Model, null, m_renderTexture); // Render with no referenece Camera
        m_texture = new Texture2D(texture_widget.width, texture_widget.height);


        // Called directly because the slider value was set before the listener was added, so no
        // outline would be generated until the slider moved.
        OnHandlePreview();
    }

    private void OnDestroy() {
        PanelForOverlay.HideShadow();

        UndoRedoManager.Instance.IsBlocked = false;

        // UICamera.onMouseMove is a static event; without removing the handler it would keep
        // calling into this destroyed window.
        UICamera.onMouseMove -= OnMouseMove;
    }

    private void GetComponents() {
        m_sensitivityScroll = transform.Find("Body").Find("Slider").GetComponent<UIScrollBar>();

        m_preview = transform.Find("Body").Find("Preview").Find("Texture").GetComponent<UITexture>();
    }

    /// <summary>
    /// Example: 0.0625 gives 0.0625^(1/4) = 0.5. A value of exactly 1 is first lowered to 0.97,
    /// giving about 0.9924, so the slider's end never yields sensitivity 1. With min 0 and max 1
    /// the scale and offset leave the root unchanged.
    /// </summary>
    private float ScrollValueToSensitivity(float value) {
        // Sensitivity is the fourth root of value
        if (value == 1f) {
            value -= 0.03f;
        }

        float minSensitivity = 0f;
        float maxSensitivity = 1f;

        float multiFactor = maxSensitivity - minSensitivity;
        float addFactor = minSensitivity;

        return Mathf.Pow(value, 1f / ConvertPowerFactor) * multiFactor + addFactor;
    }

    /// <summary>
    /// Inverse of ScrollValueToSensitivity apart from its clamp at 1: sensitivity 0.5 gives 0.5^4 =
    /// 0.0625.
    /// </summary>
    private float SensitivityToScrollValue(float sensitivity) {
        // Value is the fourth power of sensitivity
        float minSensitivity = 0f;
        float maxSensitivity = 1f;

        float multiFactor = maxSensitivity - minSensitivity;
        float addFactor = minSensitivity;

        return Mathf.Pow((sensitivity - addFactor) / multiFactor, ConvertPowerFactor);
    }

    private void InitEventListener() {
        EventDelegate.Add(transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, Close);
        EventDelegate.Add(transform.Find("Bottom").Find("Cancel").GetComponent<UIButton>().onClick, Close);
        EventDelegate.Add(transform.Find("Bottom").Find("Confirm").GetComponent<UIButton>().onClick, OnHandleOkay);

        EventDelegate.Add(m_sensitivityScroll.onChange, OnHandlePreview);

        m_preview.transform.GetComponent<UIEventListener>().onScroll += OnScrollPreview; // Scroll to zoom in and out preview
        UICamera.onMouseMove += OnMouseMove; // Move mouse with right button to rotate camera
    }

    private void Update() {
        // Only need to render if camera changed
        if (m_cameraInfo.isChanged) {
            // Clearing the flag forces the pixel copy below after the new render.
            m_isRendered = false;

            RenderTextureWorld.current.RenderToRenderTexture(m_currentPart.Model, m_cameraInfo, m_renderTexture);
        }

        // Nothing changed. Don't need to re-render
        if (m_isRendered) {
            return;
        }

        // If the render texture is not created yet, m_isRendered stays false and the copy is
        // retried on the next frame.
        if (m_renderTexture.IsCreated()) {
            m_isRendered = true;
            // ReadPixels reads from the active render texture, so this one is made active for the
            // read and the previous one is restored afterwards.
            var currentRenderTexture = RenderTexture.active;
            RenderTexture.active = m_renderTexture;
            m_texture.ReadPixels(new Rect(0, 0, m_renderTexture.width, m_renderTexture.height), 0, 0);
            // Apply uploads the read pixels so the preview widget shows them.
            m_texture.Apply();
            RenderTexture.active = currentRenderTexture;

            m_preview.mainTexture = m_texture;
        }
    }

    #region UITexturePreview

    /// <summary>
    /// True once the latest render has been copied into m_texture; Update skips the copy while it
    /// holds.
    /// </summary>
    private bool m_isRendered;

    // Handle Render by Using Render Texture
    private void OnScrollPreview(GameObject go, float delta) {
        m_cameraInfo.OnScroll(delta);
    }

    /// <summary>
    /// Rotation happens only while the right button is held without the left or middle one.
    /// </summary>
    private void OnMouseMove(Vector2 delta) {
        // Don't need to handle Move Mouse while user is using left mouse button or middle mouse button
        if (Input.GetMouseButton(0)) {
            return;
        }
        if (Input.GetMouseButton(2)) {
            return;
        }

        // Handle move mouse
        if (!Input.GetMouseButton(1)) {
            return;
        }

        // The drag counts only when the last UI hit is the preview and that object is still
        // pressed, so moving over other widgets does not rotate the camera.
        Collider hitCollider = UICamera.lastHit.collider;
        if (hitCollider != null && hitCollider.gameObject == m_preview.gameObject) {
            if (!UICamera.IsPressed(hitCollider.gameObject)) {
                return;
            }

            m_cameraInfo.OnMouseMove(delta);
        }
    }

    #endregion
}
