/*
 * Represents one placed instance of a model in a part tree. It holds a local transform relative to
 * its parent part, a color code, state flags and a PEModel whose child list holds the child parts.
 * Global matrices, rotations and bounds are built lazily from the chain of parent links and
 * cached. TransformModified, ParentTransformChanged, ModelModified and ModifiedByModifier clear
 * those caches and push the change down through the model's child list. Instantiate runs once per
 * part after a model is assigned: it copies non-custom models, links and instantiates children
 * recursively, then applies the pending PE scale, conversion and atlas setup. The attaching-point
 * methods search this part and its body descendants for offsets and return the point where another
 * part attaches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

/// <summary>
/// Each part reaches its children only through m_model.ChildList and its parent only through
/// m_parentPart, so both links must be kept in step when parts are moved between models.
/// </summary>
public class PEPart : IBLPart {
	public delegate void VoidDelegate();

	private PEModel m_model;
    private string m_fileName;
	/// <summary>
	/// A value of 16 is treated by AdjustedColorCode as "take the color of the nearest ancestor".
	/// </summary>
	private int m_colorCode;

    /// <summary>
    /// GlobalTransformMatrix multiplies the cached product of the ancestors' matrices on the left
    /// of this matrix.
    /// </summary>
    private Matrix4x4 m_transformMatrix;//not including parent's m_transformMatrix
    private Vector3 m_peScale;//It would also affect child models. It would not affect the digit number of TransformMatrix even inverse

    /// <summary>
    /// A negative x component marks the value as not yet computed, and the OriginalModelSize getter
    /// then rebuilds it. ModelModified resets it this way.
    /// </summary>
    private Vector3 m_originalModelSize;//Model size after its peScale (that should not be multiplied for model size)
	private PEPart m_parentPart;

	private bool m_isSelected;
	private bool m_isRemoved;//to be removed when it is undoed after picture conversion
	private bool m_isInverted;
    private bool m_isTemp;

    /// <summary>
    /// Vertices expressed in the parent's space using only this part's local matrix. Null means the
    /// cache is stale.
    /// </summary>
    private Vector3[] m_cachedAllVerticesForParent;
    /// <summary>
    /// Null here marks the whole bounds cache as stale, including the box vertices and min/max
    /// points below. Every getter for those values checks only this field.
    /// </summary>
    private Vector3[] m_cachedBoundsVertices;
    private Vector3[] m_cachedBoundingBoxVertices;
    private Vector3[] m_cachedMeshBoundingBoxVertices;
    private Vector3 m_cachedMinPoint;
    private Vector3 m_cachedMaxPoint;
    /// <summary>
    /// Covers m_cachedPosition, m_cachedScale and m_cachedRotation, which are decomposed from
    /// m_transformMatrix alone.
    /// </summary>
    private bool m_isCachedTransformValid;
    private Vector3 m_cachedPosition;
    private Vector3 m_cachedScale;
    private Quaternion m_cachedRotation;
    /// <summary>
    /// Covers m_cachedAncestorMatrix and m_cachedAncestorRotation, which depend only on the parent
    /// chain and not on this part's own matrix.
    /// </summary>
    private bool m_isCachedAncestorTransformValid;
    private Matrix4x4 m_cachedAncestorMatrix;
    private Quaternion m_cachedAncestorRotation;

	/// <summary>
	/// Set by IsShearedPart and cleared only by ResetShearedCheck.
	/// </summary>
	private bool m_isShearChecked;
	private bool m_isBelongToParent;
	private bool m_isRepeating;
	private bool m_isConvertedStudioPart;
	private bool m_isConvertingNeeded;
	
	private bool m_isInstantiated;

	private Drawable m_drawable;

    /// <summary>
    /// Makes IsPunch true for this part and all of its descendants without touching the model.
    /// </summary>
    private bool m_temporaryPunch = false;
    private bool m_isForTool;

    /// <summary>
    /// The keys are int arrays, so the dictionary compares them by reference. For that reason
    /// AddTempPathAndAtlas scans the entries with EqualPath instead of using a lookup.
    /// </summary>
    private Dictionary<int[], PETextureAtlas> m_tempPathToAtlasDic = null;

    public event VoidDelegate onTransformMatrixChanged;
    public event VoidDelegate onSelectionStateChanged;
    public event VoidDelegate onModelReassigned;

    /// <summary>
    /// m_isConvertingNeeded starts true, but IsConvertingNeeded also requires
    /// m_isConvertedStudioPart, so no conversion happens until that flag is set.
    /// </summary>
    public PEPart() {
		m_model = null;
        m_fileName = "";
        m_colorCode = 16;
        m_transformMatrix = Matrix4x4.identity;
        m_peScale = Vector3.one;
        m_parentPart = null;
        m_originalModelSize = -Vector3.one;

        m_cachedBoundsVertices = null;
        m_isCachedAncestorTransformValid = false;
        m_isCachedTransformValid = false;

        m_isRemoved = false;
        m_isShearChecked = false;
        m_isBelongToParent = false;
        m_isRepeating = false;
        m_isInverted = false;
        m_isTemp = false;
		m_isInstantiated = false;

        m_isConvertedStudioPart = false;
        m_isConvertingNeeded = true;

        m_drawable = null;
        m_temporaryPunch = false;

        m_isForTool = false;
        m_tempPathToAtlasDic = null;
    }
/// <summary>
/// If the copied model reports IsModified, ModelModified is run on the new part. That clears its
/// caches, forces OriginalModelSize to be recomputed and may reset the PE scale.
/// </summary>
public PEPart Copy(Dictionary<PEPart, PEPart> replacingChildDic = null)
	{
		PEPart newPart = new PEPart();

		CopyToOther(newPart, replacingChildDic);

		if (newPart.Model != null && newPart.Model.IsModified) {//same as PEModel.Copy()
			newPart.ModelModified();
		}

		return newPart;
	}
	/// <summary>
	/// Fields are copied one by one. Selection, removal, temporary punch, drawable, tool flag and
	/// event handlers are not carried over. The parent reference and the atlas dictionary are the
	/// same objects as the source's, while the model is replaced by the result of m_model.Copy with
	/// the replacement map.
	/// </summary>
	protected void CopyToOther(PEPart newP, Dictionary<PEPart, PEPart> replacingChildDic = null) {
		if (m_model != null) {
			newP.Model = m_model.Copy(replacingChildDic);
		}

        newP.m_fileName = m_fileName;
        newP.m_colorCode = m_colorCode;
        newP.m_transformMatrix = m_transformMatrix;
		newP.m_peScale = m_peScale;
		newP.m_parentPart = m_parentPart;
		newP.m_originalModelSize = m_originalModelSize;

		newP.m_isShearChecked = m_isShearChecked;
		newP.m_isConvertedStudioPart = m_isConvertedStudioPart;
		newP.m_isConvertingNeeded = m_isConvertingNeeded;
		newP.m_isBelongToParent = m_isBelongToParent;
		newP.m_isRepeating = m_isRepeating;
		newP.m_isInverted = m_isInverted;
		newP.m_isTemp = m_isTemp;
		newP.m_isInstantiated = m_isInstantiated;

		newP.m_tempPathToAtlasDic = m_tempPathToAtlasDic;

		// For a source that was already instantiated, the copied model is bound to the new part
		// through SetPart, so its children refer to the copy and not to the source.
		if (m_isInstantiated) {
			newP.SetParentPartOfChildren();
		}
	}

	/// <summary>
	/// The setter ignores any value that is not a PEModel, including null, so this property cannot
	/// clear the model.
	/// </summary>
	public IBLModel IModel {
		get{
			return m_model;}
		set{
			PEModel model = value as PEModel;
			if (model == null) {
				return;
			}
			Model = model;
		}
	}

    public PEModel Model
    {
        get
        {
            return m_model;
        }
        set
        {
            // Assigning the same model reference again does nothing and does not fire
            // onModelReassigned. The setter does not clear any cache.
            if (m_model == value)
            {
                return;
            }

            m_model = value;

            if (onModelReassigned != null) {
                onModelReassigned();
            }
        }
    }

    /// <summary>
    /// The getter prefers the model's non-empty FileName. The setter cuts names ending in ".dat"
    /// down to the file name through LDrawPathLibrary before storing them.
    /// </summary>
    public string FileName {
        get {
            if (m_model != null && !String.IsNullOrEmpty(m_model.FileName)) {
                return m_model.FileName;
            }

            return m_fileName;
        }
        set {
            if (value.EndsWith(".dat")) {
                value = LDrawPathLibrary.extractFileNameFromPath(value);
            }
            m_fileName = value;
        }
    }

	public Drawable Drawable{
		get{
			return m_drawable;}
		set{
			m_drawable = value;
		}
	}

	public int ColorCode
	{
		get
		{
			return m_colorCode;
		}
		set
		{
			m_colorCode = value;
		}
	}
	/// <summary>
	/// Example: this part has 16, its parent has 16 and its grandparent has 4, so the result is 4.
	/// If every ancestor has 16, GetAncestorColorCode returns 19.
	/// </summary>
	public int AdjustedColorCode
	{
		get{
			if (m_colorCode != 16) {
				return m_colorCode;
			}

			return GetAncestorColorCode ();
		}
	}

    public PEPart ParentPart
    {
        get
        {
            return m_parentPart;
        }
        // Only this part's ancestor cache and bounds are marked stale here. Its own descendants
        // are not walked.
        set
        {
            m_parentPart = value;
            ParentTransformChanged();
        }
    }

    public Matrix4x4 TransformMatrix
    {
        //Note: Not allowing singular transform matrix
        get
        {
            return m_transformMatrix;
        }
        // Skipping equal values avoids clearing caches and firing the event needlessly.
        // TransformModified runs before the event, so handlers see invalidated caches and read
        // fresh values.
        set
        {
            if (value == m_transformMatrix) {
                return;
            }

            m_transformMatrix = value;
            TransformModified();

            if (onTransformMatrixChanged != null) {
                onTransformMatrixChanged();
            }
        }
    }
	/// <summary>
	/// Example: with a parent that translates by (10,0,0), the getter adds that to a local
	/// translation of (2,0,0), giving (12,0,0). Setting a global translation of (12,0,0) solves the
	/// local matrix back to a translation of (2,0,0).
	/// </summary>
	public Matrix4x4 GlobalTransformMatrix
	{
		get
		{
            if (!m_isCachedAncestorTransformValid) {
                UpdateAncestorTransformMatrix();
            }
			return m_cachedAncestorMatrix * m_transformMatrix ;
		}
		set
		{
            if (!m_isCachedAncestorTransformValid) {
                UpdateAncestorTransformMatrix();
            }

			// This needs the ancestor product to be invertible. The result goes through
			// TransformMatrix, so caches are cleared and the event fires.
			TransformMatrix = m_cachedAncestorMatrix.inverse * value;
		}
	}

    public Matrix4x4 AncestorMatrix
    {
        get
        {
            if (!m_isCachedAncestorTransformValid) {
                UpdateAncestorTransformMatrix();
            }
            return m_cachedAncestorMatrix;
        }
    }

	public Vector3 PEScale
	{
		get
		{
			return m_peScale;
		}
		// The setter only stores the value. It neither rescales the model nor clears any cache.
		// Instantiate and ModelModified are where the value is consumed or reset.
		set
		{
			if (m_peScale == value) {
				return;
			}

            m_peScale = value;
        }
	}

    public bool IsSelected {
        get {
            return m_isSelected;
        }
    }
    /// <summary>
    /// Only direct children in the model's child list are checked, not deeper descendants.
    /// </summary>
    public bool IsChildSelected {
        get {
            if (m_model == null) {
                return false;
            }
            foreach (PEPart child in m_model.ChildList) {
                if (child.IsSelected) {
                    return true;
                }
            }
            return false;
        }
    }
    public void SetSelected(bool isSelected) {
        if (m_isSelected == isSelected) {
            return;
        }
        m_isSelected = isSelected;

        if (onSelectionStateChanged != null) {
            onSelectionStateChanged();
        }
    }


    /// <summary>
    /// Corners of the model's bounds in global space. If the model is null, the update returns
    /// without filling the cache, so this returns null.
    /// </summary>
    public Vector3[] BoundsVertices
    {
        get
        {
            if (m_cachedBoundsVertices == null) {
                UpdateBoundsVertices();
            }

            return m_cachedBoundsVertices;
        }
    }
    public Vector3[] BoundingBoxVertices {
        get
        {
            if (m_cachedBoundsVertices == null) {
                UpdateBoundsVertices();
            }

            return m_cachedBoundingBoxVertices;
        }
    }
    public Vector3[] MeshBoundingBoxVertices {
        get
        {
            if (m_cachedBoundsVertices == null) {
                UpdateBoundsVertices();
            }

            return m_cachedMeshBoundingBoxVertices;
        }
    }

    /// <summary>
    /// Not cleared by ParentTransformChanged, since it depends only on the local matrix and the
    /// model.
    /// </summary>
    public Vector3[] AllVerticesForParent
    {
        get
        {
            if (m_cachedAllVerticesForParent == null) {
                UpdateAllVerticesForParent();
            }

            return m_cachedAllVerticesForParent;
        }
    }
	public Vector3 MinPoint
    {
        get
        {
            if (m_cachedBoundsVertices == null) {
                UpdateBoundsVertices();
            }
            return m_cachedMinPoint;
        }
    }
    public Vector3 MaxPoint
    {
        get
        {
            if (m_cachedBoundsVertices == null) {
                UpdateBoundsVertices();
            }
            return m_cachedMaxPoint;
        }
    }
    /// <summary>
    /// Center and Size describe the global axis-aligned box built from BoundsVertices. With
    /// rotation, this box can be larger than the model's own box.
    /// </summary>
    public Vector3 Center {
        get
        {
            return 0.5f * (MinPoint + MaxPoint);
        }
    }

    public Vector3 Size {
        get
        {
            return MaxPoint - MinPoint;
        }
    }


    /// <summary>
    /// Midpoint of the model's mesh bounds in model space, carried to global space. A model must be
    /// assigned.
    /// </summary>
    public Vector3 MeshCenter {
        get {
            return GlobalTransformMatrix.MultiplyPoint3x4(0.5f * (m_model.MeshMinPoint + m_model.MeshMaxPoint));
        }
    }
    public Vector3 Position
    {
        get
        {
            if (!m_isCachedTransformValid) {
                UpdateTransformCache();
            }
            return m_cachedPosition;
        }
        // Only the translation column is replaced. Going through TransformMatrix clears caches and
        // fires the event.
        set
        {
            TransformMatrix = Matrix4x4Util.SetPosition(m_transformMatrix, value);
        }
    }
    /// <summary>
    /// The translation column of the global matrix. The setter rewrites that column, and
    /// GlobalTransformMatrix converts it back into a local matrix.
    /// </summary>
    public Vector3 GlobalPosition {
        get
        {
            return GlobalTransformMatrix.GetColumn(3);
        }
        set
        {
            GlobalTransformMatrix = Matrix4x4Util.SetPosition(GlobalTransformMatrix, value);
        }
    }

    public Vector3 Scale {
        get {
            if (!m_isCachedTransformValid) {
                UpdateTransformCache();
            }
            return m_cachedScale;
        }
    }
    public Quaternion Rotation {
        get {
            if (!m_isCachedTransformValid) {
                UpdateTransformCache();
            }
            return m_cachedRotation;
        }
    }
    public Quaternion GlobalRotation {
        get {
            if (!m_isCachedAncestorTransformValid) {
                UpdateAncestorTransformMatrix();
            }

            // Ancestor rotation is applied outside the local rotation, matching the matrix order
            // ancestor times local.
            return m_cachedAncestorRotation * Rotation;
        }
    }
    //Since Matrix44 may have singular value,
    //this value could be different from realScale, which is the same value in the file and model's
    public Vector3 GlobalScale {
        get {
            // The linear part of the global matrix maps (1,1,1), and the inverse global rotation
            // is then taken off. For a matrix of the form R·diag(2,3,1), this gives R·(2,3,1) and
            // then (2,3,1).
            Vector3 oneTransformed = GlobalTransformMatrix.MultiplyVector(Vector3.one);
            return Quaternion.Inverse(GlobalRotation) * oneTransformed;
        }//setting global scaling is not allowed
    }

    public Vector3 OriginalModelSize {
        get {
            // Example: a model size of (40,24,20) with a PE scale of (2,1,1) gives (20,24,20),
            // which is then kept until reset to a negative value.
            if (m_originalModelSize.x < 0) {
                Vector3 transformedModelSize = m_model.Size;
                transformedModelSize.x /= m_peScale.x;
                transformedModelSize.y /= m_peScale.y;
                transformedModelSize.z /= m_peScale.z;

                m_originalModelSize = transformedModelSize;
            }

            return m_originalModelSize;
        }
        set {
            m_originalModelSize = value;
        }
    }

    public bool IsRemoved {
        get {
            return m_isRemoved;
        }
        // The value is pushed down recursively through the model's children. A child that already
        // holds the value returns at once and does not pass it further down.
        set {
            if (m_isRemoved == value) {
                return;
            }
            m_isRemoved = value;

            if (m_model != null) {
                foreach (PEPart child in m_model.ChildList) {
                    child.IsRemoved = value;//to be applied to offset connectivity part as well
                }
            }
        }
    }


    public bool IsInverted {
        get
        {
            // For a divided model, the parent's stored field is read directly, not the parent's
            // getter, so only one level up is consulted.
            if (m_model != null && m_model.IsDivided && m_parentPart != null)
            {
                return m_parentPart.m_isInverted;
            }

            return m_isInverted;
        }
        set
        {

            m_isInverted = value;

        }
    }

    public bool IsTemp {
        get {
            return m_isTemp;
        } set {
            m_isTemp = value;
        }
    }
    public bool IsForTool {
        get {
            return m_isForTool;
        }
        set {
            m_isForTool = value;
        }
    }
    public bool IsShearChecked
    {
        get
        {
            return m_isShearChecked;
        }
    }

    public bool IsConvertedStudioPart {
        get {
            // With a model, the stored flag counts only when the model is LDraw and not custom.
            // Without a model, the raw flag is returned.
            if (m_model == null) {
                return m_isConvertedStudioPart;
            }

            return m_model.IsLDraw && !m_model.IsCustom && m_isConvertedStudioPart;
        } set {
            m_isConvertedStudioPart = value;
        }
    }
    public bool IsConvertingNeeded {
        get {
            // Reads the raw m_isConvertedStudioPart field, so the model checks in
            // IsConvertedStudioPart do not apply here.
            return m_isConvertedStudioPart && m_isConvertingNeeded;
        }
        set {
            m_isConvertingNeeded = value;
        }
    }

    public bool IsBelongToParent {
        get {
            // A divided model makes this true even when the stored flag is false.
            if (m_isBelongToParent) {
                return true;
            }

            if (m_model != null && m_model.IsDivided) {
                return true;
            }
            return false;
        }
        set {
            m_isBelongToParent = value;
        }
    }

    public bool IsRepeating {
        get {
			return m_isRepeating;
        }
		set{
			m_isRepeating = value;
		}
    }

    /// <summary>
    /// Follows parent links up to the root. A part without a parent returns itself.
    /// </summary>
    public PEPart TopAncestor {
        get {
            PEPart result = this;
            while (result.m_parentPart != null) {
                result = result.m_parentPart;
            }
            return result;
        }
    }

    /// <summary>
    /// Returns the nearest selected strict ancestor, or null. This part's own selection is not
    /// considered.
    /// </summary>
    public PEPart SelectedAncestor
    {
        get
        {
            PEPart selectedParent = m_parentPart;
            while (selectedParent != null)
            {
                if (selectedParent.IsSelected)
                {
                    break;
                }

                selectedParent = selectedParent.m_parentPart;
            }

            return selectedParent;
        }
    }


	public bool IsInstantiated{
		get{
			return m_isInstantiated;
		}
	}
	public bool IsPunch {
		get{
            // The walk goes from this part upward. A temporary punch flag wins before the model is
            // looked at. A part with no model ends the walk with false, even if a higher
            // ancestor's model is a punch.
            for (PEPart part = this; part != null; part = part.m_parentPart) {
                if (part.m_temporaryPunch) {
                    return true;
                }
                if (part.m_model == null) {
                    return false;
                }
                if (part.m_model.IsPunch) {
                    return true;
                }
            }

            return false;
		}
	}

	public int IndexInModel {
		get {
            PEModel parentModel;
            // A root part has no parent model, so the editor's loaded model is used as its
            // container.
            if (m_parentPart != null) {
                parentModel = m_parentPart.m_model;
            } else {
                parentModel = BLPartEditor.Instance.LoadedModel;
            }

            return parentModel.IndexOfChild(this);
        }
	}

    public Dictionary<int[], PETextureAtlas> TempPathToAtlasDic {
        get {
            return m_tempPathToAtlasDic;
        }
    }

    /// <summary>
    /// Uses the given matrix in place of this part's transform, so callers can test other
    /// placements of the same model.
    /// </summary>
    public void GetMinMaxPoint(Matrix4x4 matrix, out Vector3 minPoint, out Vector3 maxPoint) {
        Vector3[] newVertices = Vector3Util.CreateTransformedArray(Model.BoundsVertices, matrix, -1);

        Vector3Util.GetMinMaxPoint(newVertices, out minPoint, out maxPoint);
    }

    /// <summary>
    /// The local matrix is split into position, rotation and a shear matrix. When that split fails,
    /// the position comes from column 3, the rotation comes from the matrix and the shear is
    /// identity. Either way the transform cache is filled and marked valid.
    /// </summary>
    public bool IsShearedPart(out Matrix4x4 shearMatrix) {
        m_isShearChecked = true;

        Vector3 position;
        Quaternion rotation;

        if (!Matrix4x4Util.GetTRSS(m_transformMatrix, out position, out rotation, out shearMatrix))
        {
            position = m_transformMatrix.GetColumn(3);
            rotation = Matrix4x4Util.getQuaternionFromTransformMatrix(m_transformMatrix);
            shearMatrix = Matrix4x4.identity;
        }

        m_cachedPosition = position;
        m_cachedRotation = rotation;
        m_isCachedTransformValid = true;

        float eps = 0.01f;

        // Any upper off-diagonal shear entry above 0.01 counts as sheared. The local matrix is
        // then rebuilt as pure translation and rotation with unit scale, written straight to the
        // field, and the cached scale becomes one.
        if (Mathf.Abs(shearMatrix.m01) > eps ||
            Mathf.Abs(shearMatrix.m02) > eps ||
            Mathf.Abs(shearMatrix.m12) > eps)
        {
            m_cachedScale = Vector3.one;
            m_transformMatrix = Matrix4x4.TRS(position, rotation, Vector3.one);
            return true;
            //Note: scale value in Matrix4x4.TRS for toolPart has danger of singular value effect (i.e. distorted coordinate)
        }

        // Without shear, the diagonal holds the per-axis scale. For example, a diagonal of 2, 1, 1
        // caches a scale of (2,1,1).
        m_cachedScale.x = shearMatrix.m00;
        m_cachedScale.y = shearMatrix.m11;
        m_cachedScale.z = shearMatrix.m22;

        return false;
    }

    public void ResetShearedCheck() {
        m_isShearChecked = false;
    }

public void Instantiate()
{
    // The flag is set before anything else, so recursion or repeated calls return at once. A part
    // without a model is still marked instantiated.
    if (m_isInstantiated) {
        return;
    }
    m_isInstantiated = true;

	if (m_model == null) {
		return;
	}

	// A model marked as texture type but of another class is swapped for a PEModelTexture. The
	// rest of the setup, including children and the atlas, is skipped for it.
	if (m_model.ModelType == PEModel.ModelTypeT.Texture && !(m_model is PEModelTexture)) { //ld model converted to this type
		m_model = PEModelTexture.Create(m_model);
		return;
	} else if (m_model is PEModelConnectivity) {
		PEModelConnectivity connModel = m_model as PEModelConnectivity;
        // After the connectivity model refreshes its bounds from the mesh, the vertex caches of
        // this part and of every ancestor are cleared, because their bounds include this part.
        connModel.UpdateMinMaxByMesh();
        ModifiedByModifier();
        connModel.SetPart(this);
        for (PEPart parent = m_parentPart; parent != null; parent = parent.m_parentPart)
        {
            parent.ModifiedByModifier();
        }
	}

    // The model is replaced by the result of Copy and assigned through Model, so onModelReassigned
    // fires.
    if (!m_model.IsCustom) {//models whose SavedFileName == "" do not call copy
        Model = m_model.Copy();
    }

    if (m_isRepeating) {//should be placed after new model has been copied
        PERepeatInfo.InstantiatePart(this);
    }

    // Children are linked, their ancestor cache is marked stale and they are instantiated depth
    // first, before this part's size and scale are processed.
    foreach (PEPart childPart in m_model.ChildList)
    {
        childPart.m_parentPart = this;
        childPart.ParentTransformChanged();
        childPart.Instantiate();
    }

    // Taken before the PE scale is applied, so it is the unscaled model size.
    m_originalModelSize = m_model.Size;

    // m_peScale is reset to one before the stored value is handed to PEScaler.PEScale, so the
    // scaler starts from the unscaled state.
    if (m_peScale != Vector3.one)
    {
        Vector3 oldPEScale = m_peScale;
        m_peScale = Vector3.one;

        PEScaler.PEScale(this, oldPEScale);
    }

    if (IsConvertingNeeded) {
        StudioPartConverter.ConvertStudioPart(this);
    }

    // An atlas is created when the model has none. When the atlas exists but has no texture, only
    // the texture is initialized.
    if (m_model.Atlas == null) {
        m_model.InitializeAtlas(this);
    } else if (m_model.Atlas.AtlasTexture == null) {
        m_model.Atlas.InitializeAtlasTexture(m_model);
    }


    // The UV margin pass runs once, and the flag is cleared afterwards.
    if (m_model.NeedCalculatingMarginUV && m_model.Atlas != null) {
        m_model.Atlas.GetFirstInfo().ApplyUVMapsForMakingUVMappedModel(m_model.Atlas, m_model, true);
        m_model.NeedCalculatingMarginUV = false;
    }
}

/// <summary>
/// The index counter advances only for Connectivity entries. Other IConnectivity kinds are skipped
/// without leaving gaps in the numbering.
/// </summary>
public void AddConnectivities(){
    List<IConnectivity> connList = ConnectivityLibrary.Instance.GetConnectivityForModel(m_model);
    if (connList == null || connList.Count == 0) {
        return;
    }

    int count = 0;
    foreach (IConnectivity iConn in connList) {
        if (iConn is Connectivity) {
            AddConnectivity(iConn as Connectivity, count++);
        }
    }
}
/// <summary>
/// The parent field is set directly, without ParentTransformChanged.
/// </summary>
public PEPart AddConnectivity(Connectivity conn, int index){
        PEPart part = m_model.AddConnectivity(conn, index);
        part.m_parentPart = this;

		return part;
}

/// <summary>
/// The target shares this part's model object, and its original size is taken from the current
/// model size.
/// </summary>
public void CopyForGroupLayer(PEPart target)
{
    target.m_fileName = m_fileName;
    target.Model = m_model;
    target.m_colorCode = m_colorCode;
    target.m_originalModelSize = m_model.Size;
    target.m_isShearChecked = m_isShearChecked;
    target.m_isInverted = m_isInverted;
}
/// <summary>
/// Splits this part into two levels. A new child part takes over the current model (renamed
/// childName), its color and its flags, while this part gets a new group model named thisName that
/// holds only that child. The child keeps an identity matrix, so its global placement equals this
/// part's.
/// </summary>
public PEPart CreateGroupLayer(string childName, string thisName)
{
    PEPart newPart = new PEPart();

    newPart.m_fileName = childName;
    m_model.FileName = childName;
    // This must run before the fields of this part are reset below, so the new child keeps the old
    // color, inversion and shear state.
    CopyForGroupLayer(newPart);
    newPart.m_isInstantiated = true;

    foreach (PEPart childPart in m_model.ChildList)
    {
        // Children are instantiated first and then re-pointed to the new part, because Instantiate
        // links grandchildren but not the child's own parent.
        childPart.Instantiate();
        childPart.m_parentPart = newPart;
    }
    newPart.m_parentPart = this;


    m_fileName = thisName;
    m_colorCode = 16;
    m_originalModelSize = m_model.Size;
    m_isInverted = false;
    // The old model is kept so its author, description and item number can be copied onto the
    // group model.
    PEModel model = m_model;
    Model = PEModel.CreateGroup(thisName, null);
    m_model.AddChild(newPart);
    m_model.Author = model.Author;
    m_model.Description = model.Description;
    m_model.BLItemNo = model.BLItemNo;

    return newPart;
}


	public void SetParentPartOfChildren(){
		if (m_model == null) {
			return;
		}

		m_model.SetPart (this);
	}


/// <summary>
/// The ancestor cache stays valid, because this part's ancestors have not moved. Descendants get
/// their ancestor cache and bounds cleared.
/// </summary>
public void TransformModified()
    {
        m_cachedAllVerticesForParent = null;
        m_cachedBoundsVertices = null;
        m_isCachedTransformValid = false;

        NotifyTransformChangedToDescendants();//descendent would be notified
    }
    /// <summary>
    /// Transform caches are kept. Only vertex caches and the model's own cache are cleared.
    /// </summary>
    public void ModifiedByModifier()
    {
        m_cachedAllVerticesForParent = null;
        m_cachedBoundsVertices = null;

        if (m_model != null) {
            m_model.ClearCache();
        }
    }
    /// <summary>
    /// Also resets OriginalModelSize. When the PE scale is more than 0.001 away from one, it is
    /// reset to one and every descendant is marked modified too.
    /// </summary>
    public void ModelModified()//not transform modified
    {
        m_cachedAllVerticesForParent = null;
        m_cachedBoundsVertices = null;

        m_originalModelSize = -Vector3.one;

        if (m_model != null) {
            m_model.NotifyModified();
            if (Vector3.Distance(m_peScale, Vector3.one) > 0.001f)
            {
                m_peScale = Vector3.one;
                DescendentsModified();
            }
        }
    }
    /// <summary>
    /// Each child is marked modified and then its own subtree, recursively.
    /// </summary>
    private void DescendentsModified()
    {
        foreach (PEPart childPart in m_model.ChildList)
        {
            childPart.ModelModified();

            childPart.DescendentsModified();
        }
    }
    /// <summary>
    /// Local-space caches (AllVerticesForParent and the local TRS) stay valid, because they do not
    /// depend on the parent chain.
    /// </summary>
    public void ParentTransformChanged()
    {
        m_cachedBoundsVertices = null;
        m_isCachedAncestorTransformValid = false;
    }
    public void NotifyTransformChangedToDescendants()
    {
        if (m_model == null) {
            return;
        }
        foreach (PEPart childPart in m_model.ChildList)
        {
            childPart.ParentTransformChanged();
            childPart.NotifyTransformChangedToDescendants();
        }
    }

	/// <summary>
	/// Strict check: a part is not its own ancestor, and the walk starts at the given part's
	/// parent.
	/// </summary>
	public bool IsAncestorOf(PEPart part){
		PEPart ancestor = part.m_parentPart;
		while (ancestor != null) {
			if (ancestor == this) {
				return true;
			}
			ancestor = ancestor.m_parentPart;
		}

		return false;
	}

	public bool NeedToWriteModel(){
		PEModel model = m_model;
		// A divided model is written through its parent's model. A parent part must exist in that
		// case.
		if (m_model.IsDivided) {
			model = m_parentPart.m_model;
		}

		if (model.IsModified) {
			return true;
		}

		if (model.IsCustom) {//Custom model saves value of modified transformation for its all child models
            return true;
		}
		return false;
	}

    /// <summary>
    /// Breadth-first search over descendants. Body parts are candidates and are not expanded.
    /// Non-body parts that are parts are queued. The search stops after the head whose child list
    /// produced a match, where a later matching body replaces an earlier one. Otherwise the first
    /// body seen is returned with a zero offset, or null if there is none.
    /// </summary>
    private PEPart GetBodyPartWithAttachingOffset(int targetId, out Vector3 attachingOffset) {
        PEPart defaultPart = null;

        attachingOffset = Vector3.zero;
        Queue<PEPart> queue = new Queue<PEPart>();
        queue.Enqueue(this);//breadth first search

        bool found = false;
        while (queue.Count > 0 && !found) {
            PEPart headPart = queue.Dequeue();
            foreach (PEPart part in headPart.Model.ChildList) {
                if (part.Model.IsBody) {
                    Vector3 partOffset;
                    if (part.Model.TryGetAttachingOffset(targetId, out partOffset)) {
                        attachingOffset = partOffset;
                        defaultPart = part;
                        found = true;
                    } else if (defaultPart == null) {
                        defaultPart = part;
                    }
                } else if (part.Model.IsPart) {
                    queue.Enqueue(part);
                }
            }
        }

        return defaultPart;
    }

    /// <summary>
    /// Returns a point in the given part's model space. A zero offset gives the center, and a
    /// custom model gives center plus offset. Otherwise each nonzero axis is shifted and then kept
    /// inside the bounds.
    /// </summary>
    private Vector3 GetAttahcingPointInModel(PEPart part, Vector3 attachingOffset, bool useMeshMinMax) {
        Vector3 minPoint = part.Model.MinPoint;
        Vector3 maxPoint = part.Model.MaxPoint;

        Vector3 center = part.Model.Center;
        Vector3 size = part.Model.Size;

        if (useMeshMinMax) {
            minPoint = part.Model.MeshMinPoint;
            maxPoint = part.Model.MeshMaxPoint;

            center = 0.5f * (minPoint + maxPoint);
            size = maxPoint - minPoint;
        }

        if (attachingOffset == Vector3.zero) {
            return center;
        }

        if (part.Model.IsCustom) {
            return center + attachingOffset;
        }

        float eps = 2.1f;

        Vector3 absoluteOffsetPoint = center;
        for (int i = 0; i < 3; i++) {
            if (attachingOffset[i] != 0) {//offset based on about bounds
                absoluteOffsetPoint[i] += attachingOffset[i];

                // Example: an original size of 20 and a model size of 80 give a ratio of 4, which
                // is even and within 0.1 of the size. An offset of +10 from center 0 then moves to
                // 30. Since 30+2.1 stays under the max of 40, the point is kept.
                int oddDivided = Mathf.RoundToInt(size[i] / part.OriginalModelSize[i]);
                if (oddDivided % 2 == 0) {
                    if (Mathf.Abs(part.OriginalModelSize[i] * oddDivided - size[i]) < 0.1f) {
                        if (attachingOffset[i] > 0) {
                            absoluteOffsetPoint[i] += part.OriginalModelSize[i];
                        } else {
                            absoluteOffsetPoint[i] -= part.OriginalModelSize[i];
                        }
                    }
                }
                //out of bounds
                //considering bounding vertices
                //0.33333 + margin + 0.1111 + margin + 0.11111 + margin + 0.111112 + margin + 0.33333
                if (absoluteOffsetPoint[i] + eps > maxPoint[i] ||
                    absoluteOffsetPoint[i] - eps < minPoint[i])
                {
                    absoluteOffsetPoint[i] = center[i];
                }
            }
        }

        return absoluteOffsetPoint;
    }

    /// <summary>
    /// forGlobal picks the global matrix, and otherwise the result stays in this part's model
    /// space. Connectivity models and repeat containers use their own offsets. Any other model, or
    /// a failed offset lookup, falls through to the search without an anchor.
    /// </summary>
    public Vector3 GetAttachingPoint(int targetId, bool forGlobal, bool useMeshMinMax) {
        Matrix4x4 matrix = Matrix4x4.identity;
        if (forGlobal) {
            matrix = GlobalTransformMatrix;
        }

        if (m_model.IsConnectivity) {
            Vector3 attachingOffset;
            if (m_model.TryGetAttachingOffset(targetId, out attachingOffset)) {//it uses original bound size
                return matrix.MultiplyPoint3x4(attachingOffset);
            }
        } else if (m_model.IsConnectivityContainerForRepeat) {
            // A repeat container takes the offset from its first child and carries it through that
            // child's local matrix.
            PEPart part = m_model.ChildAt(0);

            Vector3 attachingOffset;
            if (part.m_model.TryGetAttachingOffset(targetId, out attachingOffset))
            {
                return (matrix * part.TransformMatrix).MultiplyPoint3x4(attachingOffset);
            }
        }
        //attaching the model if offset are not given.
        //some models specified their offset (e.g. seat of anakin has offset given)
        return GetAttachingPointWOAnchor(targetId, forGlobal, useMeshMinMax);
    }

    public Vector3 GetAttachingPointWOAnchor(int targetId, bool forGlobal, bool useMeshMinMax) {
        if (m_model == null) {
            return Vector3.zero;
        }

        Matrix4x4 matrix = Matrix4x4.identity;
        if (forGlobal) {
            matrix = GlobalTransformMatrix;
        }

        // Models that cannot ignore connectivity bounds attach at their origin.
        if (!m_model.CanIgnoreConnectivityBounds()) {
            return matrix.MultiplyPoint3x4(Vector3.zero);
        }

        Vector3 attachingOffset;
        PEPart attachingPart = null;
        if (m_model.TryGetAttachingOffset(targetId, out attachingOffset)) {
            attachingPart = this;
        } else {
            attachingPart = GetBodyPartWithAttachingOffset(targetId, out attachingOffset);
        }


        // With no offset on this model and no body part found, the model's center is used.
        if (attachingPart == null) {
            return matrix.MultiplyPoint3x4(m_model.Center);
        }

        Vector3 absoluteOffsetPoint = GetAttahcingPointInModel(attachingPart, attachingOffset, useMeshMinMax);

        if (attachingPart == this) {
            return matrix.MultiplyPoint3x4(absoluteOffsetPoint);
        }

        // The result is converted to the caller's space: directly for this part, through the
        // child's local matrix for a direct child, and through global matrices for deeper
        // descendants. In local mode, the relative matrix from this part to that descendant is
        // used.
        if (attachingPart.ParentPart == this)
        {
            Matrix4x4 childMatrix = matrix * attachingPart.TransformMatrix;
            return childMatrix.MultiplyPoint3x4(absoluteOffsetPoint);
        }

        if (forGlobal) {
            Matrix4x4 childMatrix = attachingPart.GlobalTransformMatrix;
            return childMatrix.MultiplyPoint3x4(absoluteOffsetPoint);
        } else {
            Matrix4x4 childMatrix = GlobalTransformMatrix.inverse * attachingPart.GlobalTransformMatrix;
            return childMatrix.MultiplyPoint3x4(absoluteOffsetPoint);
        }
    }

    /// <summary>
    /// Starts at the parent, so this part's own code is not checked, and returns the first code
    /// that is not 16, or 19 when none is found.
    /// </summary>
    private int GetAncestorColorCode()
    {
        PEPart parentPart = m_parentPart;
        while (parentPart != null)
        {
            if (parentPart.m_colorCode != 16)
            {
                return parentPart.m_colorCode;
            }

            parentPart = parentPart.m_parentPart;
        }
        return 19;
    }

    //MinPoint and MaxPoint
    private void UpdateAllVerticesForParent()
    {
        if (m_model == null) {
            return;
        }

        // Repeating instantiated parts and connectivity groups contribute only their bounds
        // corners instead of every vertex.
        if ((m_isRepeating && m_isInstantiated) || m_model.IsConnectivityGroup) {
            m_cachedAllVerticesForParent = Vector3Util.CreateTransformedArray(m_model.BoundsVertices, m_transformMatrix, -1);
        } else {
            m_cachedAllVerticesForParent = Vector3Util.CreateTransformedArray(m_model.AllVertices, m_transformMatrix, -1);
        }
    }
    private void UpdateBoundsVertices()
    {
        if (m_model == null) {
            return;
        }

        Vector3[] originalVertices = m_model.BoundsVertices;

        //to show the size of repeating model with a cubic box
        if (m_isRepeating)
        {
            Vector3 minPoint = m_model.MinPoint + m_model.RepeatInfo.MarginMin;
            Vector3 maxPoint = m_model.MaxPoint - m_model.RepeatInfo.MarginMax;

            originalVertices = new Vector3[m_model.BoundsVertices.Length];
            for (int i = 0; i < originalVertices.Length; i++) {
                originalVertices[i] = m_model.BoundsVertices[i];
                for (int axis = 0; axis < 3; axis++) {
                    if (originalVertices[i][axis] > maxPoint[axis]) {
                        originalVertices[i][axis] = maxPoint[axis];
                    } else if (originalVertices[i][axis] < minPoint[axis]) {
                        originalVertices[i][axis] = minPoint[axis];
                    }
                }
            }
        }

        m_cachedBoundsVertices = Vector3Util.CreateTransformedArray(originalVertices, GlobalTransformMatrix, -1);


        // Root parts get a box expanded by half as much as child parts. The expanded box is
        // aligned to GlobalRotation, not to the world axes.
        float expand = 0.15f;//Mesh bounding box is thinner than quad bounding box
        if (m_parentPart == null) {
            expand = 0.075f;
        }

        m_cachedBoundingBoxVertices = Vector3Util.CreateExpandedBoundsVertices(m_cachedBoundsVertices, expand, GlobalRotation);

        m_cachedMeshBoundingBoxVertices = Vector3Util.CreateTransformedArray(m_model.MeshBoundsVertices, GlobalTransformMatrix, -1);

        // Min and max come from the global corner array set above, so that array must be filled
        // first.
        Vector3Util.GetMinMaxPoint(m_cachedBoundsVertices, out m_cachedMinPoint, out m_cachedMaxPoint);


    }
    private void UpdateAncestorTransformMatrix()
    {
        m_cachedAncestorMatrix = Matrix4x4.identity;

        PEPart parentPart = m_parentPart;
        while (parentPart != null)
        {
            // Each parent's matrix is multiplied on the left while walking up. With parent P and
            // grandparent G, this gives G·P, which GlobalTransformMatrix then multiplies by the
            // local matrix.
            m_cachedAncestorMatrix = parentPart.TransformMatrix * m_cachedAncestorMatrix;
            parentPart = parentPart.m_parentPart;
        }

        Vector3 position;
        Vector3 scale;
        // If the decomposition fails, the rotation is extracted straight from the matrix. Position
        // and scale are not kept.
        if (!Matrix4x4Util.GetTRS(m_cachedAncestorMatrix, out position, out m_cachedAncestorRotation, out scale))
        {
            m_cachedAncestorRotation = Matrix4x4Util.getQuaternionFromTransformMatrix(m_cachedAncestorMatrix);
        }

        m_isCachedAncestorTransformValid = true;
    }

    private void UpdateTransformCache()
    {
        Vector3 position;
        Vector3 scale;
        Quaternion rotation;
        // On a failed decomposition, the position is taken from column 3 and the scale falls back
        // to one.
        if (!Matrix4x4Util.GetTRS(m_transformMatrix, out position, out rotation, out scale))
        {
            position = m_transformMatrix.GetColumn(3);
            scale = Vector3.one;
            rotation = Matrix4x4Util.getQuaternionFromTransformMatrix(m_transformMatrix);
        }

        m_cachedPosition = position;
        m_cachedRotation = rotation;
        m_cachedScale = scale;

        m_isCachedTransformValid = true;
    }

	public void SetTemporaryPunch(bool value){
		m_temporaryPunch = value;
	}

/// <summary>
/// Gives a negative, zero or positive ordering by index. Each call looks the index up again in the
/// container model, and the result is only meaningful for parts in the same container.
/// </summary>
public static int IndexCompare(PEPart x, PEPart y)
    {

        return x.IndexInModel - y.IndexInModel;
    }

	/// <summary>
	/// Global boxes are widened by 0.1 on every side, so parts that just touch or nearly touch
	/// still count as intersecting.
	/// </summary>
	public static bool RoughIntersect(PEPart a, PEPart b){
		Vector3 margin = 0.1f * Vector3.one;
		return Vector3Util.IsBoundsIntersecting(a.MinPoint - margin, a.MaxPoint + margin,b.MinPoint - margin, b.MaxPoint + margin);
	}

    public bool IsContainedInBounds(Bounds bounds, float eps = 0.1f)
    {
        return IsContainedInMinMax(bounds.min, bounds.max, eps);
    }
    /// <summary>
    /// Each axis of this part's global box must lie within the given range, widened by eps on both
    /// ends.
    /// </summary>
    public bool IsContainedInMinMax(Vector3 min, Vector3 max, float eps = 0.1f) {
		for (int i = 0; i < 3; i++) {
			if (MinPoint[i] < min[i] - eps ||
			    MaxPoint[i] > max[i] + eps)
			{
				return false;
			}
		}

		return true;
	}
    
	/// <summary>
	/// Two stages. First the global boxes are tested. Then the given box's eight corners are
	/// carried into this part's model space, boxed again and tested against the model's own bounds.
	/// This drops cases where only the enlarged global box of a rotated part overlaps.
	/// </summary>
	public bool RoughIntersect(Vector3 globalMin, Vector3 globalMax){
		if (Vector3Util.IsBoundsIntersecting(MinPoint, MaxPoint, globalMin, globalMax))
		{
			Vector3 convMinPoint, convMaxPoint;
			Vector3[] boundsVertices = Vector3Util.BoundsVerticesFromMinMax(globalMin, globalMax);
			Vector3[] vertices = Vector3Util.CreateTransformedArray(boundsVertices, GlobalTransformMatrix.inverse, -1);
			Vector3Util.GetMinMaxPoint(vertices, out convMinPoint, out convMaxPoint);

			if (Vector3Util.IsBoundsIntersecting(Model.MinPoint, Model.MaxPoint, convMinPoint, convMaxPoint)){
				return true;
			}
		}

		return false;
	}

    /// <summary>
    /// The root is checked by its model's RepeatInfo, and descendants by their IsRepeating flag,
    /// breadth first.
    /// </summary>
    public bool HasRepeat() {
        if (m_model == null) {
            return false;
        }
        if (m_model.RepeatInfo != null) {
            return true;
        }

        Queue<PEPart> queue = new Queue<PEPart>();
        foreach (PEPart child in m_model.ChildList) {
            queue.Enqueue(child);
        }
        while (queue.Count > 0) {
            PEPart part = queue.Dequeue();

            if (part.IsRepeating)
            {
                return true;
            }

            foreach (PEPart child in part.Model.ChildList) {
                queue.Enqueue(child);
            }
        }
        return false;
    }

    /// <summary>
    /// Walks the subtree level by level, keeping each part's matrix relative to this part. At the
    /// first level with a RepeatInfo, fixedAxis becomes the first of Y, X, Z that maps onto no axis
    /// with a positive repeat offset. For example, an identity child with offset (0,0,24) picks Y.
    /// Axes with zero offset take OriginalModelSize.
    /// </summary>
    public void CollectRepeatInfo(out int fixedAxis, out Vector3 unitSize) {
        int[] axisArray = new int[] {
            (int)Axis.Y,
            (int)Axis.X,
            (int)Axis.Z
        };

        Dictionary<PEPart, Matrix4x4> partDic = new Dictionary<PEPart, Matrix4x4>();
        Dictionary<PEPart, Matrix4x4> nextPartDic = new Dictionary<PEPart, Matrix4x4>();

        partDic.Add(this, Matrix4x4.identity);

        fixedAxis = -1;
        unitSize = Vector3.zero;
        while (partDic.Count > 0) {
            bool hasRepeat = false;
            foreach (int axis in axisArray) {
                Vector3 axisVector = Vector3.zero;
                axisVector[axis] = 1;

                bool isRightAxis = true;
                foreach (KeyValuePair<PEPart, Matrix4x4> kv in partDic) {
                    PEPart currentPart = kv.Key;
                    Matrix4x4 ancestorMatrix = kv.Value;
                    if (currentPart.Model.RepeatInfo != null) {
                        hasRepeat = true;
                        Vector3 childAxisVec = ancestorMatrix.MultiplyVector(axisVector);

                        for (int i = 0; i < 3; i++) {
                            Vector3 testAxis = Vector3.zero;
                            testAxis[i] = 1;

                            float offset = currentPart.Model.RepeatInfo.Offset[i];//corner margined
                            // unitSize keeps the largest offset per axis over all repeat models on
                            // the level.
                            if (offset > unitSize[i]) {
                                unitSize[i] = offset;
                            }

                            // Alignment is tested with |dot| > 0.9, so axes mapped within roughly
                            // 25 degrees count as the same direction.
                            if (Mathf.Abs(Vector3.Dot(childAxisVec, testAxis)) > 0.9) {
                                if (offset > 0) {
                                    isRightAxis = false;
                                }
                            }

                        }
                    }
                    //componenet's repeat <- connectivity testing should also be applied
                }
                if (hasRepeat) {
                    if (isRightAxis) {
                        fixedAxis = axis;
                        break;
                    }
                } else {
                    // A level without any repeat model ends the axis loop after one pass, since
                    // the later axes would find nothing either.
                    break;
                }
            }

            if (hasRepeat) {
                if (fixedAxis < 0) {
                    fixedAxis = (int)Axis.Y;
                }
                for (int ax = 0; ax < 3; ax++) {
                    if (unitSize[ax] <= 0) {
                        unitSize[ax] = OriginalModelSize[ax];
                    }
                }

                return;
            }

            foreach (KeyValuePair<PEPart, Matrix4x4> kv in partDic) {
                nextPartDic.Add(kv.Key, kv.Value);
            }

            partDic.Clear();

            // The next level is built by combining each part's matrix with its children's local
            // matrices.
            foreach (KeyValuePair<PEPart, Matrix4x4> kv in nextPartDic) {
                PEPart currentPart = kv.Key;
                Matrix4x4 ancestorMatrix = kv.Value;

                foreach (PEPart child in currentPart.Model.ChildList) {
                    partDic.Add(child, ancestorMatrix * child.TransformMatrix);
                }
            }

            nextPartDic.Clear();
        }

        // No repeat model anywhere in the subtree: Y is used with the whole original model size.
        if (fixedAxis < 0) {
            fixedAxis = (int)Axis.Y;
        }

        unitSize = OriginalModelSize;
    }


    /// <summary>
    /// Builds a part for one connectivity, named from the connectivity plus "_" and the index. The
    /// connectivity's matrix moves onto the part, and the connectivity itself is then set to
    /// identity, so the placement is held only by the part.
    /// </summary>
    public static PEPart CreateConnPart(Connectivity conn, int index = 0){
            PEPart connPart = new PEPart();
        connPart.FileName = PEModelConnectivity.GetConnName(conn) + "_" + index;

        PEModelConnectivity connModel = new PEModelConnectivity(conn);

            connPart.Model = connModel;
            connPart.Model.FileName = connPart.FileName;
            connPart.TransformMatrix = conn.TransformMatrix;
            connPart.Model.SetPart(connPart);

            conn.TransformMatrix = Matrix4x4.identity;

            return connPart;
    }

    /// <summary>
    /// An entry whose path content matches receives this atlas's info. Otherwise the path array is
    /// added as a new key.
    /// </summary>
    public void AddTempPathAndAtlas(int[] path, PETextureAtlas atlas) {
        if (m_tempPathToAtlasDic == null) {
            m_tempPathToAtlasDic = new Dictionary<int[], PETextureAtlas>();
        }

        foreach (KeyValuePair<int[], PETextureAtlas> kv in m_tempPathToAtlasDic) {
            int[] tempPath = kv.Key;
            PETextureAtlas tempAtlas = kv.Value;

            if (PETextureAtlas.EqualPath(path, tempPath)) {
                tempAtlas.AddInfoOfAtlas(atlas);
                return;
            }
        }

        m_tempPathToAtlasDic.Add(path, atlas);
    }

    public void ClearTempPathToAtlasDic() {
        if (m_tempPathToAtlasDic == null) {
            return;
        }

        m_tempPathToAtlasDic.Clear();
        m_tempPathToAtlasDic = null;
    }

    /// <summary>
    /// Works on a copy. For a custom model the matrix is baked into the mesh, the children's
    /// matrices and the part's matrix becomes identity. Other models keep their matrix.
    /// </summary>
    public PEPart CreateTransformedMeshPart() {
        PEPart transformedPart = Copy();
        TransformModel(Matrix4x4.identity, transformedPart);

        return transformedPart;
    }

    public Vector3 GetDisplayPosition()
    {
        return GlobalPosition + GetDisplayOffset();
    }
    /// <summary>
    /// Connectivity parts use attaching point 0 in local space. Other parts use the top center of
    /// the model box, with y set to the max. Only the linear part of the global matrix is applied,
    /// since GetDisplayPosition adds GlobalPosition.
    /// </summary>
    public Vector3 GetDisplayOffset()
    {

        if (m_model.IsConnectivity || m_model.IsConnectivityContainerForRepeat)
        {
            bool ignoreBounds = false;
            bool useMeshMinMax = false;
            Vector3 offset = GetAttachingPoint(0, ignoreBounds, useMeshMinMax);

            return GlobalTransformMatrix.MultiplyVector(offset);
        }

        Vector3 center = m_model.Center;
        center.y = m_model.MaxPoint.y;

        return GlobalTransformMatrix.MultiplyVector(center);
    }

    public int ConnOffsetCount()
    {
        if (m_model.IsConnectivity)
        {
            return m_model.AttachingOffsetCount;
        }
        else if (m_model.IsConnectivityContainerForRepeat)
        {
            // A repeat container reports the offset count of its first child's model.
            return m_model.ChildAt(0).m_model.AttachingOffsetCount;
        }
        return 0;
    }

    /// <summary>
    /// The index selects an attaching offset. The point is taken in local space and rotated and
    /// scaled into global space without translation.
    /// </summary>
    public Vector3 GetConnOffset(int index)
    {
        bool ignoreBounds = false;
        bool useMeshMinMax = false;
        Vector3 offset = GetAttachingPoint(index, ignoreBounds, useMeshMinMax);
        return GlobalTransformMatrix.MultiplyVector(offset);
    }

    /// <summary>
    /// For custom models, the combined matrix is written into the mesh and prepended to each
    /// child's matrix. The part is then marked modified, its mesh bounds are refreshed and its own
    /// matrix is set to identity. Other models just take the combined matrix.
    /// </summary>
    static private void TransformModel(Matrix4x4 ancestorMatrix, PEPart part) {
        Matrix4x4 matrix = ancestorMatrix * part.TransformMatrix;
        if (part.Model.IsCustom) {
            part.Model.TransformMesh(matrix);
            foreach (PEPart child in part.Model.ChildList) {
                child.TransformMatrix = matrix * child.TransformMatrix;
            }

            part.ModelModified();
            part.Model.UpdateMeshMinMaxPoint();
            part.TransformMatrix = Matrix4x4.identity;
        } else {
            part.TransformMatrix = matrix;
        }
    }

    public static PEPart CreateGroup(string name, List<PEPart> partList) {
        PEPart parentPart = new PEPart();
        parentPart.FileName = name;

        // Instantiate runs while the part still has no model, so it only sets the instantiated
        // flag. The group model assigned afterwards is therefore not copied and its children are
        // not instantiated here.
        parentPart.Instantiate();
        PEModel m_model = PEModel.CreateGroup(name, partList);
        parentPart.Model = m_model;
        parentPart.SetParentPartOfChildren();

        return parentPart;
    }
}
