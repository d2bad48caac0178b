/*
 * Loads a part file into a list of PEModel objects, keeps them registered with PEModelLibrary, and
 * writes them back as text. Constructors choose a loader by extension (.part/.dat text, .obj,
 * .png, .conn) or take an LDrawFile or a single model, and most models then pass through AddModel,
 * which records the name and registers the model with the library. Index 0 of the list is the
 * active model, and IsModified, Path and writing all act on it. Loose geometry in the root model
 * is moved into a separate "_geometry" model that hangs under the root as a child part. Write
 * normalizes the active model, walks its child models breadth-first while renaming clashing names,
 * and then writes each non-empty model in that order.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class PEFile
{
    public delegate void VoidDelegate();

    public PEFile.VoidDelegate onActiveModelChanged;
    /// <summary>
    /// Raised by the IsModified setter whenever at least one model is loaded, for both true and
    /// false values, and before the model's state changes.
    /// </summary>
    public PEFile.VoidDelegate onModified;

    public const string ExtNameWODot = "part";
    public const string ExtNameWithDot = ".part";

    /// <summary>
    /// Stays null when the path constructor gets a missing file and for the model constructor, so
    /// readers must handle null.
    /// </summary>
    private string m_path;
    /// <summary>
    /// When true, IsFastSavePossible answers true without checking the path.
    /// </summary>
    private bool m_byOpenCustomPartWindow;

    /// <summary>
    /// Names already taken by this file: AddModel and MakeOnePart add to it, and NewCustomFileName
    /// and NewGroupName avoid it along with the library's names.
    /// </summary>
    private HashSet<string> m_customFileNames;

    /// <summary>
    /// The first one is the ActiveModel ...
    /// </summary>
    private List<PEModel> m_modelList;

    #region Constructor

    /// <summary>
    /// The other constructors chain here, so the list and the name set are never null.
    /// </summary>
    public PEFile()
    {
        m_modelList = new List<PEModel>();
        m_customFileNames = new HashSet<string>();
    }

    public bool ByOpenCustomPartWindow
    {
        get { return m_byOpenCustomPartWindow; }
        set { m_byOpenCustomPartWindow = value; }
    }

    /// <summary>
    /// The model becomes ActiveModel directly; it is not passed through AddModel, so its name is
    /// not recorded and it is not registered with the library here.
    /// </summary>
    public PEFile(PEModel model): this()
    {
        m_modelList.Add(model);
    }

    /// <summary>
    /// A missing file leaves the list empty and m_path null. An unrecognised extension leaves the
    /// list empty but m_path set. Extensions are matched on the lowercased path, so ".PART" also
    /// loads.
    /// </summary>
    public PEFile(string path): this()
    {
        if (!System.IO.File.Exists(path))
        {
            return;
        }

        m_path = path;
        PEModel model;

        // Used by the .obj, .png and .conn branches; the text branch names its root from the path
        // inside InitWithLines instead.
        string fileName = PEModelLibrary.Instance.NewFileName(path);
        string lowerPath = path.ToLower();

        if (lowerPath.EndsWith(ExtNameWithDot) || lowerPath.EndsWith(".dat"))
        {
            // A .part or .dat file may hold several models one after another; InitWithLines splits
            // them.
            InitWithLines(File.ReadAllLines(path));
        }
        else if (lowerPath.EndsWith(".obj"))
        {
            model = new PEModel();
            model.FileName = fileName;
            model.ModelName = fileName;
            string[] lines = File.ReadAllLines(path);
            model.SourceObjStrs = lines;
            AddModel(model);
        }
        else if (lowerPath.EndsWith(".png"))
        {
            model = new PEModelTexture(path);
            model.FileName = fileName;
            model.ModelName = fileName;
            AddModel(model);
        }
        else if (lowerPath.EndsWith(".conn"))
        {
            // The connectivities get consecutive indices 0, 1, 2… in the order the parser returns
            // them.
            BinaryReader br = new BinaryReader(StudioArchiveManager.Instance.Stream(path, FileMode.Open));
            var connFile = Connectivity.parseConnectivities(br);
            br.Close();
            model = new PEModel();
            model.FileName = fileName;
            model.ModelName = fileName;
            int connIndex = 0;
            foreach (IConnectivity conn in connFile)
            {
                model.AddConnectivity(conn as Connectivity, connIndex++);
            }
            AddModel(model);
        }
    }

    /// <summary>
    /// Requires a non-null ActiveModel. The active model is renamed and wrapped in a new Part-type
    /// model that takes over the old name. For an active model "brick", the original gets a fresh
    /// name from NewFileName("brick_"), while the wrapper keeps "brick". The wrapper is inserted at
    /// index 0, so it becomes ActiveModel.
    /// </summary>
    public void MakeOnePart(bool byOpenCustomPartWindow)
    {
        m_byOpenCustomPartWindow = byOpenCustomPartWindow;

        string baseFileName = ActiveModel.FileName;
        PEPart part = new PEPart();
        part.Model = ActiveModel;
        part.IsConvertedStudioPart = byOpenCustomPartWindow;

        string newFileName = PEModelLibrary.Instance.NewFileName(baseFileName + "_");
        part.Model.FileName = newFileName;
        part.FileName = newFileName;

        PEModel model = new PEModel();
        model.ModelType = PEModel.ModelTypeT.Part;
        model.SourceType = PEModel.SourceTypeT.LDrawCustom;
        model.IsParsed = true;
        model.IsMeshReady = true;
        model.FileName = baseFileName;
        model.Description = ActiveModel.Description;
        model.AddChild(part);

        // The library entry moves to the new name first, so the wrapper can then be registered
        // under the old name by AddModel.
        PEModelLibrary.Instance.RenameModel(baseFileName, newFileName);
        m_customFileNames.Add(newFileName);
        AddModel(model, 0);
    }

    public PEFile(LDrawFile ldrawFile): this()
    {
        InitWithLDrawFile(ldrawFile);
    }

    /// <summary>
    /// Returns null when nothing is loaded. Otherwise the part is built on a copy, so changes to
    /// the imported part do not reach this file's model.
    /// </summary>
    public PEPart GetImportingPart()
    {
        if (ActiveModel == null)
        {
            return null;
        }
        var part = new PEPart { FileName = ActiveModel.FileName, Model = ActiveModel.Copy(null) };
        part.Instantiate();
        part.AddConnectivities();
        return part;
    }

    private bool InitWithLines(string[] lines)
    {
        Range entireFileRange = new Range(0, lines.Length);

        int beginLine = 0;
        string rootFileName = null;
        Range modelRange;
        PEModel model;

        do
        {
            modelRange = PEModel.GetRangeOfModel(lines, new Range(beginLine, lines.Length - beginLine));
            model = new PEModel();
            model.InitWithLines(null, lines, modelRange, true);

            /// Set for the first one.
            if (beginLine == 0)
            {
                // The first model takes the name of the file on disk, so the root's name matches
                // the file.
                if (m_path.Length > 0)
                {
                    rootFileName = System.IO.Path.GetFileName(m_path);
                    model.FileName = rootFileName;
                }
                else
                {
                    rootFileName = model.FileName;
                }
            }
            AddModel(model);

            // EndIndex is treated as the model's last line, so the next model starts just after
            // it.
            beginLine = modelRange.EndIndex + 1;

        } while (beginLine < entireFileRange.EndIndex);

        beginLine = 0;
        // The geometry split happens only when the root holds primitives of its own.
        if (m_modelList.Count > 0 && m_modelList[0].SourcePList.Count > 0)
        {
            AddGeometryPartOfActiveModel(rootFileName, null);
        }
        return true;
    }

    /// <summary>
    /// Moves the root sub-model's lines, conditional lines, triangles and quads into a new
    /// single-step LDrawModel, renames sub-models whose names clash, and registers each sub-model
    /// through AddLDrawModel. Models are appended straight to m_modelList, not through AddModel, so
    /// their names do not go into m_customFileNames.
    /// </summary>
    private void InitWithLDrawFile(LDrawFile ldrawFile)
    {
        m_path = ldrawFile.FilePath;

        // Without an active model the list stays empty, but the path is still recorded.
        if (ldrawFile.ActiveModel == null)
        {
            return;
        }

        string fileName = PEModelLibrary.Instance.NewFileName(m_path);

        bool hasGeometry = false;

        /// Get geometry into new part ...
        int modelCount = ldrawFile.SubModels.Count;
        LDrawModel geometry = new LDrawModel();
        geometry.Steps.Add(new LDrawStep());
        List<LDrawPrimitive> remainingList = new List<LDrawPrimitive>();

        for (int i = 0; i < modelCount; ++i)
        {
            LDrawModel ldrawModel = ldrawFile.SubModels[i];

            /// for root model
            if (i == 0)
            {
                foreach (LDrawStep step in ldrawModel.Steps)
                {
                    foreach (LDrawPrimitive primitive in step.SubPrimitives)
                    {
                        // Comments go to both the geometry model and the remaining list, so each
                        // keeps them.
                        if (primitive is LDrawComment)
                        {
                            geometry.Steps[0].SubPrimitives.Add(primitive);
                            remainingList.Add(primitive);
                        }
                        else if (primitive is LDrawLine
                            || primitive is LDrawConditionalLine
                            || primitive is LDrawTriangle
                            || primitive is LDrawQuad)
                        {
                            hasGeometry = true;
                            geometry.Steps[0].SubPrimitives.Add(primitive);
                        }
                        else
                        {
                            remainingList.Add(primitive);
                        }
                    }
                    // Each step is rebuilt from its non-geometry primitives. remainingList is
                    // shared across steps, so it is cleared after each one.
                    step.SubPrimitives.Clear();
                    step.SubPrimitives.AddRange(remainingList);
                    remainingList.Clear();
                }
                // The root gets a fresh library name derived from the path; later sub-models are
                // compared against that name.
                ldrawFile.SubModels[i].FileName = fileName;
            }
            else if (ldrawFile.SubModels[i].FileName == fileName || !PEModelLibrary.Instance.IsNewFileName(ldrawFile.SubModels[i].FileName))
            {
                /// Change the submodel's name because it has a same name with the root or a model already loaded.
                ldrawFile.SubModels[i].FileName = PEModelLibrary.Instance.NewFileName(ldrawFile.SubModels[i].FileName);
            }

            // A null result skips the sub-model. If the root is skipped, index 0 holds a sub-model
            // instead.
            PEModel peModel = PEModelLibrary.Instance.AddLDrawModel(ldrawFile.SubModels[i]);

            if (peModel != null)
            {
                /// Move TextureInfo from LDrawModel to PEModel ...
                MoveTextureInfoFromLDrawModelToPEModel(ldrawFile.SubModels[i], peModel);

                m_modelList.Add(peModel);
            }
        }

        if (hasGeometry)
        {
            AddGeometryPartOfActiveModel(fileName, geometry);
        }
    }

    /// <summary>
    /// Move TextureInfo from LDrawModel to PEModel ...
    /// </summary>
    private void MoveTextureInfoFromLDrawModelToPEModel(LDrawModel ldrawModel, PEModel peModel)
    {
        // Scans comment primitives in order. PE_TEX_NEXT_SHEAR and PE_TEX_NEXT_VOLUME set meta for
        // the next PE_TEX_INFO line, which then resets it. PE_TEX_PATH replaces the atlas that
        // later info lines use. The "0 " prefix is added back so the tests match full LDraw
        // comment lines.
        PETextureAtlas atlas = null;
        PETexInfoMeta meta;
        meta = default(PETexInfoMeta);
        
        foreach (LDrawStep step in ldrawModel.Steps)
        {
            foreach (LDrawPrimitive primitive in step.SubPrimitives)
            {
                if (!(primitive is LDrawComment)) continue;
                string line = "0 " + ((LDrawComment)primitive).strValue;
                if (line.StartsWith("0 PE_TEX_INFO"))
                {
                    atlas = peModel.AddTextureInfoToAtlas(atlas, line, meta);
                    meta.Reset();
                }
                else if (line.StartsWith("0 PE_TEX_PATH"))
                {
                    atlas = peModel.AddTempPathToDictionary(line);
                }
                else if (line.StartsWith("0 PE_TEX_NEXT_SHEAR"))
                {
                    meta.IncludeShear = true;
                }
                else if (line.StartsWith("0 PE_TEX_NEXT_VOLUME", System.StringComparison.Ordinal))
                {
                    meta.Volume = PETextureInfo.ParseNextVolume(line);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing without models. With a null ldrawModel, the active model's own primitives move
    /// into the new model. Otherwise the given LDrawModel becomes its source. The child part is
    /// marked IsBelongToParent, so WriteToBuilder does not write it as a separate model.
    /// </summary>
    private void AddGeometryPartOfActiveModel(string fileName, LDrawModel ldrawModel)
    {
        if (m_modelList.Count == 0)
        {
            return;
        }

        // Example: "car.part" yields a fresh name from NewFileName("car.part_geometry").
        fileName = PEModelLibrary.Instance.NewFileName(fileName + "_geometry");

        PEModel geometryModel = new PEModel();

        geometryModel.FileName = fileName;
        geometryModel.SourceType = ActiveModel.SourceType;

        if (ldrawModel == null)
        {
            // The list is copied before Clear; sharing it would empty the geometry model as well.
            geometryModel.SourcePList = new List<PEPrimitive>(ActiveModel.SourcePList);
            ActiveModel.SourcePList.Clear();
            // The active model no longer holds primitives, so it is marked parsed and mesh-ready.
            ActiveModel.IsParsed = true;
            ActiveModel.IsMeshReady = true;
        }
        else
        {
            geometryModel.SourceLDrawModel = ldrawModel;
        }
        AddModel(geometryModel);

        PEPart geometryPart = new PEPart();
        geometryPart.FileName = fileName;
        geometryPart.Model = geometryModel;
        geometryPart.IsBelongToParent = true;

        ActiveModel.AddChild(geometryPart);
    }
    #endregion

    #region Property

    public string Path
    {
        get { return m_path; }

        // Setting the same value does nothing. Otherwise the active model is renamed to the
        // file-name portion of the new path.
        set
        {
            if (m_path == value)
            {
                return;
            }

            m_path = value;

            if (m_modelList.Count > 0)
            {
                string fileName = System.IO.Path.GetFileName(m_path);
                m_modelList[0].FileName = fileName;
            }
        }
    }

    /// <summary>
    /// Reflects only the active model; the value is false when nothing is loaded.
    /// </summary>
    public bool IsModified
    {
        get
        {
            if (m_modelList.Count == 0)
            {
                return false;
            }
            return m_modelList[0].IsModified;
        }
        set
        {
            if (m_modelList.Count == 0)
            {
                return;
            }

            if (onModified != null)
            {
                onModified();
            }

            // True goes through NotifyModified; false clears the flag directly.
            if (value)
            {
                m_modelList[0].NotifyModified();
            }
            else
            {
                m_modelList[0].IsModified = false;
            }
        }
    }

    public PEModel ActiveModel
    {
        get
        {
            if (m_modelList.Count == 0)
            {
                return null;
            }

            return m_modelList[0];
        }
    }


    #endregion

    #region Model Operation

    /// <summary>
    /// An index of 0 or more inserts at that position, and 0 makes the model the new ActiveModel.
    /// The default -1 appends.
    /// </summary>
    public void AddModel(PEModel model, int index = -1)
    {
        if (index >= 0)
        {
            m_modelList.Insert(index, model);
        }
        else
        {
            m_modelList.Add(model);
        }

        m_customFileNames.Add(model.FileName);
        PEModelLibrary.Instance.AddModel(model, false);
    }

    /// <summary>
    /// Adds the suffix unless the name already contains it, then appends 0, 1, 2… to that name
    /// until neither the set nor the library has it. Example: "wheel" with "_edited", where
    /// "wheel_edited" is taken, gives "wheel_edited0". The result is added to the set, so repeated
    /// calls return distinct names.
    /// </summary>
    public string NewCustomFileName(string fileName, string suffix, HashSet<string> nameSetToAvoid = null)
    {
        string newName = fileName;
        if (!string.IsNullOrEmpty(suffix) && !newName.Contains(suffix))
        {
            newName += suffix;
        }
        if (nameSetToAvoid == null)
        {
            nameSetToAvoid = m_customFileNames;
        }

        string prefixName = newName;
        int i = 0;
        while (nameSetToAvoid.Contains(newName) || !PEModelLibrary.Instance.IsNewFileName(newName))
        {
            newName = prefixName + i.ToString();
            i++;
        }

        nameSetToAvoid.Add(newName);
        return newName;
    }

    /// <summary>
    /// Returns the first of "Group 1", "Group 2"… that is free in both this file and the library.
    /// Unlike NewCustomFileName, it does not reserve the name it returns.
    /// </summary>
    public string NewGroupName()
    {
        int index = 1;
        string fileName = "Group " + index.ToString();

        while (m_customFileNames.Contains(fileName) || !PEModelLibrary.Instance.IsNewFileName(fileName))
        {
            index++;
            fileName = "Group " + index.ToString();
        }

        return fileName;
    }

    #endregion

    #region Write Path

    /// <summary>
    /// Construct a copy of ActiveModel and display modifiers.
    /// If toPEFile is true, remove names other than _geometry and _overlap
    /// and edit modifiers' formula.
    /// If toServer is true, remove modifiers of editor.
    /// </summary>
    public PEModel NormalizedModel(bool toPEFile, bool toServer)
    {
        // Reads m_modelList[0], so at least one model must be loaded.
        PEPart tmpPart = new PEPart();
        tmpPart.Model = m_modelList[0];

        PEPart part = PENormalizer.CreateNormalizedPart(tmpPart, toPEFile, toServer);
        // The temporary part drops its reference to the active model once the normalized copy
        // exists.
        tmpPart.Model = null;
        return part.Model;
    }

    public bool IsFastSavePossible
    {
        get
        {
            if (m_byOpenCustomPartWindow)
            {
                return true;
            }
            // Otherwise a fast save needs an existing file on disk with the .part extension,
            // compared case-insensitively.
            if (string.IsNullOrEmpty(m_path) || !m_path.ToLower().EndsWith(ExtNameWithDot) || !System.IO.File.Exists(m_path))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Returns an empty string when no model is loaded.
    /// </summary>
    public string Write()
    {
        StringBuilder stringBuilder = new StringBuilder();
        WriteToBuilder(stringBuilder);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Starts from a normalized copy of the active model and visits child models breadth-first. It
    /// skips parts that belong to their parent, parts that need no model written, and models
    /// already handled. Names that clash with a PE or LDraw library part, or with a name used
    /// earlier in this write, are renamed with "_edited" and the part is flagged as no longer a
    /// converted Studio part.
    /// </summary>
    private void WriteToBuilder(StringBuilder stringBuilder)
    {
        if (m_modelList.Count == 0)
        {
            return;
        }

        /// Rename duplicated model path.
        HashSet<string> distinctPathSet = new HashSet<string>();
        HashSet<PEModel> writtenModelSet = new HashSet<PEModel>();
        List<PEModel> writeOrder = new List<PEModel>();
        List<PEModel> stack = new List<PEModel>();
        stack.Add(NormalizedModel(true, false));

        while (stack.Count != 0)
        {
            // Taking from the front makes the list a FIFO queue, so the root comes first and each
            // parent is written before its children.
            PEModel model = stack[0]; stack.RemoveAt(0);

            // A model reached through several parents is handled only once.
            if (writtenModelSet.Contains(model))
            {
                continue;
            }

            foreach (PEPart part in model.ChildList)
            {
                if (part.IsBelongToParent || !part.NeedToWriteModel() || writtenModelSet.Contains(part.Model))
                {
                    continue;
                }

                string partFileName = part.FileName.ToLower();
                // A .dat reference is reduced to its file name before the clash checks.
                if (partFileName.EndsWith(".dat"))
                {
                    partFileName = LDrawPathLibrary.extractFileNameFromPath(partFileName);
                }

                /// name confliction if reference to a default or downloaded part ...
                bool nameConfliction = false;
                if (PEPathLibrary.Instance.GetPartPath(partFileName) != null)
                {
                    nameConfliction = true;
                }
                if (LDrawPathLibrary.Instance.getPartPath(partFileName) != null)
                {
                    nameConfliction = true;
                }

                if (nameConfliction || distinctPathSet.Contains(partFileName))
                {
                    partFileName = NewCustomFileName(part.FileName, "_edited", distinctPathSet);
                    part.FileName = partFileName;
                    part.Model.FileName = partFileName;
                    StudioPartConverter.SetConvertedStudioPartFalse(part);
                }
                else
                {
                    distinctPathSet.Add(partFileName);
                }
                stack.Add(part.Model);
            }
            writtenModelSet.Add(model);
            writeOrder.Add(model);
        }
        writtenModelSet.Clear();

        Matrix4x4 transform = Matrix4x4.identity;
        // isRoot stays true until the first non-empty model is written, so skipped empty models do
        // not use up the root flag.
        bool isRoot = true;
        foreach (PEModel model in writeOrder)
        {
            if (!model.IsEmptyModel())
            {
                model.WriteToBuilder(stringBuilder, transform, isRoot);
                transform = Matrix4x4.identity;
                isRoot = false;
            }
        }
    }


    #endregion
}
