/*
 * Represents one LDraw type 1 line: a model file placed by a 4x4 transform and given a color.
 * initWithLine converts the LDraw matrix to Unity's axis convention, and writeToBuilder undoes
 * that conversion, so a read followed by a write keeps the numbers. The referenced LDrawModel is
 * fetched lazily from LDrawModelLibrary. When that model is a submodel, the part subscribes to its
 * modified and renamed events and registers with it, and those callbacks refresh the part and
 * cascade upward. Bounds, corners, rotation and scale are cached, and the transform setters drop
 * all of them together through clearTransformRelatedCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

// a part of ldraw model as described in the LDraw file format

public class LDrawPart : LDrawPrimitive , IBLPart
{
	
	// observer for LDrawPart
    public delegate void LDrawPartDelegate(LDrawPart part);
    public LDrawPrimitive.VoidDelegate onTransformChanged;                // observer for LDrawPart
    public LDrawPart.LDrawPartDelegate onModelModified;                   // observer for LDrawPart         
    public LDrawPart.LDrawPartDelegate onModelRenamed;                    // observer for LDrawPart         
    public LDrawPart.LDrawPartDelegate onEnableStateChanged;              // observer for LDrawPart         
    public LDrawPart.LDrawPartDelegate onSelectionStateChanged;           // observer for LDrawPart         

    public bool IsRemoved
    {
        get
        {
            return this.mIsRemoved;
        }
        set
        {
            this.mIsRemoved = value;
            // Turning a part back on propagates to the submodel's sub-parts. Removing it
            // propagates only while the submodel reports no assigned part in the world, so a
            // submodel still placed elsewhere keeps its sub-parts. Reading Model here may trigger
            // a lazy reload.
            if (this.Model != null && this.Model.IsSubModel && (!this.mIsRemoved || !this.model.IsHaveAssignedPartInWorld))
            {
                foreach (LDrawPart lDrawPart in this.model.SubLDrawPartsList)
                    lDrawPart.IsRemoved = this.mIsRemoved;
            }
        }
    }

    public bool IsEnabled
    {
        get
        {
            return this.isEnabled;
        }
        set
        {
            // Unlike IsSelected, this notifies observers on every assignment, even when the value
            // is unchanged.
            this.isEnabled = value;
            if (this.onEnableStateChanged == null)
                return;
            this.onEnableStateChanged(this);
        }
    }
	
	// selection flag
    public bool IsSelected
    {
        get
        {
            return this.isSelected;
        }
        set
        {
            if (this.isSelected == value)
                return;
            this.isSelected = value;
            if (this.onSelectionStateChanged == null)
                return;
            this.onSelectionStateChanged(this);
        }
    }

    public List<LDrawPart> AllSubBricks
    {
        get
        {
            // Reads the field rather than Model, so no lazy reload happens; null means the
            // reference is unresolved.
            if (this.model == null)
                return null;
            return this.model.SubLDrawPartsList;
        }
    }

    // true when this part is inverted
    public bool IsInverted
    {
        get
        {
            return this.isInverted;
        }
        set
        {
            this.isInverted = value;
        }
    }

	// has ldraw's full name to a part(including extension)
    public string PartName
    {
        get
        {
            return this.partName;
        }
        set
        {
            this.partName = value;
        }
    }
	
    public LDrawModel Model
    {
        get
        {
            // A null model is re-resolved from the libraries on each read. revalCache can leave it
            // null when the name is unknown or not loaded, so callers must still handle null.
            if (this.model == null)
                this.revalCache();
            return this.model;
        }
        set
        {
            // The old submodel must be unhooked before the field is replaced; otherwise it keeps
            // calling this part's handlers and keeps the part registered.
            if (this.model != null && this.model.IsSubModel)
            {
                this.model.onModelModified -= this.OnModelModified;
                this.model.onModelRenamed -= this.OnModelRenamed;
                this.model.deassignePart(this);
            }
            this.model = value;
            if (this.model != null && this.model.IsSubModel)
            {
                this.model.onModelModified += this.OnModelModified;
                this.model.onModelRenamed += this.OnModelRenamed;
                this.model.assignPart(this);
            }
            // Bound vertices depend on the model's geometry, so they are dropped before observers
            // hear of the change.
            this.cachedBoundsVertices = null;
            if (this.onModelModified == null)
                return;
            this.onModelModified(this);
        }
    }

	// implementation of IBLPart
    public IBLModel IModel
    {
        get
        {
            return this.model;
        }
        set
        {
            // A null value, or any IBLModel that is not an LDrawModel, leaves the current model
            // untouched.
            LDrawModel ldrawModel = value as LDrawModel;
            if (ldrawModel == null)
                return;
            this.Model = ldrawModel;
        }
    }

    public int AdjustedColorCode
    {
        get
        {
            // Substitutes the fixed code 19 for the inherit code; every other code passes through
            // unchanged.
            if (this.colorCode == BLPartEditor.InheritColorCode)
                return 19;
            return this.colorCode;
        }
    }

    public string FileName
    {
        get
        {
            // With a resolved model, its file name is reported; partName is only the fallback for
            // an unresolved reference.
            if (this.model == null)
                return this.partName;
            return this.model.FileName;
        }
        set
        {
            this.PartName = value;
        }
    }
	
	// handy access for the transform property setting/getting 
    public Vector3 Position
    {
        get
        {
            return this.transform.GetColumn(3);
        }
        set
        {
            // Only the translation entries change, so rotation and scale stay as they were. The
            // rotation and scale cache is still cleared, along with the bounds caches.
            this.transform.m03 = value.x;
            this.transform.m13 = value.y;
            this.transform.m23 = value.z;
            this.clearTransformRelatedCache();
            if (this.onTransformChanged == null)
                return;
            this.onTransformChanged();
        }
    }

    public Vector3 Size
    {
        get
        {
            Vector3 min;
            Vector3 max;
            // Transforms the model's local bound vertices by the part matrix and takes their
            // axis-aligned extents. For example, a 20x24x40 model rotated 90 degrees about y
            // reports 40x24x20.
            Vector3Util.GetMinMaxPoint(Vector3Util.CreateTransformedArray(this.model.getBoundVertices(), this.TransformMatrix, -1f), out min, out max);
            return max - min;
        }
    }

    public Vector3 Center
    {
        get
        {
            // MultiplyPoint3x4 skips the projective divide, which matches the affine matrices that
            // initWithLine builds.
            return this.TransformMatrix.MultiplyPoint3x4(this.Model.Center);
        }
    }

    public Quaternion Rotation
    {
        get
        {
            // Rotation and Scale share one lazy decomposition, which stays valid until
            // clearTransformRelatedCache runs.
            if (!this.m_isRotationScaleCacheValid)
                this.CalculateRotationAndScale();
            return this.m_cachedRotation;
        }
    }

    public Vector3 Scale
    {
        get
        {
            if (!this.m_isRotationScaleCacheValid)
                this.CalculateRotationAndScale();
            return this.m_cachedScale;
        }
    }
	
	// transform matrix for this part
    public Matrix4x4 TransformMatrix
    {
        get
        {
            return this.transform;
        }
        set
        {
            this.transform = value;
            this.clearTransformRelatedCache();
            if (this.onTransformChanged == null)
                return;
            this.onTransformChanged();
        }
    }

    private Matrix4x4 transform;
    private string partName;
    private LDrawModel model;
    //
    // we can assume that cached vertices are already combined with teh transform matrix
    //
    private Vector3[] cachedBoundsVertices;
	
	// inversion flag caused by INVERTNEXT command
    protected bool isInverted;
    private bool isEnabled = true;
    private bool isSelected;
    private bool mIsRemoved = true;
    private Quaternion m_cachedRotation;
    private Vector3 m_cachedScale;
    private bool m_isRotationScaleCacheValid;
    private bool isValidCachedLeftTopNearCorner;
    private Vector3 cachedLeftTopNearCorner;
    private bool isValidCachedRightBottomFarCorner;
    private Vector3 cachedRightBottomFarCorner;

    /// <summary>
    /// Every cache derived from the transform is invalidated together. A setter that skipped this
    /// call would leave the bounds, corners or rotation stale.
    /// </summary>
    private void clearTransformRelatedCache()
    {
        this.cachedBoundsVertices = null;
        this.isValidCachedLeftTopNearCorner = false;
        this.isValidCachedRightBottomFarCorner = false;
        this.m_isRotationScaleCacheValid = false;
    }

    private void CalculateRotationAndScale()
    {
        Vector3 position;
        // When the matrix cannot be split into translation, rotation and scale, scale falls back
        // to one and rotation is read directly from the matrix.
        if (!Matrix4x4Util.GetTRS(this.transform, out position, out this.m_cachedRotation, out this.m_cachedScale))
        {
            this.m_cachedScale = Vector3.one;
            this.m_cachedRotation = Matrix4x4Util.getQuaternionFromTransformMatrix(this.transform);
        }
        this.m_isRotationScaleCacheValid = true;
    }
	
	// constructor
    public LDrawPart()
    {
        // A fresh part starts with identity placement and an empty model that it registers with
        // directly. This bypasses the Model setter, so no events are subscribed. The part counts
        // as removed until initWithLine succeeds.
        this.transform = Matrix4x4.identity;
        this.model = new LDrawModel();
        this.model.assignPart(this);
        this.IsRemoved = true;
    }
	
	// create part reference from a name
    public LDrawPart(string partName)
    {
        this.partName = partName;
        // Resolving through the setter subscribes to the model's events when the library returns a
        // submodel.
        this.Model = LDrawModelLibrary.Instance.getModelForFileName(partName);
    }
	
	// copy constructor;
    public LDrawPart(LDrawPart original, bool makeANewModel = false, LDrawFile targetFile = null)
      : this()
    {
        this.colorCode = original.ColorCode;
        this.PartName = original.PartName;
        this.ParentStep = original.ParentStep;
        // Only a submodel can be duplicated into targetFile. The copy's file name then becomes the
        // part name, so the new part refers to its own model rather than the original's.
        if (original.Model.IsSubModel && makeANewModel)
        {
            this.Model = new LDrawModel(targetFile, original.model);
            this.model.assignPart(this);
            this.partName = this.model.FileName;
        }
        else
            this.Model = original.Model;
        // Written straight to the field, so onTransformChanged does not fire during construction.
        this.transform = original.TransformMatrix;
    }
	
	// primitive initializer
    public override bool initWithLine(string line)
    {
        return this.initWithLine(line, true);
    }
	
	// initialize with ldraw primitive line text
    public bool initWithLine(string line, bool withCache = true)
    {
        if (line == null)
            return false;
        // Splitting on single spaces keeps empty tokens, so the token indices below assume runs of
        // spaces were collapsed beforehand, as LDrawStep.initWithLines does.
        string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.None);
        this.colorCode = StudioColor.parseColorCodeFromString(tokens[1]);
        // Negating each entry with exactly one z index equals S*M*S with S = diag(1,1,-1). This
        // converts LDraw's axes to Unity's and leaves the determinant unchanged.
        Matrix4x4 matrix = Matrix4x4.zero;
        // Translation is rounded to 1e-5 through parseFloat, so 10.000004 becomes 10. The nine
        // rotation entries use float.Parse directly and throw on malformed text.
        matrix.m03 = LDrawPrimitive.parseFloat(tokens[2], 0.00001f);
        matrix.m13 = LDrawPrimitive.parseFloat(tokens[3], 0.00001f);
        matrix.m23 = -LDrawPrimitive.parseFloat(tokens[4], 0.00001f);
        matrix.m00 = float.Parse(tokens[5]);
        matrix.m01 = float.Parse(tokens[6]);
        matrix.m02 = -float.Parse(tokens[7]);
        matrix.m10 = float.Parse(tokens[8]);
        matrix.m11 = float.Parse(tokens[9]);
        matrix.m12 = -float.Parse(tokens[10]);
        matrix.m20 = -float.Parse(tokens[11]);
        matrix.m21 = -float.Parse(tokens[12]);
        matrix.m22 = float.Parse(tokens[13]);
        matrix.m30 = 0.0f;
        matrix.m31 = 0.0f;
        matrix.m32 = 0.0f;
        matrix.m33 = 1f;
        this.transform = matrix;
        this.partName = "";
        // Tokens from index 14 on are rejoined with single spaces so that file names containing
        // spaces survive, and backslashes become forward slashes. The trailing space is removed
        // next.
        for (int index = 14; index < tokens.Length; ++index)
            this.partName = this.partName + tokens[index].Replace('\\', '/') + " ";
        this.partName = this.partName.Substring(0, this.partName.Length - 1);
        // This is the determinant of the 3x3 part. A negative value means a mirroring matrix, such
        // as diag(-1,1,1) with determinant -1, and it toggles isInverted. A part already marked by
        // INVERTNEXT that is also mirrored therefore ends up not inverted.
        if (matrix.m00 * matrix.m11 * matrix.m22 + matrix.m01 * matrix.m12 * matrix.m20 + matrix.m02 * matrix.m10 * matrix.m21 - matrix.m02 * matrix.m11 * matrix.m20 - matrix.m01 * matrix.m10 * matrix.m22 - matrix.m00 * matrix.m12 * matrix.m21 < 0.0f)
            this.isInverted = !this.isInverted;
        // Without the cache, the model is left null and is resolved lazily by the Model getter on
        // first use.
        if (withCache)
            this.revalCache();
        else
            this.model = null;
        this.IsRemoved = false;
        return true;
    }
	
	// callback for LDrawModel's onModelModified observer
    private void OnModelModified()
    {
        // The model is re-fetched from the library so that edits made there are seen. The
        // notification then bubbles up to the enclosing submodel, so a change deep in nested
        // submodels marks every ancestor modified.
        this.model = null;
        this.revalCache();
        if (this.onModelModified != null)
            this.onModelModified(this);
        if (this.ParentStep == null || this.ParentStep.ParentModel == null || !this.ParentStep.ParentModel.IsSubModel)
            return;
        this.ParentStep.ParentModel.notifyModified();
    }
	
	// callback for LDrawModel's onModelRenamed observer    
    private void OnModelRenamed()
    {
        // Keeps partName equal to the model's file name, so writeToBuilder emits the new name.
        this.partName = this.model.FileName;
        if (this.onModelRenamed == null)
            return;
        this.onModelRenamed(this);
    }
	
	// LDrawColorPart keeps model also independent from LDrawModelLibrary
    // So when global LDrawModelLibrary is modified, LDrawModelPart should caching edited model from LDrawModelLibrary
    private void revalCache()
    {
        this.clearTransformRelatedCache();
        // Only names known to the path library and already loaded are resolved; this method never
        // loads a model itself.
        if (string.IsNullOrEmpty(LDrawPathLibrary.Instance.getPartPath(this.partName)))
        {
            this.model = null;
        }
        else
        {
            if (LDrawModelLibrary.Instance.isModelLoaded(this.partName))
            {
                this.model = LDrawModelLibrary.Instance.getModelForFileName(this.partName);
                if (this.model != null && this.model.IsSubModel)
                {
                    // Removing each handler before adding it keeps repeated revalCache calls from
                    // subscribing twice.
                    this.model.onModelModified -= this.OnModelModified;
                    this.model.onModelModified += this.OnModelModified;
                    this.model.onModelRenamed -= this.OnModelRenamed;
                    this.model.onModelRenamed += this.OnModelRenamed;
                    this.model.assignPart(this);
                }
            }
            else
                this.model = null;
        }
    }
	
	// inheritence stuff
    public override void invert()
    {
        this.isInverted = !this.isInverted;
    }
	
    // this method is always considers the transform matrix.
    public Vector3[] getBoundsVertices()
    {
        // A null result is not cached, so an unusable model is retried on the next call.
        if (this.cachedBoundsVertices == null)
            this.cachedBoundsVertices = this.getBoundsVertices(this.transform);
        return this.cachedBoundsVertices;
    }

    public Vector3 getCenter()
    {
        Vector3 leftTopNearCorner = this.getLeftTopNearCorner();
        Vector3 rightBottomFarCorner = this.getRightBottomFarCorner();
        // Takes the midpoint of the cached bounds; for example, min (0,0,0) and max (20,24,20)
        // give (10,12,10).
        return (leftTopNearCorner + rightBottomFarCorner) / 2f;
    }
	
    // bounds.min point
    public Vector3 getLeftTopNearCorner()
    {
        // One getBounds call fills both corners, so whichever corner getter runs first also
        // computes the other.
        if (!this.isValidCachedLeftTopNearCorner)
        {
            Bounds bounds = this.model.getBounds(this.transform);
            this.cachedLeftTopNearCorner = bounds.min;
            this.cachedRightBottomFarCorner = bounds.max;
            this.isValidCachedLeftTopNearCorner = true;
            this.isValidCachedRightBottomFarCorner = true;
        }
        return this.cachedLeftTopNearCorner;
    }

    public Vector3 getLeftTopNearCorner(Matrix4x4 newTransform)
    {
        // Evaluates a candidate transform without touching the cache; an unresolved model yields
        // the origin.
        if (this.model == null)
            return Vector3.zero;
        return this.model.getBounds(newTransform).min;
    }
	
	// bounds.max point
    public Vector3 getRightBottomFarCorner()
    {
        if (!this.isValidCachedRightBottomFarCorner)
        {
            Bounds bounds = this.model.getBounds(this.transform);
            this.cachedLeftTopNearCorner = bounds.min;
            this.cachedRightBottomFarCorner = bounds.max;
            this.isValidCachedLeftTopNearCorner = true;
            this.isValidCachedRightBottomFarCorner = true;
        }
        return this.cachedRightBottomFarCorner;
    }

    public Vector3 getRightBottomFarCorner(Matrix4x4 newTransform)
    {
        if (this.model == null)
            return Vector3.zero;
        return this.model.getBounds(newTransform).max;
    }
	
	// caculate the bounds vertices transformed by transform matrix
    public Vector3[] getBoundsVertices(Matrix4x4 newTransform)
    {
        // Returns null when the model is unresolved, not fully loaded, or a non-submodel that is
        // not yet optimized. These checks go through Model, so a lazy reload is attempted first.
        if (this.Model == null)
        {
            UnityEngine.Debug.Log("Model is NUll");
            return null;
        }
        if (!this.Model.IsFullyLoaded)
        {
            UnityEngine.Debug.Log("Model is not Fully loaded");
            return null;
        }
        if (!this.Model.IsSubModel && !this.Model.IsOptimized)
        {
            UnityEngine.Debug.Log("Model is not optimized");
            return null;
        }
        Vector3[] boundVertices = this.model.getBoundVertices();
        // The result has room for eight corners, so the model must return at most eight bound
        // vertices.
        Vector3[] transformedVertices = new Vector3[8];
        for (int index = 0; index < boundVertices.Length; ++index)
            transformedVertices[index] = newTransform.MultiplyPoint(boundVertices[index]);
        return transformedVertices;
    }
	
	// force update subparts' color
    public void forceUpdateSubPartsColor()
    {
        if (this.Model == null || !this.Model.IsSubModel)
            return;
        for (int index = 0; index < this.Model.SubLDrawPartsList.Count; ++index)
        {
            LDrawPart subLdrawPart = this.Model.SubLDrawPartsList[index];
            // Setting through ColorCode fires each sub-part's onColorChanged, and the recursion
            // pushes the color through every nested submodel level.
            subLdrawPart.ColorCode = this.colorCode;
            if (subLdrawPart.Model != null && subLdrawPart.Model.IsSubModel)
                subLdrawPart.forceUpdateSubPartsColor();
        }
    }
	
	// writes part info in ldraw file format
    public override void writeToBuilder(bool withBLId, StringBuilder stringBuilder)
    {
        int colorCode = this.colorCode;
        string fileName = this.partName.ToLower();
        // For BL output, the color is mapped to its BL id. A .dat name is reduced by
        // extractFileNameFromPath and then replaced by the BL item number when PartIdInfoManager
        // knows one. Names without .dat keep their path.
        if (withBLId)
        {
            colorCode = ColorLibrary.Instance.GetBLColorIdFromLDrawId(this.colorCode);
            if (fileName.EndsWith(".dat"))
            {
                fileName = LDrawPathLibrary.extractFileNameFromPath(fileName);
                string idFromLdrawPath = PartIdInfoManager.Instance.GetBLItemNoFromLDraw(fileName);
                if (!string.IsNullOrEmpty(idFromLdrawPath))
                    fileName = idFromLdrawPath + ".dat";
            }
        }
        Matrix4x4 transformMatrix = this.TransformMatrix;
        // Applies the same sign flips as initWithLine, undoing the axis conversion. All twelve
        // numbers are written with six decimals, which is finer than the 1e-5 rounding on read.
        stringBuilder.AppendFormat("1 {0} {1:f6} {2:f6} {3:f6} {4:f6} {5:f6} {6:f6} {7:f6} {8:f6} {9:f6} {10:f6} {11:f6} {12:f6} {13}", colorCode, transformMatrix.m03, transformMatrix.m13, -transformMatrix.m23, transformMatrix.m00, transformMatrix.m01, -transformMatrix.m02, transformMatrix.m10, transformMatrix.m11, -transformMatrix.m12, -transformMatrix.m20, -transformMatrix.m21, transformMatrix.m22, fileName);
    }
}
