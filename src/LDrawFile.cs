/*
 * Holds an LDraw document as a list of models. The first entry is the main model; the rest are
 * submodels, also indexed by lowercase file name. Loading makes two passes over the same line
 * ranges: every range first gets a model with its header, then every model parses its body. Saving
 * either writes the listed models or walks every part reference breadth-first to embed the needed
 * library models. ActiveModel and IsModified fire their callbacks only when the value changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zip;
using LitJson;

public class LDrawFile {
    public delegate void VoidDelegate();
    public VoidDelegate onModified;
    public VoidDelegate onActiveModelChanged;

    List<LDrawModel> models;   //the first subModel is active subModel
    /// <summary>
    /// Maps a lowercase file name to its model. Only models added after the first are entered.
    /// </summary>
    Dictionary<string, LDrawModel> modelFileNameMap;
    string filePath = null;
    LDrawModel activeModel;
    byte[] thumbnailBytes;

    bool isModified = false;

    public byte[] ThumbnailBytes {
        set { thumbnailBytes = value; }
        get { return thumbnailBytes; }
    }

    /// <summary>
    /// Returns null unless the path ends in .io, in any letter case. The archive is opened as a
    /// password-protected zip and the first entry named exactly thumbnail.png is extracted, so an
    /// archive without one yields an empty array.
    /// </summary>
    public static byte[] ThumbnailBytesByPath(string path) {
        if (!path.ToLower().EndsWith(".io"))
            return null;

        byte[] thumbnailBytes = null;
        ZipFile zip = null;
        using (MemoryStream pngStream = new MemoryStream()) {
            zip = new ZipFile(path);
            try {
                zip.Password = "<zip-password>";
                foreach (ZipEntry e in zip.Entries) {
                    if (e.FileName.Equals("thumbnail.png")) {
                        e.Extract(pngStream);
                        break;
                    }
                }
            }
            finally {
                zip.Dispose();
                thumbnailBytes = pngStream.ToArray();
            }
        }

        return thumbnailBytes;
    }

    /// <summary>
    /// Builds a JSON object with a version key when version info exists and a total_parts key when
    /// an active model exists.
    /// </summary>
    public static string GetMetaString(LDrawFile ldrawFile) {
        JsonData meta = new JsonData();
        if (LocalRepository.Instance.getVersionInfo() != null)
            meta["version"] = LocalRepository.Instance.getVersionInfo().version.ToString();
        if (ldrawFile.ActiveModel != null)
            meta["total_parts"] = ldrawFile.ActiveModel.TotalBricks;
        return meta.ToJson().ToString();
    }

    public LDrawModel ActiveModel {
        get { return activeModel; }
        // initWithLines assigns the field directly, so loading does not raise
        // onActiveModelChanged.
        set {
            if (activeModel != value) {
                activeModel = value;
                if (onActiveModelChanged != null)
                    onActiveModelChanged();
            }
        }
    }

    public bool IsModified {
        set {
            if (isModified != value) {
                isModified = value;
                if (onModified != null)
                    onModified();
            }
        }
        get { return isModified; }
    }

    public string FilePath {
        get { return filePath; }
        // Derives the main model's names from the path. For "/a/b/car.ldr" on a '/' system, the
        // name starts at 5 and the last dot is at 8, so ModelName is "car" and FileName is
        // "car.ldr".
        set {
            filePath = value;
            int fileNameStartIndex = 0;
            int fileNameLength = filePath.Length;

            fileNameStartIndex = filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            fileNameLength = filePath.LastIndexOf('.');

            if (fileNameLength == -1)
                fileNameLength = filePath.Length;

            fileNameLength -= fileNameStartIndex;

            // Errors here, such as having no models yet or a dot only in a directory giving a
            // negative length, are swallowed; filePath is already stored by then.
            try {
                SubModels[0].ModelName = filePath.Substring(fileNameStartIndex, fileNameLength);
                SubModels[0].FileName = Path.GetFileName(filePath);
            }
            catch {
            }
        }
    }

    public List<LDrawModel> SubModels { get { return models; } }

    public LDrawFile() {
        models = new List<LDrawModel>();
        modelFileNameMap = new Dictionary<string, LDrawModel>();
    }

    public LDrawFile(string filePath) : this() {
        // A missing file leaves an empty document with no models and a null path.
        if (!File.Exists(filePath))
            return;

        this.filePath = filePath;
        initWithLines(File.ReadAllLines(filePath));
    }

    public LDrawFile(LDrawFile original) : this() {
        // Shares the original's main model and submodel instances rather than copying them. The
        // first add keeps the main model out of the name map.
        addSubModel(original.models[0], true);
        foreach (LDrawPart part in models[0].SubLDrawPartsList) {
            if (part.Model != null && part.Model.IsSubModel)
                addSubModel(part);
        }
    }

    public bool initWithLines(string[] lines) {
        Range lineRange = new Range(0, lines.Length);
        Range subRange;

        LDrawModel model;
        int startIndex = 0;

        // First pass: each range gets a model with only its header, flagged as a submodel, so
        // every model exists before any body is parsed. The loop runs at least once, even when
        // there are no lines.
        do {
            subRange = LDrawModel.getRangeOfModel(lines, new Range(startIndex, lines.Length - startIndex));
            model = new LDrawModel();
            model.initHeaderWithLines(lines, subRange);
            model.IsSubModel = true;
            addSubModel(model);
            startIndex = subRange.EndIndex + 1;

        } while (startIndex < lineRange.EndIndex);

        startIndex = 0;
        // Second pass: recomputes the same ranges and parses each model's body.
        for (int i = 0; i < models.Count; i++) {
            subRange = LDrawModel.getRangeOfModel(lines, new Range(startIndex, lines.Length - startIndex));
            model = models[i];
            model.initWithLines(lines, subRange);
            startIndex = subRange.EndIndex + 1;
        }

        do {

        } while (startIndex < lineRange.EndIndex);

        if (models.Count > 0)
            activeModel = models[0];

        return false;
    }

    /// <summary>
    /// True for a non-submodel whose single step holds a single part, when its own name and that
    /// part's name both end in .dat and map to the same BL item number. Such models are dropped
    /// from embedded output.
    /// </summary>
    private bool isRedirectModel(LDrawModel model) {
        if (model.IsSubModel)
            return false;
        if (model.Steps.Count != 1)
            return false;
        if (model.Steps[0].SubPrimitives.Count != 1)
            return false;
        if (!(model.Steps[0].SubPrimitives[0] is LDrawPart))
            return false;

        string a = model.ldrawModelName;
        if (!a.EndsWith(".dat"))
            return false;
        string b = PartIdInfoManager.Instance.GetBLItemNoFromLDraw(a);
        if (b == null)
            return false;

        string c = (model.Steps[0].SubPrimitives[0] as LDrawPart).PartName;
        if (!c.EndsWith(".dat"))
            return false;
        string d = PartIdInfoManager.Instance.GetBLItemNoFromLDraw(c);
        if (d == null)
            return false;

        if (b != d)
            return false;

        return true;
    }

    /// <summary>
    /// Keeps the current model at rendering quality 3 or higher, for submodels, and for names that
    /// are not .dat or do not start with "8/". Otherwise, or when there is no model, it reloads the
    /// part from the library path and falls back to part.Model if reading or parsing fails.
    /// </summary>
    private LDrawModel getModelForPart(LDrawPart part) {
        LDrawModel model = part.Model;
        if (model != null) {
            if (Preferences.Instance.Appearance.RenderingQuality >= 3)
                return model;

            if (model.IsSubModel)
                return model;

            string modelName = model.ldrawModelName.ToLower();
            if (!modelName.EndsWith(".dat"))
                return model;
            if (!modelName.StartsWith("8/"))
                return model;
        }

        // we must refresh the part model
        string fileName = LDrawPathLibrary.extractFileNameFromPath(part.PartName.ToLower());
        string path = LDrawPathLibrary.Instance.getPartPath(fileName);
        model = new LDrawModel();
        string strValue = null;
        try {
            strValue = File.ReadAllText(path);
        }
        catch { return part.Model; }
        string[] lines = strValue.Split('\n');
        if (model.initWithLines(lines, new Range(0, lines.Length), false))
            model.FileName = fileName;
        else
            return part.Model;
        return model;
    }

    public string writeWithEmbeddingPartsLibrary(bool withBLId) {
        HashSet<string> partsSet = new HashSet<string>();
        HashSet<LDrawModel> modelsSet = new HashSet<LDrawModel>();
        List<LDrawModel> toDealModels = new List<LDrawModel>();
        // Breadth-first walk from the main model. Part names are compared lowercased, each new
        // name enqueues its model, and modelsSet stops a model from being walked twice. Null
        // models are skipped.
        toDealModels.Add(SubModels[0]);

        // Below quality 2, the library is switched to mode 2 for the walk, so getModelForPart
        // loads with it. The mode is restored to the quality value afterwards.
        if (Preferences.Instance.Appearance.RenderingQuality < 2)
            LDrawPathLibrary.Instance.LibraryMode = 2;

        while (toDealModels.Count != 0) {
            LDrawModel model = toDealModels[0];
            toDealModels.RemoveAt(0);
            if (model != null && !modelsSet.Contains(model)) {
                foreach (LDrawStep step in model.Steps) {
                    foreach (LDrawPrimitive primitive in step.SubPrimitives) {
                        if (primitive is LDrawPart) {
                            LDrawPart part = primitive as LDrawPart;
                            string partName = part.PartName.ToLower();
                            if (partName.EndsWith(".dat"))
                                partName = LDrawPathLibrary.extractFileNameFromPath(partName);

                            if (!partsSet.Contains(partName)) {
                                partsSet.Add(partName);
                                toDealModels.Add(getModelForPart(part));
                            }

                        }
                    }
                }
                modelsSet.Add(model);
            }
        }

        if (Preferences.Instance.Appearance.RenderingQuality < 2)
            LDrawPathLibrary.Instance.LibraryMode = Preferences.Instance.Appearance.RenderingQuality;

        StringBuilder stringBuilder = new StringBuilder();

        List<LDrawModel> removeModels = new List<LDrawModel>();
        // Redirect models are collected first and removed afterwards, because a HashSet cannot be
        // changed while it is being enumerated.
        foreach (LDrawModel curModel in modelsSet) {
            if (isRedirectModel(curModel)) {
                removeModels.Add(curModel);
            }
        }
        foreach (LDrawModel curModel in removeModels) {
            modelsSet.Remove(curModel);
        }

        foreach (LDrawModel curModel in modelsSet) {
            curModel.writeToBuilder(withBLId, stringBuilder);
        }
        
        string str = stringBuilder.ToString();
        // Trims the trailing line break left by the last model.
        if (str.EndsWith("\r\n"))
            return str.Substring(0, str.Length - 2);
        return str;
    }

    public string write(bool withBLId) {
        StringBuilder stringBuilder = new StringBuilder();
        writeToBuilder(withBLId, stringBuilder);
        return stringBuilder.ToString();
    }

    public void writeToBuilder(bool withBLId, StringBuilder stringBuilder) {
        // there is only one model, directly write active steps
        if (SubModels.Count == 1) {
            SubModels[0].writeModelToBuilder(withBLId, stringBuilder);
            return;
        }

        // more than one models, write header first
        foreach (LDrawModel model in SubModels) {
            // The model met while the builder is still empty is written unconditionally; the
            // others only when IsHaveAssignedPartInWorld is set. A non-empty builder passed in
            // therefore also filters the first model.
            if (stringBuilder.Length == 0 || model.IsHaveAssignedPartInWorld)
                model.writeToBuilder(withBLId, stringBuilder);
        }
    }

    /// <summary>
    /// An unlisted model whose file name is taken is first renamed (Wheel becomes Wheel Copy). It
    /// is then added, and its nested submodels are added recursively; adding before recursing keeps
    /// cycles from looping. For a listed model, only the part's name is synced to the model's file
    /// name.
    /// </summary>
    public void addSubModel(LDrawPart part) {
        if (!models.Contains(part.Model)) {
            if (!isNewSubModel(part.Model)) {
                string name = newSubModelName(part.Model.ModelName);
                part.Model.ModelName = name;
                part.Model.FileName = name;
                part.Model.Description = name;
                part.PartName = name;
            }
            addSubModel(part.Model);
            foreach (LDrawPart childPart in part.Model.SubLDrawPartsList) {
                if (childPart.Model != null && childPart.Model.IsSubModel)
                    addSubModel(childPart);
            }
        }
        else if (part.PartName.ToLower() != part.Model.FileName.ToLower()) {
            part.PartName = part.Model.FileName;
        }
    }

    public void addSubModel(LDrawModel model, bool registerToModelLibrary = true) {
        // Null and already listed models are ignored.
        if (models.Contains(model) || model == null)
            return;

        models.Add(model);

        // The first model never enters the name map or the custom model library. Later ones enter
        // only when their lowercase file name is new.
        if (models.Count > 1 && !modelFileNameMap.ContainsKey(model.FileName.ToLower())) {
            modelFileNameMap.Add(model.FileName.ToLower(), model);
            if (registerToModelLibrary)
                LDrawModelLibrary.Instance.AddCustomModel(model);
        }
        IsModified = true;
    }

    public void removeSubModel(LDrawModel model, bool removeFromModelLibrary = true) {
        models.Remove(model);
        modelFileNameMap.Remove(model.FileName.ToLower());
        if (removeFromModelLibrary)
            LDrawModelLibrary.Instance.LoadedCustomModels.TryRemove(model.FileName.ToLower(), out _);
    }

    public bool isNewSubModel(LDrawModel model) {
        // The main model is never in the map, so its name always counts as new.
        return !modelFileNameMap.ContainsKey(model.FileName.ToLower());
    }

    /// <summary>
    /// create a new model name which is not exist in this file
    /// </summary>
    /// <returns></returns>
    public string newSubModelName() {
        // The comparison is case-insensitive. With "submodel group 1" taken, it returns "SubModel
        // Group 2".
        int i = 1;
        string name = "SubModel Group " + i;
        while (modelFileNameMap.ContainsKey(name.ToLower())) {
            i++;
            name = "SubModel Group " + i;
        }
        return name;
    }

    /// <summary>
    /// create a new model name which is not exist in this file based on old model name
    /// </summary>
    /// <returns></returns>
    public string newSubModelName(string originalName) {
        // Tries "X Copy", then "X Copy 2", "X Copy 3" and so on; there is no "Copy 1".
        int i = 1;
        string name = originalName + " Copy";
        while (modelFileNameMap.ContainsKey(name.ToLower())) {
            i++;
            name = originalName + " Copy " + i;
        }
        return name;
    }

    public LDrawModel getSubModelForModelFileName(string modelFileName) {
        // Keys are lowercase, so callers must pass a lowercased name. The main model is not found
        // here.
        if (modelFileNameMap.ContainsKey(modelFileName))
            return modelFileNameMap[modelFileName];
        return null;
    }
}
