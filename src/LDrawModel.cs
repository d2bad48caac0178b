using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// One model of an LDraw document or one part file of the LDraw library: its header (file name,
/// title, author), its steps of primitives, the parts placed in it, and, once the optimizer has
/// run, its geometry flattened into face, edge and coloured-face arrays and meshes.
/// Coordinates are the LDraw ones with Z negated, as the primitives store them.
/// </summary>
public class LDrawModel : IBLModel
{
	public delegate void VoidDelegate();

	public VoidDelegate onModelModified;
	public VoidDelegate onModelRenamed;

	/// <summary>
	/// A mesh holds at most this many vertices; a bigger flattened model keeps only its own
	/// primitives and lists its parts in subPartsForDividingVertex, each drawn on its own.
	/// </summary>
	public const int MaxNumVertex = 65000;

	private List<LDrawStep> m_steps;
	private string m_fileName = "";
	private string m_modelName = "";
	private string m_modelNameWOExt = "";
	private string m_description = "";
	private string m_author = "";
	private bool m_isSubModel = false;
	private volatile bool m_isParsed = false;
	private volatile bool m_isOptimized = false;
	private bool m_isFullyLoaded = false;
	private bool m_isHeaderParsed = false;
	private bool m_lastStepTerminated = false;

	/// <summary>
	/// The name the model's own "0 Name:" line gives (or its FILE name), as written in the file.
	/// </summary>
	public string ldrawModelName = "";

	/// <summary>
	/// Set for a model standing in for a part that could not be read.
	/// </summary>
	public bool isNullModel = false;

	// Flattened geometry, filled by optimize(); LDrawMeshGenerator drops each set once its mesh
	// exists.
	public Vector3[] m_vertexArray_face;
	public int[] m_indexArray_face;
	public Vector2[] m_uvArray_face;

	public Vector3[] m_vertexArray_edge;
	public int[] m_indexArray_edge;

	public Vector3[] m_vertexArray_coloredface;
	public int[] m_indexArray_coloredface;
	public Color[] m_colorArray_coloredface;
	public Vector2[] m_uvArray_coloredface;

	public List<LDrawPart> subPartsForDividingVertex;

	private Mesh m_meshFace;
	private Mesh m_meshEdge;
	private Mesh m_meshColoredFace;
	private bool m_isMeshBuilt = false;
	private readonly object m_meshLock = new object();

	private Vector3 m_boundsMin = Vector3.zero;
	private Vector3 m_boundsMax = Vector3.zero;

	private readonly List<LDrawPart> m_assignedParts = new List<LDrawPart>();

	private List<LDrawPart> m_subPartsCache;
	private int m_subPartsCacheStepCount = -1;
	private int m_subPartsCachePrimitiveCount = -1;

	// Models being walked on this thread, so a model placing itself ends the walk.
	[ThreadStatic]
	private static HashSet<LDrawModel> s_visiting;
	[ThreadStatic]
	private static HashSet<LDrawModel> s_counting;

	// The models of each document whose headers were read, by lower-case file name, kept while
	// the document's lines are.
	private static readonly ConditionalWeakTable<string[], Dictionary<string, LDrawModel>> s_documentModels = new ConditionalWeakTable<string[], Dictionary<string, LDrawModel>>();

	public LDrawModel()
	{
		m_steps = new List<LDrawStep>();
	}

	/// <summary>
	/// A copy of a sub-model for targetFile, under a name new in that file, holding copies of the
	/// original's part placements; it is added to targetFile.
	/// </summary>
	public LDrawModel(LDrawFile targetFile, LDrawModel original) : this()
	{
		string name = targetFile != null ? targetFile.newSubModelName(original.ModelName) : original.ModelName + " Copy";
		m_modelName = name;
		m_fileName = name;
		m_description = name;
		ldrawModelName = name;
		m_modelNameWOExt = ExcludeExtension(name);
		m_author = original.Author;
		m_isSubModel = true;
		m_isHeaderParsed = true;
		m_lastStepTerminated = original.m_lastStepTerminated;
		foreach (LDrawStep step in original.Steps)
		{
			addStep(new LDrawStep(step));
		}
		m_isParsed = true;
		if (targetFile != null)
		{
			targetFile.addSubModel(this);
		}
	}

	#region Properties

	public string FileName
	{
		get { return m_fileName; }
		set
		{
			string newName = value ?? "";
			if (m_fileName == newName)
			{
				return;
			}
			m_fileName = newName;
			if (onModelRenamed != null)
			{
				onModelRenamed();
			}
		}
	}

	public string ModelName
	{
		get { return m_modelName; }
		set { m_modelName = value ?? ""; }
	}

	public string ModelNameWOExt
	{
		get { return m_modelNameWOExt; }
		set { m_modelNameWOExt = value ?? ""; }
	}

	public string Description
	{
		get { return m_description; }
		set { m_description = value ?? ""; }
	}

	public string Author
	{
		get { return m_author; }
		set { m_author = value ?? ""; }
	}

	public PartInfo PartInfo { get; set; }

	public List<LDrawStep> Steps
	{
		get { return m_steps; }
	}

	public bool IsSubModel
	{
		get { return m_isSubModel; }
		set { m_isSubModel = value; }
	}

	public bool IsParsed
	{
		get { return m_isParsed; }
		set { m_isParsed = value; }
	}

	public bool IsOptimized
	{
		get { return m_isOptimized; }
	}

	/// <summary>
	/// Parsed, and every part placed in it (at any depth) has its model loaded; parts whose file the
	/// library does not know count as loaded, as there is nothing to wait for. Asking starts the
	/// loads still missing.
	/// </summary>
	public bool IsFullyLoaded
	{
		get
		{
			if (m_isFullyLoaded)
			{
				return true;
			}
			if (!m_isParsed)
			{
				return false;
			}

			if (s_visiting == null)
			{
				s_visiting = new HashSet<LDrawModel>();
			}
			// A model that (through its parts) places itself is not waited for a second time.
			if (!s_visiting.Add(this))
			{
				return true;
			}
			bool result = true;
			try
			{
				foreach (LDrawPart part in SubLDrawPartsList)
				{
					LDrawModel model = part.Model;
					if (model == null)
					{
						if (!string.IsNullOrEmpty(LDrawPathLibrary.Instance.getPartPath(part.PartName)))
						{
							result = false;
						}
						continue;
					}
					if (!model.IsFullyLoaded)
					{
						result = false;
					}
				}
			}
			finally
			{
				s_visiting.Remove(this);
			}
			// Only an answer reached outside a cycle is kept.
			if (result && s_visiting.Count == 0)
			{
				m_isFullyLoaded = true;
			}
			return result;
		}
	}

	/// <summary>
	/// True when a part placing this model is in the world: not removed and placed in a step.
	/// </summary>
	public bool IsHaveAssignedPartInWorld
	{
		get
		{
			lock (m_assignedParts)
			{
				foreach (LDrawPart part in m_assignedParts)
				{
					if (!part.IsRemoved && part.ParentStep != null)
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// The part placements (type 1 lines) of every step, in file order.
	/// </summary>
	public List<LDrawPart> SubLDrawPartsList
	{
		get
		{
			int primitiveCount = 0;
			foreach (LDrawStep step in m_steps)
			{
				primitiveCount += step.SubPrimitives.Count;
			}
			List<LDrawPart> cache = m_subPartsCache;
			if (cache != null && m_subPartsCacheStepCount == m_steps.Count && m_subPartsCachePrimitiveCount == primitiveCount)
			{
				return cache;
			}

			cache = new List<LDrawPart>();
			foreach (LDrawStep step in m_steps)
			{
				foreach (LDrawPrimitive primitive in step.SubPrimitives)
				{
					LDrawPart part = primitive as LDrawPart;
					if (part != null)
					{
						cache.Add(part);
					}
				}
			}
			m_subPartsCache = cache;
			m_subPartsCacheStepCount = m_steps.Count;
			m_subPartsCachePrimitiveCount = primitiveCount;
			return cache;
		}
	}

	/// <summary>
	/// Bricks in the model: each part not removed counts one, a sub-model counts its own bricks.
	/// </summary>
	public int TotalBricks
	{
		get
		{
			if (s_counting == null)
			{
				s_counting = new HashSet<LDrawModel>();
			}
			if (!s_counting.Add(this))
			{
				return 0;
			}
			int count = 0;
			try
			{
				foreach (LDrawPart part in SubLDrawPartsList)
				{
					if (part.IsRemoved)
					{
						continue;
					}
					LDrawModel model = part.Model;
					if (model != null && model.IsSubModel)
					{
						count += model.TotalBricks;
					}
					else
					{
						count += 1;
					}
				}
			}
			finally
			{
				s_counting.Remove(this);
			}
			return count;
		}
	}

	public Vector3 Center
	{
		get
		{
			Vector3 min;
			Vector3 max;
			GetLocalMinMax(out min, out max);
			return (min + max) * 0.5f;
		}
	}

	public Mesh Mesh
	{
		get { return MeshForFace; }
	}

	public Mesh MeshForFace
	{
		get
		{
			BuildMeshes();
			return m_meshFace;
		}
	}

	public Mesh MeshForEdge
	{
		get
		{
			BuildMeshes();
			return m_meshEdge;
		}
	}

	public Mesh MeshForColoredFace
	{
		get
		{
			BuildMeshes();
			return m_meshColoredFace;
		}
	}

	#endregion

	#region Parts and events

	public void addStep(LDrawStep step)
	{
		step.ParentModel = this;
		m_steps.Add(step);
	}

	public void assignPart(LDrawPart part)
	{
		if (part == null)
		{
			return;
		}
		lock (m_assignedParts)
		{
			if (!m_assignedParts.Contains(part))
			{
				m_assignedParts.Add(part);
			}
		}
	}

	public void deassignePart(LDrawPart part)
	{
		lock (m_assignedParts)
		{
			m_assignedParts.Remove(part);
		}
	}

	/// <summary>
	/// Tells the parts placing this model that it changed.
	/// </summary>
	public void notifyModified()
	{
		m_isFullyLoaded = false;
		m_subPartsCache = null;
		if (onModelModified != null)
		{
			onModelModified();
		}
	}

	#endregion

	#region Reading

	/// <summary>
	/// The lines of the first model in range: from its start up to and including "0 NOFILE" (and the
	/// blank lines after it), or up to the line before the next "0 FILE", or to the end of range.
	/// </summary>
	public static Range getRangeOfModel(string[] lines, Range range)
	{
		if (range.Length <= 0)
		{
			return new Range(range.StartIndex, 0);
		}
		int startIndex = range.StartIndex;
		int endIndex = range.EndIndex;
		string name;
		for (int i = startIndex + 1; i <= range.EndIndex; i++)
		{
			string line = lines[i];
			if (IsLineFileEnd(line))
			{
				endIndex = i;
				while (endIndex + 1 <= range.EndIndex && lines[endIndex + 1].Trim().Length == 0)
				{
					endIndex++;
				}
				break;
			}
			if (IsLineFileStart(line, out name))
			{
				endIndex = i - 1;
				break;
			}
		}
		return new Range(startIndex, endIndex - startIndex + 1);
	}

	/// <summary>
	/// Reads the model's names, title and author from the header of the lines in range, without
	/// reading its steps.
	/// </summary>
	public bool initHeaderWithLines(string[] lines, Range range)
	{
		ScanHeader(lines, range, true);
		s_documentModels.GetOrCreateValue(lines)[m_fileName.ToLower()] = this;
		return true;
	}

	public bool initWithLines(string[] lines)
	{
		return initWithLines(lines, new Range(0, lines.Length), true);
	}

	/// <summary>
	/// Reads the model from the lines in range: the header, then its steps. With withCache the part
	/// placements are bound to their models (the library's, or a sub-model of the same document).
	/// False when a line is not LDraw.
	/// </summary>
	public bool initWithLines(string[] lines, Range range, bool withCache = true)
	{
		HashSet<int> headerLines = ScanHeader(lines, range, !m_isHeaderParsed);

		List<string> body = new List<string>();
		for (int i = range.StartIndex; i <= range.EndIndex; i++)
		{
			if (!headerLines.Contains(i))
			{
				body.Add(lines[i]);
			}
		}
		string[] bodyLines = body.ToArray();

		m_steps.Clear();
		m_subPartsCache = null;
		m_isFullyLoaded = false;
		m_lastStepTerminated = false;

		bool result = true;
		int start = 0;
		bool isFirstStep = true;
		while (start < bodyLines.Length)
		{
			Range stepRange = LDrawStep.getRangeOfStep(bodyLines, new Range(start, bodyLines.Length - start), isFirstStep);
			isFirstStep = false;
			start = stepRange.EndIndex + 1;

			bool isTerminated = IsLineStepTerminator(bodyLines[stepRange.EndIndex]);
			if (!isTerminated && !HasContent(bodyLines, stepRange))
			{
				// Blank lines after the last STEP make no step of their own.
				continue;
			}

			LDrawStep step = new LDrawStep();
			addStep(step);
			if (!step.initWithLines(bodyLines, stepRange, withCache))
			{
				result = false;
			}
			m_lastStepTerminated = isTerminated && start >= bodyLines.Length;
		}
		if (start >= bodyLines.Length && m_steps.Count > 0 && !m_lastStepTerminated)
		{
			// A terminator followed only by blank lines still ends the last step.
			m_lastStepTerminated = LastContentIsStepTerminator(bodyLines);
		}
		if (m_steps.Count == 0)
		{
			addStep(new LDrawStep());
		}

		if (withCache)
		{
			BindSubModelParts(lines);
		}

		m_isParsed = true;
		return result;
	}

	/// <summary>
	/// Parts naming a sub-model of the same document find no file in the library; they take the
	/// document's own sub-model of that name, or else the sub-model the library holds under it.
	/// </summary>
	private void BindSubModelParts(string[] lines)
	{
		Dictionary<string, LDrawModel> documentModels;
		s_documentModels.TryGetValue(lines, out documentModels);
		foreach (LDrawPart part in SubLDrawPartsList)
		{
			if (part.Model != null || string.IsNullOrEmpty(part.PartName))
			{
				continue;
			}
			LDrawModel subModel;
			if (documentModels == null || !documentModels.TryGetValue(part.PartName.ToLower(), out subModel))
			{
				subModel = LDrawModelLibrary.Instance.getModelForFileName(part.PartName);
			}
			if (subModel != null && subModel.IsSubModel)
			{
				part.Model = subModel;
			}
		}
	}

	/// <summary>
	/// Returns the indices of the header lines the model keeps as fields (FILE, NOFILE, title, Name,
	/// Author); the other lines are the steps'. With apply the fields are set from them.
	/// </summary>
	private HashSet<int> ScanHeader(string[] lines, Range range, bool apply)
	{
		HashSet<int> headerLines = new HashSet<int>();
		string fileName = null;
		string name = null;
		string description = null;
		string author = null;

		for (int i = range.StartIndex; i <= range.EndIndex; i++)
		{
			string line = NormalizeLine(lines[i]);
			if (line.Length == 0)
			{
				continue;
			}
			string fileStartName;
			if (IsLineFileStart(line, out fileStartName))
			{
				// Only the model's own first line names it; a later FILE belongs to the next model.
				if (i == range.StartIndex)
				{
					fileName = fileStartName;
					headerLines.Add(i);
					continue;
				}
				break;
			}
			if (IsLineFileEnd(line))
			{
				headerLines.Add(i);
				continue;
			}
			if (line[0] != '0' || IsLineStepTerminator(line) || line.StartsWith("0 ROTSTEP"))
			{
				// The header ends at the first geometry, part or step line.
				break;
			}

			if (line.StartsWith("0 Name:"))
			{
				if (name == null)
				{
					name = line.Substring("0 Name:".Length).Trim();
					headerLines.Add(i);
				}
			}
			else if (line.StartsWith("0 Author:"))
			{
				if (author == null)
				{
					author = line.Substring("0 Author:".Length).Trim();
					headerLines.Add(i);
				}
			}
			else if (line.StartsWith("0 Description:"))
			{
				if (description == null)
				{
					description = line.Substring("0 Description:".Length).Trim();
					headerLines.Add(i);
				}
			}
			else if (description == null && line.Length > 2 && !line.StartsWith("0 //") && !line.StartsWith("0 !") && !line.StartsWith("0 BFC") && !line.StartsWith("0 ROTATION") && !line.StartsWith("0 PE_"))
			{
				// The first plain comment is the title.
				description = line.Substring(2).Trim();
				headerLines.Add(i);
			}
		}

		// The NOFILE closing the model (before any trailing blank lines) is written again by
		// writeToBuilder.
		for (int i = range.EndIndex; i >= range.StartIndex; i--)
		{
			string line = NormalizeLine(lines[i]);
			if (line.Length == 0)
			{
				continue;
			}
			if (IsLineFileEnd(line))
			{
				headerLines.Add(i);
			}
			break;
		}

		if (apply)
		{
			string modelName = fileName ?? name ?? "";
			m_fileName = modelName;
			m_modelName = modelName;
			m_modelNameWOExt = ExcludeExtension(modelName);
			ldrawModelName = name ?? fileName ?? "";
			m_description = description ?? "";
			m_author = author ?? "";
			m_isHeaderParsed = true;
		}
		return headerLines;
	}

	private static string NormalizeLine(string line)
	{
		string result = line.Replace("\t", " ").Trim();
		while (result.Contains("  "))
		{
			result = result.Replace("  ", " ");
		}
		return result;
	}

	private static bool IsLineFileStart(string originalLine, out string fileName)
	{
		fileName = null;
		string line = NormalizeLine(originalLine);
		if (!line.StartsWith("0 FILE"))
		{
			return false;
		}
		if (line.Length > "0 FILE".Length && line["0 FILE".Length] != ' ')
		{
			return false;
		}
		fileName = line.Substring("0 FILE".Length).Trim();
		return true;
	}

	private static bool IsLineFileEnd(string originalLine)
	{
		return NormalizeLine(originalLine) == "0 NOFILE";
	}

	private static bool IsLineStepTerminator(string originalLine)
	{
		string line = NormalizeLine(originalLine);
		return line == "0 STEP" || line.StartsWith("0 STEP ");
	}

	private static bool HasContent(string[] lines, Range range)
	{
		for (int i = range.StartIndex; i <= range.EndIndex; i++)
		{
			if (lines[i].Trim().Length > 0)
			{
				return true;
			}
		}
		return false;
	}

	private static bool LastContentIsStepTerminator(string[] lines)
	{
		for (int i = lines.Length - 1; i >= 0; i--)
		{
			if (lines[i].Trim().Length > 0)
			{
				return IsLineStepTerminator(lines[i]);
			}
		}
		return false;
	}

	private static string ExcludeExtension(string name)
	{
		int index = name.LastIndexOf('.');
		return index >= 0 ? name.Substring(0, index) : name;
	}

	#endregion

	#region Writing

	/// <summary>
	/// The model as one block of a multi-model document: "0 FILE name", the model, "0 NOFILE".
	/// </summary>
	public void writeToBuilder(bool withBLId, StringBuilder stringBuilder)
	{
		stringBuilder.AppendFormat("0 FILE {0}\r\n", m_fileName);
		writeModelToBuilder(withBLId, stringBuilder);
		stringBuilder.Append("0 NOFILE\r\n");
	}

	/// <summary>
	/// The header (title, Name, Author, and the winding certification when a step had one) then
	/// the steps, each ended by its STEP line except the last, unless it had one when read.
	/// </summary>
	public void writeModelToBuilder(bool withBLId, StringBuilder stringBuilder)
	{
		string title = string.IsNullOrEmpty(m_description) ? m_modelName : m_description;
		if (!string.IsNullOrEmpty(title))
		{
			stringBuilder.AppendFormat("0 {0}\r\n", title);
		}
		if (!string.IsNullOrEmpty(m_fileName))
		{
			stringBuilder.AppendFormat("0 Name: {0}\r\n", m_fileName);
		}
		if (!string.IsNullOrEmpty(m_author))
		{
			stringBuilder.AppendFormat("0 Author: {0}\r\n", m_author);
		}

		// Steps read under CW certification hold their geometry turned to CCW already.
		bool isCertified = false;
		foreach (LDrawStep step in m_steps)
		{
			if (step.IsCertified)
			{
				isCertified = true;
				break;
			}
		}
		if (isCertified)
		{
			stringBuilder.Append("0 BFC CERTIFY CCW\r\n");
		}

		for (int i = 0; i < m_steps.Count; i++)
		{
			bool isLast = i == m_steps.Count - 1;
			m_steps[i].writeWithStepCommand(!isLast || m_lastStepTerminated, withBLId, stringBuilder);
		}
	}

	#endregion

	#region Bounds

	/// <summary>
	/// The eight corners of the model's box, in its own space.
	/// </summary>
	public Vector3[] getBoundVertices()
	{
		Vector3 min;
		Vector3 max;
		GetLocalMinMax(out min, out max);
		return new Vector3[]
		{
			new Vector3(min.x, min.y, min.z),
			new Vector3(max.x, min.y, min.z),
			new Vector3(min.x, max.y, min.z),
			new Vector3(max.x, max.y, min.z),
			new Vector3(min.x, min.y, max.z),
			new Vector3(max.x, min.y, max.z),
			new Vector3(min.x, max.y, max.z),
			new Vector3(max.x, max.y, max.z)
		};
	}

	/// <summary>
	/// The axis-aligned box around the model's box placed by transform.
	/// </summary>
	public Bounds getBounds(Matrix4x4 transform)
	{
		Vector3[] corners = getBoundVertices();
		Vector3 min = transform.MultiplyPoint(corners[0]);
		Vector3 max = min;
		for (int i = 1; i < corners.Length; i++)
		{
			Vector3 p = transform.MultiplyPoint(corners[i]);
			min = Vector3.Min(min, p);
			max = Vector3.Max(max, p);
		}
		Bounds bounds = new Bounds();
		bounds.SetMinMax(min, max);
		return bounds;
	}

	/// <summary>
	/// An optimized part keeps the box of its flattened geometry; otherwise the box is taken from
	/// its own primitives and the boxes of its placed parts that are ready. Zero when empty.
	/// </summary>
	private void GetLocalMinMax(out Vector3 min, out Vector3 max)
	{
		if (m_isOptimized && !m_isSubModel)
		{
			min = m_boundsMin;
			max = m_boundsMax;
			return;
		}

		bool hasPoint = false;
		min = Vector3.zero;
		max = Vector3.zero;
		foreach (LDrawStep step in m_steps)
		{
			foreach (LDrawPrimitive primitive in step.SubPrimitives)
			{
				LDrawPart part = primitive as LDrawPart;
				Vector3[] points;
				if (part != null)
				{
					if (part.IsRemoved && m_isSubModel)
					{
						continue;
					}
					points = part.getBoundsVertices();
				}
				else
				{
					points = primitive.Vertices;
				}
				if (points == null)
				{
					continue;
				}
				foreach (Vector3 p in points)
				{
					if (!hasPoint)
					{
						min = p;
						max = p;
						hasPoint = true;
					}
					else
					{
						min = Vector3.Min(min, p);
						max = Vector3.Max(max, p);
					}
				}
			}
		}
	}

	#endregion

	#region Flattening and meshes

	private class MeshLists
	{
		public List<Vector3> faceVertices = new List<Vector3>();
		public List<int> faceIndices = new List<int>();
		public List<Vector2> faceUVs = new List<Vector2>();

		public List<Vector3> edgeVertices = new List<Vector3>();
		public List<int> edgeIndices = new List<int>();

		public List<Vector3> coloredVertices = new List<Vector3>();
		public List<int> coloredIndices = new List<int>();
		public List<Color> coloredColors = new List<Color>();
		public List<Vector2> coloredUVs = new List<Vector2>();
	}

	/// <summary>
	/// Flattens the model (run by LDrawModelOptimizer once IsFullyLoaded): faces in the inherited
	/// colour (16) go to the face arrays, faces with their own colour to the coloured-face arrays
	/// with that colour per vertex, lines (type 2) to the edge arrays. Parts are placed by their
	/// matrix, take the colour of the placement for 16, and turn their winding when inverted.
	/// </summary>
	public void optimize()
	{
		if (m_isOptimized)
		{
			return;
		}

		MeshLists lists = new MeshLists();
		HashSet<LDrawModel> path = new HashSet<LDrawModel>();
		Collect(this, Matrix4x4.identity, BLPartEditor.InheritColorCode, false, lists, path, true);

		List<LDrawPart> dividedParts = null;
		if (lists.faceVertices.Count > MaxNumVertex || lists.coloredVertices.Count > MaxNumVertex || lists.edgeVertices.Count > MaxNumVertex)
		{
			// Too big for one mesh: only the model's own primitives are kept here, its parts are
			// drawn each from its own model.
			lists = new MeshLists();
			path.Clear();
			Collect(this, Matrix4x4.identity, BLPartEditor.InheritColorCode, false, lists, path, false);
			dividedParts = new List<LDrawPart>();
			foreach (LDrawPart part in SubLDrawPartsList)
			{
				if (part.Model != null)
				{
					dividedParts.Add(part);
				}
			}
		}

		bool hasPoint = false;
		Vector3 min = Vector3.zero;
		Vector3 max = Vector3.zero;
		if (dividedParts != null)
		{
			foreach (LDrawPart part in dividedParts)
			{
				Vector3[] corners = part.Model.getBoundVertices();
				foreach (Vector3 corner in corners)
				{
					Encapsulate(part.TransformMatrix.MultiplyPoint(corner), ref hasPoint, ref min, ref max);
				}
			}
		}
		foreach (Vector3 p in lists.faceVertices)
		{
			Encapsulate(p, ref hasPoint, ref min, ref max);
		}
		foreach (Vector3 p in lists.coloredVertices)
		{
			Encapsulate(p, ref hasPoint, ref min, ref max);
		}
		foreach (Vector3 p in lists.edgeVertices)
		{
			Encapsulate(p, ref hasPoint, ref min, ref max);
		}

		lock (m_meshLock)
		{
			m_vertexArray_face = lists.faceVertices.ToArray();
			m_indexArray_face = lists.faceIndices.ToArray();
			m_uvArray_face = lists.faceUVs.ToArray();
			m_vertexArray_edge = lists.edgeVertices.ToArray();
			m_indexArray_edge = lists.edgeIndices.ToArray();
			m_vertexArray_coloredface = lists.coloredVertices.ToArray();
			m_indexArray_coloredface = lists.coloredIndices.ToArray();
			m_colorArray_coloredface = lists.coloredColors.ToArray();
			m_uvArray_coloredface = lists.coloredUVs.ToArray();
			subPartsForDividingVertex = dividedParts;
			m_boundsMin = min;
			m_boundsMax = max;
			m_isMeshBuilt = false;
			m_isOptimized = true;
		}
	}

	private static void Encapsulate(Vector3 p, ref bool hasPoint, ref Vector3 min, ref Vector3 max)
	{
		if (!hasPoint)
		{
			min = p;
			max = p;
			hasPoint = true;
			return;
		}
		min = Vector3.Min(min, p);
		max = Vector3.Max(max, p);
	}

	private static void Collect(LDrawModel model, Matrix4x4 matrix, int colorCode, bool isInverted, MeshLists lists, HashSet<LDrawModel> path, bool withParts)
	{
		// A model that places itself is drawn once on each path.
		if (!path.Add(model))
		{
			return;
		}
		foreach (LDrawStep step in model.m_steps)
		{
			foreach (LDrawPrimitive primitive in step.SubPrimitives)
			{
				if (primitive is LDrawPart)
				{
					if (!withParts)
					{
						continue;
					}
					LDrawPart part = primitive as LDrawPart;
					if (part.IsRemoved && model.m_isSubModel)
					{
						continue;
					}
					LDrawModel subModel = part.Model;
					if (subModel == null)
					{
						continue;
					}
					int partColor = part.ColorCode == BLPartEditor.InheritColorCode ? colorCode : part.ColorCode;
					Collect(subModel, matrix * part.TransformMatrix, partColor, isInverted != part.IsInverted, lists, path, true);
				}
				else if (primitive is LDrawTriangle || primitive is LDrawQuad)
				{
					AddFace(primitive, matrix, colorCode, isInverted, lists);
				}
				else if (primitive is LDrawLine)
				{
					Vector3[] vertices = primitive.Vertices;
					int start = lists.edgeVertices.Count;
					lists.edgeVertices.Add(matrix.MultiplyPoint3x4(vertices[0]));
					lists.edgeVertices.Add(matrix.MultiplyPoint3x4(vertices[1]));
					lists.edgeIndices.Add(start);
					lists.edgeIndices.Add(start + 1);
				}
				// Conditional lines (type 5) and comments add no geometry.
			}
		}
		path.Remove(model);
	}

	private static void AddFace(LDrawPrimitive primitive, Matrix4x4 matrix, int colorCode, bool isInverted, MeshLists lists)
	{
		Vector3[] vertices = primitive.Vertices;
		int count = vertices.Length;
		Vector2[] uvs = null;
		LDrawTriangle triangle = primitive as LDrawTriangle;
		if (triangle != null && triangle.HasUV)
		{
			uvs = triangle.UVs;
		}

		int faceColor = primitive.ColorCode == BLPartEditor.InheritColorCode ? colorCode : primitive.ColorCode;
		bool isColored = faceColor != BLPartEditor.InheritColorCode;

		List<Vector3> vertexList = isColored ? lists.coloredVertices : lists.faceVertices;
		List<int> indexList = isColored ? lists.coloredIndices : lists.faceIndices;
		List<Vector2> uvList = isColored ? lists.coloredUVs : lists.faceUVs;

		int start = vertexList.Count;
		Color color = isColored ? ColorLibrary.Instance.GetColorForLDrawCode(faceColor) : Color.white;
		for (int i = 0; i < count; i++)
		{
			vertexList.Add(matrix.MultiplyPoint3x4(vertices[i]));
			uvList.Add(uvs != null ? uvs[i] : Vector2.zero);
			if (isColored)
			{
				lists.coloredColors.Add(color);
			}
		}

		// A quad is the fan (0, 1, 2), (0, 2, 3).
		for (int i = 1; i + 1 < count; i++)
		{
			if (isInverted)
			{
				indexList.Add(start);
				indexList.Add(start + i + 1);
				indexList.Add(start + i);
			}
			else
			{
				indexList.Add(start);
				indexList.Add(start + i);
				indexList.Add(start + i + 1);
			}
		}
	}

	/// <summary>
	/// Makes the meshes from the arrays the first time one is asked for after optimize(); then
	/// hands the model to LDrawMeshGenerator, which drops the arrays.
	/// </summary>
	private void BuildMeshes()
	{
		if (!m_isOptimized || m_isMeshBuilt)
		{
			return;
		}
		lock (m_meshLock)
		{
			if (m_isMeshBuilt)
			{
				return;
			}
			if (m_vertexArray_face != null && m_vertexArray_face.Length > 0)
			{
				Mesh mesh = new Mesh();
				mesh.vertices = m_vertexArray_face;
				if (m_uvArray_face != null && m_uvArray_face.Length == m_vertexArray_face.Length)
				{
					mesh.uv = m_uvArray_face;
				}
				mesh.triangles = m_indexArray_face;
				mesh.RecalculateNormals();
				mesh.RecalculateBounds();
				m_meshFace = mesh;
			}
			if (m_vertexArray_coloredface != null && m_vertexArray_coloredface.Length > 0)
			{
				Mesh mesh = new Mesh();
				mesh.vertices = m_vertexArray_coloredface;
				if (m_uvArray_coloredface != null && m_uvArray_coloredface.Length == m_vertexArray_coloredface.Length)
				{
					mesh.uv = m_uvArray_coloredface;
				}
				if (m_colorArray_coloredface != null && m_colorArray_coloredface.Length == m_vertexArray_coloredface.Length)
				{
					mesh.colors = m_colorArray_coloredface;
				}
				mesh.triangles = m_indexArray_coloredface;
				mesh.RecalculateNormals();
				mesh.RecalculateBounds();
				m_meshColoredFace = mesh;
			}
			if (m_vertexArray_edge != null && m_vertexArray_edge.Length > 0)
			{
				Mesh mesh = new Mesh();
				mesh.vertices = m_vertexArray_edge;
				mesh.SetIndices(m_indexArray_edge, MeshTopology.Lines, 0);
				mesh.RecalculateBounds();
				m_meshEdge = mesh;
			}
			m_isMeshBuilt = true;
		}
		if (LDrawMeshGenerator.Current != null)
		{
			LDrawMeshGenerator.Current.Add(this);
		}
	}

	#endregion
}
