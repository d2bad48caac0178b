/*
 * Builds and maintains the Unity objects that render a part: a prefab instance whose own renderer
 * shows faces, with children named "edge" and "coloredFace" for edge lines and colored faces.
 * Static factories instantiate the prefab, then a Draw method assigns meshes and materials and
 * creates one child Drawable per child part, so the transform tree mirrors the part's child list.
 * Scene drawables follow part moves through onTransformMatrixChanged and recolour through
 * UpdatePartColorRecursively, which picks materials by punch, tool, selection, connectivity and
 * model-type state. Render-texture drawables instead bake a subtree into combined meshes, split
 * into "_sub" children below MaxNumVertex. Reflection probe renders and throttled recolours are
 * flagged by fields and carried out in Update.
 */
using System.Collections.Generic;
using UnityEngine;
using Lost.CameraControl;

public class Drawable : MonoBehaviour {
    /// <summary>
    /// Vertex budget per combined mesh; CollectCombinedMeshRecursively flushes its buffers into a
    /// new sub-drawable before a face, colored-face or edge buffer would reach it.
    /// </summary>
    public const int MaxNumVertex = 65000;

    /// <summary>
    /// Loaded from Resources by whichever factory runs first, then reused by every later factory
    /// call.
    /// </summary>
    protected static GameObject s_drawablePrefab;
    /// <summary>
    /// Part this object draws, set by the Draw methods and cleared by RemovePartInfo; many methods
    /// return early, or skip a child, when it is null.
    /// </summary>
    protected IBLPart m_part;

    private MeshCollider m_meshCollider;
    private ReflectionProbe m_reflectionProbe;
    private MeshRenderer m_meshRenderer;
    /// <summary>
    /// Raised when the part moves or recolours while the probe is enabled; Update renders once and
    /// clears it, so several changes in one frame cost a single probe render.
    /// </summary>
    private bool m_isNeedRednerProbe;

    /// <summary>
    /// Cached by GetComponents: the face transform is this object itself, while edge and
    /// colored-face are found by child name and stay null if the prefab lacks them.
    /// </summary>
    private Transform m_faceTransform;
    private Transform m_edgeTransform;
    private Transform m_coloredTranform;

    /// <summary>
    /// Fills only fields that are still null, so repeated calls are cheap; Transform.Find looks at
    /// direct children by name.
    /// </summary>
    private void GetComponents() {
        if (m_faceTransform == null)
            m_faceTransform = transform;

        if (m_edgeTransform == null)
            m_edgeTransform = transform.Find("edge");

        if (m_coloredTranform == null)
            m_coloredTranform = transform.Find("coloredFace");
    }

    /// <summary>
    /// Disabling a probe that was never set up is a no-op. Otherwise the probe under the
    /// "ReflectionProbe" child is looked up once, set as the face renderer's anchor and placed at
    /// the mesh bounds' bottom centre, e.g. bounds center (1,2,3) with min y 0 gives (1,0,3).
    /// Enabling switches the renderer to blended probes and renders at once.
    /// </summary>
    private void InitReflectionProbe(bool enable) {
        if (!enable && m_reflectionProbe == null)
            return;

        GetComponents();

        if (m_meshRenderer == null && m_faceTransform != null)
            m_meshRenderer = m_faceTransform.GetComponent<MeshRenderer>();
        if (m_meshRenderer == null)
            return;

        // The lookup and placement happen only on the first successful call; later calls just
        // toggle the cached probe.
        if (m_reflectionProbe == null) {
            if (transform.Find("ReflectionProbe") == null)
                return;

            m_reflectionProbe = transform.Find("ReflectionProbe").GetComponent<ReflectionProbe>();

            Mesh mesh = m_part.IModel.Mesh;
            if (mesh != null) {
                m_meshRenderer.probeAnchor = m_reflectionProbe.transform;
                m_reflectionProbe.transform.position = new Vector3(mesh.bounds.center.x, mesh.bounds.min.y, mesh.bounds.center.z);
            }
        }

        m_reflectionProbe.gameObject.SetActive(enable);
        m_reflectionProbe.enabled = enable;

        if (m_reflectionProbe.enabled) {
            m_meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            m_reflectionProbe.RenderProbe();
        }
    }

    /// <summary>
    /// Null when no part is set or the part is an LDrawPart or another non-PEPart type.
    /// </summary>
    public PEPart Part {
        get {
            if (m_part is PEPart)
                return m_part as PEPart;
            else
                return null;
        }
    }

    /// <summary>
    /// m_createdFrame is -1 from Start until the first Update that has a part stamps the frame;
    /// this reads false in that state and during the stamped frame itself, and true from the next
    /// frame on.
    /// </summary>
    public bool IsOnTheRightPosition {
        get { return (m_createdFrame != Time.frameCount && m_createdFrame != -1); }
    }

    public MeshCollider MeshCollider {
        get { return m_meshCollider; }
    }
    /// <summary>
    /// Render-texture factory: a PEPart goes through DrawForRenderTexture and an LDrawPart through
    /// DrawLDrawForRenderTexture; null gives a bare object named "noname", and any other part type
    /// is named but not drawn.
    /// </summary>
    public static Drawable CreateDrawableForRenderTexture(Transform parentTransform, IBLPart iPart) {
        if (s_drawablePrefab == null) {
            s_drawablePrefab = Resources.Load("Prefabs/GameWorld/Drawable") as GameObject;
        }

        GameObject go = Instantiate(s_drawablePrefab, parentTransform);
        if (iPart != null)
            go.transform.name = iPart.FileName + "_" + iPart.ColorCode.ToString();
        else
            go.transform.name = "noname";
        go.layer = BLPartEditor.LayerDefault;

        Drawable drawable = go.transform.GetComponent<Drawable>();
        PEPart pePart = iPart as PEPart;
        LDrawPart ldrawPart = iPart as LDrawPart;
        if (pePart is PEPart) {
            drawable.DrawForRenderTexture(pePart as PEPart);
        } else if (ldrawPart is LDrawPart) {
            drawable.DrawLDrawForRenderTexture(ldrawPart);
        }
        // Transform and colour are applied only after a Draw method has stored m_part, because
        // both read it.
        if (pePart is PEPart || ldrawPart is LDrawPart) {
            drawable.OnUpdatePartTransform();
            drawable.UpdateEnableState(ToolManager.Instance.ShowConnectivity);
        }
        return drawable;
    }

    /// <summary>
    /// Scene factory: game-world parts with connectivity models get a DrawableConnectivity; all
    /// others get a prefab instance, drawn by the texture render-texture path when forRenderTexture
    /// is set and by Draw otherwise.
    /// </summary>
    public static Drawable CreateDrawable(Transform parentTransform, PEPart part, int parentLayer, bool addToGameWorld, bool isInverted = false, bool forRenderTexture = false) {
        if (s_drawablePrefab == null) {
            s_drawablePrefab = Resources.Load("Prefabs/GameWorld/Drawable") as GameObject;
        }

        // A negative layer means the body layer, e.g. -1 becomes LayerBody.
        parentLayer = parentLayer < 0 ? BLPartEditor.LayerBody : parentLayer;

        // This branch subscribes the transform listener itself, since Draw is never called for a
        // DrawableConnectivity here.
        if (addToGameWorld && part != null && part.Model.IsConnectivity) {
            var model = part.Model as PEModelConnectivity;
            var drawable = DrawableConnectivity.Create(part);
            part.Drawable = drawable;
            part.onTransformMatrixChanged += drawable.OnUpdatePartTransform;
            drawable.transform.name = part.FileName + "_" + model.Connectivity.ConnType.ToString();
            drawable.transform.SetParent(parentTransform);
            drawable.OnUpdatePartTransform();
            drawable.UpdateEnableState(ToolManager.Instance.ShowConnectivity);
            return drawable;
        } else {
            GameObject go = Instantiate(s_drawablePrefab);
            if (part != null)
                go.transform.name = part.FileName + "_" + part.ColorCode.ToString();
            else
                go.transform.name = "noname";
            go.transform.SetParent(parentTransform);

            go.layer = parentLayer;
            // Attachable parts placed on the body layer drop to the default layer, the same rule
            // SetIgnoreRayCast and ChangeLayersRecursively apply.
            if (parentLayer == BLPartEditor.LayerBody) {
                if (part != null && part.Model.IsAttachable) {
                    go.layer = BLPartEditor.LayerDefault;
                }
            }

            Drawable drawable = go.transform.GetComponent<Drawable>();

            if (part != null) {
                if (forRenderTexture) {
                    drawable.DrawTextureModelForRenderTexture(part, false, isInverted);
                    drawable.OnUpdatePartTransform();
                } else {
                    drawable.Draw(part, addToGameWorld, isInverted);
                    drawable.OnUpdatePartTransform();
                    // Connectivity shading is requested only for drawables added to the game
                    // world.
                    drawable.UpdateEnableState(ToolManager.Instance.ShowConnectivity && addToGameWorld);
                }
            }

            return drawable;
        }
    }

    /// <summary>
    /// Copies the part's local position, rotation and scale; game-world drawables get this call on
    /// every onTransformMatrixChanged. The probe re-render is deferred to Update.
    /// </summary>
    public void OnUpdatePartTransform() {
        transform.localPosition = m_part.Position;
        transform.localRotation = m_part.Rotation;
        transform.localScale = m_part.Scale;

        if (m_reflectionProbe != null && m_reflectionProbe.enabled) {
            m_isNeedRednerProbe = true;
        }
    }

    /// <summary>
    /// Recolours this subtree from the part's adjusted colour code; the defaults mean normal
    /// shading with no model-type filter.
    /// </summary>
    public void UpdateEnableState(bool showConnectivity = false, PEModel.ModelTypeT modelType = PEModel.ModelTypeT.Unknown) {
        UpdatePartColorRecursively(m_part.AdjustedColorCode, showConnectivity, modelType);

        if (m_reflectionProbe != null && m_reflectionProbe.enabled) {
            m_isNeedRednerProbe = true;
        }
    }

    /// <summary>
    /// Forces one face and edge material onto this drawable and every descendant drawable with a
    /// part; non-PEPart and punch parts are left alone, the probe is switched off, and colored-face
    /// materials are not touched.
    /// </summary>
    private void SetMaterial(Material faceMaterial, Material edgeMaterial) {
        PEPart part = m_part as PEPart;

        if (part == null || part.IsPunch)
            return;

        InitReflectionProbe(false);

        if (m_faceTransform != null) {
            var meshRenderer = m_faceTransform.GetComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = faceMaterial;
        }
        if (m_edgeTransform != null) {
            var meshRenderer = m_edgeTransform.GetComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = edgeMaterial;
        }

        // A child without a Drawable or part is skipped together with its whole subtree.
        foreach (Transform trans in transform) {

            Drawable drawable = trans.GetComponent<Drawable>();

            if (drawable == null || drawable.m_part == null)
                continue;

            drawable.SetMaterial(faceMaterial, edgeMaterial);
        }
    }

    /// <summary>
    /// Picks three materials in priority order: punch parts get punch materials, connectivity mode
    /// gets the shape material with black edges, parts filtered out by enableType get the disabled
    /// look, and the rest get atlas materials for textured or atlas-owning models or a colour
    /// material otherwise. It also turns the reflection probe on or off as a side effect.
    /// </summary>
    private void GetMaterial(PEPart part, int newColorCode, bool showConnectivity, bool enableType,
        out Material materialForFace, out Material materialForColorFace, out Material materialForEdge) {

        bool aIsPunch = part.IsPunch;
        materialForColorFace = null;

        if (aIsPunch) {
            materialForFace = MaterialForDrawable.Punch;
            materialForColorFace = MaterialForDrawable.Punch;
            materialForEdge = MaterialForDrawable.PunchEdge;
        } else if (!showConnectivity) {
            if (enableType) {
                if (part.Model is PEModelTexture
                    || part.Model.Atlas != null || part.Model.AncestorAtlas != null) {
                    // The model's own atlas takes precedence over an ancestor's.
                    var atlas = part.Model.Atlas;
                    if (atlas == null)
                        atlas = part.Model.AncestorAtlas;

                    // Texture models are always drawn with colour code 47 and the atlas material's
                    // _Alpha set to 0.5, whatever colour was requested.
                    if (part.Model is PEModelTexture) {
                        newColorCode = 47;
                        atlas.Material.SetFloat("_Alpha", 0.5f);
                    }

                    atlas.SetMaterial(newColorCode);
                    materialForFace = atlas.Material;
                    materialForColorFace = MaterialForDrawable.ColorFace;
                    materialForEdge = MaterialForDrawable.GetMaterialForEdge(newColorCode);
                } else {
                    materialForFace = MaterialForDrawable.GetMaterial(newColorCode);
                    // The probe follows the chosen colour, so changing colour can start or stop
                    // probe rendering.
                    InitReflectionProbe(MaterialForDrawable.IsReflectionProbeNeeded(newColorCode));
                    materialForColorFace = MaterialForDrawable.ColorFace;
                    materialForEdge = MaterialForDrawable.GetMaterialForEdge(newColorCode);
                }
            } else {
                materialForFace = MaterialForDrawable.DisableSelection;
                materialForColorFace = MaterialForDrawable.DisableSelection;
                InitReflectionProbe(false);
                materialForEdge = MaterialForDrawable.EdgeForBlack;
            }
        } else {
            materialForFace = MaterialForDrawable.ShapeInConnMode;
            materialForColorFace = MaterialForDrawable.ShapeInConnMode;
            InitReflectionProbe(false);
            materialForEdge = MaterialForDrawable.EdgeForBlack;
        }
    }

    /// <summary>
    /// Raised by UpdatePartColor and consumed by Update, which applies it at most once every 11
    /// frames.
    /// </summary>
    private bool m_isNeedUpdatePartColorByState = false;
    /// <summary>
    /// Frame of the last deferred recolour; Start sets it to -1.
    /// </summary>
    private int m_lastUpdateColorFrame = 0;
    private int m_createdFrame = 0;
    /// <summary>
    /// Last arguments passed to UpdatePartColorRecursively, replayed by Update for deferred
    /// recolours and passed down to children.
    /// </summary>
    private bool m_showConnectivity = false;
    private PEModel.ModelTypeT m_showModelType = PEModel.ModelTypeT.Unknown;

    /// <summary>
    /// Recolours this drawable, then each child drawable. Tool parts get tool materials and return
    /// without descending; in basic selection mode an unselected part with a selected sibling keeps
    /// the sibling highlight but children are still visited. Every path returns true.
    /// </summary>
    protected virtual bool UpdatePartColorRecursively(int newColorCode,
        bool showConnectivity, PEModel.ModelTypeT modelType) {

        m_showConnectivity = showConnectivity;
        m_showModelType = modelType;

        PEPart part = m_part as PEPart;

        if (part == null)
            return true;

        bool isLoaded = true;

        if (!showConnectivity) {
            if (part.IsForTool) {
                SetMaterial(MaterialForDrawable.DisableSelection, MaterialForDrawable.ToolEdge);

                return true;
            } else if (ToolManager.Instance.IsBasicSelectionMode && SelectionManager.Instance.IsNotSelectedWithSelectedSibling(part)) {
                SetMaterial(MaterialForDrawable.SiblingOfSelected, MaterialForDrawable.EdgeForBlack);
                // Clearing isLoaded skips GetMaterial below so the sibling highlight set just
                // above is not overwritten.
                isLoaded = false;
            }
        }

        // True with no type filter or when the model's type matches; when false, GetMaterial gives
        // this part the disabled-selection look.
        bool doPass = modelType == PEModel.ModelTypeT.Unknown || modelType == part.Model.ModelType;

        // Set color
        if (isLoaded) {
            if (m_meshCollider != null)
                m_meshCollider.enabled = true;

            GetMaterial(part, newColorCode, showConnectivity, doPass,
                out Material faceMaterial, out Material colorFaceMaterial, out Material edgeMaterial);

            if (m_faceTransform != null) {
                var meshRenderer = m_faceTransform.GetComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = faceMaterial;
            }
            if (m_coloredTranform != null) {
                var meshRenderer = m_coloredTranform.GetComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = colorFaceMaterial;
            }
            if (m_edgeTransform != null) {
                var meshRenderer = m_edgeTransform.GetComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = edgeMaterial;
            }
        }

        int colorCode = newColorCode;

        // Set color recursively
        foreach (Transform trans in transform) {
            Drawable drawable = trans.GetComponent<Drawable>();
            if (drawable == null || drawable.m_part == null)
                continue;

            // A child whose own colour code is 16 inherits this call's colour; any other keeps its
            // own, e.g. called with 4, a child coded 16 gets 4 and a child coded 1 keeps 1.
            if (drawable.m_part.ColorCode == 16) {
                colorCode = newColorCode;
            } else {
                colorCode = drawable.m_part.ColorCode;
            }

            // Once a part matches the filter its descendants are recoloured unfiltered; otherwise
            // the filter keeps going down, so a matching descendant of a non-matching part still
            // shows normally.
            if (doPass) {
                drawable.UpdatePartColorRecursively(colorCode, m_showConnectivity, PEModel.ModelTypeT.Unknown);
            } else {
                drawable.UpdatePartColorRecursively(colorCode, m_showConnectivity, modelType);
            }


        }

        return true;
    }

    /// <summary>
    /// Brings the child drawables in line with the model's current child list: existing ones are
    /// reused and refreshed recursively, ones for parts no longer listed are destroyed and missing
    /// ones created. It then swaps in meshes for the effective inversion.
    /// </summary>
    public virtual void UpdatePartMesh(bool isInverted = false) {
        PEPart part = m_part as PEPart;

        if (part == null)
            return;

        part.Drawable = this;

        transform.name = part.FileName + "_" + part.ColorCode.ToString();

        // Inversion flips at each inverted part, so two inverted ancestors cancel out.
        if (part.IsInverted)
            isInverted = !isInverted;

        // Keys are the model's children; a value stays null until a matching existing child
        // drawable is found, marking which children still need creating.
        Dictionary<IBLPart, Drawable> aLoadedPartDic = new Dictionary<IBLPart, Drawable>();

        foreach (PEPart childPart in part.Model.ChildList) {
            aLoadedPartDic.Add(childPart, null);
        }

        List<Drawable> aRemained = new List<Drawable>();

        foreach (Transform trans in transform) {
            Drawable drawable = trans.GetComponent<Drawable>();
            if (drawable != null && drawable.m_part != null) {
                if (aLoadedPartDic.ContainsKey(drawable.m_part)) {
                    drawable.UpdatePartMesh(isInverted);
                    aLoadedPartDic[drawable.m_part] = drawable;
                } else {
                    aRemained.Add(drawable);
                }
            }
        }

        // Destroying only after enumeration keeps the loop over the transform's children intact.
        foreach (Drawable drawable in aRemained) {
            DestroyImmediate(drawable.gameObject);
        }

        // Creates new Drawable objects
        foreach (KeyValuePair<IBLPart, Drawable> kv in aLoadedPartDic) {
            PEPart partLoaded = kv.Key as PEPart;

            if (kv.Value == null) {
                // New children join the game world on this object's layer and inherit the
                // effective inversion.
                CreateDrawable(transform, partLoaded, gameObject.layer, true, isInverted, false);
            }
        }

        OnUpdatePartTransform();

        // A model with no mesh clears all three filters so old geometry does not linger.
        if (!part.Model.HasMesh) {
            m_faceTransform.GetComponent<MeshFilter>().sharedMesh = null;
            m_coloredTranform.GetComponent<MeshFilter>().sharedMesh = null;
            m_edgeTransform.GetComponent<MeshFilter>().sharedMesh = null;
            return;
        }

        Mesh aMeshFace = part.Model.MeshFace;
        Mesh aMeshColor = part.Model.MeshColor;
        if (isInverted) {
            aMeshFace = part.Model.MeshBackFace;
            aMeshColor = part.Model.MeshColorBack;
        }

        // Face and colored-face filters change only when the new mesh is non-null; otherwise the
        // previous mesh stays.
        if (aMeshFace != null)
            m_faceTransform.GetComponent<MeshFilter>().sharedMesh = aMeshFace;
        if (aMeshColor != null)
            m_coloredTranform.GetComponent<MeshFilter>().sharedMesh = aMeshColor;

        if (part.Model.MeshCombinedFace != null) {
            m_meshCollider.sharedMesh = part.Model.MeshCombinedFace;
        }

        if (part.Model.MeshEdge != null) {
            m_edgeTransform.GetComponent<MeshFilter>().sharedMesh = part.Model.MeshEdge;
        }
    }

    /// <summary>
    /// Only raises a flag; Update performs the recolour, so repeated requests within the throttle
    /// window cost one pass.
    /// </summary>
    public void UpdatePartColor() {
        m_isNeedUpdatePartColorByState = true;
    }

    public bool GetIgnoreRayCast() {
        return (gameObject.layer == BLPartEditor.LayerIgnoreRay);
    }

    /// <summary>
    /// true or a punch part puts this object on the ignore-raycast layer; otherwise attachable
    /// models go to the default layer and others to the body layer. Children follow through
    /// ChangeLayersRecursively unless recursively is false.
    /// </summary>
    public void SetIgnoreRayCast(bool value, bool recursively = true) {
        int aLayerMask;

        PEPart part = m_part as PEPart;

        bool isPunch = false;
        if (part != null)
            isPunch = part.IsPunch;

        if (value || isPunch) {
            aLayerMask = BLPartEditor.LayerIgnoreRay;
        } else {
            if (part.Model.IsAttachable) {
                aLayerMask = BLPartEditor.LayerDefault;
            } else {
                aLayerMask = BLPartEditor.LayerBody;
            }
        }

        gameObject.layer = aLayerMask;

        if (recursively) {
            foreach (Transform trans in transform) {
                ChangeLayersRecursively(trans, aLayerMask);
            }
        }
    }

    /// <summary>
    /// On the body layer, a child Drawable whose part is attachable switches to the default layer
    /// and hands it to its whole subtree; any other layer is copied unchanged to every descendant,
    /// including edge and colored-face objects.
    /// </summary>
    protected void ChangeLayersRecursively(Transform trans, int layer) {
        if (layer == BLPartEditor.LayerBody) {
            Drawable childDrawable = trans.GetComponent<Drawable>();
            if (childDrawable != null) {
                PEPart childPart = childDrawable.m_part as PEPart;

                if (childPart != null
                    && childPart.Model.IsAttachable) {
                    layer = BLPartEditor.LayerDefault;
                }
            }
        }

        trans.gameObject.layer = layer;

        foreach (Transform childTrans in trans) {
            ChangeLayersRecursively(childTrans, layer);
        }
    }

    /// <summary>
    /// Keeps one drawable per child that has face geometry, so textured and atlas materials can
    /// apply per part. Falls back to the fully combined DrawForRenderTexture when neither the model
    /// has a render texture nor an ancestor has an atlas. A root call also bakes the subtree's
    /// edges into combined geometry.
    /// </summary>
    public void DrawTextureModelForRenderTexture(PEPart part, bool isRoot, bool isInverted) {
        m_part = part;

        part.Drawable = this;

        int colorCode = part.AdjustedColorCode;

        if (part.IsInverted)
            isInverted = !isInverted;

        if (!part.Model.HasTextureForRenderTexture && part.Model.AncestorAtlas == null) {
            DrawForRenderTexture(part, false, isInverted);
            return;
        }

        foreach (PEPart childPart in part.Model.ChildList) {
            if (!childPart.Model.HasFaceMeshIncludingDescendent)
                continue;

            CreateDrawable(transform, childPart, gameObject.layer, false, isInverted, true);
        }

        GetComponents();

        // With both face lists null, collection gathers only edges; faces come from the per-child
        // drawables created above.
        if (isRoot) {
            List<CombineInstance> combinedFaceList = null;
            List<CombineInstance> combinedColorFaceList = null;
            List<Vector3> edgeVertexList = new List<Vector3>();
            List<int> edgeIndexList = new List<int>();
            int faceVertexCount = 0;
            int colorFaceVertexCount = 0;
            CollectCombinedMeshRecursively(colorCode, combinedFaceList, ref faceVertexCount,
                combinedColorFaceList, ref colorFaceVertexCount, edgeVertexList, edgeIndexList, part.Model, Matrix4x4.identity,
                false, false);
            DrawForRenderTexture(colorCode, combinedFaceList, combinedColorFaceList, edgeVertexList, edgeIndexList);
        }

        Mesh meshFace = part.Model.MeshFace;
        if (isInverted) {
            meshFace = part.Model.MeshBackFace;
        }
        Mesh meshColor = part.Model.MeshColor;
        if (isInverted) {
            meshColor = part.Model.MeshColorBack;
        }

        // The part's own face uses the normal, unfiltered material choice without connectivity
        // shading.
        GetMaterial(part, colorCode, false, true, out Material materialForFace,
            out Material materialForColorFace, out Material materialForEdge);

        m_faceTransform.GetComponent<MeshRenderer>().sharedMaterial = materialForFace;
        m_faceTransform.GetComponent<MeshFilter>().sharedMesh = meshFace;

        if (meshColor != null) {
            m_coloredTranform.GetComponent<MeshFilter>().sharedMesh = meshColor;
            m_coloredTranform.GetComponent<MeshRenderer>().sharedMaterial = materialForColorFace;
        }
    }

    /// <summary>
    /// Draws a part in the scene: stores it, registers the transform listener for game-world
    /// drawables, sets colour state, creates a child drawable per model child (recursing), then
    /// assigns meshes, materials and collider.
    /// </summary>
    public void Draw(PEPart part, bool addToGameWorld, bool isInverted = false, bool forRenderTexture = false) {
        m_part = part;

        part.Drawable = this;

        if (addToGameWorld) {
            part.onTransformMatrixChanged += OnUpdatePartTransform;
        }

        // The cached child transforms may still be null here, which is why materials are assigned
        // again below after GetComponents.
        UpdateEnableState(ToolManager.Instance.ShowConnectivity);

        int colorCode = part.AdjustedColorCode;

        if (part.IsInverted)
            isInverted = !isInverted;

        foreach (PEPart childPart in part.Model.ChildList) {
            CreateDrawable(transform, childPart, gameObject.layer, addToGameWorld, isInverted, forRenderTexture);
        }

        GetComponents();

        // Models without their own mesh act as grouping nodes, and no collider is set for them.
        if (!part.Model.HasMesh) {
            return;
        }

        Mesh meshFace = part.Model.MeshFace;
        if (isInverted) {
            meshFace = part.Model.MeshBackFace;
        }
        Mesh meshColor = part.Model.MeshColor;
        if (isInverted) {
            meshColor = part.Model.MeshColorBack;
        }

        GetMaterial(part, colorCode, false, true, out Material materialForFace,
            out Material materialForColorFace, out Material materialForEdge);

        m_faceTransform.GetComponent<MeshRenderer>().sharedMaterial = materialForFace;
        m_faceTransform.GetComponent<MeshFilter>().sharedMesh = meshFace;

        if (meshColor != null) {
            m_coloredTranform.GetComponent<MeshFilter>().sharedMesh = meshColor;
            m_coloredTranform.GetComponent<MeshRenderer>().sharedMaterial = materialForColorFace;
        }

        if (part.Model.MeshEdge != null) {
            m_edgeTransform.GetComponent<MeshRenderer>().sharedMaterial = materialForEdge;
            m_edgeTransform.GetComponent<MeshFilter>().sharedMesh = part.Model.MeshEdge;
        }

        m_meshCollider = transform.GetComponent<MeshCollider>();
        // Only game-world drawables get a collider mesh, taken from the model's combined face.
        if (addToGameWorld && m_meshCollider != null) {
            m_meshCollider.sharedMesh = part.Model.MeshCombinedFace;
        }
    }


    /// <summary>
    /// Bakes the current buffers into a new "_sub" child drawable, then empties every buffer and
    /// zeroes both counters so collection continues in a fresh chunk.
    /// </summary>
    private void CreateDrawableToFlushCombinedMesh(int colorCode, List<CombineInstance> combinedFaceList, ref int faceVertexCount,
        List<CombineInstance> combinedColorFaceList, ref int colorFaceVertexCount, List<Vector3> edgeVertexList, List<int> edgeIndexList) {

        CreateDrawableForRenderTexture(transform, colorCode, combinedFaceList, combinedColorFaceList, edgeVertexList, edgeIndexList);

        if (combinedFaceList != null) {
            combinedFaceList.Clear();
        }

        if (combinedColorFaceList != null) {
            combinedColorFaceList.Clear();
        }

        if (edgeVertexList != null) {
            edgeVertexList.Clear();
            edgeIndexList.Clear();
        }

        faceVertexCount = 0;
        colorFaceVertexCount = 0;
    }

    /// <summary>
    /// Walks the model tree depth first, adding each face, colored-face and edge mesh transformed
    /// by the accumulated matrix; a null list turns that channel off. With forCombinedMesh only
    /// combined face meshes are gathered, without chunking, for a collider.
    /// </summary>
    public void CollectCombinedMeshRecursively(int colorCode, List<CombineInstance> combinedFaceList, ref int faceVertexCount,
        List<CombineInstance> combinedColorFaceList, ref int colorFaceVertexCount, List<Vector3> edgeVertexList, List<int> edgeIndexList,
        PEModel model, Matrix4x4 ancestorMatrix, bool isInverted, bool forCombinedMesh) {

        if (combinedFaceList != null && model.MeshFace != null) {
            CombineInstance combInstance = new CombineInstance();
            // The collider pass uses the combined face mesh regardless of inversion.
            if (forCombinedMesh) {
                combInstance.mesh = model.MeshCombinedFace;
            } else if (isInverted) {
                combInstance.mesh = model.MeshBackFace;
            } else {
                combInstance.mesh = model.MeshFace;
            }
            combInstance.transform = ancestorMatrix;

            // Outside the collider pass, a chunk is flushed before this mesh is added, so one
            // combined mesh stays under MaxNumVertex (65000, inside 16-bit index range). A single
            // mesh already over the limit is still added alone after the flush.
            if (!forCombinedMesh && faceVertexCount + combInstance.mesh.vertexCount >= MaxNumVertex) {
                CreateDrawableToFlushCombinedMesh(colorCode, combinedFaceList, ref faceVertexCount, combinedColorFaceList,
                      ref colorFaceVertexCount, edgeVertexList, edgeIndexList);
            }

            combinedFaceList.Add(combInstance);
            faceVertexCount += combInstance.mesh.vertexCount;
        }

        if (combinedColorFaceList != null && model.MeshColor != null && !forCombinedMesh) {
            CombineInstance combInstance = new CombineInstance();
            if (isInverted) {
                combInstance.mesh = model.MeshColorBack;
            } else {
                combInstance.mesh = model.MeshColor;
            }
            combInstance.transform = ancestorMatrix;

            // Colored faces have their own budget, but a flush empties every buffer, faces and
            // edges included.
            if (colorFaceVertexCount + combInstance.mesh.vertexCount >= MaxNumVertex) {
                CreateDrawableToFlushCombinedMesh(colorCode, combinedFaceList, ref faceVertexCount, combinedColorFaceList,
                      ref colorFaceVertexCount, edgeVertexList, edgeIndexList);
            }

            combinedColorFaceList.Add(combInstance);
            colorFaceVertexCount += combInstance.mesh.vertexCount;
        }

        // Edges are merged by hand: vertices are moved into ancestor space and indices shifted by
        // where this mesh's vertices start, e.g. with 120 vertices already buffered, edge indices
        // 0 and 1 are stored as 120 and 121.
        if (model.MeshEdge != null && edgeVertexList != null && edgeIndexList != null) {
            int edgeVertexStartIndex = edgeVertexList.Count;
            int edgeIndexStartIndex = edgeIndexList.Count;

            if (edgeVertexStartIndex + model.MeshEdge.vertexCount >= MaxNumVertex) {
                CreateDrawableToFlushCombinedMesh(colorCode, combinedFaceList, ref faceVertexCount, combinedColorFaceList,
                    ref colorFaceVertexCount, edgeVertexList, edgeIndexList);
                // After a flush the buffers are empty, so offsets restart at zero.
                edgeVertexStartIndex = 0;
                edgeIndexStartIndex = 0;
            }

            // Vertices are appended in model space and then transformed in place from the start
            // index onward.
            edgeVertexList.AddRange(model.MeshEdge.vertices);

            int edgeVertexEndIndex = edgeVertexList.Count;
            for (int i = edgeVertexStartIndex; i < edgeVertexEndIndex; i++) {
                edgeVertexList[i] = ancestorMatrix.MultiplyPoint3x4(edgeVertexList[i]);
            }

            // Only submesh 0 of the edge mesh is read.
            edgeIndexList.AddRange(model.MeshEdge.GetIndices(0));

            int edgeIndexEndIndex = edgeIndexList.Count;
            for (int i = edgeIndexStartIndex; i < edgeIndexEndIndex; i++) {
                edgeIndexList[i] += edgeVertexStartIndex; // NOTE : edgeIndexList representing the segments' vertex of edge part.
            }
        }

        foreach (PEPart childPart in model.ChildList) {
            // Repeating children scaled away from one by more than 0.1 in Manhattan distance are
            // left out, e.g. scale (1,1,1.2) gives 0.2 and is skipped, (1,1,1.05) gives 0.05 and
            // is kept.
            if (childPart.IsRepeating && Vector3Util.ManhattanDistance(childPart.PEScale, Vector3.one) > 0.1f)
                continue;

            CollectCombinedMeshRecursively(colorCode, combinedFaceList, ref faceVertexCount,
                combinedColorFaceList, ref colorFaceVertexCount, edgeVertexList, edgeIndexList,
                childPart.Model, ancestorMatrix * childPart.TransformMatrix,
                isInverted ? !childPart.IsInverted : childPart.IsInverted, forCombinedMesh);
        }
    }

    /// <summary>
    /// Draws an LDraw part: creates a render-texture drawable for each entry of
    /// subPartsForDividingVertex, then assigns face, colored-face and edge meshes. Position is not
    /// set here; CreateDrawableForRenderTexture calls OnUpdatePartTransform afterwards.
    /// </summary>
    public void DrawLDrawForRenderTexture(LDrawPart ldrawPart) {
        m_part = ldrawPart;

        UpdateEnableState();

        int colorCode = ldrawPart.AdjustedColorCode;

        if (ldrawPart.Model.subPartsForDividingVertex != null) {
            foreach (LDrawPart child in ldrawPart.Model.subPartsForDividingVertex) {
                CreateDrawableForRenderTexture(transform, child);
            }
        }

        GetComponents();

        transform.localScale = m_part.Scale;
        transform.localRotation = m_part.Rotation;

        if (ldrawPart.Model.MeshForFace == null && ldrawPart.Model.MeshForColoredFace == null)
            return;

        Color fColor = ColorLibrary.Instance.GetColorForLDrawCode(colorCode);

        Material material = MaterialForDrawable.GetMaterialForRenderTexture(colorCode);
        m_faceTransform.GetComponent<MeshRenderer>().sharedMaterial = material;
        // The colour from the LDraw colour library overwrites the returned material's colour.
        m_faceTransform.GetComponent<MeshRenderer>().sharedMaterial.color = fColor;
        m_faceTransform.GetComponent<MeshFilter>().sharedMesh = ldrawPart.Model.MeshForFace;

        if (ldrawPart.Model.MeshForColoredFace != null) {
            m_coloredTranform.GetComponent<MeshFilter>().sharedMesh = ldrawPart.Model.MeshForColoredFace;
        }

        if (ldrawPart.Model.MeshForEdge != null) {
            Material edgeMaterial = MaterialForDrawable.GetMaterialForEdge(colorCode);

            m_edgeTransform.GetComponent<MeshRenderer>().sharedMaterial = edgeMaterial;
            m_edgeTransform.GetComponent<MeshFilter>().sharedMesh = ldrawPart.Model.MeshForEdge;
        }

        m_meshCollider = transform.GetComponent<MeshCollider>();
    }

    // Draw a part not containing any children recursively
    public void DrawForRenderTexture(PEPart part, bool enableCollider = false, bool isInverted = false) {

        m_part = part;

        UpdateEnableState();

        // Models with a render texture take the per-child textured path as root, after
        // part.Instantiate().
        if (part.Model.HasTextureForRenderTexture) {
            part.Instantiate();
            DrawTextureModelForRenderTexture(part, true, isInverted);
            return;
        }

        int colorCode = part.AdjustedColorCode;

        // The whole subtree is flattened into these buffers; chunks that overflow are moved into
        // "_sub" children during collection and the remainder is drawn on this object.
        List<CombineInstance> combinedFaceList = new List<CombineInstance>();
        List<CombineInstance> combinedColorFaceList = new List<CombineInstance>();
        List<Vector3> edgeVertexList = new List<Vector3>();
        List<int> edgeIndexList = new List<int>();
        int faceVertexCount = 0;
        int colorFaceVertexCount = 0;
        CollectCombinedMeshRecursively(colorCode, combinedFaceList, ref faceVertexCount,
            combinedColorFaceList, ref colorFaceVertexCount, edgeVertexList, edgeIndexList, part.Model, Matrix4x4.identity,
            isInverted, false);

        DrawForRenderTexture(colorCode, combinedFaceList, combinedColorFaceList, edgeVertexList, edgeIndexList);

        m_meshCollider = transform.GetComponent<MeshCollider>();

        // A second, collider-only pass reuses the face list; the result is one unchunked mesh with
        // no colored faces or edges.
        if (enableCollider) {
            combinedFaceList.Clear();
            faceVertexCount = 0;
            colorFaceVertexCount = 0;
            CollectCombinedMeshRecursively(colorCode, combinedFaceList, ref faceVertexCount,
                null, ref colorFaceVertexCount, null, null, part.Model, Matrix4x4.identity,
                false, true);
            Mesh filteredMesh = new Mesh();
            filteredMesh.CombineMeshes(combinedFaceList.ToArray());
            m_meshCollider.sharedMesh = filteredMesh;
        }
    }

    /// <summary>
    /// Factory for overflow chunks: named after the parent plus "_sub", default layer and no part,
    /// so it gets an identity local transform.
    /// </summary>
    static Drawable CreateDrawableForRenderTexture(Transform parentTransform, int colorCode, List<CombineInstance> combinedFaceList,
                List<CombineInstance> combinedColorFaceList, List<Vector3> edgeVertexList, List<int> edgeIndexList) {
        if (s_drawablePrefab == null) {
            s_drawablePrefab = Resources.Load("Prefabs/GameWorld/Drawable") as GameObject;
        }

        GameObject go = Instantiate(s_drawablePrefab);
        go.transform.name = parentTransform.name + "_sub";
        go.transform.SetParent(parentTransform);
        go.layer = BLPartEditor.LayerDefault;

        Drawable drawable = go.transform.GetComponent<Drawable>();
        drawable.DrawForRenderTexture(colorCode, combinedFaceList, combinedColorFaceList, edgeVertexList, edgeIndexList);
        return drawable;
    }


    /// <summary>
    /// Builds meshes from the buffers, with edges as line topology. Only non-empty channels are
    /// assigned, and the colored-face mesh receives no material here, so it keeps the prefab's.
    /// </summary>
    void DrawForRenderTexture(int colorCode, List<CombineInstance> combinedFaceList,
        List<CombineInstance> combinedColorFaceList, List<Vector3> edgeVertexList, List<int> edgeIndexList) {
        Mesh combinedFace = null;
        Mesh combinedColorFace = null;
        Mesh combinedEdge = null;

        if (combinedFaceList != null && combinedFaceList.Count > 0) {
            combinedFace = new Mesh();
            combinedFace.CombineMeshes(combinedFaceList.ToArray());
        }
        if (combinedColorFaceList != null && combinedColorFaceList.Count > 0) {
            combinedColorFace = new Mesh();
            combinedColorFace.CombineMeshes(combinedColorFaceList.ToArray());
        }
        if (edgeIndexList.Count > 0) {
            combinedEdge = new Mesh();
            combinedEdge.vertices = edgeVertexList.ToArray();
            combinedEdge.SetIndices(edgeIndexList.ToArray(), MeshTopology.Lines, 0);
        }

        GetComponents();

        // Chunk drawables have no part and sit at identity; with a part, scale and rotation are
        // copied but position is left to the caller.
        if (m_part == null) {
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
            transform.localPosition = Vector3.zero;
        } else {
            transform.localScale = m_part.Scale;
            transform.localRotation = m_part.Rotation;
        }

        if (combinedFace != null) {
            Material material = MaterialForDrawable.GetMaterialForRenderTexture(colorCode);
            m_faceTransform.GetComponent<MeshRenderer>().sharedMaterial = material;
            m_faceTransform.GetComponent<MeshFilter>().sharedMesh = combinedFace;
        }

        if (combinedColorFace != null) {
            m_coloredTranform.GetComponent<MeshFilter>().sharedMesh = combinedColorFace;
        }

        if (combinedEdge != null) {
            Material edgeMaterial = MaterialForDrawable.GetMaterialForEdge(colorCode);
            m_edgeTransform.GetComponent<MeshRenderer>().sharedMaterial = edgeMaterial;
            m_edgeTransform.GetComponent<MeshFilter>().sharedMesh = combinedEdge;
        }
    }

    public bool IsDestroyed { get; set; }

    /// <summary>
    /// The back-reference is cleared only if it still points here, because another Drawable may
    /// since have claimed the part through Draw or UpdatePartMesh.
    /// </summary>
    public void OnDestroy() {

        if (m_part != null && m_part is PEPart) {
            var peP = m_part as PEPart;
            peP.onTransformMatrixChanged -= OnUpdatePartTransform;

            if (peP.Drawable == this)
                peP.Drawable = null;
        }

        IsDestroyed = true;
    }

    private void Start() {
        // -1 marks the created frame as not yet stamped; see IsOnTheRightPosition.
        m_createdFrame = -1;
        m_lastUpdateColorFrame = -1;
        IsDestroyed = false;
    }

    /// <summary>
    /// Stamps the created frame, performs any deferred probe render, then any deferred recolour for
    /// non-divided models, throttled to more than 10 frames apart, e.g. last at frame 100, next at
    /// 111. Abs also covers the initial -1.
    /// </summary>
    private void Update() {
        if (m_part == null)
            return;

        if (m_createdFrame == -1) {
            m_createdFrame = Time.frameCount;
        }

        if (m_isNeedRednerProbe) {

            if (m_reflectionProbe != null && m_reflectionProbe.enabled) {
                m_reflectionProbe.RenderProbe();
            }

            m_isNeedRednerProbe = false;
        }

        PEPart part = m_part as PEPart;

        if (part == null)
            return;

        if (!part.Model.IsDivided && m_isNeedUpdatePartColorByState) {

            if ((Mathf.Abs(m_lastUpdateColorFrame - Time.frameCount) > 10)) {
                if (UpdatePartColorRecursively(m_part.AdjustedColorCode, m_showConnectivity, m_showModelType)) {
                    m_isNeedUpdatePartColorByState = false;
                }

                m_lastUpdateColorFrame = Time.frameCount;
            }
        }
    }
    /// <summary>
    /// Resolves the PEPart behind a transform such as a raycast hit: its own Drawable first, then
    /// ancestors, stopping before a parent named "GameWorld"; null if none is found.
    /// </summary>
    public static PEPart GetPart(Transform transform) {
        PEPart aPart = null;

        if (transform.GetComponent<Drawable>() != null) {
            aPart = transform.GetComponent<Drawable>().Part;
            if (aPart != null)
                return aPart;
        }

        while (transform != null && transform.parent != null && !transform.parent.name.Equals("GameWorld")) {
            if (transform.parent.GetComponent<Drawable>() == null) {
                transform = transform.parent;
                continue;
            }
            aPart = transform.parent.GetComponent<Drawable>().Part;
            if (aPart != null)
                return aPart;
            transform = transform.parent;
        }
        return null;
    }

    /// <summary>
    /// After this, Update does nothing, and OnDestroy neither unsubscribes nor clears the part's
    /// Drawable.
    /// </summary>
    public void RemovePartInfo() {
        m_part = null;
    }
}
