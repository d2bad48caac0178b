/*
 * Keeps a texture atlas: a list of texture infos packed side by side into one Texture2D, which is
 * bound as "_PrintTex" on a material created on first use. AddTexture projects a texture part onto
 * a target part: it gathers triangles from the target's subtree, removes overlaps with earlier
 * infos, repacks the atlas, then recomputes every UV. UV-mapped targets skip triangle gathering
 * and render the texture into the existing image instead. Initialize and InitializeAtlasOfPart
 * rebuild loaded atlases from index paths, and WriteToBuilder groups infos by those same paths for
 * output. Models reach an atlas through Atlas, which they own, or AncestorAtlas, for descendants
 * it covers. RearrangeAtlas must always run before ApplyUVMaps, because UVs depend on each info's
 * slot.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;


public class PETextureAtlas
{
    /// <summary>
    /// Order matters: RearrangeAtlas places the infos left to right in this order, so an info's
    /// index fixes its horizontal slot in the atlas texture.
    /// </summary>
    private List<PETextureInfo> m_infoList;

    /// <summary>
    /// Stays null until RearrangeAtlas runs or Copy duplicates a source texture; the Material
    /// getter builds it on demand when it is still null.
    /// </summary>
    protected Texture2D m_atlasTexture;

    /// <summary>
    /// Per-atlas clone of the shared opaque template, made on first access, so setting "_PrintTex"
    /// or colours here never changes the template.
    /// </summary>
    private Material m_materialOpaque;

    /// <summary>
    /// Per-atlas clone of the shared transparent template, made lazily in the same way as the
    /// opaque one.
    /// </summary>
    private Material m_materialTransparent;

    /// <summary>
    /// Set once the infos have triangles and UVs; Initialize returns at once when this is true, so
    /// atlases built at run time are marked true up front to skip the load-time pass.
    /// </summary>
    protected bool m_isIntialized;

    /// <summary>
    /// Selects which of the two materials the Material property returns; set through
    /// IsTransparentMaterial or by SetMaterial.
    /// </summary>
    protected bool m_isTransparentMaterial;


    public Texture2D AtlasTexture { get { return m_atlasTexture; } }


    /// <summary>
    /// Returns the material for the current mode, creating its clone on first use. If no atlas
    /// texture exists yet, it builds one first, so the caller always gets a material with
    /// "_PrintTex" bound.
    /// </summary>
    public Material Material
    {
        get
        {
            Material returnedMaterial;

            if (m_isTransparentMaterial)
            {
                if (m_materialTransparent == null)
                {
                    m_materialTransparent = GameObject.Instantiate(MaterialForDrawable.TextureTransparent) as Material;
                }

                returnedMaterial = m_materialTransparent;
            }
            else
            {
                if (m_materialOpaque == null)
                {
                    m_materialOpaque = GameObject.Instantiate(MaterialForDrawable.TextureOpaque) as Material;
                }

                returnedMaterial = m_materialOpaque;
            }

            // RearrangeAtlas reads Material again at its end, but it assigns m_atlasTexture before
            // that read, so this nested call finds a texture and the recursion stops after one
            // level.
            if (m_atlasTexture == null)
            {
                RearrangeAtlas();
            }

            return returnedMaterial;
        }
    }


	public PETextureAtlas ()
    {
        m_infoList = new List<PETextureInfo>();
        m_atlasTexture = null;
        m_materialOpaque = null;
        m_materialTransparent = null;

        m_isIntialized = false;
        m_isTransparentMaterial = false;
	}


    /// <summary>
    /// Write-only switch. It does not move the atlas texture onto the other material; that material
    /// is cloned on its next access and gets "_PrintTex" only when RearrangeAtlas or SetMaterial
    /// runs.
    /// </summary>
    public bool IsTransparentMaterial
    {
        set { m_isTransparentMaterial = value; }
    }


    public void AddInfo(PETextureInfo info)
    {
        m_infoList.Add(info);
    }


    /// <summary>
    /// Adds the other atlas's info objects by reference, so both atlases then share and mutate the
    /// same infos.
    /// </summary>
    public void AddInfoOfAtlas(PETextureAtlas atlas)
    {
        m_infoList.AddRange(atlas.m_infoList);
    }


    /// <summary>
    /// Walks the old and new trees breadth-first in lockstep, pairing each non-tool child of an old
    /// model with the new child at the same non-tool index. Only pairs whose old model is covered
    /// by this atlas (AncestorAtlas == this), the roots included, are recorded. The two trees are
    /// expected to have matching non-tool child structure.
    /// </summary>
    private void CollectOldToNewDictionary(PEModel oldRootModel, PEModel newRootModel, Dictionary<PEModel, PEModel> oldToNewDic)
    {
        Queue<PEModel> oldQueue = new Queue<PEModel>();
        Queue<PEModel> newQueue = new Queue<PEModel>();

        oldQueue.Enqueue(oldRootModel);
        newQueue.Enqueue(newRootModel);

        while (oldQueue.Count > 0)
        {
            PEModel oldModel = oldQueue.Dequeue();
            PEModel newModel = newQueue.Dequeue();

            if (oldModel.AncestorAtlas == this)
            {
                oldToNewDic.Add(oldModel, newModel);
            }

            // Counts only non-tool children, matching GetChildOfSimpleIndex, which skips tools.
            // Example: old children [A, tool, B] and new [A', tool', B'] give indexes 0 and 1, and
            // those resolve to A' and B'.
            int index = 0;
            foreach (PEPart part in oldModel.ChildList)
            {
                if (!part.Model.IsTool)
                {
                    oldQueue.Enqueue(part.Model);
                    newQueue.Enqueue(GetChildOfSimpleIndex(newModel, index).Model);
                    index++;
                }
            }
        }
    }


    /// <summary>
    /// Makes a detached copy: flags plus infos copied with a null model map. No texture is copied,
    /// so the copy builds its own on the first Material access.
    /// </summary>
    public PETextureAtlas CopyOnlyInfo()
    {
        PETextureAtlas retAtlas = new PETextureAtlas();

        retAtlas.m_isIntialized = m_isIntialized;
        retAtlas.m_isTransparentMaterial = m_isTransparentMaterial;

        foreach (PETextureInfo oldInfo in m_infoList)
        {
            retAtlas.m_infoList.Add(oldInfo.Copy(null));
        }

        return retAtlas;
    }


    /// <summary>
    /// Deep-copies the atlas for a copied model tree. Models are remapped from the old tree to the
    /// new one, covered new models are pointed at the copy, and each info is copied through the
    /// map. The pixel data is duplicated when a texture exists.
    /// </summary>
    public PETextureAtlas Copy(PEModel oldRootModel, PEModel newRootModel)
    {
        PETextureAtlas retAtlas = new PETextureAtlas();

        retAtlas.m_isIntialized = m_isIntialized;
        retAtlas.m_isTransparentMaterial = m_isTransparentMaterial;

        Dictionary<PEModel, PEModel> oldToNewDic = new Dictionary<PEModel, PEModel>();
        CollectOldToNewDictionary(oldRootModel, newRootModel, oldToNewDic);

        // Runs before the infos are copied, so every new model in the map already points at the
        // new atlas when its info copy is made.
        foreach (PEModel newModel in oldToNewDic.Values)
        {
            newModel.AncestorAtlas = retAtlas;
        }

        foreach (PETextureInfo oldInfo in m_infoList)
        {
            retAtlas.m_infoList.Add(oldInfo.Copy(oldToNewDic));
        }

        if (m_atlasTexture != null)
        {
            // Copies the source's raw pixel bytes into a texture of the same size; Apply(true)
            // uploads it and rebuilds mipmaps.
            retAtlas.m_atlasTexture = new Texture2D(m_atlasTexture.width, m_atlasTexture.height);
            retAtlas.m_atlasTexture.LoadRawTextureData(m_atlasTexture.GetRawTextureData());
            retAtlas.m_atlasTexture.wrapMode = TextureWrapMode.Clamp;
            retAtlas.m_atlasTexture.Apply(true);

            // m_atlasTexture is already set here, so reading Material does not trigger
            // RearrangeAtlas, which would repaint the copied pixels.
            retAtlas.Material.SetTexture("_PrintTex", retAtlas.m_atlasTexture);
        }

        return retAtlas;
    }


    /// <summary>
    /// Leaves m_isIntialized false, so a later Initialize on the target part gathers triangles and
    /// UVs for this single info.
    /// </summary>
    public static PETextureAtlas CreateWithTex(PETexture tex, bool forUVMapped)
    {
        PETextureAtlas retAtlas = new PETextureAtlas();

        retAtlas.m_infoList.Add(PETextureInfo.Create(tex, forUVMapped));

        return retAtlas;
    }


    /// <summary>
    /// Replaces everything the target's atlas holds with one UV-mapped info that holds a copy of
    /// the texture. It returns false, and changes nothing, when no UV-mapped part is reachable
    /// under the target. Otherwise InitializeUVMapped attaches the atlas and applies the UVs.
    /// </summary>
    public static bool AddTextureForUVMappedModel(PETexture texture, PEPart targetPart)
    {
        List<PEPart> uvMappedPartList = GetUVMappedPartList(targetPart);
        if (uvMappedPartList == null)
        {
            return false;
        }

        PETextureAtlas atlas = targetPart.Model.Atlas;
        if (atlas == null)
        {
            atlas = new PETextureAtlas();
            atlas.m_isIntialized = true;
        }
        else
        {
            // An existing atlas is reused and emptied rather than replaced, so models that already
            // refer to it stay valid.
            atlas.m_infoList.Clear();
        }

        atlas.AddInfo(PETextureInfo.Create(texture.Copy(), true));

        return atlas.InitializeUVMapped(targetPart, uvMappedPartList);
    }


    /// <summary>
    /// True if the part or any descendant is UV-mapped; the descent stops below any model whose
    /// ModelType is not Part.
    /// </summary>
    private static bool HasUVMappedDescendent(PEPart part)
    {
        if (part.Model.IsUVMapped)
        {
            return true;
        }

        if (part.Model.ModelType != PEModel.ModelTypeT.Part)
        {
            return false;
        }

        foreach (PEPart childPart in part.Model.ChildList)
        {
            if (HasUVMappedDescendent(childPart))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Breadth-first search for UV-mapped parts. A UV-mapped part is taken together with its direct
    /// children flagged IsDivided, and the search does not go deeper under it. Non-UV parts are
    /// searched further only when their source allows independent child textures; tool children are
    /// skipped. Example: root with X (UV, divided child D) and Y (LDrawP source) returns [X, D],
    /// and Y's children are never visited. It returns null, not an empty list, when nothing is
    /// found.
    /// </summary>
    public static List<PEPart> GetUVMappedPartList(PEPart root)
    {
        Queue<PEPart> partQueue = new Queue<PEPart>();
        partQueue.Enqueue(root);

        List<PEPart> retList = new List<PEPart>();

        while (partQueue.Count > 0)
        {
            PEPart part = partQueue.Dequeue();
            if (part.Model.IsUVMapped)
            {
                retList.Add(part);

                foreach (PEPart childPart in part.Model.ChildList)
                {
                    if (childPart.Model.IsDivided)
                    {
                        retList.Add(childPart);
                    }
                }
            }
            else if (CanChildHaveIndependentTexture(part.Model))
            {
                foreach (PEPart childPart in part.Model.ChildList)
                {
                    if (!childPart.Model.IsTool)
                    {
                        partQueue.Enqueue(childPart);
                    }
                }
            }
        }

        if (retList.Count == 0)
        {
            return null;
        }

        return retList;
    }


    /// <summary>
    /// Applies a texture part to a target part and returns whether it landed anywhere in the
    /// target's subtree, including on children that took their own atlas. Only PEModelTexture parts
    /// can be applied.
    /// </summary>
    public static bool AddTexture(PEPart texturePart, PEPart targetPart, bool isInverted)
    {
        if (!(texturePart.Model is PEModelTexture))
        {
            return false;
        }

        if (targetPart.Model.IsUVMapped)
        {
            return ProjectTextureToUVMapped(texturePart, targetPart, isInverted);
        }

        PETextureAtlas atlas = targetPart.Model.Atlas;
        // A fresh atlas is not attached to the model until the end, so every early false return
        // leaves the model as it was.
        if (targetPart.Model.Atlas == null)
        {
            atlas = new PETextureAtlas();
            atlas.m_isIntialized = true;
        }

        bool hasIndependentTextureAdded;
        // CollectTriangles calls AddTexture again for children able to hold their own atlas;
        // hasIndependentTextureAdded reports whether any of those succeeded even when this level
        // found no triangles.
        PETextureInfo newInfo = atlas.CollectTriangles(texturePart, targetPart, isInverted, out hasIndependentTextureAdded);
        if (newInfo == null)
        {
            if (hasIndependentTextureAdded)
            {
                return true; // The return type means whether the texture has applied to part.
            }
            return false;
        }

        // Overlap with existing infos is resolved first; this can strip models from newInfo, which
        // the ModelCount test below catches.
        atlas.RemoveDuplication(newInfo, texturePart, targetPart.GlobalTransformMatrix);

        // The new info is kept only if it still covers a model and its texture could be created;
        // otherwise the atlas is still rebuilt below when it has earlier infos.
        if (newInfo.ModelCount > 0)
        {
            if (newInfo.CreateTexture(texturePart, targetPart))
            {
                atlas.m_infoList.Add(newInfo);
            }
        }

        if (atlas.m_infoList.Count == 0)
        {
            if (hasIndependentTextureAdded)
            {
                return true; // The return type means whether the texture has applied to part.
            }
            return false;
        }

        // Derive UVs of parts from a new atlas texture.
        atlas.RearrangeAtlas();

        // Repacking can move every slot, so all UVs are recomputed. All infos are cleared before
        // any is applied, so no UVs written by one info are followed by a clear in the same pass.
        foreach (PETextureInfo info in atlas.m_infoList)
        {
            info.ClearUV();
        }

        foreach (PETextureInfo info in atlas.m_infoList)
        {
            info.ApplyUVMaps(atlas);
        }
    

        targetPart.Model.Atlas = atlas;
        // Flags the target and each ancestor up to the top, so the whole chain is marked as
        // carrying a texture.
        for (PEPart part = targetPart; part != null; part = part.ParentPart)
        {
            part.Model.HasTextureForRenderTexture = true;
        }

        return true;
    }


    /// <summary>
    /// XORs the inversion flags of the part and every ancestor, then flips once more if the global
    /// matrix mirrors. Example: part inverted, one ancestor inverted, matrix not mirroring gives
    /// true, then false, so the result is false.
    /// </summary>
    private bool GetIsInvertedOfPart(PEPart targetPart)
    {
        PEPart part = targetPart;
        bool isInverted = part.IsInverted;

        while (part.ParentPart != null)
        {
            part = part.ParentPart;

            if (part.IsInverted)
            {
                isInverted = !isInverted;
            }
        }

        if (Matrix4x4Util.IsInverted(targetPart.GlobalTransformMatrix))
        {
            isInverted = !isInverted;
        }

        return isInverted;
    }


    /// <summary>
    /// Attaches this atlas as a UV-mapped texture. The texture is packed first, this atlas becomes
    /// the target's Atlas and the AncestorAtlas of every listed part, and the chain is flagged. The
    /// first info then writes the UVs, so m_infoList must hold at least one info. It returns false
    /// without changes when no UV-mapped part exists.
    /// </summary>
    private bool InitializeUVMapped(PEPart targetPart, List<PEPart> uvMappedPartList = null)
    {
        if (uvMappedPartList == null)
        {
            uvMappedPartList = GetUVMappedPartList(targetPart);
            if (uvMappedPartList == null)
            {
                return false;
            }
        }

        RearrangeAtlas();

        m_isIntialized = true;
        targetPart.Model.Atlas = this;

        foreach (PEPart part in uvMappedPartList)
        {
            part.Model.AncestorAtlas = this;
        }

        for (PEPart part = targetPart; part != null; part = part.ParentPart)
        {
            part.Model.HasTextureForRenderTexture = true;
        }

        m_infoList[0].ApplyUVMapsForMakingUVMappedModel(this, targetPart.Model, true);

        return true;
    }


    /// <summary>
    /// targetPartToRoot expresses the target in the root part's space (inverse of the root's global
    /// matrix times the target's global matrix), and each info checks itself against the target's
    /// file with it.
    /// </summary>
    public void VerifyFileVolumes(PEPart rootPart, PEPart targetPart)
    {
        Matrix4x4 targetPartToRoot = rootPart.GlobalTransformMatrix.inverse * targetPart.GlobalTransformMatrix;

        foreach (PETextureInfo info in m_infoList)
        {
            info.VerifyFileVolume(targetPartToRoot, targetPart.FileName);
        }
    }


    /// <summary>
    /// Load-time setup. Either it takes the UV-mapped route (a lone UV-mapped info, or a UV-mapped
    /// target) or it gathers triangles for every info from the target's subtree, resolves overlaps,
    /// packs the texture and applies UVs. In the UV-mapped route m_isIntialized is set only if
    /// InitializeUVMapped succeeds.
    /// </summary>
    public void Initialize(PEPart targetPart)
    {
        if (m_isIntialized)
        {
            return;
        }

        if ((m_infoList.Count == 1 && m_infoList[0].IsForUVMapped) ||
            targetPart.Model.IsUVMapped)
        {
            InitializeUVMapped(targetPart);
            return;
        }

        bool isInverted = GetIsInvertedOfPart(targetPart);

        foreach (PETextureInfo info in m_infoList)
        {
            // Each info first takes its matrix from the target part; triangles are then gathered
            // in target-local space, which is why the identity matrix is passed.
            info.InitMatrixWithTargetPartMatrix(targetPart);
            CollectTrianglesInModel(info, targetPart.Model, isInverted, Matrix4x4.identity);
        }

        // Each later info is checked against every earlier one. Example with three infos: the
        // pairs run (0,1), (0,2), (1,2), and the earlier info's RemoveDuplication receives the
        // later info.
        for (int i = 1; i < m_infoList.Count; i++)
        {
            PETextureInfo info = m_infoList[i];

            for (int j = 0; j < i; j++)
            {
                m_infoList[j].RemoveDuplication(info);
            }
        }

        RearrangeAtlas();

        foreach (PETextureInfo info in m_infoList)
        {
            info.ClearUV();
        }

        foreach (PETextureInfo info in m_infoList)
        {
            info.ApplyUVMaps(this);
        }


        m_isIntialized = true;
    }


    /// <summary>
    /// Climbs from the primitive to the nearest part, itself included, that owns an atlas, and
    /// returns false when none exists. The owner's matrix and the primitive's matrix are both
    /// passed because projected and UV-mapped infos erase in different spaces.
    /// </summary>
    public static bool EraseTexture(PEPart primitivePart, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, float hardness)
    {
        PEPart part = primitivePart;
        while (part != null && part.Model.Atlas == null)
        {
            part = part.ParentPart;
        }

        if (part == null)
        {
            return false;
        }

        if (part.Model.Atlas.Erase(part.GlobalTransformMatrix, primitivePart.GlobalTransformMatrix, primitivePart.Model, globalStartPoint, globalEndPoint, radius, hardness))
        {
            return true;
        }

        return false;
    }


    /// <summary>
    /// Tries the infos in order and stops at the first that erases anything; later infos are not
    /// tried once one reports a change. The changed rectangle is copied into the atlas texture, and
    /// the method returns false if no info changed.
    /// </summary>
    private bool Erase(Matrix4x4 targetPartMatrix, Matrix4x4 modelGobalMatrix, PEModel targetModel, Vector3 globalStartPoint, Vector3 globalEndPoint, float radius, float hardness)
    {
        foreach (PETextureInfo info in m_infoList)
        {
            int xStart, xEnd, yStart, yEnd;
            bool isErased = false;
            // UV-mapped infos erase in the primitive's own global space, while projected infos use
            // the atlas owner's matrix.
            if (info.IsForUVMapped)
            {
                if (info.EraseForUVMapped(modelGobalMatrix, targetModel, globalStartPoint, globalEndPoint, radius, hardness, out xStart, out xEnd, out yStart, out yEnd))
                {
                    isErased = true;
                }
            }
            else
            {
                if (info.Erase(targetPartMatrix, targetModel, globalStartPoint, globalEndPoint, radius, hardness, out xStart, out xEnd, out yStart, out yEnd))
                {
                    isErased = true;
                }
            }

            if (isErased)
            {
                // Reads the whole pixel array, lets the info overwrite its changed rectangle (row
                // stride = atlas width), and writes it all back; Apply(true) uploads it and
                // regenerates mipmaps.
                Color[] colors = m_atlasTexture.GetPixels();
                info.UpdateAtlasColors(colors, m_atlasTexture.width, xStart, xEnd, yStart, yEnd);
                m_atlasTexture.SetPixels(colors);
                m_atlasTexture.Apply(true);

                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Breadth-first scan that records every non-tool part whose model owns an atlas, with a null
    /// path to be filled in by CollectPathOfParts. It descends only through parts that may hold an
    /// independent texture, and the root model's own atlas is not recorded here.
    /// </summary>
    private static void CollectPartsWithAtlas(PEModel rootModel, Dictionary<PEPart, int[]> partToPath)
    {
        Queue<PEModel> modelQueue = new Queue<PEModel>();
        modelQueue.Enqueue(rootModel);

        while (modelQueue.Count > 0)
        {
            PEModel model = modelQueue.Dequeue();

            foreach (PEPart part in model.ChildList)
            {
                if (part.Model.IsTool)
                {
                    continue;
                }

                if (part.Model.Atlas != null)
                {
                    partToPath.Add(part, null);
                }

                if (CanPartHaveIndependentTexture(part))
                {
                    modelQueue.Enqueue(part.Model);
                }
            }
        }
    }

    /// <summary>
    /// Walks from the parent up to, but not including, the part holding rootModel, and overwrites
    /// the result at each qualifying part. The last match is therefore the topmost converted
    /// ancestor that is kept as a part and exists in the library.
    /// </summary>
    private static bool HasConvertedStudioPartAncestor(PEModel rootModel, PEPart targetPart, out PEPart topConvertedAncestor)
    {
        topConvertedAncestor = null;

        for (PEPart part = targetPart.ParentPart; part != null && part.Model != rootModel; part = part.ParentPart)
        {
            if (part.IsConvertedStudioPart && LDrawFromPEFile.IsRemainedAsPart(part) && PEModelLibrary.Instance.GetModel(part.FileName, true) != null)
            {
                topConvertedAncestor = part;
            }
        }

        return topConvertedAncestor != null;
    }

    /// <summary>
    /// Builds a detached part from a copy of the library model and places it at the converted
    /// part's global matrix, so its descendants' global positions can be compared with the live
    /// tree. The library model must exist, which HasConvertedStudioPartAncestor checks before this
    /// is called.
    /// </summary>
    private static PEPart CreateUnconvertedPart(PEPart convertedPart)
    {
        PEModel model = PEModelLibrary.Instance.GetModel(convertedPart.FileName, true);

        PEPart unconvertedPart = new PEPart();
        unconvertedPart.FileName = model.FileName;
        unconvertedPart.Model = model.Copy(null);
        unconvertedPart.SetParentPartOfChildren();
        unconvertedPart.TransformMatrix = convertedPart.GlobalTransformMatrix;

        return unconvertedPart;
    }

    /// <summary>
    /// Breadth-first search through every descendant, tools included. A part matches on file name
    /// (case-insensitive), on Manhattan distance of global positions below 0.1, and on global
    /// matrices equal within 0.1; the first match in search order wins.
    /// </summary>
    private static PEPart FindTargetPartFromUnconvertedPart(PEPart unconvertedPart, PEPart targetPart)
    {
        Queue<PEPart> partQueue = new Queue<PEPart>(unconvertedPart.Model.ChildList);
        const float errorThreshold = 0.1f;

        while (partQueue.Count > 0)
        {
            PEPart part = partQueue.Dequeue();

            if (part.FileName.ToLower() == targetPart.FileName.ToLower() &&
                Vector3Util.ManhattanDistance(part.GlobalPosition, targetPart.GlobalPosition) < errorThreshold &&
                Matrix4x4Util.EqualsWithinEps(targetPart.GlobalTransformMatrix, part.GlobalTransformMatrix, errorThreshold))
            {
                return part;
            }

            foreach (PEPart childPart in part.Model.ChildList)
            {
                partQueue.Enqueue(childPart);
            }
        }

        return null;
    }

    /// <summary>
    /// Fills each recorded part's path: one non-merged child index per level, from the root
    /// downward. Indices are found while climbing, innermost first, and the stack reverses them.
    /// Example: child 2 of the root's child 0 pushes 2 then 0 and pops to [0, 2]. A path with no
    /// indices becomes [-1], which stands for the root itself.
    /// </summary>
    private static void CollectPathOfParts(PEModel rootModel, bool toPEFile, Dictionary<PEPart, int[]> partToPath)
    {
        Dictionary<PEPart, PEPart> convertedToUnconverted = new Dictionary<PEPart, PEPart>();
        Stack<int> indexStack = new Stack<int>();

        // Enumerates a copy of the keys because the loop writes values back into partToPath.
        foreach (PEPart part in new List<PEPart>(partToPath.Keys))
        {
            PEPart getPart = part;
            PEPart convertedPart = null;
            PEPart unconvertedPart = null;

            // For non-PE output, a .dat part under a converted studio part has its path computed
            // inside an unconverted copy of the topmost such ancestor. That copy is built once per
            // converted part and cached.
            if (!toPEFile && part.FileName.EndsWith(".dat") && HasConvertedStudioPartAncestor(rootModel, part, out convertedPart))
            {
                if (!convertedToUnconverted.TryGetValue(convertedPart, out unconvertedPart))
                {
                    unconvertedPart = CreateUnconvertedPart(convertedPart);
                    convertedToUnconverted.Add(convertedPart, unconvertedPart);
                }

                getPart = FindTargetPartFromUnconvertedPart(unconvertedPart, part);

                // No matching part inside the unconverted copy, so the path falls back to the live
                // tree and the copy is dropped for this part.
                if (getPart == null)
                {
                    Debug.Log("No part " + part.FileName + " in unconverted model " + unconvertedPart.FileName);
                    getPart = part;
                    convertedPart = null;
                    unconvertedPart = null;
                }
            }

            while (getPart != null && getPart.Model != rootModel)
            {
                PEPart ancestorPart;
                int index = CalculateIndexOfPart(rootModel, getPart, toPEFile, out ancestorPart);

                // An index of -1 means the part was not found under that ancestor, and it adds no
                // step to the path.
                if (index >= 0)
                {
                    indexStack.Push(index);
                }

                // Reaching the unconverted copy's root means its inner indices are done, so the
                // climb continues from the converted part in the live tree.
                if (ancestorPart == unconvertedPart)
                {
                    ancestorPart = convertedPart;
                }
                
                getPart = ancestorPart;
            }

            int[] path;

            if (indexStack.Count == 0)
            {
                path = new int[] {-1};
            }
            else
            {
                path = new int[indexStack.Count];

                int index = 0;
                while (indexStack.Count > 0)
                {
                    path[index] = indexStack.Pop();
                    index++;
                }
            }

            partToPath[part] = path;
        }
    }

    /// <summary>
    /// Decides whether a part is folded into its parent's numbering: either it is flagged so, or,
    /// for non-PE output, LDrawFromPEFile does not keep it as a separate part.
    /// </summary>
    private static bool IsBelongToParent(PEPart part, bool toPEFile)
    {
        if (part.IsBelongToParent)
        {
            return true;
        }

        if (!toPEFile && !LDrawFromPEFile.IsRemainedAsPart(part))
        {
            return true;
        }

        return false;

    }


    /// <summary>
    /// Numbers non-tool children depth-first, folding merged children into their parent's sequence,
    /// and returns the target's number with found set. When the target is missing it returns the
    /// running count, so a recursive caller can keep numbering. Starting at -1 gives the first
    /// counted child 0. Example: children [A, M merged over B and C, D] number A=0, B=1, C=2, D=3.
    /// </summary>
    private static int CountIndexUntilTargetPart(PEModel ancestorModel, bool toPEFile, int startIndex, PEPart targetPart, out bool found)
    {
        found = false;

        int curIndex = startIndex;

        foreach (PEPart childPart in ancestorModel.ChildList)
        {
            if (childPart.Model.IsTool)
            {
                continue;
            }

            if (IsBelongToParent(childPart, toPEFile))
            {
                curIndex = CountIndexUntilTargetPart(childPart.Model, toPEFile, curIndex, targetPart, out found);

                if (found)
                {
                    return curIndex;
                }
            }
            else
            {
                curIndex++;

                if (childPart == targetPart)
                {
                    found = true;
                    return curIndex;
                }
            }
        }

        return curIndex;
    }


    /// <summary>
    /// Finds the nearest ancestor that is not merged, stopping at the root model or the top, and
    /// numbers the target inside it. That ancestor is returned so the caller can continue climbing
    /// from there. With no ancestor at all, numbering starts from rootModel; -1 means not found.
    /// </summary>
    private static int CalculateIndexOfPart(PEModel rootModel, PEPart targetPart, bool toPEFile, out PEPart ancestorPart)
    {
        ancestorPart = targetPart.ParentPart;

        while (ancestorPart != null && ancestorPart.Model != rootModel && IsBelongToParent(ancestorPart, toPEFile))
        {
            ancestorPart = ancestorPart.ParentPart;
        }

        if (ancestorPart == null)
        {
            bool found;
            int index = CountIndexUntilTargetPart(rootModel, toPEFile, -1, targetPart, out found);

            if (!found)
            {
                index = -1;
            }

            return index;
        }

        {
            bool found;
            int index = CountIndexUntilTargetPart(ancestorPart.Model, toPEFile, -1, targetPart, out found);

            if (!found)
            {
                index = -1;
            }

            return index;
        }
    }


    /// <summary>
    /// Returns the nearest part, itself included, that is not merged into its parent; null when the
    /// whole chain up to the top is merged.
    /// </summary>
    private static PEPart ResolvePathPart(PEPart part, bool toPEFile)
    {
        PEPart ancestorPart = part;
        while (ancestorPart != null && IsBelongToParent(ancestorPart, toPEFile))
        {
            ancestorPart = ancestorPart.ParentPart;
        }

        return ancestorPart;
    }


    /// <summary>
    /// A merged part's infos are stored relative to the part they resolve to, so they are
    /// re-expressed from the original part's global matrix to the resolved part's (identity when
    /// none). The info matrices are changed in place.
    /// </summary>
    private static void AdjustAtlasMatrix(PEPart part, bool toPEFile)
    {
        PETextureAtlas atlas = part.Model.Atlas;
        PEPart origPart = part;

        PEPart resolvedPart = ResolvePathPart(part, toPEFile);

        if (origPart != resolvedPart)
        {
            Matrix4x4 resolvedMatrix = Matrix4x4.identity;
            if (resolvedPart != null)
            {
                resolvedMatrix = resolvedPart.GlobalTransformMatrix;
            }

            AdjustAtlasMatrix(atlas, origPart.GlobalTransformMatrix, resolvedMatrix);
        }
    }


    private static void AdjustAtlasMatrix(PETextureAtlas atlas, Matrix4x4 oldPartMatrix, Matrix4x4 newPartMatrix)
    {
        foreach (PETextureInfo info in atlas.m_infoList)
        {
            info.AdjustMatrixWithAncestor(oldPartMatrix, newPartMatrix);
        }
    }


    /// <summary>
    /// Groups infos by path for output and records each group's matrix to the root. int[] keys
    /// compare by reference in a Dictionary, so groups are matched by content with EqualPath in a
    /// linear search. The root's own atlas forms group [-1] with the identity matrix. partToPath is
    /// emptied by this call.
    /// </summary>
    private static void CollectInfoByPath(PEModel rootModel, bool toPEFile, Dictionary<PEPart, int[]> partToPath, Dictionary<int[], List<PETextureInfo>> pathToInfoList, Dictionary<int[], Matrix4x4> pathToPartMatrix)
    {
        if (rootModel.Atlas != null)
        {
            int[] path = new int[] {-1};

            // A new list, so later AddRange calls on this group never grow the root atlas's own
            // m_infoList.
            List<PETextureInfo> infoList = new List<PETextureInfo>(rootModel.Atlas.m_infoList);
            pathToInfoList.Add(path, infoList);

            pathToPartMatrix.Add(path, Matrix4x4.identity);
        }

        while (partToPath.Count > 0)
        {
            PEPart texturePart = null;
            int[] path = null;

            // Takes any one remaining entry and removes it, consuming the dictionary one part at a
            // time.
            foreach (KeyValuePair<PEPart, int[]> pair in partToPath)
            {
                texturePart = pair.Key;
                path = pair.Value;
                break;
            }

            partToPath.Remove(texturePart);

            // Skips entries still holding the null placeholder.
            if (path == null)
            {
                continue;
            }

            PEPart resolvedPart = ResolvePathPart(texturePart, toPEFile);

            AdjustAtlasMatrix(texturePart, toPEFile);

            List<PETextureInfo> textureInfoList = null;

            foreach (KeyValuePair<int[], List<PETextureInfo>> pair in pathToInfoList)
            {
                int[] pathOfInfo = pair.Key;

                if (EqualPath(path, pathOfInfo))
                {
                    textureInfoList = pair.Value;
                    break;
                }
            }

            // The first part to reach a path decides the group's matrix; later parts with an equal
            // path only add their infos to it.
            if (textureInfoList == null)
            {
                textureInfoList = new List<PETextureInfo>();
                pathToInfoList.Add(path, textureInfoList);

                pathToPartMatrix.Add(path, CalculateMatrixToRootModel(rootModel, resolvedPart));
            }

            // Adds the part's info objects by reference, not copies.
            textureInfoList.AddRange(texturePart.Model.Atlas.m_infoList);
        }
    }


    /// <summary>
    /// Element-wise comparison; arrays of different length are never equal.
    /// </summary>
    public static bool EqualPath(int[] a, int[] b)
    {
        if (a == null && b != null)
        {
            return false;
        }
        if (a != null && b == null)
        {
            return false;
        }

        if (a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// Prepends each local matrix while climbing, stopping before the part whose model is
    /// rootModel. For root, then A, then B, starting at B, it gives A·B. A null part gives the
    /// identity.
    /// </summary>
    private static Matrix4x4 CalculateMatrixToRootModel(PEModel rootModel, PEPart part)
    {
        Matrix4x4 ret = Matrix4x4.identity;

        for (PEPart p = part; p != null && p.Model != rootModel; p = p.ParentPart)
        {
            ret = p.TransformMatrix * ret;
        }

        return ret;
    }


    /// <summary>
    /// Reattaches loaded atlases: each path is walked from rootPart, with [-1] keeping rootPart
    /// itself. The atlas is assigned, initialized and checked, and then the resolved part and all
    /// its ancestors are flagged.
    /// </summary>
    public static void InitializeAtlasOfPart(PEPart rootPart, Dictionary<int[], PETextureAtlas> pathToAtlasDic)
    {
        foreach (KeyValuePair<int[], PETextureAtlas> pair in pathToAtlasDic)
        {
            int[] path = pair.Key;
            PETextureAtlas atlas = pair.Value;

            PEPart part = rootPart;
            foreach (int index in path)
            {
                part = GetChildOfPathIndex(part, index);
            }

            if (part != null)
            {
                part.Model.Atlas = atlas;
                atlas.Initialize(part);
                atlas.VerifyFileVolumes(rootPart, part);
            }

            while (part != null)
            {
                part.Model.HasTextureForRenderTexture = true;
                part = part.ParentPart;
            }
        }
    }


    /// <summary>
    /// -1 means the part itself, so a [-1] path resolves to the starting part.
    /// </summary>
    private static PEPart GetChildOfPathIndex(PEPart part, int index)
    {
        if (index == -1)
        {
            return part;
        }

        int unused;
        return GetChildOfPathIndex(part.Model, index, out unused);
    }


    /// <summary>
    /// Inverse of CountIndexUntilTargetPart. It skips tools, descends into children flagged
    /// IsBelongToParent, and subtracts the number of indexable parts found there before going on.
    /// This matches the numbering used when toPEFile is true. Example: index 3 over [A, M merged
    /// over B and C, D] leaves 2 after A, drops to 0 after M's two children, and returns D. count
    /// reports how many indexable parts were passed.
    /// </summary>
    public static PEPart GetChildOfPathIndex(PEModel model, int index, out int count)
    {
        count = 0;

        if (index == -1 || model == null)
        {
            return null;
        }

        foreach (PEPart part in model.ChildList)
        {
            if (part.Model != null && part.Model.IsTool)
            {
                continue;
            }

            if (part.IsBelongToParent)
            {
                int childCount;
                PEPart retPart = GetChildOfPathIndex(part.Model, index, out childCount);
                count += childCount;
                index -= childCount;

                if (retPart != null)
                {
                    return retPart;
                }
                continue;
            }

            if (index == 0)
            {
                return part;
            }

            index--;
            count++;
        }

        return null;
    }


    /// <summary>
    /// The index-th non-tool child, counted without folding merged children; -1 or a null model
    /// gives null.
    /// </summary>
    public static PEPart GetChildOfSimpleIndex(PEModel model, int index)
    {
        if (index == -1 || model == null)
        {
            return null;
        }

        foreach (PEPart part in model.ChildList)
        {
            if (part.Model != null && part.Model.IsTool)
            {
                continue;
            }

            if (index == 0)
            {
                return part;
            }

            index--;
        }

        return null;
    }


    /// <summary>
    /// Output pipeline: find the parts that own atlases, compute their paths, group their infos by
    /// path, then write each group under its path. Only the root group's infos get rootMatrix as
    /// their root-model matrix; every group gets rootMatrix times its part-to-root matrix as its
    /// global matrix. Infos of merged parts have their matrices adjusted in place along the way.
    /// </summary>
    public static void WriteToBuilder(PEModel rootModel, Matrix4x4 rootMatrix, bool toPEFile, StringBuilder stringBuilder)
    {
        Dictionary<PEPart, int[]> partToPath = new Dictionary<PEPart, int[]>();

        CollectPartsWithAtlas(rootModel, partToPath);

        CollectPathOfParts(rootModel, toPEFile, partToPath);

        Dictionary<int[], List<PETextureInfo>> pathToInfoList = new Dictionary<int[], List<PETextureInfo>>();
        Dictionary<int[], Matrix4x4> pathToPartMatrix = new Dictionary<int[], Matrix4x4>();

        CollectInfoByPath(rootModel, toPEFile, partToPath, pathToInfoList, pathToPartMatrix);

        foreach (KeyValuePair<int[], List<PETextureInfo>> pair in pathToInfoList)
        {
            int[] path = pair.Key;
            List<PETextureInfo> infoList = pair.Value;

            PETextureInfo.WritePathToStringBuilder(path, stringBuilder);

            Matrix4x4 rootModelMatrix = Matrix4x4.identity;
            if (path.Length == 1 && path[0] == -1)
            {
                rootModelMatrix = rootMatrix;
            }

            Matrix4x4 partMatrix;
            if (!pathToPartMatrix.TryGetValue(path, out partMatrix))
            {
                partMatrix = Matrix4x4.identity;
            }

            Matrix4x4 globalMatrix = rootMatrix * partMatrix;

            foreach (PETextureInfo info in infoList)
            {
                info.WriteToBuilder(stringBuilder, rootModelMatrix, globalMatrix);
            }
        }
    }


    public PETexture GetFirstTex()
    {
        if (m_infoList.Count == 0)
        {
            return null;
        }

        return m_infoList[0].Tex;
    }


    public PETextureInfo GetFirstInfo()
    {
        if (m_infoList.Count == 0)
        {
            return null;
        }

        return m_infoList[0];
    }


	/// <summary>
	/// Lets each existing info compare itself with the new one; the new info may lose models here.
	/// </summary>
	private void RemoveDuplication(PETextureInfo newInfo, PEPart texturePart, Matrix4x4 targetPartGlobalMatrix)
    {
        foreach (PETextureInfo info in m_infoList)
        {
            info.CheckAndApplyDuplication(newInfo, texturePart, targetPartGlobalMatrix);
        }
    }


    /// <summary>
    /// Packs infos in one horizontal row: the width is the sum of widths and the height the tallest
    /// info, and all pixels start transparent. Example: infos of 64x32 and 128x64 give a 192x64
    /// texture, with the second info starting at x=64 and rows 32 to 63 of the first column left
    /// clear. offsetY is always 0.
    /// </summary>
    public void RearrangeAtlas()
    {
        int totalWidth = 0;
        int maxHeight = 0;

        int width, height;

        foreach (PETextureInfo info in m_infoList)
        {
            info.CalculateTotalTextureSize(out width, out height);

            totalWidth += width;
            maxHeight = Mathf.Max(maxHeight, height);
        }

        m_atlasTexture = new Texture2D(totalWidth, maxHeight);
        Color[] colors = new Color[totalWidth * maxHeight];

        int index = 0;
        // Every entry gets the same colour, so the loop order does not matter; it just fills all
        // totalWidth*maxHeight entries.
        for (int x = 0; x < totalWidth; x++)
        {
            for (int y = 0; y < maxHeight; y++)
            {
                colors[index] = Color.clear;
                index++;
            }
        }

        int offsetX = 0;
        int offsetY = 0;

        foreach (PETextureInfo info in m_infoList)
        {
            // Width is read again so the next info's offset starts just after this one's slot.
            info.CalculateTotalTextureSize(out width, out height);

            info.ApplyToAtlas(colors, offsetX, offsetY, totalWidth, maxHeight);

            offsetX += width;
        }

        m_atlasTexture.SetPixels(colors);
        m_atlasTexture.wrapMode = TextureWrapMode.Clamp;
        m_atlasTexture.Apply(true);

        // m_atlasTexture was already assigned above, so this Material read does not rebuild the
        // atlas again.
        Material.SetTexture("_PrintTex", m_atlasTexture);
    }


    /// <summary>
    /// Children of LDrawP-sourced models never get their own texture; they share the parent's.
    /// </summary>
    private static bool CanChildHaveIndependentTexture(PEModel model)
    {
        if (model.SourceType == PEModel.SourceTypeT.LDrawP)
        {
            return false;
        }

        return true;
    }


    /// <summary>
    /// A part may hold its own atlas unless it is merged into its parent or its parent comes from
    /// an LDrawP source; a part with no parent always may.
    /// </summary>
    private static bool CanPartHaveIndependentTexture(PEPart part)
    {
        if (part.ParentPart == null)
        {
            return true;
        }

        if (part.IsBelongToParent)
        {
            return false;
        }

        if (part.ParentPart.Model.SourceType == PEModel.SourceTypeT.LDrawP)
        {
            return false;
        }

        return true;
    }


    /// <summary>
    /// Nearest part, itself included, for which UVMapManager reports a positive width and height;
    /// size returns that registered size.
    /// </summary>
    private static PEPart FindPartToAddAtlas(PEPart part, out Vector2 size)
    {
        size = Vector2.zero;

        for (PEPart p = part; p != null; p = p.ParentPart)
        {
            if (UVMapManager.Instance.TryGetSize(p, out size))
            {
                if (size.x > 0 && size.y > 0)
                {
                    return p;
                }
            }
        }

        return null;
    }


    /// <summary>
    /// Projects a texture onto a UV-mapped target by rendering into the first info's texture. The
    /// atlas is the target's own, its ancestor atlas, or a new blank one sized from the nearest
    /// registered ancestor. When this call created the atlas, each later failure strips it from the
    /// descendants again. The render frame comes from the triangle with the largest UV spread.
    /// </summary>
    private static bool ProjectTextureToUVMapped(PEPart texturePart, PEPart targetPart, bool isInverted)
    {
        PETextureAtlas atlas = null;

        PEPart partToAddAtlas = null;

        if (targetPart.Model.Atlas != null)
        {
            atlas = targetPart.Model.Atlas;
        }
        else if (targetPart.Model.AncestorAtlas != null)
        {
            atlas = targetPart.Model.AncestorAtlas;
        }
        else
        {
            Vector2 size;
            partToAddAtlas = FindPartToAddAtlas(targetPart, out size);
            if (partToAddAtlas == null)
            {
                return false;
            }

            if (!AddTextureForUVMappedModel(PETexture.CreateWithTexture(PETexture.CreateTexture((int)size.x,(int)size.y)), partToAddAtlas))
            {
                return false;
            }

            atlas = partToAddAtlas.Model.Atlas;
        }

        PETextureInfo targetInfo = atlas.GetFirstInfo();
        if (targetInfo == null)
        {
            if (partToAddAtlas != null)
            {
                RemoveAtlasForAllDescendent(partToAddAtlas.Model, atlas);
            }
            return false;
        }

        // The flip below accounts for a mirroring global matrix, so triangle winding is judged
        // correctly.
        PETextureInfo copiedInfo = PETextureInfo.Create(texturePart, targetPart);
        if (Matrix4x4Util.IsInverted(targetPart.GlobalTransformMatrix))
        {
            isInverted = !isInverted;
        }

        if (!copiedInfo.CollectTrianglesInModelMesh(targetPart.Model, isInverted, Matrix4x4.identity))
        {
            if (partToAddAtlas != null)
            {
                RemoveAtlasForAllDescendent(partToAddAtlas.Model, atlas);
            }
            return false;
        }

        int index;
        Vector2 uvMinValue, uvMaxValue;
        // Picks the triangle with the widest UV range and returns that range; a negative index
        // means no usable triangle.
        index = copiedInfo.GetMaxUVDiffTriangleIndex(targetPart.Model, out uvMinValue, out uvMaxValue);

        if (index < 0)
        {
            if (partToAddAtlas != null)
            {
                RemoveAtlasForAllDescendent(partToAddAtlas.Model, atlas);
            }
            return false;
        }

        // Face UVs take priority; the mesh's second UV channel is the fallback.
        Vector2[] uvArray = targetPart.Model.FaceUVArray != null ? targetPart.Model.FaceUVArray : targetPart.Model.Mesh.uv2;

        // Maps UV coordinates on the chosen triangle to world positions; the vectors from the UV
        // minimum corner along each axis give the texture area's world width and height.
        TexCordinateConverter converter = TexCordinateConverter.Create(targetPart.Model.Mesh, uvArray, targetPart.GlobalTransformMatrix, index, 1, 1);

        Vector3 posFromZero = converter.GetPosFromTex(uvMinValue.x, uvMinValue.y);

        Vector3 width = converter.GetPosFromTex(uvMaxValue.x, uvMinValue.y) - posFromZero;

        Vector3 height = converter.GetPosFromTex(uvMinValue.x, uvMaxValue.y) - posFromZero;
        float heightScale = height.magnitude;
        Vector3 dirUp = height.normalized;

        Vector3 normal = Vector3.Cross(width, height).normalized;
        Vector3 normalOfTexture = texturePart.GlobalTransformMatrix.MultiplyVector(PETextureInfo.TextureNormal);
        // The normal is flipped so that it never has a positive dot product with the texture's
        // normal.
        if (Vector3.Dot(normal, normalOfTexture) > 0f)
        {
            normal *= -1f;
        }

        // Determine centerPos.
        Vector2 texCenter = 0.5f * (uvMinValue + uvMaxValue);

        Vector3 centerPos = converter.GetPosFromTex(texCenter.x, texCenter.y);
        PEModelTexture modelTexture = texturePart.Model as PEModelTexture;
        Mesh wholeMesh = modelTexture.CreateTextureMesh(texturePart.GlobalTransformMatrix);

        // Pulls the camera back when the nearest texture vertex lies closer than 10 along the
        // normal. Example: a distance of 3 moves the centre 7 units against the normal, so that
        // vertex ends up exactly 10 ahead.
        float cameraHeight = 10f;

        float distanceCameraMesh = GetDistanceCameraAndMesh(centerPos, normal, wholeMesh);
        if (distanceCameraMesh < cameraHeight)
        {
            centerPos = centerPos - (cameraHeight - distanceCameraMesh) * normal;
        }

        RenderTextureWorld.current.RenderMeshWithOverwriting(wholeMesh, modelTexture.Tex.Texture, targetInfo.Tex.Texture, heightScale, uvMinValue, uvMaxValue, centerPos, dirUp, normal);

        // Repacks so the atlas texture picks up the pixels just rendered into the info's texture.
        atlas.RearrangeAtlas();

        return true;
    }


    /// <summary>
    /// Smallest signed distance of any vertex along cameraDir; negative for vertices behind the
    /// centre, infinity for a mesh with no vertices.
    /// </summary>
    private static float GetDistanceCameraAndMesh(Vector3 cameraCenter, Vector3 cameraDir, Mesh mesh)
    {
        float minDistance = Mathf.Infinity;

        foreach (Vector3 vertex in mesh.vertices)
        {
            float distance = Vector3.Dot(vertex - cameraCenter, cameraDir);

            if (distance < minDistance)
            {
                minDistance = distance;
            }
        }

        return minDistance;
    }


    /// <summary>
    /// Builds the new info from the target's own mesh and from the descendants that share its
    /// texture, and returns null if none contributed. Children able to take their own atlas get a
    /// recursive AddTexture instead. stackedInverting carries only the accumulated part flags,
    /// because AddTexture adds the global-mirror check itself. isInverted also includes the
    /// target's mirror and is used for triangle gathering.
    /// </summary>
    private PETextureInfo CollectTriangles(PEPart texturePart, PEPart targetPart, bool isInverted, out bool hasIndependentTextureAdded)
    {
        hasIndependentTextureAdded = false;

        if (targetPart.Model.IsTool)
        {
            return null;
        }

        PETextureInfo newInfo = PETextureInfo.Create(texturePart, targetPart);
        bool hasCandidate = false;

        // Actual inverting can be true if part is inverted twice or if texture has been projected to LDraw primitive.
        bool stackedInverting = isInverted;

        if (Matrix4x4Util.IsInverted(targetPart.GlobalTransformMatrix))
        {
            isInverted = !isInverted;
        }

        foreach (PEPart childPart in targetPart.Model.ChildList)
        {
            // Despite its name, this holds the child's inversion flag, passed on to triangle
            // gathering.
            bool hasCandidateInChild = isInverted;
            bool stackedInvertingOfChild = stackedInverting;

            if (childPart.IsInverted)
            {
                hasCandidateInChild = !hasCandidateInChild;
                stackedInvertingOfChild = !stackedInvertingOfChild;
            }

            if (!childPart.Model.IsTool)
            {
                if (childPart.Model.IsUVMapped || CanPartHaveIndependentTexture(childPart))
                {
                    // The child part can have an independent texture.
                    hasIndependentTextureAdded = AddTexture(texturePart, childPart, stackedInvertingOfChild) || hasIndependentTextureAdded;
                }
                else
				{
                    hasCandidate = CollectTrianglesInModel(newInfo, childPart.Model, hasCandidateInChild, childPart.TransformMatrix) || hasCandidate;
                }
            }
        }

        // The target's own mesh is read in its local space, hence the identity matrix. The call
        // sits left of || so it always runs.
        hasCandidate = newInfo.CollectTrianglesInModelMesh(targetPart.Model, isInverted, Matrix4x4.identity) || hasCandidate;

        if (!hasCandidate)
        {
            return null;
        }

        return newInfo;
    }


    /// <summary>
    /// Skips a whole subtree when the info's rough bounds miss it. It also skips children that hold
    /// their own texture, which are handled by AddTexture. Otherwise it recurses with the
    /// accumulated matrix and XOR-ed inversion flag, and returns whether any mesh gave triangles.
    /// </summary>
    private bool CollectTrianglesInModel(PETextureInfo info, PEModel model, bool isInverted, Matrix4x4 transformMatrix)
    {
        if (!info.RoughIntersect(model, transformMatrix))
        {
            return false;
        }

        bool hasCandidate = false;
        foreach (PEPart childPart in model.ChildList)
        {
            if (childPart.Model.IsTool)
            {
                continue;
            }

            if (CanPartHaveIndependentTexture(childPart))
            {
                continue;
            }

            bool hasCandidateInChild = isInverted;
            if (childPart.IsInverted)
            {
                hasCandidateInChild = !hasCandidateInChild;
            }

            // The recursive call is on the left of ||, so it still runs after an earlier child has
            // already found candidates.
            hasCandidate = CollectTrianglesInModel(info, childPart.Model, hasCandidateInChild, transformMatrix * childPart.TransformMatrix) || hasCandidate;
        }

        hasCandidate = info.CollectTrianglesInModelMesh(model, isInverted, transformMatrix) || hasCandidate;

        return hasCandidate;
    }


    /// <summary>
    /// Transfers atlases from a modified model onto a copy of an existing model. When nothing in
    /// the modified tree has an atlas, the existing model is returned uncopied. Each atlas is
    /// copied, re-expressed from the modified placement to the existing one, and its triangles are
    /// rebased. Part atlases are located by PE-file paths walked in both trees in parallel.
    /// </summary>
    public static PEModel CopyModelWithAtlas(PEModel modifiedModel, Matrix4x4 modifiedMatrix, PEModel existingModel, Matrix4x4 existingMatrix)
    {
        Dictionary<PEPart, int[]> partToPath = new Dictionary<PEPart, int[]>();

        CollectPartsWithAtlas(modifiedModel, partToPath);

        if (modifiedModel.Atlas == null && partToPath.Count == 0)
        {
            return existingModel;
        }

        existingModel = existingModel.Copy(null);

        if (modifiedModel.Atlas != null)
        {
            existingModel.Atlas = modifiedModel.Atlas.Copy(modifiedModel, existingModel);
            AdjustAtlasMatrix(existingModel.Atlas, modifiedMatrix, existingMatrix);

            RebaseTrianglesOntoReplacedModels(existingModel.Atlas, modifiedModel, modifiedMatrix, existingModel, existingMatrix);
        }

        if (partToPath.Count > 0)
        {
            CollectPathOfParts(modifiedModel, true, partToPath);

            foreach (KeyValuePair<PEPart, int[]> pair in partToPath)
            {
                int[] path = pair.Value;

                PEModel model = modifiedModel;
                PEModel model2 = existingModel;
                Matrix4x4 matrix = modifiedMatrix;
                Matrix4x4 matrix2 = existingMatrix;

                foreach (int index in path)
                {
                    // Each path step must resolve in both trees. Matrices build by
                    // right-multiplying each child's local matrix onto its parent's.
                    PEPart part = GetChildOfPathIndex(model, index, out var unusedCount);
                    model = part.Model;

                    matrix *= part.TransformMatrix;

                    PEPart part2 = GetChildOfPathIndex(model2, index, out unusedCount);
                    model2 = part2.Model;

                    matrix2 *= part2.TransformMatrix;
                }

                // The copy is made only when the walk lands on the very model that owns the atlas.
                if (model == pair.Key.Model && model2 != null)
                {
                    model2.Atlas = model.Atlas.Copy(model, model2);
                    AdjustAtlasMatrix(model2.Atlas, matrix, matrix2);

                    RebaseTrianglesOntoReplacedModels(model2.Atlas, model, matrix, model2, matrix2);
                }
            }
        }

        return existingModel;
    }


    /// <summary>
    /// Moves the copied infos' triangles onto the new tree level by level. oldToNewSpace =
    /// inverse(old matrix) × new matrix, and children are paired by non-tool index. Pairing stops
    /// at the first old child that has no counterpart.
    /// </summary>
    private static void RebaseTrianglesOntoReplacedModels(PETextureAtlas newAtlas, PEModel oldModel, Matrix4x4 oldModelMatrix, PEModel newModel, Matrix4x4 newModelMatrix)
    {
        if (oldModel == null || newModel == null)
        {
            return;
        }

        Matrix4x4 oldToNewSpace = oldModelMatrix.inverse * newModelMatrix;
        foreach (PETextureInfo info in newAtlas.m_infoList)
        {
            info.RebaseTrianglesOntoReplacedModel(newModel, oldToNewSpace);
        }

        int childIndex = 0;
        foreach (PEPart oldChildPart in oldModel.ChildList)
        {
            if (oldChildPart.Model.IsTool)
            {
                continue;
            }

            PEPart newChildPart = GetChildOfSimpleIndex(newModel, childIndex++);
            if (newChildPart == null)
            {
                break;
            }

            RebaseTrianglesOntoReplacedModels(
                newAtlas,
                oldChildPart.Model,
                oldModelMatrix * oldChildPart.TransformMatrix,
                newChildPart.Model,
                newModelMatrix * newChildPart.TransformMatrix);
        }
    }



#region Make UVMapped Model

    /// <summary>
    /// Works on a copy, so the given part is left unchanged; null when the part has no atlas
    /// anywhere or the conversion fails.
    /// </summary>
    public static PEPart CreateUVMappedPart(PEPart part)
    {
        if (!HasAtlas(part.Model))
        {
            return null;
        }

        PEPart retPart = part.Copy(null);

        if (!MakeUVMappedModel(retPart.Model))
        {
            return null;
        }

        return retPart;
    }


    /// <summary>
    /// Bakes every atlas in the subtree into one UV-mapped texture. A temporary atlas packs all
    /// infos, and a single UV-mapped info is made from that packed image. All atlas links below
    /// root are then removed, each old info writes its UVs against the new atlas, and the root
    /// takes the new atlas. Returns false when the subtree has no infos.
    /// </summary>
    public static bool MakeUVMappedModel(PEModel rootModel)
    {
        Dictionary<PETextureInfo, PEModel> infoToModel = CollectInfosForMakingUVMappedModel(rootModel);

        if (infoToModel.Count == 0)
        {
            return false;
        }

        PETextureAtlas tmpAtlas = new PETextureAtlas();
        tmpAtlas.m_isIntialized = true;

        foreach (PETextureInfo info in infoToModel.Keys)
        {
            tmpAtlas.m_infoList.Add(info);
        }

        tmpAtlas.RearrangeAtlas();

        PETextureAtlas newAtlas = new PETextureAtlas();
        newAtlas.m_isIntialized = true;
        newAtlas.AddInfo(PETextureInfo.Create(PETexture.CreateWithTexture(tmpAtlas.m_atlasTexture), true, true));

        // Has to run after the infos are collected and packed, since collection reads the Atlas
        // and AncestorAtlas links this clears; the dictionary keeps the infos reachable.
        RemoveAtlasForAllDescendent(rootModel, null);

        foreach (KeyValuePair<PETextureInfo, PEModel> pair in infoToModel)
        {
            PETextureInfo info = pair.Key;
            PEModel model = pair.Value;

            info.ApplyUVMapsForMakingUVMappedModel(newAtlas, model, true);
        }

        newAtlas.RearrangeAtlas();

        rootModel.Atlas = newAtlas;
        rootModel.IsUVMapped = true;
        rootModel.HasTextureForRenderTexture = true;

        SetModifiedForMakingUVMappedModel(rootModel);

        return true;
    }


    /// <summary>
    /// Breadth-first over non-tool descendants, root included. A null target clears every Atlas and
    /// AncestorAtlas link; otherwise only links to that atlas are cleared.
    /// </summary>
    public static void RemoveAtlasForAllDescendent(PEModel rootModel, PETextureAtlas targetAtlas)
    {
        Queue<PEModel> modelQueue = new Queue<PEModel>();

        modelQueue.Enqueue(rootModel);

        while (modelQueue.Count > 0)
        {
            PEModel model = modelQueue.Dequeue();

            if (targetAtlas == null)
            {
                model.Atlas = null;
                model.AncestorAtlas = null;
            }
            else
            {
                if (model.Atlas == targetAtlas)
                {
                    model.Atlas = null;
                }

                if (model.AncestorAtlas == targetAtlas)
                {
                    model.AncestorAtlas = null;
                }
            }

            foreach (PEPart part in model.ChildList)
            {
                if (part.Model.IsTool)
                {
                    continue;
                }

                modelQueue.Enqueue(part.Model);
            }
        }
    }


    /// <summary>
    /// Marks the root Custom, and for each non-tool descendant covered by an ancestor atlas, also
    /// marks it and its ancestors up to, but not including, the root.
    /// </summary>
    private static void SetModifiedForMakingUVMappedModel(PEModel rootModel)
    {
        rootModel.SourceType = PEModel.SourceTypeT.Custom;

        Queue<PEPart> partQueue = new Queue<PEPart>();
        foreach (PEPart part in rootModel.ChildList)
        {
            if (part.Model.IsTool)
            {
                continue;
            }

            partQueue.Enqueue(part);
        }

        while (partQueue.Count > 0)
        {
            PEPart part = partQueue.Dequeue();

            if (part.Model.AncestorAtlas != null)
            {
                for (PEPart p = part; p != null && p.Model != rootModel; p = p.ParentPart)
                {
                    p.Model.SourceType = PEModel.SourceTypeT.Custom;
                }
            }

            foreach (PEPart childPart in part.Model.ChildList)
            {
                if (childPart.Model.IsTool)
                {
                    continue;
                }

                partQueue.Enqueue(childPart);
            }
        }
    }


    /// <summary>
    /// True if the model or any descendant holds an atlas or ancestor atlas; children flagged
    /// IsForTool are skipped.
    /// </summary>
    public static bool HasAtlas(PEModel model)
    {
        if (model.Atlas != null || model.AncestorAtlas != null)
        {
            return true;
        }

        foreach (PEPart childPart in model.ChildList)
        {
            if (childPart.IsForTool)
            {
                continue;
            }

            if (HasAtlas(childPart.Model))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Breadth-first over non-tool models. A model's own atlas wins over its ancestor atlas, and
    /// each info maps to the first, hence shallowest, model that reaches it.
    /// </summary>
    public static Dictionary<PETextureInfo, PEModel> CollectInfosForMakingUVMappedModel(PEModel rootModel)
    {
        Dictionary<PETextureInfo, PEModel> infoToModel = new Dictionary<PETextureInfo, PEModel>();

        Queue<PEModel> modelQueue = new Queue<PEModel>();

        modelQueue.Enqueue(rootModel);

        while (modelQueue.Count > 0)
        {
            PEModel model = modelQueue.Dequeue();

            PETextureAtlas atlas = model.Atlas;
            if (atlas == null)
            {
                atlas = model.AncestorAtlas;
            }

            if (atlas != null)
            {
                foreach (PETextureInfo info in atlas.m_infoList)
                {
                    if (!infoToModel.ContainsKey(info))
                    {
                        infoToModel.Add(info, model);
                    }
                }
            }

            foreach (PEPart part in model.ChildList)
            {
                if (part.Model.IsTool)
                {
                    continue;
                }

                modelQueue.Enqueue(part.Model);
            }
        }

        return infoToModel;
    }


    /// <summary>
    /// Recurses through every child, tools included, adjusting the infos of each sheared model that
    /// owns an atlas.
    /// </summary>
    public static void NormalizeForShearedModel(PEModel model)
    {
        if (model.IsSheared && model.Atlas != null)
        {
            foreach (PETextureInfo info in model.Atlas.m_infoList)
            {
                info.AdjustMatrixForShearedModel(model.ShearMatrix);
            }
        }

        foreach (PEPart part in model.ChildList)
        {
            NormalizeForShearedModel(part.Model);
        }
    }


    /// <summary>
    /// Gives each UV-mapped model that has no atlas its own atlas holding an empty texture, but
    /// only when the scan also found a model with an atlas. The texture is not packed here; the
    /// first Material access does that.
    /// </summary>
    public static void AddEmptyTextureToEmptyUVMappedModel(PEModel rootModel)
    {
        List<PEModel> noAtlasModelList = new List<PEModel>();
        bool hasAtlasModel = false;
        CollectUVMappedModelWOAtlas(rootModel, noAtlasModelList, out hasAtlasModel);

        if (!hasAtlasModel)
        {
            return;
        }

        if (noAtlasModelList.Count == 0)
        {
            return;
        }

        foreach (PEModel model in noAtlasModelList)
        {
            model.Atlas = new PETextureAtlas();
            model.Atlas.m_isIntialized = true;
            model.Atlas.AddInfo(PETextureInfo.Create(PETexture.Empty.Copy(), true));
        }
    }


    /// <summary>
    /// A UV-mapped model ends the descent: either it counts as having an atlas or it is listed as
    /// lacking one. Other models count only through their own Atlas, and their children are scanned
    /// only when independent child textures are allowed. Children's results are OR-ed together.
    /// </summary>
    private static void CollectUVMappedModelWOAtlas(PEModel model, List<PEModel> noAtlasModelList, out bool hasAtlasModel)
    {
        hasAtlasModel = false;

        if (model.IsUVMapped)
        {
            if (model.Atlas != null || model.AncestorAtlas != null)
            {
                hasAtlasModel = true;
                return;
            }
            else
            {
                noAtlasModelList.Add(model);
                return;
            }
        }

        if (model.Atlas != null)
        {
            hasAtlasModel = true;
        }

        if (!CanChildHaveIndependentTexture(model))
        {
            return;
        }

        bool hasAtlasModelChild = false;
        foreach (PEPart part in model.ChildList)
        {
            if (part.Model.IsTool)
            {
                continue;
            }

            CollectUVMappedModelWOAtlas(part.Model, noAtlasModelList, out hasAtlasModelChild);
            hasAtlasModel = hasAtlasModel || hasAtlasModelChild;
        }
    }

#endregion


#region for Editor

    /// <summary>
    /// Packs the texture and then lets each info write UVs for the given UV-mapped model.
    /// </summary>
    public void InitializeAtlasTexture(PEModel model)
    {
        RearrangeAtlas();

        foreach (PETextureInfo info in m_infoList)
        {
            info.ApplyUVMapsForUVMappedModel(this, model, false);
        }
    }


    /// <summary>
    /// Treats the colour's material as transparent when its destination blend is OneMinusSrcAlpha.
    /// The flag is set before Material is read, so the matching clone receives the copied settings.
    /// The atlas texture is rebound afterwards.
    /// </summary>
    public void SetMaterial(int colorCode)
    {
        Material srcMaterial = MaterialForDrawable.GetMaterial(colorCode);

        if (srcMaterial.GetInt("_DstBlend") == (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha)
        {
            m_isTransparentMaterial = true;
            CopyMaterialTransparent(srcMaterial);
        }
        else
        {
            m_isTransparentMaterial = false;
            CopyMaterialOpaque(srcMaterial);
        }

        Material.color = srcMaterial.color;
        Material.SetTexture("_PrintTex", m_atlasTexture);
    }


    /// <summary>
    /// The transparent clone takes only the main texture, with its offset and scale, from the
    /// source.
    /// </summary>
    private void CopyMaterialTransparent(Material srcMaterial)
    {
        Material thisMaterial = Material;

        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_MainTex");
    }

    /// <summary>
    /// Copies blend state, render queue, shader keywords, scalar properties, textures and GI flags
    /// from the source into the opaque clone. Texture presence decides keywords, since a Unity
    /// object converts to true only when it exists.
    /// </summary>
    private void CopyMaterialOpaque(Material srcMaterial)
    {
        Material thisMaterial = Material;

        thisMaterial.SetFloat("_Mode", srcMaterial.GetFloat("_Mode"));

        thisMaterial.SetInt("_SrcBlend", srcMaterial.GetInt("_SrcBlend"));
        thisMaterial.SetInt("_DstBlend", srcMaterial.GetInt("_DstBlend"));
        thisMaterial.SetInt("_ZWrite", srcMaterial.GetInt("_ZWrite"));
        thisMaterial.renderQueue = srcMaterial.renderQueue;

        SetKeyword(thisMaterial, "_ALPHATEST_ON", srcMaterial.IsKeywordEnabled("_ALPHATEST_ON"));
        SetKeyword(thisMaterial, "_ALPHABLEND_ON", srcMaterial.IsKeywordEnabled("_ALPHABLEND_ON"));
        SetKeyword(thisMaterial, "_ALPHAPREMULTIPLY_ON", srcMaterial.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON"));

        SetKeyword(thisMaterial, "_NORMALMAP", srcMaterial.GetTexture("_BumpMap") || srcMaterial.GetTexture("_DetailNormalMap"));
        SetKeyword(thisMaterial, "_METALLICGLOSSMAP", srcMaterial.GetTexture("_MetallicGlossMap"));
        SetKeyword(thisMaterial, "_PARALLAXMAP", srcMaterial.GetTexture("_ParallaxMap"));
        SetKeyword(thisMaterial, "_DETAIL_MULX2", srcMaterial.GetTexture("_DetailAlbedoMap") || srcMaterial.GetTexture("_DetailNormalMap"));

        bool shouldEmissionBeEnabled = srcMaterial.GetColor("_EmissionColor").maxColorComponent > 0.00039215686f;
        SetKeyword(thisMaterial, "_EMISSION", shouldEmissionBeEnabled);

        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_MainTex");

        thisMaterial.SetFloat("_Cutoff", srcMaterial.GetFloat("_Cutoff"));

        thisMaterial.SetFloat("_Glossiness", srcMaterial.GetFloat("_Glossiness"));
        thisMaterial.SetFloat("_Metallic", srcMaterial.GetFloat("_Metallic"));
        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_MetallicGlossMap");

        thisMaterial.SetFloat("_BumpScale", srcMaterial.GetFloat("_BumpScale"));
        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_BumpMap");

        thisMaterial.SetFloat("_Parallax", srcMaterial.GetFloat("_Parallax"));
        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_ParallaxMap");

        thisMaterial.SetFloat("_OcclusionStrength", srcMaterial.GetFloat("_OcclusionStrength"));
        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_OcclusionMap");

        thisMaterial.SetColor("_EmissionColor", srcMaterial.GetColor("_EmissionColor"));
        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_EmissionMap");

        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_DetailMask");
        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_DetailAlbedoMap");
        thisMaterial.SetFloat("_DetailNormalMapScale", srcMaterial.GetFloat("_DetailNormalMapScale"));
        CopyTextureFromMaterial(thisMaterial, srcMaterial, "_DetailNormalMap");

        thisMaterial.globalIlluminationFlags = srcMaterial.globalIlluminationFlags;
    }


    private void SetKeyword(Material thisMaterial, string keyword, bool state) 
    {
        if (state)
        {
            thisMaterial.EnableKeyword(keyword);
        }
        else
        {
            thisMaterial.DisableKeyword(keyword);
        }
    }


    /// <summary>
    /// Copies the texture under one property name together with its offset and scale.
    /// </summary>
    private void CopyTextureFromMaterial(Material thisMaterial, Material srcMaterial, string keyword)
    {
        thisMaterial.SetTexture(keyword, srcMaterial.GetTexture(keyword));
        thisMaterial.SetTextureOffset(keyword, srcMaterial.GetTextureOffset(keyword));
        thisMaterial.SetTextureScale(keyword, srcMaterial.GetTextureScale(keyword));
    }

#endregion

}
