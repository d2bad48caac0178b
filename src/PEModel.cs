/*
 * Holds one part model read from LDraw-style text lines: its metadata, its child part references,
 * optional texture atlases, and Unity meshes built from raw vertex and index arrays. InitWithLines
 * fills the metadata, children and source primitives, then derives source and model type from the
 * file name. CreateMeshes runs only once IsParsed is true; it turns the public m_temp* arrays into
 * face, back-face, colour, combined and edge meshes, then drops the arrays. Bounds and vertex
 * lists are cached lazily and rebuilt from the model's own meshes plus its children's vertices
 * after ClearCache or NotifyModified. Copies share Mesh objects by reference until
 * CreateIndependentMesh clones them, and WriteToBuilder emits the same line format the parser
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class PEModel : IBLModel
{
	public enum SourceTypeT
	{
		LDrawPart = 0,
		LDrawPartS = 1,
		LDrawP = 2,
		LDrawCustom = 3,
		PartEditor = 4,
		Custom = 5,
		Divided = 6,
		External = 7,
		Connectivity = 8,
		PNG = 9
	}

	public enum ModelTypeT
	{
		Unknown = 0,
		Part = 1,
		Body = 2,
		Stud = 3,
		BottomTube = 4,
		Accessory = 5,
		Primitive = 6,
		Punch = 7,
		Texture = 8
	}

	protected SourceTypeT m_sourceType;

	protected ModelTypeT m_modelType;

	private string m_modelName;

	private string m_fileName;

	private string m_description;

	private string m_author;

	private string m_blItemNo;

	/// <summary>
	/// Zero means unset. MinSize then falls back to the children's sizes, and the header writer
	/// omits the value when it is within 0.01 of zero.
	/// </summary>
	private Vector3 m_minSize;

	private PartDescHelper m_descHelper;

	/// <summary>
	/// Per-axis inset of the shell from the bounds. A negative component marks that axis as fixed:
	/// ShellMin and ShellMax map it to the centre, and the scaling checks treat it as not scalable.
	/// </summary>
	protected Vector3 m_shellMinOffset;

	protected Vector3 m_shellMaxOffset;

	private PERepeatInfo m_repeatInfo;

	/// <summary>
	/// Copies made by CopyToOther point at the same Mesh objects as this model until
	/// CreateIndependentMesh clones them.
	/// </summary>
	protected Mesh m_meshFace;

	protected Mesh m_meshEdge;

	protected Mesh m_meshBackFace;

	/// <summary>
	/// Holds the front and back triangles of both the plain and the coloured sets in one index
	/// buffer, built by CreateMeshes.
	/// </summary>
	protected Mesh m_meshCombinedFace;

	protected Mesh m_meshColor;

	protected Mesh m_meshColorBack;

	private List<PEPart> m_childList;

	/// <summary>
	/// Children whose part name equals the model's own FILE name. They are kept out of m_childList
	/// during parsing until CorrectRecursion re-adds them with a copied model.
	/// </summary>
	private List<PEPart> _recursiveElements;

	protected PETextureAtlas m_atlas;

	private PETextureAtlas m_ancestorAtlas;

	/// <summary>
	/// Keys are int[] paths, which compare by reference, so a lookup by an equal path has to scan
	/// with PETextureAtlas.EqualPath instead of using TryGetValue.
	/// </summary>
	private Dictionary<int[], PETextureAtlas> m_tempPathToAtlasDic;

	/// <summary>
	/// Null means stale: AllVertices and the bounds getters rebuild on their next access.
	/// ClearCache, NotifyModified and CreateMeshes all reset these to null.
	/// </summary>
	protected Vector3[] m_cachedAllVertices;

	protected Vector3[] m_cachedBoundsVertices;

	protected Vector3[] m_meshBoundsVertices;

	protected Vector3 m_cachedMinPoint;

	protected Vector3 m_cachedMaxPoint;

	/// <summary>
	/// Bounds of this model's own geometry only, without children. The same box is also kept as its
	/// corner points in m_meshBoundsVertices.
	/// </summary>
	protected Vector3 m_meshMinPoint;

	protected Vector3 m_meshMaxPoint;

	private bool m_isModified;

	protected Vector2[] m_faceUVArray;

	/// <summary>
	/// Raw geometry waiting for CreateMeshes, which consumes and nulls every one of these arrays.
	/// While they are non-null they still feed HasMesh, the bounds and AllVertices.
	/// </summary>
	public Vector3[] m_tempFaceVertexArray;

	public Vector3[] m_tempFaceNormalArray;

	public int[] m_tempFaceIndexArray;

	public int[] m_tempBackFaceIndexArray;

	public Vector3[] m_tempColorVertexArray;

	public Vector3[] m_tempColorNormalArray;

	public int[] m_tempColorFaceIndexArray;

	public int[] m_tempColorBackFaceIndexArray;

	/// <summary>
	/// Holds one LDraw colour code per colour vertex. CreateMeshes turns each code into a vertex
	/// colour, so this array must be as long as m_tempColorVertexArray.
	/// </summary>
	public int[] m_tempColorCodeArray;

	public Vector3[] m_tempEdgeVertexArray;

	public int[] m_tempEdgeIndexArray;

	private bool m_isParsed;

	private bool m_isMeshReady;

	private bool m_isSheared;

	/// <summary>
	/// True when this instance owns its Mesh objects, so TransformMesh may edit them in place.
	/// </summary>
	private bool m_isIndependentMesh;

	private bool m_isUVMapped;

	private bool m_needCalculatingMarginUV;

	private Matrix4x4 m_shearMatrix;

	private bool m_hasTextureForRenderTexture;

	/// <summary>
	/// Defaults to -Y. The header writer emits UP_VECTOR only when the value differs from that by
	/// more than 0.01.
	/// </summary>
	private Vector3 m_upVector;

	/// <summary>
	/// Stays null until an offset is set or parsed. Key 0 serves as the fallback in
	/// TryGetAttachingOffset.
	/// </summary>
	private Dictionary<int, Vector3> m_attachingOffsetDic;

	private int m_attachingTarget;

	private LDrawModel m_sourceLDrawModel;

	private string[] m_sourceObjStrs;

	/// <summary>
	/// Lines of types 2 to 5 from the last parse, in file order. Type 1 lines become children
	/// instead.
	/// </summary>
	private List<PEPrimitive> m_sourcePList;

	public Dictionary<int, Vector3>.KeyCollection AttachingTargetKeys
	{
		get
		{
			if (m_attachingOffsetDic != null)
			{
				return m_attachingOffsetDic.Keys;
			}
			return null;
		}
	}

	public int AttachingOffsetCount
	{
		get
		{
			if (m_attachingOffsetDic == null)
			{
				return 0;
			}
			return m_attachingOffsetDic.Count;
		}
	}

	/// <summary>
	/// Sets the values the rest of the class treats as unset: empty strings, zero vectors, an empty
	/// child list, and Custom/Unknown types.
	/// </summary>
	public PEModel()
	{
		m_meshFace = null;
		m_meshBackFace = null;
		m_meshColor = null;
		m_meshColorBack = null;
		m_meshCombinedFace = null;
		m_meshEdge = null;
		m_sourceType = SourceTypeT.Custom;
		m_modelType = ModelTypeT.Unknown;
		m_modelName = "";
		m_fileName = "";
		m_description = "";
		m_descHelper = null;
		m_author = "";
		m_blItemNo = "";
		m_minSize = Vector3.zero;
		m_shellMinOffset = Vector3.zero;
		m_shellMaxOffset = Vector3.zero;
		m_repeatInfo = null;
		m_upVector = -Vector3.up;
		m_attachingOffsetDic = null;
		m_attachingTarget = 0;
		m_childList = new List<PEPart>();
		_recursiveElements = null;
		m_atlas = null;
		m_ancestorAtlas = null;
		m_cachedAllVertices = null;
		m_cachedBoundsVertices = null;
		m_meshMinPoint = Vector3.zero;
		m_meshMaxPoint = Vector3.zero;
		m_isModified = false;
		m_faceUVArray = null;
		m_tempFaceVertexArray = null;
		m_tempFaceNormalArray = null;
		m_tempFaceIndexArray = null;
		m_tempBackFaceIndexArray = null;
		m_tempColorVertexArray = null;
		m_tempColorNormalArray = null;
		m_tempColorFaceIndexArray = null;
		m_tempColorBackFaceIndexArray = null;
		m_tempColorCodeArray = null;
		m_tempEdgeVertexArray = null;
		m_tempEdgeIndexArray = null;
		m_isParsed = false;
		m_isMeshReady = false;
		m_isSheared = false;
		m_isIndependentMesh = false;
		m_isUVMapped = false;
		m_needCalculatingMarginUV = false;
		m_hasTextureForRenderTexture = false;
		m_shearMatrix = Matrix4x4.identity;
		m_sourceLDrawModel = null;
		m_sourceObjStrs = null;
		m_sourcePList = null;
	}

	/// <summary>
	/// A missing file leaves the default empty model. Only the file-name part of the path is kept,
	/// and it becomes the forced name, overriding any FILE line.
	/// </summary>
	public PEModel(string path)
		: this()
	{
		if (System.IO.File.Exists(path))
		{
			string fileName = System.IO.Path.GetFileName(path);
			InitWithLines(fileName, System.IO.File.ReadAllLines(path));
		}
	}

	public PEModel(string fileName, string[] lines)
		: this()
	{
		InitWithLines(fileName, lines);
	}

	/// <summary>
	/// Takes only metadata from the LDraw model and keeps the model itself as the source, then
	/// derives the types from its file name.
	/// </summary>
	public PEModel(LDrawModel ldrawModel)
		: this()
	{
		InitWithLDrawModel(ldrawModel);
	}

	/// <summary>
	/// Children are copied deeply but meshes are shared; CopyToOther decides what is shared and
	/// what is duplicated.
	/// </summary>
	public virtual PEModel Copy(Dictionary<PEPart, PEPart> replacingChildDic = null)
	{
		PEModel model = new PEModel();
		CopyToOther(model, replacingChildDic);
		return model;
	}

	/// <summary>
	/// Copies the descriptive data. The description helper and the attaching-offset table are
	/// duplicated, while m_repeatInfo is shared by reference.
	/// </summary>
	public void CopyMetaInfoToOther(PEModel newModel)
	{
		newModel.m_sourceType = m_sourceType;
		newModel.m_modelType = m_modelType;
		newModel.m_description = m_description;
		if (m_descHelper != null)
		{
			newModel.m_descHelper = m_descHelper.Copy();
		}
		newModel.m_author = m_author;
		newModel.m_blItemNo = m_blItemNo;
		newModel.m_minSize = m_minSize;
		newModel.m_shellMinOffset = m_shellMinOffset;
		newModel.m_shellMaxOffset = m_shellMaxOffset;
		newModel.m_repeatInfo = m_repeatInfo;
		newModel.m_upVector = m_upVector;
		if (m_attachingOffsetDic != null)
		{
			newModel.m_attachingOffsetDic = new Dictionary<int, Vector3>(m_attachingOffsetDic);
		}
		newModel.m_attachingTarget = m_attachingTarget;
	}

	/// <summary>
	/// Overwrites any existing offset for the same target instead of letting Dictionary.Add throw
	/// on the duplicate key.
	/// </summary>
	public void SetAttachingPoint(int targetId, Vector3 offset)
	{
		if (m_attachingOffsetDic == null)
		{
			m_attachingOffsetDic = new Dictionary<int, Vector3>();
		}
		if (m_attachingOffsetDic.ContainsKey(targetId))
		{
			m_attachingOffsetDic.Remove(targetId);
		}
		m_attachingOffsetDic.Add(targetId, offset);
	}

	/// <summary>
	/// Clones state into newModel in layers. Built meshes are shared by reference when ready; temp
	/// arrays are shared when parsed; otherwise the unparsed source data is shared so the copy can
	/// still be built.
	/// </summary>
	protected void CopyToOther(PEModel newModel, Dictionary<PEPart, PEPart> replacingChildDic = null)
	{
		if (m_isMeshReady)
		{
			if (m_meshFace != null || m_meshColor != null)
			{
				if (m_meshFace != null)
				{
					newModel.m_meshFace = m_meshFace;
					newModel.m_meshBackFace = m_meshBackFace;
				}
				if (m_meshColor != null)
				{
					newModel.m_meshColor = m_meshColor;
					newModel.m_meshColorBack = m_meshColorBack;
				}
				newModel.m_meshCombinedFace = m_meshCombinedFace;
			}
			if (m_meshEdge != null)
			{
				newModel.m_meshEdge = m_meshEdge;
			}
		}
		if (m_isParsed)
		{
			newModel.m_faceUVArray = m_faceUVArray;
			newModel.m_tempFaceVertexArray = m_tempFaceVertexArray;
			newModel.m_tempFaceNormalArray = m_tempFaceNormalArray;
			newModel.m_tempFaceIndexArray = m_tempFaceIndexArray;
			newModel.m_tempBackFaceIndexArray = m_tempBackFaceIndexArray;
			newModel.m_tempColorVertexArray = m_tempColorVertexArray;
			newModel.m_tempColorNormalArray = m_tempColorNormalArray;
			newModel.m_tempColorFaceIndexArray = m_tempColorFaceIndexArray;
			newModel.m_tempColorBackFaceIndexArray = m_tempColorBackFaceIndexArray;
			newModel.m_tempColorCodeArray = m_tempColorCodeArray;
			newModel.m_tempEdgeVertexArray = m_tempEdgeVertexArray;
			newModel.m_tempEdgeIndexArray = m_tempEdgeIndexArray;
		}
		else
		{
			newModel.m_sourceLDrawModel = m_sourceLDrawModel;
			newModel.m_sourceObjStrs = m_sourceObjStrs;
			newModel.m_sourcePList = m_sourcePList;
		}
		newModel.m_fileName = m_fileName;
		CopyMetaInfoToOther(newModel);
		// Children are rebuilt here. An entry in replacingChildDic substitutes that child, a null
		// entry drops it, and any other child is deep-copied with the dictionary passed down.
		newModel.m_childList.Clear();
		bool childChanged = false;
		foreach (PEPart child in m_childList)
		{
			PEPart childCopy = null;
			if (replacingChildDic != null && replacingChildDic.TryGetValue(child, out childCopy))
			{
				childChanged = true;
				if (childCopy != null)
				{
					newModel.m_childList.Add(childCopy);
				}
				continue;
			}
			childCopy = child.Copy(replacingChildDic);
			// The copy has no parent yet; SetPart is what links children to an owning part.
			childCopy.ParentPart = null;
			if (childCopy.Model.IsModified)
			{
				childChanged = true;
			}
			newModel.m_childList.Add(childCopy);
		}
		newModel.m_isParsed = m_isParsed;
		newModel.m_isModified = m_isModified;
		newModel.m_isMeshReady = m_isMeshReady;
		// After sharing, neither model owns its meshes. The next TransformMesh on either one
		// therefore clones first instead of moving both.
		newModel.m_isIndependentMesh = false;
		m_isIndependentMesh = false;
		newModel.SetMeshMinMaxPoint(m_meshMinPoint, m_meshMaxPoint);
		newModel.m_isSheared = m_isSheared;
		newModel.m_shearMatrix = m_shearMatrix;
		newModel.m_isUVMapped = m_isUVMapped;
		newModel.m_needCalculatingMarginUV = m_needCalculatingMarginUV;
		newModel.m_hasTextureForRenderTexture = m_hasTextureForRenderTexture;
		// The atlas is duplicated only for a plain copy. When replacements are given, the new
		// model gets no atlas of its own here.
		if (m_atlas != null && replacingChildDic == null)
		{
			newModel.m_atlas = m_atlas.Copy(this, newModel);
		}
		// Textured models get their own mesh copies at once, and the source is flagged as owning
		// its meshes again.
		if (m_atlas != null || m_ancestorAtlas != null)
		{
			newModel.CreateIndependentMesh();
			m_isIndependentMesh = true;
		}
		if (m_tempPathToAtlasDic != null)
		{
			// The path arrays are reused as keys, while each atlas is copied through CopyOnlyInfo.
			newModel.m_tempPathToAtlasDic = new Dictionary<int[], PETextureAtlas>();
			foreach (KeyValuePair<int[], PETextureAtlas> item in m_tempPathToAtlasDic)
			{
				int[] key = item.Key;
				PETextureAtlas atlas = item.Value;
				newModel.m_tempPathToAtlasDic.Add(key, atlas.CopyOnlyInfo());
			}
		}
		// A replaced child, or a child model that is modified, marks the copy as modified, which
		// also drops its cached bounds.
		if (childChanged)
		{
			newModel.NotifyModified();
		}
	}

	/// <summary>
	/// Wraps existing parts in a new group model. It is marked parsed and mesh-ready because it has
	/// no geometry of its own, so CreateMeshes never runs on it. A null list gives an empty group.
	/// </summary>
	public static PEModel CreateGroup(string name, List<PEPart> partList)
	{
		PEModel group = new PEModel();
		group.m_modelName = name;
		group.m_fileName = name;
		group.m_description = name;
		group.m_sourceType = SourceTypeT.Custom;
		group.m_modelType = ModelTypeT.Part;
		group.m_isParsed = true;
		group.m_isMeshReady = true;
		if (partList == null)
		{
			return group;
		}
		foreach (PEPart part in partList)
		{
			// Reads the global matrix before clearing the parent, then stores it as the local
			// matrix. Each part therefore keeps its world placement under the parentless group.
			Matrix4x4 globalTransformMatrix = part.GlobalTransformMatrix;
			part.ParentPart = null;
			part.TransformMatrix = globalTransformMatrix;
			group.m_childList.Add(part);
		}
		return group;
	}

	public SourceTypeT SourceType
	{
		get
		{
			return m_sourceType;
		}
		// Setting the type to Custom writes the file name to the Unity log.
		set
		{
			m_sourceType = value;
			if (m_sourceType == SourceTypeT.Custom)
			{
				Debug.Log(FileName);
			}
		}
	}

	public ModelTypeT ModelType
	{
		get
		{
			return m_modelType;
		}
		set
		{
			m_modelType = value;
		}
	}

	public string ModelName
	{
		get
		{
			return m_modelName;
		}
		set
		{
			m_modelName = value;
		}
	}

	public string FileName
	{
		get
		{
			return m_fileName;
		}
		// A name ending in .dat is first cut to the bare file name. Model name and description
		// follow the new name when they are empty or still equal to the old file name. E.g. with
		// model name "a.part" and description "Brick", setting "b.part" changes the model name to
		// "b.part" and leaves the description as "Brick".
		set
		{
			if (value.EndsWith(".dat"))
			{
				value = LDrawPathLibrary.extractFileNameFromPath(value);
			}
			string fileName = m_fileName;
			m_fileName = value;
			bool noModelName = string.IsNullOrEmpty(m_modelName);
			if (noModelName || fileName == m_modelName)
			{
				m_modelName = m_fileName;
			}
			if (string.IsNullOrEmpty(m_description) || fileName == m_description)
			{
				m_description = m_fileName;
			}
		}
	}

	public PartDescHelper DescHelper
	{
		get
		{
			return m_descHelper;
		}
		set
		{
			m_descHelper = value;
		}
	}

	public string PureDescription
	{
		get
		{
			return m_description;
		}
	}

	public string Description
	{
		// Priority order: the description helper, then the stored description, then the file name
		// when the description is empty.
		get
		{
			if (m_descHelper != null)
			{
				return m_descHelper.Description();
			}
			if (string.IsNullOrEmpty(m_description))
			{
				return m_fileName;
			}
			return m_description;
		}
		set
		{
			m_description = value;
		}
	}

	public string Author
	{
		get
		{
			return m_author;
		}
		set
		{
			m_author = value;
		}
	}

	public string BLItemNo
	{
		get
		{
			return m_blItemNo;
		}
		set
		{
			m_blItemNo = value;
		}
	}

	public Vector3 MinSize
	{
		// An unset (zero) value is replaced by the largest rotated minimum size found among the
		// descendants.
		get
		{
			if (m_minSize != Vector3.zero)
			{
				return m_minSize;
			}
			return GetMinSizeWithDescendent();
		}
		set
		{
			m_minSize = value;
		}
	}

	public Vector3 ShellMinOffset
	{
		get
		{
			return m_shellMinOffset;
		}
		set
		{
			m_shellMinOffset = value;
		}
	}

	public Vector3 ShellMaxOffset
	{
		get
		{
			return m_shellMaxOffset;
		}
		set
		{
			m_shellMaxOffset = value;
		}
	}

	public Vector3 ShellMin
	{
		// Moves MinPoint inward by the offset, but an axis with a negative offset is pinned to the
		// centre instead. E.g. bounds (0,0,0)-(10,4,10) with offset (1,-1,0) give (1,2,0).
		get
		{
			Vector3 result = MinPoint + m_shellMinOffset;
			for (int i = 0; i < 3; i++)
			{
				if (m_shellMinOffset[i] < 0f)
				{
					result[i] = Center[i];
				}
			}
			return result;
		}
	}

	public Vector3 ShellMax
	{
		// Mirror of ShellMin: MaxPoint minus the offset, with negative-offset axes pinned to the
		// centre.
		get
		{
			Vector3 result = MaxPoint - m_shellMaxOffset;
			for (int i = 0; i < 3; i++)
			{
				if (m_shellMaxOffset[i] < 0f)
				{
					result[i] = Center[i];
				}
			}
			return result;
		}
	}

	public bool HasShell
	{
		get
		{
			// Any non-zero offset counts as a shell, including a negative one that only fixes an
			// axis.
			return m_shellMinOffset != Vector3.zero || m_shellMaxOffset != Vector3.zero;
		}
	}

	public Vector3 UpVector
	{
		get
		{
			return m_upVector;
		}
	}

	public int AttachingTarget
	{
		get
		{
			return m_attachingTarget;
		}
	}

	public PERepeatInfo RepeatInfo
	{
		get
		{
			return m_repeatInfo;
		}
		set
		{
			m_repeatInfo = value;
		}
	}

	public IEnumerable<PEPart> ChildList
	{
		get
		{
			return m_childList;
		}
	}

	public int ChildCount
	{
		get
		{
			return m_childList.Count;
		}
	}

	public bool IsParsed
	{
		get
		{
			return m_isParsed;
		}
		set
		{
			m_isParsed = value;
		}
	}

	public bool IsMeshReady
	{
		get
		{
			return m_isMeshReady;
		}
		set
		{
			m_isMeshReady = value;
		}
	}

	public Mesh MeshFace
	{
		get
		{
			return m_meshFace;
		}
	}

	public Mesh Mesh
	{
		get
		{
			return m_meshFace;
		}
	}

	public Mesh MeshBackFace
	{
		get
		{
			return m_meshBackFace;
		}
	}

	public Mesh MeshColor
	{
		get
		{
			return m_meshColor;
		}
	}

	public Mesh MeshColorBack
	{
		get
		{
			return m_meshColorBack;
		}
	}

	public Mesh MeshCombinedFace
	{
		get
		{
			return m_meshCombinedFace;
		}
	}

	public Mesh MeshEdge
	{
		get
		{
			return m_meshEdge;
		}
	}

	public bool HasMesh
	{
		// Connectivity models never report a mesh. A built mesh counts only if it has at least one
		// index, but a pending temp index array counts even when it is empty.
		get
		{
			if (IsConnectivity)
			{
				return false;
			}
			if ((m_meshFace != null && m_meshFace.triangles.Length != 0) || (m_meshColor != null && m_meshColor.triangles.Length != 0) || (m_meshEdge != null && m_meshEdge.GetIndices(0).Length != 0))
			{
				return true;
			}
			if (m_tempFaceIndexArray != null || m_tempColorFaceIndexArray != null || m_tempEdgeIndexArray != null)
			{
				return true;
			}
			return false;
		}
	}

	public bool HasUVMapIncludingDescendent
	{
		get
		{
			// Counts only a secondary UV set that covers every vertex, as the Atlas setter
			// produces. Descendants are checked depth first.
			if (m_meshFace != null && m_meshFace.uv2 != null && m_meshFace.uv2.Length == m_meshFace.vertexCount)
			{
				return true;
			}
			foreach (PEPart child in m_childList)
			{
				if (child.Model.HasUVMapIncludingDescendent)
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool HasConnIncludingDescendent
	{
		get
		{
			if (IsConnectivity)
			{
				return true;
			}
			foreach (PEPart child in m_childList)
			{
				if (child.Model.HasConnIncludingDescendent)
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool HasFaceMeshIncludingDescendent
	{
		// Tools never count and edge meshes are ignored. Built or pending face and colour
		// triangles on this model or on any descendant count.
		get
		{
			if (IsTool)
			{
				return false;
			}
			if ((m_meshFace != null && m_meshFace.triangles.Length != 0) || (m_meshColor != null && m_meshColor.triangles.Length != 0))
			{
				return true;
			}
			if (m_tempFaceIndexArray != null || m_tempColorFaceIndexArray != null)
			{
				return true;
			}
			foreach (PEPart child in m_childList)
			{
				if (child.Model.HasFaceMeshIncludingDescendent)
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool HasPrimitiveChild
	{
		get
		{
			foreach (PEPart child in m_childList)
			{
				if (child.Model.ModelType == ModelTypeT.Primitive)
				{
					return true;
				}
			}
			return false;
		}
	}

	public Vector3[] BoundsVertices
	{
		// Rebuilt lazily; stays null while the model is not parsed.
		get
		{
			if (m_cachedBoundsVertices == null)
			{
				UpdateBoundsVertices();
			}
			return m_cachedBoundsVertices;
		}
	}

	public Vector3[] MeshBoundsVertices
	{
		get
		{
			return m_meshBoundsVertices;
		}
	}

	public Vector3[] AllVertices
	{
		get
		{
			if (m_cachedAllVertices == null)
			{
				UpdateAllVertices();
			}
			return m_cachedAllVertices;
		}
	}

	public Vector3 MinPoint
	{
		// On an unparsed model UpdateBoundsVertices returns early, so this returns the last cached
		// value, which is zero on a fresh model.
		get
		{
			if (m_cachedBoundsVertices == null)
			{
				UpdateBoundsVertices();
			}
			return m_cachedMinPoint;
		}
	}

	public Vector3 MaxPoint
	{
		get
		{
			if (m_cachedBoundsVertices == null)
			{
				UpdateBoundsVertices();
			}
			return m_cachedMaxPoint;
		}
	}

	public Vector3 MeshMinPoint
	{
		get
		{
			return m_meshMinPoint;
		}
	}

	public Vector3 MeshMaxPoint
	{
		get
		{
			return m_meshMaxPoint;
		}
	}

	public Vector3 Size
	{
		get
		{
			return MaxPoint - MinPoint;
		}
	}

	public Vector3 Center
	{
		get
		{
			return (MinPoint + MaxPoint) * 0.5f;
		}
	}

	/// <summary>
	/// Overridable pivot for scaling; here it is the centre of the cached bounds.
	/// </summary>
	public virtual Vector3 BasePointForScale
	{
		get
		{
			return Center;
		}
	}

	public bool IsLDraw
	{
		get
		{
			return m_sourceType == SourceTypeT.LDrawP || m_sourceType == SourceTypeT.LDrawPart || m_sourceType == SourceTypeT.LDrawPartS || m_sourceType == SourceTypeT.LDrawCustom;
		}
	}

	public bool IsCustom
	{
		// LDrawCustom counts as both LDraw and custom, while PartEditor, Divided and Connectivity
		// are neither.
		get
		{
			return m_sourceType == SourceTypeT.LDrawCustom || m_sourceType == SourceTypeT.Custom || m_sourceType == SourceTypeT.External || m_sourceType == SourceTypeT.PNG;
		}
	}

	public bool IsDivided
	{
		get
		{
			return m_sourceType == SourceTypeT.Divided;
		}
	}

	public bool IsConnectivity
	{
		get
		{
			return m_sourceType == SourceTypeT.Connectivity;
		}
	}

	public bool IsTool
	{
		// Tools are connectivity models, punch and texture models, and connectivity groups. The
		// group check walks the child tree.
		get
		{
			if (IsConnectivity)
			{
				return true;
			}
			switch (m_modelType)
			{
			case ModelTypeT.Punch:
			case ModelTypeT.Texture:
				return true;
			default:
				if (IsConnectivityGroup)
				{
					return true;
				}
				return false;
			}
		}
	}

	public bool IsModified
	{
		get
		{
			return m_isModified;
		}
		set
		{
			m_isModified = value;
		}
	}

	public bool IsSheared
	{
		get
		{
			return m_isSheared;
		}
		set
		{
			m_isSheared = value;
		}
	}

	public bool IsIndependentMesh
	{
		get
		{
			return m_isIndependentMesh;
		}
	}

	public bool IsUVMapped
	{
		get
		{
			return m_isUVMapped;
		}
		set
		{
			m_isUVMapped = value;
		}
	}

	public bool NeedCalculatingMarginUV
	{
		get
		{
			return m_needCalculatingMarginUV;
		}
		set
		{
			m_needCalculatingMarginUV = value;
		}
	}

	public Vector2[] FaceUVArray
	{
		get
		{
			return m_faceUVArray;
		}
		set
		{
			m_faceUVArray = value;
		}
	}

	public bool IsStud
	{
		get
		{
			return m_modelType == ModelTypeT.Stud;
		}
	}

	public bool IsBottomTube
	{
		get
		{
			return m_modelType == ModelTypeT.BottomTube;
		}
	}

	public bool IsStudBottomTube
	{
		get
		{
			if (m_modelType != ModelTypeT.Stud)
			{
				return m_modelType == ModelTypeT.BottomTube;
			}
			return true;
		}
	}

	public bool IsAccessory
	{
		get
		{
			return m_modelType == ModelTypeT.Accessory;
		}
	}

	public bool IsBody
	{
		get
		{
			return m_modelType == ModelTypeT.Body;
		}
	}

	public bool IsAttachable
	{
		get
		{
			if (m_modelType != ModelTypeT.Accessory && m_modelType != ModelTypeT.Stud && m_modelType != ModelTypeT.BottomTube)
			{
				return m_modelType == ModelTypeT.Punch;
			}
			return true;
		}
	}

	public bool IsAutoRotating
	{
		get
		{
			// True for every type except Part, Unknown and Body, unless the model is a
			// connectivity model.
			if (!IsPart && !IsBody)
			{
				return !IsConnectivity;
			}
			return false;
		}
	}

	public bool IsPart
	{
		get
		{
			if (m_modelType != ModelTypeT.Part)
			{
				return m_modelType == ModelTypeT.Unknown;
			}
			return true;
		}
	}

	public bool IsPunch
	{
		get
		{
			return m_modelType == ModelTypeT.Punch;
		}
	}

	public bool IsSelectableInGroup
	{
		get
		{
			if (m_modelType != ModelTypeT.Stud && m_modelType != ModelTypeT.BottomTube && m_modelType != ModelTypeT.Accessory)
			{
				return m_modelType == ModelTypeT.Body;
			}
			return true;
		}
	}

	public bool IsGrouped
	{
		// Models selectable in a group, connectivity models and childless models are never groups.
		// A connectivity group counts when some child is connectivity or a connectivity group. Any
		// other model counts when some child is a part or a selectable-in-group model and is not a
		// connectivity group.
		get
		{
			if (IsSelectableInGroup || IsConnectivity)
			{
				return false;
			}
			if (m_childList.Count == 0)
			{
				return false;
			}
			if (IsConnectivityGroup)
			{
				foreach (PEPart child2 in m_childList)
				{
					if (child2.Model.IsConnectivityGroup || child2.Model.IsConnectivity)
					{
						return true;
					}
				}
			}
			else
			{
				foreach (PEPart child in m_childList)
				{
					if (!child.Model.IsConnectivityGroup && (child.Model.IsSelectableInGroup || child.Model.IsPart))
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	public Matrix4x4 ShearMatrix
	{
		get
		{
			return m_shearMatrix;
		}
		set
		{
			m_shearMatrix = value;
		}
	}

	public string[] SourceObjStrs
	{
		get
		{
			return m_sourceObjStrs;
		}
		set
		{
			m_sourceObjStrs = value;
		}
	}

	public LDrawModel SourceLDrawModel
	{
		get
		{
			return m_sourceLDrawModel;
		}
		set
		{
			m_sourceLDrawModel = value;
		}
	}

	public List<PEPrimitive> SourcePList
	{
		get
		{
			return m_sourcePList;
		}
		set
		{
			m_sourcePList = value;
		}
	}

	public bool IsFullyLoaded
	{
		// Looks the state up in the library by this model's file name instead of reading the local
		// flags.
		get
		{
			return PEModelLibrary.Instance.IsModelMeshReady(m_fileName);
		}
	}

	public bool IsConnectivityContainerForRepeat
	{
		get
		{
			// A mesh-less model whose only child is a connectivity model. Such children are left
			// out of AllVertices.
			if (!HasMesh && m_childList.Count == 1 && m_childList[0].Model.IsConnectivity)
			{
				return true;
			}
			return false;
		}
	}

	public bool IsConnectivityGroup
	{
		get
		{
			// True only for a mesh-less model with at least one child in which every child is
			// connectivity or itself a connectivity group. An empty child list gives false.
			if (HasMesh)
			{
				return false;
			}
			bool result = false;
			foreach (PEPart child in m_childList)
			{
				if (child.Model.IsConnectivity || child.Model.IsConnectivityGroup)
				{
					result = true;
					continue;
				}
				return false;
			}
			return result;
		}
	}

	public bool IsNull
	{
		// Recursive. A model with no mesh that is not connectivity is null when every child is
		// null, so a childless one is null.
		get
		{
			if (HasMesh || IsConnectivity)
			{
				return false;
			}
			foreach (PEPart child in m_childList)
			{
				if (!child.Model.IsNull)
				{
					return false;
				}
			}
			return true;
		}
	}

	public PETextureAtlas Atlas
	{
		get
		{
			return m_atlas;
		}
		// When an atlas is assigned and the face mesh's uv2 does not cover every vertex, the face
		// and back-face meshes get a uv2 filled with BLPartEditor.InvalidUV. This keeps the uv2
		// length equal to the vertex count. A back-face mesh must exist whenever the face mesh
		// does.
		set
		{
			m_atlas = value;
			if (value != null && m_meshFace != null && m_meshFace.vertexCount != m_meshFace.uv2.Length)
			{
				int vertexCount = m_meshFace.vertexCount;
				Vector2[] invalidUVs = new Vector2[vertexCount];
				for (int i = 0; i < vertexCount; i++)
				{
					invalidUVs[i] = BLPartEditor.InvalidUV;
				}
				m_meshFace.uv2 = invalidUVs;
				// Both meshes get the same array because they share the same vertices.
				m_meshBackFace.uv2 = invalidUVs;
			}
		}
	}

	public PETextureAtlas AncestorAtlas
	{
		get
		{
			return m_ancestorAtlas;
		}
		set
		{
			m_ancestorAtlas = value;
		}
	}

	public bool HasTempTextureInfo
	{
		get
		{
			if (m_tempPathToAtlasDic == null || m_tempPathToAtlasDic.Count == 0)
			{
				return false;
			}
			return true;
		}
	}

	public bool HasTextureForRenderTexture
	{
		// Checks its own flag first. A model without its own mesh also checks the flags of its
		// direct children, but not of deeper descendants.
		get
		{
			if (m_hasTextureForRenderTexture)
			{
				return true;
			}
			if (HasMesh)
			{
				return false;
			}
			foreach (PEPart child in m_childList)
			{
				if (child.Model != null && child.Model.m_hasTextureForRenderTexture)
				{
					return true;
				}
			}
			return false;
		}
		set
		{
			m_hasTextureForRenderTexture = value;
		}
	}

	public void ClearChild()
	{
		m_childList.Clear();
	}

	/// <summary>
	/// Unlike InsertChild and RemoveChild, this tells the part and its descendants that their
	/// parent transform changed.
	/// </summary>
	public void AddChild(PEPart part)
	{
		m_childList.Add(part);
		part.ParentTransformChanged();
		part.NotifyTransformChangedToDescendants();
	}

	public void RemoveChild(PEPart part)
	{
		m_childList.Remove(part);
	}

	public void InsertChild(int index, PEPart part)
	{
		// Out-of-range indices are clamped: a negative index inserts at the front, and one past
		// the end appends.
		if (index < 0)
		{
			index = 0;
		}
		if (index >= m_childList.Count)
		{
			m_childList.Add(part);
		}
		else
		{
			m_childList.Insert(index, part);
		}
	}

	public void RemoveChildAt(int index)
	{
		m_childList.RemoveAt(index);
	}

	public PEPart ChildAt(int index)
	{
		return m_childList[index];
	}

	public int IndexOfChild(PEPart part)
	{
		return m_childList.IndexOf(part);
	}

	public void ClearMeshes()
	{
		m_isMeshReady = false;
		m_meshFace = null;
		m_meshBackFace = null;
		m_meshColor = null;
		m_meshColorBack = null;
		m_meshEdge = null;
	}

	public void ClearEdge()
	{
		m_meshEdge = null;
	}

	/// <summary>
	/// Runs once per parse: it does nothing unless the model is parsed and not yet mesh-ready. It
	/// builds front and back meshes for the plain and coloured sets, one combined index buffer of
	/// all four, and an edge line mesh, then drops the temp arrays and refreshes the bounds.
	/// </summary>
	public virtual void CreateMeshes()
	{
		if (!m_isParsed || m_isMeshReady)
		{
			return;
		}
		List<Vector3> combinedVertices = new List<Vector3>();
		int combinedIndexCount = 0;
		if (m_tempFaceIndexArray != null)
		{
			// Reserves space for the front and back triangles of each set, assuming each back-face
			// array is as long as its front array. E.g. 6 face and 3 colour indices give 2*6 + 2*3
			// = 18.
			combinedIndexCount += 2 * m_tempFaceIndexArray.Length;
		}
		if (m_tempColorFaceIndexArray != null)
		{
			combinedIndexCount += 2 * m_tempColorFaceIndexArray.Length;
		}
		int[] combinedIndices = null;
		if (combinedIndexCount > 0)
		{
			combinedIndices = new int[combinedIndexCount];
		}
		int colorIndexStart = 0;
		if (m_tempFaceVertexArray != null && m_tempFaceIndexArray != null)
		{
			m_meshFace = new Mesh();
			m_meshFace.vertices = m_tempFaceVertexArray;
			m_meshFace.triangles = m_tempFaceIndexArray;
			if (m_tempFaceNormalArray != null)
			{
				m_meshFace.normals = m_tempFaceNormalArray;
			}
			else
			{
				m_meshFace.RecalculateNormals();
			}
			// Planar UVs computed from vertex positions and normals. The normals must already be
			// set, either supplied or recalculated.
			m_meshFace.uv = CalculateUVs(m_tempFaceVertexArray, m_meshFace.normals);
			if (m_faceUVArray != null)
			{
				// A parsed UV array becomes the secondary UV set used for textures.
				m_meshFace.uv2 = m_faceUVArray;
			}
			m_meshFace.RecalculateBounds();
			m_meshBackFace = new Mesh();
			m_meshBackFace.vertices = m_tempFaceVertexArray;
			m_meshBackFace.triangles = m_tempBackFaceIndexArray;
			// The back mesh gets its own normals from its own triangles instead of reusing the
			// front normals.
			m_meshBackFace.RecalculateNormals();
			m_meshBackFace.RecalculateBounds();
			combinedVertices.AddRange(m_tempFaceVertexArray);
			m_tempFaceIndexArray.CopyTo(combinedIndices, 0);
			m_tempBackFaceIndexArray.CopyTo(combinedIndices, m_tempFaceIndexArray.Length);
			// Colour indices start after both face blocks, which is 12 in the example above.
			colorIndexStart = 2 * m_tempFaceIndexArray.Length;
		}
		if (m_tempColorVertexArray != null && m_tempColorFaceIndexArray != null)
		{
			// Maps each vertex's LDraw colour code to a Unity colour. Unity requires the colour
			// array to match the vertex count.
			List<Color> colors = new List<Color>(m_tempColorCodeArray.Length);
			int[] tempColorCodeArray = m_tempColorCodeArray;
			foreach (int colorCode in tempColorCodeArray)
			{
				colors.Add(ColorLibrary.Instance.GetColorForLDrawCode(colorCode));
			}
			m_meshColor = new Mesh();
			m_meshColor.vertices = m_tempColorVertexArray;
			m_meshColor.colors = colors.ToArray();
			m_meshColor.triangles = m_tempColorFaceIndexArray;
			if (m_tempColorNormalArray != null)
			{
				m_meshColor.normals = m_tempColorNormalArray;
			}
			else
			{
				m_meshColor.RecalculateNormals();
			}
			m_meshColor.uv = CalculateUVs(m_tempColorVertexArray, m_meshColor.normals);
			m_meshColor.RecalculateBounds();
			m_meshColorBack = new Mesh();
			m_meshColorBack.vertices = m_tempColorVertexArray;
			m_meshColorBack.colors = colors.ToArray();
			m_meshColorBack.triangles = m_tempColorBackFaceIndexArray;
			m_meshColorBack.RecalculateNormals();
			m_meshColorBack.uv = CalculateUVs(m_tempColorVertexArray, m_meshColorBack.normals);
			m_meshColorBack.RecalculateBounds();
			int count = combinedVertices.Count;
			combinedVertices.AddRange(m_tempColorVertexArray);
			m_tempColorFaceIndexArray.CopyTo(combinedIndices, colorIndexStart);
			m_tempColorBackFaceIndexArray.CopyTo(combinedIndices, colorIndexStart + m_tempColorFaceIndexArray.Length);
			// Shifts the colour block so it addresses the colour vertices appended after the face
			// vertices. In the example, with 4 face vertices, colour index 0 becomes 4 at
			// positions 12 to 17.
			for (int j = colorIndexStart; j < combinedIndices.Length; j++)
			{
				combinedIndices[j] += count;
			}
		}
		// Built only when there are vertices and at least one triangle index.
		if (combinedVertices.Count > 0 && combinedIndices != null)
		{
			m_meshCombinedFace = new Mesh();
			m_meshCombinedFace.vertices = combinedVertices.ToArray();
			m_meshCombinedFace.triangles = combinedIndices;
			m_meshCombinedFace.RecalculateNormals();
			m_meshCombinedFace.RecalculateBounds();
		}
		if (m_tempEdgeVertexArray != null && m_tempEdgeIndexArray != null)
		{
			CreateMeshEdge(m_tempEdgeVertexArray, m_tempEdgeIndexArray);
		}
		m_tempFaceVertexArray = null;
		m_tempFaceNormalArray = null;
		m_tempFaceIndexArray = null;
		m_tempBackFaceIndexArray = null;
		m_tempColorVertexArray = null;
		m_tempColorNormalArray = null;
		m_tempColorFaceIndexArray = null;
		m_tempColorBackFaceIndexArray = null;
		m_tempColorCodeArray = null;
		m_tempEdgeVertexArray = null;
		m_tempEdgeIndexArray = null;
		// The temp arrays are already null, so the bounds now come from the built face and colour
		// meshes, and edge vertices no longer contribute.
		UpdateMeshMinMaxPoint();
		m_cachedBoundsVertices = null;
		m_cachedAllVertices = null;
		m_isMeshReady = true;
	}

	private void TransformMesh(Mesh mesh, Matrix4x4 matrix)
	{
		Vector3[] vertices = Vector3Util.CreateTransformedArray(mesh.vertices, matrix);
		mesh.vertices = vertices;
		mesh.RecalculateBounds();
	}

	/// <summary>
	/// Clones first so that meshes shared with copies are not moved along with this one. Each front
	/// mesh needs its back mesh. Mesh min/max and the cached bounds are not recomputed here.
	/// </summary>
	public void TransformMesh(Matrix4x4 matrix)
	{
		CreateIndependentMesh();
		if (m_meshFace != null)
		{
			TransformMesh(m_meshFace, matrix);
			TransformMesh(m_meshBackFace, matrix);
		}
		if (m_meshColor != null)
		{
			TransformMesh(m_meshColor, matrix);
			TransformMesh(m_meshColorBack, matrix);
		}
		if (m_meshCombinedFace != null)
		{
			TransformMesh(m_meshCombinedFace, matrix);
		}
		if (m_meshEdge != null)
		{
			Vector3[] vertices = Vector3Util.CreateTransformedArray(m_meshEdge.vertices, matrix);
			m_meshEdge.vertices = vertices;
			m_meshEdge.RecalculateBounds();
		}
	}

	/// <summary>
	/// Edges are stored as line topology in submesh 0, which HasMesh and IsEmptyModel read back
	/// with GetIndices(0).
	/// </summary>
	public void CreateMeshEdge(Vector3[] edgeVertexArray, int[] edgeIndexArray)
	{
		m_meshEdge = new Mesh();
		m_meshEdge.vertices = edgeVertexArray;
		m_meshEdge.SetIndices(edgeIndexArray, MeshTopology.Lines, 0);
		m_meshEdge.RecalculateBounds();
	}

	/// <summary>
	/// Unions the face, colour and edge bounds. For face and colour it prefers the temp arrays over
	/// built meshes; edges are read only from the temp array. A zero-size box on either side is
	/// replaced rather than merged.
	/// </summary>
	public void UpdateMeshMinMaxPoint()
	{
		m_meshMinPoint = Vector3.zero;
		m_meshMaxPoint = Vector3.zero;
		if (m_tempFaceVertexArray != null)
		{
			Vector3Util.GetMinMaxPoint(m_tempFaceVertexArray, out m_meshMinPoint, out m_meshMaxPoint);
		}
		else if (m_meshFace != null)
		{
			Vector3Util.GetMinMaxPoint(m_meshFace.vertices, out m_meshMinPoint, out m_meshMaxPoint);
		}
		if (m_tempColorVertexArray != null || m_meshColor != null)
		{
			Vector3 min;
			Vector3 max;
			if (m_tempColorVertexArray != null)
			{
				Vector3Util.GetMinMaxPoint(m_tempColorVertexArray, out min, out max);
			}
			else
			{
				Vector3Util.GetMinMaxPoint(m_meshColor.vertices, out min, out max);
			}
			// If both boxes have size, they are merged. Otherwise the colour box is taken, so an
			// empty face box at the origin does not stretch the result. E.g. face (0,0,0)-(0,0,0)
			// and colour (1,1,1)-(2,2,2) give (1,1,1)-(2,2,2).
			if (IsDifferentPoints(ref m_meshMinPoint, ref m_meshMaxPoint) && IsDifferentPoints(ref min, ref max))
			{
				m_meshMinPoint = Vector3.Min(min, m_meshMinPoint);
				m_meshMaxPoint = Vector3.Max(max, m_meshMaxPoint);
			}
			else
			{
				m_meshMinPoint = min;
				m_meshMaxPoint = max;
			}
		}
		if (m_tempEdgeVertexArray != null)
		{
			Vector3 min2;
			Vector3 max2;
			Vector3Util.GetMinMaxPoint(m_tempEdgeVertexArray, out min2, out max2);
			if (IsDifferentPoints(ref m_meshMinPoint, ref m_meshMaxPoint) && IsDifferentPoints(ref min2, ref max2))
			{
				m_meshMinPoint = Vector3.Min(min2, m_meshMinPoint);
				m_meshMaxPoint = Vector3.Max(max2, m_meshMaxPoint);
			}
			else
			{
				m_meshMinPoint = min2;
				m_meshMaxPoint = max2;
			}
		}
		m_meshBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_meshMinPoint, m_meshMaxPoint);
	}

	/// <summary>
	/// Sets this model's own bounds directly; CopyToOther uses it so copies that share meshes skip
	/// recomputing.
	/// </summary>
	public void SetMeshMinMaxPoint(Vector3 min, Vector3 max)
	{
		m_meshMinPoint = min;
		m_meshMaxPoint = max;
		m_meshBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_meshMinPoint, m_meshMaxPoint);
	}

	/// <summary>
	/// Replaces every shared Mesh with a private copy, once; later calls return at once until a
	/// copy clears the flag. The combined mesh is cloned only together with a face or colour mesh.
	/// </summary>
	public void CreateIndependentMesh()
	{
		if (m_isIndependentMesh)
		{
			return;
		}
		if (m_meshFace != null || m_meshColor != null)
		{
			if (m_meshFace != null)
			{
				m_meshFace = CopyMesh(m_meshFace);
				m_meshBackFace = CopyMesh(m_meshBackFace);
			}
			if (m_meshColor != null)
			{
				m_meshColor = CopyMesh(m_meshColor);
				m_meshColorBack = CopyMesh(m_meshColorBack);
			}
			m_meshCombinedFace = CopyMesh(m_meshCombinedFace);
		}
		if (m_meshEdge != null)
		{
			m_meshEdge = CopyMesh(m_meshEdge);
		}
		m_isIndependentMesh = true;
	}

	public void RemoveMeshEdge()
	{
		m_meshEdge = null;
	}

	public virtual void ClearCache()
	{
		m_cachedBoundsVertices = null;
		m_cachedAllVertices = null;
	}

	/// <summary>
	/// Drops the cached bounds and vertex lists and flags the model as modified. A copy of a parent
	/// picks this flag up from its children.
	/// </summary>
	public virtual void NotifyModified()
	{
		m_cachedBoundsVertices = null;
		m_cachedAllVertices = null;
		IsModified = true;
	}

	/// <summary>
	/// Reverse of CreateMeshes: reads the built meshes back into newModel's temp arrays and turns
	/// vertex colours back into LDraw codes. Normals are not copied, so CreateMeshes would
	/// recalculate them.
	/// </summary>
	public void CopyTempMeshInfo(PEModel newModel, bool withBackFace)
	{
		if (m_meshFace != null)
		{
			newModel.m_tempFaceVertexArray = m_meshFace.vertices;
			newModel.m_tempFaceIndexArray = m_meshFace.triangles;
			if (withBackFace)
			{
				newModel.m_tempBackFaceIndexArray = m_meshBackFace.triangles;
			}
		}
		if (m_meshColor != null)
		{
			newModel.m_tempColorVertexArray = m_meshColor.vertices;
			newModel.m_tempColorFaceIndexArray = m_meshColor.triangles;
			if (withBackFace)
			{
				newModel.m_tempColorBackFaceIndexArray = m_meshColorBack.triangles;
			}
			Color[] colors = m_meshColor.colors;
			newModel.m_tempColorCodeArray = new int[colors.Length];
			for (int i = 0; i < colors.Length; i++)
			{
				newModel.m_tempColorCodeArray[i] = ColorLibrary.Instance.GetLDrawCodeForColor(colors[i]);
			}
		}
		if (m_meshEdge != null)
		{
			newModel.m_tempEdgeVertexArray = m_meshEdge.vertices;
			newModel.m_tempEdgeIndexArray = m_meshEdge.GetIndices(0);
		}
	}

	/// <summary>
	/// Makes a copy with all meshes dropped and this model's geometry moved into its temp arrays,
	/// without back faces. The copy is also unparsed and not mesh-ready, so CreateMeshes returns
	/// early until IsParsed is set again. Children are sheared recursively with the identity
	/// matrix, so only this level carries shearedMatrix.
	/// </summary>
	public PEModel CreateShearedModel(Matrix4x4 shearedMatrix)
	{
		PEModel shearedModel = Copy();
		shearedModel.IsSheared = true;
		shearedModel.IsParsed = false;
		shearedModel.ShearMatrix = shearedMatrix;
		shearedModel.m_meshFace = null;
		shearedModel.m_meshBackFace = null;
		shearedModel.m_meshColor = null;
		shearedModel.m_meshColorBack = null;
		shearedModel.m_meshCombinedFace = null;
		shearedModel.m_meshEdge = null;
		shearedModel.IsMeshReady = false;
		CopyTempMeshInfo(shearedModel, false);
		foreach (PEPart child in shearedModel.m_childList)
		{
			child.Model = child.Model.CreateShearedModel(Matrix4x4.identity);
		}
		return shearedModel;
	}

	/// <summary>
	/// Free scaling needs a positive extent on the axis. Otherwise both shell offsets on that axis
	/// must be non-negative; e.g. a shell min of (0,-1,0) blocks axis 1 for normal scaling.
	/// </summary>
	public virtual bool CanBeScaledInAxis(int axis, bool forFreeScale)
	{
		if (forFreeScale)
		{
			if (Size[axis] > 0f)
			{
				return true;
			}
		}
		else if (m_shellMinOffset[axis] >= 0f && m_shellMaxOffset[axis] >= 0f)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Repeat information decides when present; otherwise the same shell rule as CanBeScaledInAxis
	/// applies.
	/// </summary>
	private bool IsScalableAxis(int axis, bool isRepeatingPart)
	{
		if (m_repeatInfo != null)
		{
			return m_repeatInfo.IsScalableAxis(axis, isRepeatingPart);
		}
		if (m_shellMinOffset[axis] < 0f || m_shellMaxOffset[axis] < 0f)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// With considerRepeat and repeat info present, that info decides alone. Otherwise it builds a
	/// 0/1 mask of axes with a negative shell offset and rejects a direction whose dot product with
	/// the mask exceeds 0.001. E.g. with mask (0,1,0), (1,0,0) passes and (0.7,0.7,0) gives 0.7 and
	/// fails.
	/// </summary>
	public virtual bool CanBeScaledInDirection(Vector3 direction, bool considerRepeat)
	{
		float tolerance = 0.001f;
		if (considerRepeat && m_repeatInfo != null)
		{
			return m_repeatInfo.CanBeScaledInDirection(direction);
		}
		Vector3 fixedAxes = Vector3.zero;
		for (int i = 0; i < 3; i++)
		{
			if (m_shellMinOffset[i] < 0f || m_shellMaxOffset[i] < 0f)
			{
				fixedAxes[i] = 1f;
			}
		}
		if (Mathf.Abs(Vector3.Dot(direction, fixedAxes)) > tolerance)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Points each direct child at the owning part and lets that child relink its own children.
	/// </summary>
	public virtual void SetPart(PEPart part)
	{
		foreach (PEPart child in m_childList)
		{
			child.ParentPart = part;
			child.SetParentPartOfChildren();
		}
	}

	public PEPart AddConnectivity(Connectivity conn, int index)
	{
		// The connectivity child is appended after the existing children; during parsing, index is
		// the running count of connectivity lines.
		PEPart connPart = PEPart.CreateConnPart(conn, index);
		m_childList.Add(connPart);
		return connPart;
	}

	/// <summary>
	/// Falls back to the entry for target 0 when targetId has none. Returns false only when no
	/// offsets exist at all; if neither key is present it still returns true with a zero offset.
	/// </summary>
	public bool TryGetAttachingOffset(int targetId, out Vector3 offset)
	{
		offset = Vector3.zero;
		if (m_attachingOffsetDic == null)
		{
			return false;
		}
		if (!m_attachingOffsetDic.TryGetValue(targetId, out offset))
		{
			m_attachingOffsetDic.TryGetValue(0, out offset);
		}
		return true;
	}

	/// <summary>
	/// Maps a ratio per axis into the bounds, where 0 is the min side and 1 the max side. E.g.
	/// bounds (0,0,0)-(10,4,10) with ratio (0.5,0,1) give (5,0,10).
	/// </summary>
	public Vector3 GetPoint(Vector3 ratioVector)
	{
		Vector3 minPoint = MinPoint;
		for (int i = 0; i < 3; i++)
		{
			minPoint[i] += Size[i] * ratioVector[i];
		}
		return minPoint;
	}

	private void InitWithLDrawModel(LDrawModel ldrawModel)
	{
		m_fileName = ldrawModel.FileName;
		m_modelName = ldrawModel.ModelName;
		m_author = ldrawModel.Author;
		m_description = ldrawModel.Description;
		m_sourceLDrawModel = ldrawModel;
		InitSourceType();
	}

	/// <summary>
	/// Checks the part-editor library first, then the LDraw library, and only then falls back to
	/// the extension after trimming trailing underscores. E.g. "x.dat__" becomes LDrawCustom,
	/// "x.part" becomes Custom, and anything else becomes External. The model type is derived
	/// afterwards.
	/// </summary>
	private void InitSourceType()
	{
		string fileName = m_fileName.ToLower();
		if (!string.IsNullOrEmpty(PEPathLibrary.Instance.GetPartPath(fileName)))
		{
			m_sourceType = SourceTypeT.PartEditor;
			InitModelType();
			return;
		}
		if (!string.IsNullOrEmpty(LDrawPathLibrary.Instance.getPartPath(fileName)))
		{
			LDrawPathLibrary.PathType pathType = LDrawPathLibrary.Instance.getPathType(fileName);
			switch (pathType)
			{
			case LDrawPathLibrary.PathType.P:
				m_sourceType = SourceTypeT.LDrawP;
				break;
			case LDrawPathLibrary.PathType.Parts_S:
				m_sourceType = SourceTypeT.LDrawPartS;
				break;
			default:
				m_sourceType = SourceTypeT.LDrawPart;
				break;
			}
			InitModelType();
			return;
		}
		string trimmedName = fileName.TrimEnd('_');
		if (trimmedName.EndsWith(".dat"))
		{
			m_sourceType = SourceTypeT.LDrawCustom;
		}
		else if (trimmedName.EndsWith(".part"))
		{
			m_sourceType = SourceTypeT.Custom;
		}
		else
		{
			m_sourceType = SourceTypeT.External;
		}
		InitModelType();
	}

	/// <summary>
	/// Fills only an Unknown type, so a ModelType line parsed from the file takes precedence.
	/// </summary>
	private void InitModelType()
	{
		string fileName = m_fileName.ToLower();
		if (m_modelType != 0)
		{
			return;
		}
		if (m_sourceType == SourceTypeT.External || m_sourceType == SourceTypeT.Custom || m_sourceType == SourceTypeT.LDrawCustom || m_sourceType == SourceTypeT.LDrawPart)
		{
			m_modelType = ModelTypeT.Part;
		}
		else if (m_sourceType == SourceTypeT.LDrawP || m_sourceType == SourceTypeT.LDrawPartS)
		{
			// For LDraw P and parts/s files, the lowercase name decides. A "stug" prefix gives
			// Part; names ending in stud.dat, stud10.dat, stud15.dat or stud6.dat, or .dat names
			// containing stud2, give Stud; .dat names containing stud3 or stud4 give BottomTube;
			// all others give Primitive. The checks run in this order, so "stud20.dat" is a Stud.
			if (fileName.StartsWith("stug"))
			{
				m_modelType = ModelTypeT.Part;
			}
			else if (fileName.EndsWith("stud.dat") || fileName.EndsWith("stud10.dat") || fileName.EndsWith("stud15.dat") || fileName.EndsWith("stud6.dat") || (fileName.Contains("stud2") && fileName.EndsWith(".dat")))
			{
				m_modelType = ModelTypeT.Stud;
			}
			else if ((fileName.Contains("stud3") && fileName.EndsWith(".dat")) || (fileName.Contains("stud4") && fileName.EndsWith(".dat")))
			{
				m_modelType = ModelTypeT.BottomTube;
			}
			else
			{
				m_modelType = ModelTypeT.Primitive;
			}
		}
		else if (m_sourceType == SourceTypeT.PartEditor)
		{
			// Part-editor files ask the library in the order accessory, primitive, punch, and
			// default to Part.
			if (PEPathLibrary.Instance.IsAccessory(fileName))
			{
				m_modelType = ModelTypeT.Accessory;
			}
			else if (PEPathLibrary.Instance.IsPrimitive(fileName))
			{
				m_modelType = ModelTypeT.Primitive;
			}
			else if (PEPathLibrary.Instance.IsPunch(fileName))
			{
				m_modelType = ModelTypeT.Punch;
			}
			else
			{
				m_modelType = ModelTypeT.Part;
			}
		}
	}

	/// <summary>
	/// Copies the arrays and every submesh with its topology. Triangle meshes then get recalculated
	/// normals that replace the copied ones, while line meshes keep theirs.
	/// </summary>
	private Mesh CopyMesh(Mesh original)
	{
		Mesh mesh = new Mesh();
		mesh.vertices = original.vertices;
		mesh.normals = original.normals;
		mesh.colors = original.colors;
		int subMeshCount = original.subMeshCount;
		for (int i = 0; i < subMeshCount; i++)
		{
			MeshTopology topology = original.GetTopology(i);
			mesh.SetIndices(original.GetIndices(i), topology, i);
		}
		mesh.uv = original.uv;
		mesh.uv2 = original.uv2;
		if (original.GetTopology(0) != MeshTopology.Lines && original.GetTopology(0) != MeshTopology.LineStrip)
		{
			mesh.RecalculateNormals();
		}
		mesh.RecalculateBounds();
		return mesh;
	}

	/// <summary>
	/// Makes two passes over the same sources: first it sums the lengths, then it copies into one
	/// array in the order children, face, colour, edges. For each own channel the built mesh wins
	/// over the temp array. Connectivity children and connectivity containers are skipped, and an
	/// unparsed model leaves the cache null.
	/// </summary>
	private void UpdateAllVertices()
	{
		if (!m_isParsed)
		{
			return;
		}
		int vertexCount = 0;
		foreach (PEPart child in m_childList)
		{
			if (!child.Model.IsConnectivity && !child.Model.IsConnectivityContainerForRepeat && child.AllVerticesForParent != null)
			{
				vertexCount += child.AllVerticesForParent.Length;
			}
		}
		if (m_meshFace != null)
		{
			vertexCount += m_meshFace.vertices.Length;
		}
		else if (m_tempFaceVertexArray != null)
		{
			vertexCount += m_tempFaceVertexArray.Length;
		}
		if (m_meshColor != null)
		{
			vertexCount += m_meshColor.vertices.Length;
		}
		else if (m_tempColorVertexArray != null)
		{
			vertexCount += m_tempColorVertexArray.Length;
		}
		if (m_meshEdge != null)
		{
			vertexCount += m_meshEdge.vertices.Length;
		}
		else if (m_tempEdgeVertexArray != null)
		{
			vertexCount += m_tempEdgeVertexArray.Length;
		}
		m_cachedAllVertices = new Vector3[vertexCount];
		int offset = 0;
		foreach (PEPart child2 in m_childList)
		{
			if (!child2.Model.IsConnectivity && !child2.Model.IsConnectivityContainerForRepeat && child2.AllVerticesForParent != null)
			{
				child2.AllVerticesForParent.CopyTo(m_cachedAllVertices, offset);
				offset += child2.AllVerticesForParent.Length;
			}
		}
		if (m_meshFace != null)
		{
			m_meshFace.vertices.CopyTo(m_cachedAllVertices, offset);
			offset += m_meshFace.vertices.Length;
		}
		else if (m_tempFaceVertexArray != null)
		{
			m_tempFaceVertexArray.CopyTo(m_cachedAllVertices, offset);
			offset += m_tempFaceVertexArray.Length;
		}
		if (m_meshColor != null)
		{
			m_meshColor.vertices.CopyTo(m_cachedAllVertices, offset);
			offset += m_meshColor.vertices.Length;
		}
		else if (m_tempColorVertexArray != null)
		{
			m_tempColorVertexArray.CopyTo(m_cachedAllVertices, offset);
			offset += m_tempColorVertexArray.Length;
		}
		if (m_meshEdge != null)
		{
			m_meshEdge.vertices.CopyTo(m_cachedAllVertices, offset);
			offset += m_meshEdge.vertices.Length;
		}
		else if (m_tempEdgeVertexArray != null)
		{
			m_tempEdgeVertexArray.CopyTo(m_cachedAllVertices, offset);
			offset += m_tempEdgeVertexArray.Length;
		}
	}

	/// <summary>
	/// False only for a connectivity group, whose box is made from its connectivity children.
	/// </summary>
	public bool CanIgnoreConnectivityBounds()
	{
		if (IsConnectivity)
		{
			return true;
		}
		return !IsConnectivityGroup;
	}

	/// <summary>
	/// Starts from the model's own mesh bounds, recomputing them when meshes are not built yet,
	/// then unions in the vertices of each eligible child in parent space.
	/// </summary>
	private void UpdateBoundsVertices()
	{
		if (!m_isParsed)
		{
			return;
		}
		if (m_isMeshReady)
		{
			m_cachedMinPoint = m_meshMinPoint;
			m_cachedMaxPoint = m_meshMaxPoint;
		}
		else
		{
			UpdateMeshMinMaxPoint();
			m_cachedMinPoint = m_meshMinPoint;
			m_cachedMaxPoint = m_meshMaxPoint;
		}
		bool ignoreConnectivity = CanIgnoreConnectivityBounds();
		int count = m_childList.Count;
		for (int i = 0; i < count; i++)
		{
			// Skips a repeating child that is not instantiated when its scale is more than 0.1
			// away from one, measured as the sum of per-axis differences. E.g. PEScale (1.2,1,1)
			// is 0.2 away and is skipped.
			if (!m_childList[i].IsInstantiated && m_childList[i].IsRepeating && Vector3Util.ManhattanDistance(m_childList[i].PEScale, Vector3.one) > 0.1f)
			{
				continue;
			}
			if (ignoreConnectivity && (m_childList[i].Model.IsConnectivity || m_childList[i].Model.IsConnectivityGroup))
			{
				continue;
			}
			if (m_childList[i].AllVerticesForParent != null)
			{
				Vector3 min;
				Vector3 max;
				Vector3Util.GetMinMaxPoint(m_childList[i].AllVerticesForParent, out min, out max);
				// Uses the same merge rule as UpdateMeshMinMaxPoint, except that a zero-size child
				// box is ignored instead of replacing the current one.
				if (IsDifferentPoints(ref m_cachedMinPoint, ref m_cachedMaxPoint) && IsDifferentPoints(ref min, ref max))
				{
					m_cachedMinPoint = Vector3.Min(min, m_cachedMinPoint);
					m_cachedMaxPoint = Vector3.Max(max, m_cachedMaxPoint);
				}
				else if (IsDifferentPoints(ref min, ref max))
				{
					m_cachedMinPoint = min;
					m_cachedMaxPoint = max;
				}
			}
		}
		m_cachedBoundsVertices = Vector3Util.BoundsVerticesFromMinMax(m_cachedMinPoint, m_cachedMaxPoint);
	}

	/// <summary>
	/// True when any component differs; equal points mean an empty or zero-size box, such as the
	/// initial zero bounds.
	/// </summary>
	private bool IsDifferentPoints(ref Vector3 a, ref Vector3 b)
	{
		if (a.x == b.x && a.y == b.y)
		{
			return a.z != b.z;
		}
		return true;
	}

	/// <summary>
	/// Planar projection chosen by the dominant normal component, testing both the largest and the
	/// smallest component. X-dominant normals use (y+x, z+x), z-dominant use (y+z, x+z), and
	/// y-dominant use (z+y, x+y); e.g. vertex (1,2,3) with normal (0,0,1) gives (5,4). A normal
	/// whose components are all equal matches no branch and reuses the previous UV, or (0,0) for
	/// the first vertex.
	/// </summary>
	private Vector2[] CalculateUVs(Vector3[] vertexArray, Vector3[] normals)
	{
		Vector2[] uvs = new Vector2[vertexArray.Length];
		float x = 0f;
		float y = 0f;
		for (int i = 0; i < uvs.Length; i++)
		{
			Vector3 normal = normals[i];
			Vector3 vertex = vertexArray[i];
			if (normal.x > normal.y && normal.x > normal.z)
			{
				x = vertex.y + vertex.x;
				y = vertex.z + vertex.x;
			}
			else if (normal.z > normal.y && normal.z > normal.x)
			{
				x = vertex.y + vertex.z;
				y = vertex.x + vertex.z;
			}
			else if (normal.x < normal.y && normal.x < normal.z)
			{
				x = vertex.y + vertex.x;
				y = vertex.z + vertex.x;
			}
			else if (normal.z < normal.y && normal.z < normal.x)
			{
				x = vertex.y + vertex.z;
				y = vertex.x + vertex.z;
			}
			else if (normal.y > normal.x && normal.y > normal.z)
			{
				x = vertex.z + vertex.y;
				y = vertex.x + vertex.y;
			}
			else if (normal.y < normal.x && normal.y < normal.z)
			{
				x = vertex.z + vertex.y;
				y = vertex.x + vertex.y;
			}
			uvs[i] = new Vector2(x, y);
		}
		return uvs;
	}

	/// <summary>
	/// Each child's size is rotated into this model's frame and combined with zero by per-axis
	/// maximum. E.g. unrotated children (2,1,0) and (1,3,0) give (2,3,0). A child with its own
	/// non-zero size stops the descent there.
	/// </summary>
	private Vector3 GetMinSizeWithDescendent()
	{
		if (m_minSize != Vector3.zero)
		{
			return m_minSize;
		}
		Vector3 result = Vector3.zero;
		foreach (PEPart child in m_childList)
		{
			Vector3 childMinSize = child.Rotation * child.Model.GetMinSizeWithDescendent();
			result = Vector3.Max(result, childMinSize);
		}
		return result;
	}

	/// <summary>
	/// When the first line of the array is a FILE line, the range is cut to end at the next NOFILE
	/// line (inclusive) or just before the next FILE line. Otherwise the range is returned whole,
	/// and an empty range gives the default. E.g. FILE at 0 and NOFILE at 4 give start 0 and length
	/// 5.
	/// </summary>
	public static Range GetRangeOfModel(string[] lines, Range fileRange)
	{
		if (fileRange.Length == 0)
		{
			return default(Range);
		}
		int startIndex = fileRange.StartIndex;
		int endIndex = fileRange.EndIndex;
		string originalLine = lines[0];
		string fileName;
		if (IsLineFileStart(originalLine, out fileName))
		{
			string nextFileName;
			for (int i = startIndex + 1; i <= endIndex; i++)
			{
				originalLine = lines[i];
				if (IsLineFileEnd(originalLine))
				{
					endIndex = i;
					break;
				}
				if (IsLineFileStart(originalLine, out nextFileName))
				{
					endIndex = i - 1;
					break;
				}
			}
		}
		return new Range(startIndex, endIndex - startIndex + 1);
	}

	/// <summary>
	/// Matches "0 FILE". A name containing spaces is rejoined with single spaces, e.g. "0 FILE my
	/// part.dat" yields "my part.dat". A bare "0 FILE" still returns true, with a null name.
	/// </summary>
	private static bool IsLineFileStart(string originalLine, out string fileName)
	{
		fileName = null;
		bool result = false;
		string[] tokens = originalLine.Replace("  ", " ").Trim().Split(' ');
		if (tokens.Length <= 1)
		{
			return result;
		}
		if (tokens[0].Equals("0") && tokens[1].Equals("FILE"))
		{
			result = true;
			if (tokens.Length >= 3)
			{
				fileName = tokens[2];
				for (int i = 3; i < tokens.Length; i++)
				{
					fileName = fileName + " " + tokens[i];
				}
			}
		}
		return result;
	}

	private static bool IsLineFileEnd(string originalLine)
	{
		string[] tokens = originalLine.Replace("  ", " ").Trim().Split(' ');
		if (tokens.Length <= 1)
		{
			return false;
		}
		if (tokens[0].Equals("0") && tokens[1].Equals("NOFILE"))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Parses the whole array, with fileName forced over any FILE name.
	/// </summary>
	private void InitWithLines(string fileName, string[] lines)
	{
		InitWithLines(fileName, lines, new Range(0, lines.Length), false);
		InitSourceType();
	}

	/// <summary>
	/// Makes a single pass over the lines in range. Header comment lines set metadata. Other lines
	/// go through a small state machine: BFC, scale, repeat and texture meta lines set flags for
	/// the next statement, and each geometry, sub-part or connectivity line consumes and resets
	/// those flags. Always returns true.
	/// </summary>
	public bool InitWithLines(string forceFileName, string[] strlines, Range modelRange, bool forceCustom)
	{
		string fileName;
		// A leading FILE line names the model and is skipped. Its name is also used to spot
		// self-references.
		bool hasFileStart = IsLineFileStart(strlines[modelRange.StartIndex], out fileName);
		int startIndex = modelRange.StartIndex;
		if (hasFileStart)
		{
			m_fileName = fileName;
			startIndex++;
		}
		else
		{
			m_fileName = null;
		}
		bool invertWinding = false;
		bool isClockwise = false;
		bool invertNext = false;
		Vector3 scale = Vector3.one;
		int connIndex = 0;
		bool isConvertedStudioPart = false;
		bool isRepeating = false;
		Dictionary<int, Vector3> attachingOffsets = new Dictionary<int, Vector3>();
		PETexture texture = null;
		PETextureAtlas lastAtlas = null;
		PETexInfoMeta meta = default(PETexInfoMeta);
		_recursiveElements = null;
		m_sourcePList = new List<PEPrimitive>();
		for (int i = startIndex; i <= modelRange.EndIndex; i++)
		{
			string str = strlines[i].Replace("\t", " ").Trim();
			// Only lines starting with the digits 0 to 5 are statements; blank lines and anything
			// else are ignored.
			if (str.Length == 0 || (str[0] != '0' && str[0] != '1' && str[0] != '2' && str[0] != '3' && str[0] != '4' && str[0] != '5'))
			{
				continue;
			}
			// Repeated spaces collapse to one, so Split(' ') yields no empty tokens.
			while (str.Contains("  "))
			{
				str = str.Replace("  ", " ");
			}
			if (str.StartsWith("0 Description:"))
			{
				m_description = str.Substring("0 Description:".Length).Trim();
			}
			else if (string.IsNullOrEmpty(m_description) && str.StartsWith("0 "))
			{
				m_description = str.Substring(2).Trim();
			}
			else if (str.StartsWith("0 Name:"))
			{
				m_modelName = str.Substring("0 Name:".Length).Trim();
			}
			else if (str.StartsWith("0 Author:"))
			{
				m_author = str.Substring("0 Author:".Length).Trim();
			}
			else if (str.StartsWith("0 BL_Item_No"))
			{
				m_blItemNo = str.Substring("0 BL_Item_No".Length).Trim();
			}
			else if (str.StartsWith("0 ModelType:"))
			{
				m_modelType = GetModelTypeFromStr(str.Substring("0 ModelType:".Length));
			}
			else
			{
				LDrawPrimitive lDrawPrimitive = null;
				// Winding is flipped when exactly one of CW certification and INVERTNEXT is
				// active: either alone inverts, and both together cancel out. The state comes from
				// earlier lines, so a BFC line read now affects only later ones.
				invertWinding = isClockwise | invertNext;
				if (isClockwise)
				{
					if (invertNext)
					{
						invertWinding = false;
					}
				}
				if (str.StartsWith("0 BFC CERTIFY CW"))
				{
					isClockwise = true;
				}
				else if (str.StartsWith("0 BFC CERTIFY CCW"))
				{
					isClockwise = false;
				}
				else if (str.StartsWith("0 BFC INVERTNEXT"))
				{
					invertNext = true;
				}
				else if (str.StartsWith("0 CONVERTED_STUDIO_PART"))
				{
					isConvertedStudioPart = true;
				}
				else if (str.StartsWith("0 MIN_SIZE "))
				{
					string[] tokens = str.Split(' ');
					if (tokens.Length >= 5)
					{
						try
						{
							// A malformed number resets the value to its default and logs the
							// exception; the other numeric meta lines follow the same pattern.
							m_minSize.Set(float.Parse(tokens[2]), float.Parse(tokens[3]), float.Parse(tokens[4]));
						}
						catch (Exception exception)
						{
							Debug.Log(exception);
							m_minSize = Vector3.zero;
						}
					}
				}
				else if (str.StartsWith("0 SHELL "))
				{
					string[] tokens = str.Split(' ');
					if (tokens.Length >= 8)
					{
						try
						{
							m_shellMinOffset.Set(float.Parse(tokens[2]), float.Parse(tokens[3]), float.Parse(tokens[4]));
							m_shellMaxOffset.Set(float.Parse(tokens[5]), float.Parse(tokens[6]), float.Parse(tokens[7]));
						}
						catch (Exception exception)
						{
							Debug.Log(exception);
							m_shellMinOffset = Vector3.zero;
							m_shellMaxOffset = Vector3.zero;
						}
					}
				}
				else if (str.StartsWith("0 UP_VECTOR "))
				{
					string[] tokens = str.Split(' ');
					if (tokens.Length >= 5)
					{
						try
						{
							m_upVector.Set(float.Parse(tokens[2]), float.Parse(tokens[3]), float.Parse(tokens[4]));
						}
						catch (Exception exception)
						{
							Debug.Log(exception);
							m_upVector = -Vector3.up;
						}
					}
				}
				else if (str.StartsWith("0 ATT_OFFSET "))
				{
					string[] tokens = str.Split(' ');
					if (tokens.Length >= 6)
					{
						try
						{
							int key = int.Parse(tokens[2]);
							Vector3 value = new Vector3(float.Parse(tokens[3]), float.Parse(tokens[4]), float.Parse(tokens[5]));
							// A repeated target key makes Add throw; the exception is logged and
							// the first offset is kept.
							attachingOffsets.Add(key, value);
						}
						catch (Exception exception)
						{
							Debug.Log(exception);
						}
					}
				}
				else if (str.StartsWith("0 ATT_TARGET "))
				{
					string[] tokens = str.Split(' ');
					if (tokens.Length >= 3)
					{
						try
						{
							// On failure the previous target stays.
							m_attachingTarget = int.Parse(tokens[2]);
						}
						catch (Exception exception)
						{
							Debug.Log(exception);
						}
					}
				}
				else if (str.StartsWith("0 PE_REPEAT "))
				{
					m_repeatInfo = new PERepeatInfo(str);
				}
				else if (str.StartsWith("0 REPEATING"))
				{
					isRepeating = true;
				}
				else if (str.StartsWith("0 PE_SCALE "))
				{
					string[] tokens = str.Split(' ');
					if (tokens.Length >= 5)
					{
						try
						{
							scale.Set(float.Parse(tokens[2]), float.Parse(tokens[3]), float.Parse(tokens[4]));
						}
						catch (Exception exception)
						{
							Debug.Log(exception);
							scale = Vector3.one;
						}
					}
				}
				else if (str.StartsWith("0 PE_TEX_NEXT_SHEAR"))
				{
					meta.IncludeShear = true;
				}
				else if (str.StartsWith("0 PE_TEX_NEXT_VOLUME", StringComparison.Ordinal))
				{
					meta.Volume = PETextureInfo.ParseNextVolume(str);
				}
				else if (str.StartsWith("0 PE_TEXTURE"))
				{
					texture = PETexture.CreateWithLine(str);
				}
				else if (str.StartsWith("0 PE_TEX_INFO"))
				{
					// Texture info attaches to the atlas of the latest PE_TEX_PATH line, or to the
					// root atlas when no path line came before. The pending shear and volume meta
					// is then cleared.
					lastAtlas = AddTextureInfoToAtlas(lastAtlas, str, meta);
					meta.Reset();
				}
				else if (str.StartsWith("0 PE_TEX_PATH"))
				{
					lastAtlas = AddTempPathToDictionary(str);
				}
				else if (str.StartsWith("4 "))
				{
					LDrawQuad lDrawQuad = new LDrawQuad();
					lDrawQuad.initWithLine(str);
					if (invertWinding)
					{
						lDrawQuad.invert();
					}
					lDrawPrimitive = lDrawQuad;
					isConvertedStudioPart = false;
					isRepeating = false;
					invertNext = false;
					scale = Vector3.one;
				}
				else if (str.StartsWith("3 "))
				{
					LDrawTriangle lDrawTriangle = new LDrawTriangle();
					lDrawTriangle.initWithLine(str);
					if (invertWinding)
					{
						lDrawTriangle.invert();
					}
					lDrawPrimitive = lDrawTriangle;
					isConvertedStudioPart = false;
					isRepeating = false;
					invertNext = false;
					scale = Vector3.one;
				}
				else if (str.StartsWith("2 "))
				{
					LDrawLine lDrawLine = new LDrawLine();
					lDrawLine.initWithLine(str);
					lDrawPrimitive = lDrawLine;
					isConvertedStudioPart = false;
					isRepeating = false;
					invertNext = false;
					scale = Vector3.one;
				}
				else if (str.StartsWith("5 "))
				{
					LDrawConditionalLine lDrawConditionalLine = new LDrawConditionalLine();
					lDrawConditionalLine.initWithLine(str);
					lDrawPrimitive = lDrawConditionalLine;
					isConvertedStudioPart = false;
					isRepeating = false;
					invertNext = false;
					scale = Vector3.one;
				}
				else if (str.StartsWith("1 "))
				{
					LDrawPart lDrawPart = new LDrawPart();
					lDrawPart.IsInverted = invertNext;
					lDrawPart.initWithLine(str);
					PEPart childPart = new PEPart();
					childPart.FileName = lDrawPart.PartName;
					childPart.ColorCode = lDrawPart.ColorCode;
					childPart.TransformMatrix = lDrawPart.TransformMatrix;
					childPart.IsInverted = invertNext;
					// PE-only attributes are skipped for forced .dat names, so such children keep
					// the defaults.
					if (forceFileName == null || !forceFileName.EndsWith(".dat"))
					{
						childPart.PEScale = scale;
						childPart.IsConvertedStudioPart = isConvertedStudioPart;
						childPart.IsRepeating = isRepeating;
					}
					// A reference to the file's own name would recurse. It is held in
					// _recursiveElements for CorrectRecursion, and an error dialog is queued
					// instead of adding the child.
					if (lDrawPart.PartName == fileName)
					{
						if (_recursiveElements == null)
						{
							_recursiveElements = new List<PEPart>();
						}
						_recursiveElements.Add(childPart);
						ThreadPump.Instance.QueueAction(delegate
						{
							OkayWindow.Instantiate("Part file is self-recursive. This is not allowed. Only once sub-instance of the part will be loaded", "Error", false);
						});
					}
					else
					{
						m_childList.Add(childPart);
					}
					isConvertedStudioPart = false;
					isRepeating = false;
					invertNext = false;
					scale = Vector3.one;
				}
				else
				{
					string line;
					if (str.StartsWith("0 PE_CONN "))
					{
						// Passes the text after "0 PE_CONN " to the parser. Only a Connectivity
						// result is added, numbered in order of appearance.
						line = str.Substring("0 PE_CONN".Length + 1);
						if (Connectivity.parseConnectivity(line) is Connectivity conn)
						{
							AddConnectivity(conn, connIndex++);
						}
						isConvertedStudioPart = false;
						isRepeating = false;
						invertNext = false;
						scale = Vector3.one;
					}
				}
				// Geometry primitives are kept as the source; sub-part and connectivity lines
				// leave lDrawPrimitive null.
				if (lDrawPrimitive != null)
				{
					PEPrimitive primitive = new PEPrimitive();
					primitive.ldrawPrimitive = lDrawPrimitive;
					m_sourcePList.Add(primitive);
				}
			}
		}
		// The last PE_TEXTURE line becomes the atlas, but only for Texture models.
		if (texture != null && m_modelType == ModelTypeT.Texture)
		{
			m_atlas = PETextureAtlas.CreateWithTex(texture, false);
		}
		if (attachingOffsets.Count > 0)
		{
			m_attachingOffsetDic = attachingOffsets;
		}
		// The forced name overrides the FILE name. Source and model type are then derived from the
		// result unless forceCustom is set.
		if (!string.IsNullOrEmpty(forceFileName))
		{
			m_fileName = forceFileName;
		}
		if (!forceCustom && !string.IsNullOrEmpty(m_fileName))
		{
			InitSourceType();
		}
		return true;
	}

	/// <summary>
	/// Initializes the atlases from this model's path table, or else from the root part's, then
	/// empties both tables and marks the model as textured.
	/// </summary>
	public void InitializeAtlas(PEPart rootPart)
	{
		if (m_tempPathToAtlasDic == null && rootPart.TempPathToAtlasDic == null)
		{
			return;
		}
		Dictionary<int[], PETextureAtlas> dictionary = m_tempPathToAtlasDic;
		if (dictionary == null)
		{
			dictionary = rootPart.TempPathToAtlasDic;
		}
		PETextureAtlas.InitializeAtlasOfPart(rootPart, dictionary);
		dictionary.Clear();
		rootPart.ClearTempPathToAtlasDic();
		m_tempPathToAtlasDic = null;
		m_hasTextureForRenderTexture = true;
	}

	/// <summary>
	/// Routes each path one level down. An empty path, or one led by -1, goes to the child flagged
	/// as belonging to the parent; otherwise the first index selects a child, which receives the
	/// rest. E.g. [2,5,1] sends [5,1] to child 2, and [3] sends [-1] to child 3. The table must be
	/// non-null, and root paths need a belonging child.
	/// </summary>
	public void PushTempPathAtlasToChildren()
	{
		PEPart belongingPart = null;
		foreach (PEPart child in m_childList)
		{
			if (child.IsBelongToParent)
			{
				belongingPart = child;
				break;
			}
		}
		foreach (KeyValuePair<int[], PETextureAtlas> tempPathToAtlasDic in m_tempPathToAtlasDic)
		{
			int[] key = tempPathToAtlasDic.Key;
			PETextureAtlas value = tempPathToAtlasDic.Value;
			if (key.Length == 0 || key[0] == -1)
			{
				belongingPart.AddTempPathAndAtlas(key, value);
				continue;
			}
			int childPathIndex = key[0];
			int[] subPath;
			if (key.Length == 1)
			{
				subPath = new int[1] { -1 };
			}
			else
			{
				subPath = new int[key.Length - 1];
				for (int i = 1; i < key.Length; i++)
				{
					subPath[i - 1] = key[i];
				}
			}
			int index;
			PEPart childOfPathIndex = PETextureAtlas.GetChildOfPathIndex(this, childPathIndex, out index);
			if (childOfPathIndex != null)
			{
				childOfPathIndex.AddTempPathAndAtlas(subPath, value);
			}
		}
	}

	/// <summary>
	/// Each PE_TEX_PATH line gets a fresh atlas under a new key. The atlas is returned so that the
	/// following PE_TEX_INFO lines fill it.
	/// </summary>
	public PETextureAtlas AddTempPathToDictionary(string line)
	{
		if (m_tempPathToAtlasDic == null)
		{
			m_tempPathToAtlasDic = new Dictionary<int[], PETextureAtlas>();
			m_hasTextureForRenderTexture = true;
		}
		int[] key = PETextureInfo.ParsePath(line);
		PETextureAtlas atlas = new PETextureAtlas();
		m_tempPathToAtlasDic.Add(key, atlas);
		return atlas;
	}

	/// <summary>
	/// Without a current atlas, it finds the root path [-1] by comparing contents, since int[] keys
	/// compare by reference, and creates that entry if absent.
	/// </summary>
	public PETextureAtlas AddTextureInfoToAtlas(PETextureAtlas lastAtlas, string line, PETexInfoMeta meta)
	{
		if (lastAtlas == null)
		{
			int[] rootPath = new int[1] { -1 };
			if (m_tempPathToAtlasDic == null)
			{
				m_tempPathToAtlasDic = new Dictionary<int[], PETextureAtlas>();
				m_hasTextureForRenderTexture = true;
			}
			else
			{
				foreach (KeyValuePair<int[], PETextureAtlas> tempPathToAtlasDic in m_tempPathToAtlasDic)
				{
					int[] key = tempPathToAtlasDic.Key;
					if (PETextureAtlas.EqualPath(rootPath, key))
					{
						lastAtlas = tempPathToAtlasDic.Value;
						break;
					}
				}
			}
			if (lastAtlas == null)
			{
				lastAtlas = new PETextureAtlas();
				m_tempPathToAtlasDic.Add(rootPath, lastAtlas);
			}
		}
		lastAtlas.AddInfo(PETextureInfo.Create(line, meta));
		return lastAtlas;
	}

	/// <summary>
	/// Writes each metadata line in the form the parser reads back. Values at their defaults within
	/// 0.01 are omitted, as are an empty item number, an Unknown type and a zero target.
	/// </summary>
	protected void WriteHeaderToBuilder(StringBuilder stringBuilder)
	{
		float epsilon = 0.01f;
		stringBuilder.AppendFormat("0 FILE {0}\r\n", m_fileName);
		stringBuilder.AppendFormat("{0} {1}\r\n", "0 Description:", m_description);
		stringBuilder.AppendFormat("{0} {1}\r\n", "0 Name:", m_modelName);
		stringBuilder.AppendFormat("{0} {1}\r\n", "0 Author:", m_author);
		if (!string.IsNullOrEmpty(m_blItemNo))
		{
			stringBuilder.AppendFormat("{0} {1}\r\n", "0 BL_Item_No", m_blItemNo);
		}
		if (m_modelType != 0)
		{
			stringBuilder.AppendFormat("{0} {1}\r\n", "0 ModelType:", m_modelType.ToString());
		}
		if (Vector3.Distance(m_minSize, Vector3.zero) > epsilon)
		{
			stringBuilder.AppendFormat("{0} {1:f5} {2:f5} {3:f5}\r\n", "0 MIN_SIZE", m_minSize.x, m_minSize.y, m_minSize.z);
		}
		if (Vector3.Distance(m_shellMinOffset, Vector3.zero) > epsilon || Vector3.Distance(m_shellMaxOffset, Vector3.zero) > epsilon)
		{
			stringBuilder.AppendFormat("{0} {1:f5} {2:f5} {3:f5} {4:f5} {5:f5} {6:f5}\r\n", "0 SHELL", m_shellMinOffset.x, m_shellMinOffset.y, m_shellMinOffset.z, m_shellMaxOffset.x, m_shellMaxOffset.y, m_shellMaxOffset.z);
		}
		if (m_repeatInfo != null)
		{
			stringBuilder.AppendFormat("{0}\r\n", m_repeatInfo.Write());
		}
		if (Vector3.Distance(m_upVector, -Vector3.up) > epsilon)
		{
			stringBuilder.AppendFormat("{0} {1:f5} {2:f5} {3:f5}\r\n", "0 UP_VECTOR", m_upVector.x, m_upVector.y, m_upVector.z);
		}
		if (m_attachingOffsetDic != null)
		{
			foreach (KeyValuePair<int, Vector3> item in m_attachingOffsetDic)
			{
				string targetKey = item.Key.ToString();
				Vector3 value = item.Value;
				stringBuilder.AppendFormat("{0} {1} {2:f5} {3:f5} {4:f5}\r\n", "0 ATT_OFFSET", targetKey, value.x, value.y, value.z);
			}
		}
		if (m_attachingTarget != 0)
		{
			stringBuilder.AppendFormat("{0} {1}\r\n", "0 ATT_TARGET", m_attachingTarget.ToString());
		}
		// Certifies the rest as CCW, which the parser treats as non-inverting winding.
		stringBuilder.AppendFormat("{0}\r\n", "0 BFC CERTIFY CCW");
	}

	/// <summary>
	/// Writes in this order: header, optional atlas, own geometry, then each child. A connectivity
	/// child is written as connectivity text. A child belonging to the parent is inlined as
	/// geometry with the combined transform and its own colour; any other child becomes a sub-part
	/// reference. NOFILE closes the block for GetRangeOfModel.
	/// </summary>
	public virtual void WriteToBuilder(StringBuilder stringBuilder, Matrix4x4 m, bool withAtlas)
	{
		WriteHeaderToBuilder(stringBuilder);
		if (withAtlas)
		{
			PETextureAtlas.WriteToBuilder(this, m, toPEFile: true, stringBuilder);
		}
		LDrawFromPEFile.WriteLDrawGeometryToBuilder(stringBuilder, this, m, isInverted: false, 16);
		foreach (PEPart child in m_childList)
		{
			if (child.Model.IsConnectivity)
			{
				ConnFromPEFile.WriteConnTextToBuilder(stringBuilder, child, m);
			}
			else if (child.IsBelongToParent)
			{
				LDrawFromPEFile.WriteLDrawGeometryToBuilder(stringBuilder, child.Model, m * child.TransformMatrix, isInverted: false, child.ColorCode);
			}
			else
			{
				LDrawFromPEFile.WriteLDrawPartToBuilder(stringBuilder, child, m, isInverted: false, toPEFile: true, 16);
			}
		}
		stringBuilder.AppendFormat("0 NOFILE\r\n");
	}

	/// <summary>
	/// Unlike HasMesh, only built meshes count here, not pending temp arrays; tools and models with
	/// children are never empty.
	/// </summary>
	public bool IsEmptyModel()
	{
		if (IsTool)
		{
			return false;
		}
		if (m_childList.Count > 0)
		{
			return false;
		}
		if (m_meshFace != null && m_meshFace.triangles.Length != 0)
		{
			return false;
		}
		if (m_meshColor != null && m_meshColor.triangles.Length != 0)
		{
			return false;
		}
		if (m_meshEdge != null && m_meshEdge.GetIndices(0).Length != 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns the single .dat child that the LDraw library can locate, but only for a model
	/// without its own mesh; zero or several .dat children give null.
	/// </summary>
	public PEPart GetOrigPartForTexture()
	{
		if (HasMesh)
		{
			return null;
		}
		PEPart result = null;
		foreach (PEPart child in m_childList)
		{
			if (child.FileName.ToLower().EndsWith(".dat"))
			{
				if (result != null)
				{
					return null;
				}
				result = child;
			}
		}
		if (result == null)
		{
			return null;
		}
		if (string.IsNullOrEmpty(LDrawPathLibrary.Instance.getPartPath(result.FileName)))
		{
			return null;
		}
		return result;
	}

	/// <summary>
	/// The strings equal the enum names, so the header's ToString output parses back.
	/// </summary>
	public static string GetStrFromModelType(ModelTypeT modelType)
	{
		switch (modelType)
		{
		case ModelTypeT.Part:
			return "Part";
		case ModelTypeT.Body:
			return "Body";
		case ModelTypeT.Stud:
			return "Stud";
		case ModelTypeT.BottomTube:
			return "BottomTube";
		case ModelTypeT.Accessory:
			return "Accessory";
		case ModelTypeT.Primitive:
			return "Primitive";
		case ModelTypeT.Punch:
			return "Punch";
		case ModelTypeT.Texture:
			return "Texture";
		default:
			return "Unknown";
		}
	}

	/// <summary>
	/// Substring match in enum order, with Unknown tested first. E.g. " Body" gives Body, but a
	/// text containing both "Part" and "Body" gives Part, since Part is tested earlier.
	/// </summary>
	private static ModelTypeT GetModelTypeFromStr(string modelTypeStr)
	{
		ModelTypeT[] modelTypes = (ModelTypeT[])Enum.GetValues(typeof(ModelTypeT));
		foreach (ModelTypeT modelTypeT in modelTypes)
		{
			if (modelTypeStr.Contains(GetStrFromModelType(modelTypeT)))
			{
				return modelTypeT;
			}
		}
		return ModelTypeT.Unknown;
	}

	/// <summary>
	/// Builds a 5 by 5 grid on the plane y = MinPoint.y from five sample positions: min, centre,
	/// max, and the two midpoints towards the centre, in that order. Point j*5+k takes its x from
	/// sample j and its z from sample k; e.g. index 9 has the centre's x and the z of the max-side
	/// midpoint.
	/// </summary>
	public Vector3[] CreateTopPoints()
	{
		Vector3[] basePoints = new Vector3[5] { MinPoint, Center, MaxPoint, 0.5f * (MinPoint + Center), 0.5f * (MaxPoint + Center) };
		for (int i = 0; i < basePoints.Length; i++)
		{
			basePoints[i].y = MinPoint.y;
		}
		Vector3[] topPoints = new Vector3[basePoints.Length * basePoints.Length];
		for (int j = 0; j < basePoints.Length; j++)
		{
			for (int k = 0; k < basePoints.Length; k++)
			{
				int index = j * basePoints.Length + k;
				topPoints[index].x = basePoints[j].x;
				topPoints[index].y = basePoints[j].y;
				topPoints[index].z = basePoints[k].z;
			}
		}
		return topPoints;
	}

	public static void CorrectRecursion(PEPart part)
	{
		CorrectRecursion(part.Model);
	}

	/// <summary>
	/// Gives each self-referencing child its own model. The child is removed, renamed with a new
	/// library file name, backed by a copy of this model taken while it is absent, and re-added.
	/// The copy therefore holds no self-reference, so the nesting stops after one level.
	/// </summary>
	public static void CorrectRecursion(PEModel model)
	{
		List<PEPart> recursiveElements = model._recursiveElements;
		if (recursiveElements == null || recursiveElements.Count <= 0)
		{
			return;
		}
		for (int i = 0; i < recursiveElements.Count; i++)
		{
			PEPart recursivePart = recursiveElements[i];
			model.RemoveChild(recursivePart);
			string fileName = PEModelLibrary.Instance.NewFileName(recursivePart.FileName);
			recursivePart.FileName = fileName;
			PEModel copiedModel = model.Copy();
			copiedModel.FileName = fileName;
			recursivePart.Model = copiedModel;
			model.AddChild(recursivePart);
		}
		// Cleared so that a second call does nothing.
		model._recursiveElements = null;
	}
}
