/*
 * Acts as the editor's single shared controller for one loaded file: it opens, creates and saves
 * that file, exports it or parts of it in several formats, and applies every structural edit (add,
 * insert, remove, replace, group, ungroup, transform, geometry operations) to the active model.
 * Each edit can push an undo action to UndoRedoManager before it mutates the tree. Each edit also
 * ends by notifying the changed model or its ancestor chain, firing part events and setting the
 * file's modified flag. Asynchronous operations hand their results back through callbacks, and
 * most of them end in HandleModifiedPartList, which adds the new parts before removing the old
 * ones. Static members hold lazily resolved fonts, physics layers and masks that are shared across
 * the editor.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using PEToggleOption = PEUI.Toggle.ToggleOption;
using System.Text;
using Ionic.Zip;
using LitJson;
using System;
using System.Text.RegularExpressions;

public class BLPartEditor {
    public delegate void PEFileDelegate(PEFile PEFile);
    public delegate void PartDelegate(PEPart part);
    public event PartDelegate onAddPart;
    public event PartDelegate onModifiedPart;
    public event PartDelegate onTransformPart;
    public event PartDelegate onRemovePart;
    public delegate void VoidDelegate();
    public event VoidDelegate onPrepareOpenFile;
    public event VoidDelegate onOpenFile;
    public event VoidDelegate onCompleteOpenModel;
    public event VoidDelegate onActiveModelChanged;
    public event VoidDelegate onFileModified;
    public delegate void StringLongLongDelegate(string text, long a, long b);
    public event StringLongLongDelegate onProgressChanged;

    /// <summary>
    /// Created lazily by Instance under s_syncRoot; the constructor is private, so every caller
    /// shares this one editor and its loaded file.
    /// </summary>
    private static BLPartEditor s_instance = null;
    private static System.Object s_syncRoot = new System.Object();

    public static UnityEngine.Matrix4x4 ParentCombinedMatrix = UnityEngine.Matrix4x4.identity;
    public static UnityEngine.Vector3 GroundPoint = UnityEngine.Vector3.zero;
    /// <summary>
    /// A UV of (-1,-1), made by scaling Vector2.one by -1.
    /// </summary>
    public static UnityEngine.Vector2 InvalidUV = -1 * UnityEngine.Vector2.one;

    public const int InheritEdgeCode = 24;
    public const int CurrentColorCode = 19;
    public const int InheritColorCode = 16;
    public const int WhiteColorCode = 15;
    public const int TanColorCode = 19;
    public const int ToolClearColorCode = 47;
    public const float NeighborDistance = 15f;

    public const int MinCustomConnId = 1000;
    public const string CheckBoxOnSprite = "checkbox-on";
    public const string CheckBoxOffSprite = "checkbox-off";

    public const float PixelFactor = 16f;

    private static UnityEngine.Font s_fontRegular = null;
    private static UnityEngine.Font s_fontBold = null;

    /// <summary>
    /// Loaded from Resources on first access and cached. If the load fails, the `as` cast leaves
    /// null, so the next access tries again.
    /// </summary>
    public static UnityEngine.Font FontRegular {
        get {
            if(s_fontRegular == null) {
                s_fontRegular = Resources.Load("Font/Roboto-Regular") as UnityEngine.Font;
            }
            return s_fontRegular;
        }
    }

    public static UnityEngine.Font FontBold {
        get {
            if(s_fontBold == null) {
                s_fontBold = Resources.Load("Font/Roboto-Bold") as UnityEngine.Font;
            }
            return s_fontBold;
        }
    }

    /// <summary>
    /// Layer indices and masks all start at -1, which means "not resolved yet". The first getter
    /// that finds its own field still negative fills every field at once through InitLayerAndMask.
    /// </summary>
    private static int s_layerDefault = -1;
    private static int s_layerIgnoreRay = -1;
    private static int s_layerBody = -1;
    private static int s_layerConn = -1;
    private static int s_layerMaskBody = -1;
    private static int s_layerMaskDefaultAndBody = -1;
    private static int s_layerMaskClick = -1;
    private static int s_layerMaskHoleDetection = -1;

    public static int LayerIgnoreRay {
        get {
            if(s_layerIgnoreRay < 0) {
                InitLayerAndMask();
            }
            return s_layerIgnoreRay;
        }
    }
    public static int LayerDefault {
        get {
            if(s_layerDefault < 0) {
                InitLayerAndMask();
            }
            return s_layerDefault;
        }
    }
    public static int LayerBody {
        get {
            if(s_layerBody < 0) {
                InitLayerAndMask();
            }
            return s_layerBody;
        }
    }
    public static int LayerConn {
        get {
            if(s_layerConn < 0) {
                InitLayerAndMask();
            }
            return s_layerConn;
        }
    }
    public static int LayerMaskBody {
        get {
            if(s_layerMaskBody < 0) {
                InitLayerAndMask();
            }
            return s_layerMaskBody;
        }
    }
    public static int LayerMaskDefaultAndBody {
        get {
            if(s_layerMaskDefaultAndBody < 0) {
                InitLayerAndMask();
            }
            return s_layerMaskDefaultAndBody;
        }
    }
    public static int LayerMaskClick {
        get {
            if(s_layerMaskClick < 0) {
                InitLayerAndMask();
            }
            return s_layerMaskClick;
        }
    }
    public static int LayerMaskHoleDetection {
        get {
            if(s_layerMaskHoleDetection < 0) {
                InitLayerAndMask();
            }
            return s_layerMaskHoleDetection;
        }
    }

    /// <summary>
    /// Resolves the four named layers and builds nested masks, each a superset of the one before
    /// it: Body, then Default+Body, then that plus Ignore Raycast (hole detection), then that plus
    /// Connectivity (click). If Body is layer 8 and Default is 0, for example, LayerMaskBody is 256
    /// and LayerMaskDefaultAndBody is 257.
    /// </summary>
    private static void InitLayerAndMask() {
        s_layerIgnoreRay = LayerMask.NameToLayer("Ignore Raycast");
        s_layerDefault = LayerMask.NameToLayer("Default");
        s_layerBody = LayerMask.NameToLayer("Body");
        s_layerConn = LayerMask.NameToLayer("Connectivity");

        s_layerMaskBody = (1 << s_layerBody);
        s_layerMaskDefaultAndBody = s_layerMaskBody | (1 << s_layerDefault);
        s_layerMaskHoleDetection = s_layerMaskDefaultAndBody | (1 << s_layerIgnoreRay);
        s_layerMaskClick = s_layerMaskHoleDetection | (1 << s_layerConn);
    }

    public PEFile LoadedPEFile {
        get {
            return m_loadedPEFile;
        }
    }
    /// <summary>
    /// Null while no file is loaded. Otherwise it is whichever model the file currently marks
    /// active, so the value changes when the file switches models.
    /// </summary>
    public PEModel LoadedModel {
        get {
            if(m_loadedPEFile == null) {
                return null;
            }
            return m_loadedPEFile.ActiveModel;
        }
    }

    /// <summary>
    /// Reads the active model's modified flag, not the file's own IsModified, and reports false
    /// when nothing is loaded.
    /// </summary>
    public bool IsLoadedFileChanged {
        get {
            if(LoadedModel == null) {
                return false;
            }
            return LoadedModel.IsModified;
        }
    }

    private PEFile m_loadedPEFile;
    /// <summary>
    /// Holds the most recently started loader so that CancelFileOpen can stop it. Each open
    /// replaces it, so only the latest load can be cancelled.
    /// </summary>
    private PEFileLoader m_fileLoader;

    public bool HasNewPartsInternal;

    /// <summary>
    /// Checks for the internal new-parts directory once, when the singleton is built. A directory
    /// created later is not reflected in HasNewPartsInternal.
    /// </summary>
    private BLPartEditor() {
        HasNewPartsInternal = Directory.Exists(StudioPathInfoManager.NewPartsInternal);
    }

    /// <summary>
    /// The lock only guards creation, so two threads racing on first access still end up with the
    /// same instance. The return outside the lock reads an already assigned field.
    /// </summary>
    public static BLPartEditor Instance {
        get {
            lock(s_syncRoot) {
                if(s_instance == null) {
                    s_instance = new BLPartEditor();
                }
            }
            return s_instance;
        }
    }

    /// <summary>
    /// Subscribed to a loaded file's active-model change. It clears the selection first, because
    /// selected parts belong to the previous model, and then forwards the event.
    /// </summary>
    private void OnActiveModelChanged() {
        SelectionManager.Instance.ClearSelection();
        if(onActiveModelChanged != null) {
            onActiveModelChanged();
        }
    }

    /// <summary>
    /// Builds a blank file holding one root model that is already marked parsed and mesh-ready, so
    /// nothing has to be loaded. The order is: listeners prepare, the custom libraries are cleared,
    /// the file is installed, then onOpenFile and onActiveModelChanged fire. Only onModified is
    /// wired to this file; its own onActiveModelChanged is not hooked to OnActiveModelChanged here.
    /// </summary>
    public void newEmptyModel() {
        if(onPrepareOpenFile != null) {
            onPrepareOpenFile();
        }

        PEModelLibrary.Instance.ClearCustomModelLibrary();
        LDrawModelLibrary.Instance.ClearCustomModelLibrary();

        PEFile fileToOpen = new PEFile();

        PEModel rootModel = new PEModel();
        rootModel.ModelName = "";
        rootModel.FileName = "UntitledModel.part";
        rootModel.IsParsed = true;
        rootModel.IsMeshReady = true;

        // Index -1 is passed to AddModel for the root model.
        fileToOpen.AddModel(rootModel, -1);

        m_loadedPEFile = fileToOpen;
        m_loadedPEFile.onModified += OnFileModified;

        if(onOpenFile != null) {
            onOpenFile();
        }
        if(onActiveModelChanged != null) {
            onActiveModelChanged();
        }
    }

    private void OnFileModified() {
        if(onFileModified != null) {
            onFileModified();
        }
    }

    /// <summary>
    /// Only affects the loader most recently started by openModelByPath; does nothing if no open
    /// was ever started.
    /// </summary>
    public void CancelFileOpen() {
        if(m_fileLoader != null) {
            m_fileLoader.Terminate();
        }
    }

    /// <summary>
    /// Loads a file on a background thread. With no importCallback the result replaces the loaded
    /// file, after the custom libraries are cleared and onPrepareOpenFile fires. With an
    /// importCallback the result is handed to the callback and the loaded file and libraries are
    /// left alone. A missing path shows a dialog and starts nothing.
    /// </summary>
    public void openModelByPath(string path, PEFileDelegate importCallback = null, bool byOpenCustomPartWindow = false) {
        if(!File.Exists(path)) {
            OkayWindow.Instantiate("Can not open model \""+path+"\". The filepath does not exist.", "Open Model", false);
            return;
        }

        PEModelLibrary.Instance.SetCurrentPath(path);
        PEModelLibrary.Instance.UpdateRealtimeLoadingModel();

        // Only a full open resets the custom libraries. An import must keep them, because the
        // current model may refer to them.
        if(importCallback == null) {
            LDrawModelLibrary.Instance.ClearCustomModelLibrary();
            PEModelLibrary.Instance.ClearCustomModelLibrary();
            if(onPrepareOpenFile != null) {
                onPrepareOpenFile();
            }
        }

        // The loader's progress events are forwarded to this editor's onProgressChanged with the
        // same text and counters.
        m_fileLoader = new PEFileLoader();
        m_fileLoader.onProgressChanged += (string text, long c, long t) => {
            if(onProgressChanged != null) {
                onProgressChanged(text, c, t);
            }
        };
        // Completion callback. A .dat path (compared case-insensitively) or an open from the
        // custom-part window first collapses the file with MakeOnePart.
        m_fileLoader.set(path, (PEFile peFile) => {
            if(importCallback == null) {
                if(peFile != null && (byOpenCustomPartWindow || path.ToLower().EndsWith(".dat"))) {
                    peFile.MakeOnePart(byOpenCustomPartWindow);
                }
                // The loaded file is swapped only if the new one has an active model. onOpenFile
                // fires either way, so on failure listeners are still notified while the previous
                // file stays loaded.
                if(peFile != null && peFile.ActiveModel != null) {
                    m_loadedPEFile = peFile;
                    m_loadedPEFile.onModified += OnFileModified;
                    m_loadedPEFile.onActiveModelChanged += OnActiveModelChanged;

                    if(onOpenFile != null) {
                        onOpenFile();
                    }
                } else if(onOpenFile != null) {
                    onOpenFile();
                }
            } else {
                importCallback(peFile);
            }
        });
        // A new thread runs the loader for each call; nothing here joins or waits for it.
        Thread thread = new Thread(new ThreadStart(m_fileLoader.doWork));
        thread.Start();
    }

    public void NotifyPartModified(PEPart part) {
        if(onModifiedPart != null) {
            onModifiedPart(part);
        }
    }

    public string NewCustomFileName(string fileName, string suffix = "") {
        return LoadedPEFile.NewCustomFileName(fileName, suffix, null);
    }

    /// <summary>
    /// A file opened through the custom-part window is saved by exporting its .dat/.conn/.col
    /// files, not a .part. That path then clears the modified flag directly and records a
    /// recent-file entry.
    /// </summary>
    public void SaveModelToLocalFileSystem() {
        if(m_loadedPEFile != null) {
            if(m_loadedPEFile.ByOpenCustomPartWindow) {
                ExportModelToStudioWithFileNameAndDesc(LoadedModel.FileName, LoadedModel.Description, LoadedModel.BLItemNo, false, true, true);
                m_loadedPEFile.IsModified = false;
                Preferences.Instance.RecentlyOpenedModels.AddFile(null, null, true);
            } else {
                SaveModelToLocalFileSystem(m_loadedPEFile.Path);
            }
        }
    }

    /// <summary>
    /// Saves as .part text while keeping a backup. Any existing target is renamed to target +
    /// ".bakup", the new text is written, and the backup is deleted on success. If writing throws
    /// and no target file exists, the backup is renamed back.
    /// </summary>
    public void SaveModelToLocalFileSystem(string newFilePath) {
        if(m_loadedPEFile != null) {
            // A null path falls back to the user home directory, and the file's Path is updated to
            // whatever name is finally used.
            if(newFilePath == null) {
                newFilePath = StudioPathInfoManager.DefaultUserHomeDirectory+"Untitled.part";
            }
            // The extension check is case-insensitive: "Car" becomes "Car.part", while "Car.PART"
            // is kept as it is.
            if(!newFilePath.ToLower().EndsWith(".part")) {
                newFilePath += ".part";
            }

            m_loadedPEFile.Path = newFilePath;

            CameraControlInfo cameraControlInfo = new CameraControlInfo();
            ViewportsManager.Instance.CurrentViewport.OrbitControl.exportTo(cameraControlInfo);

            // A failure while clearing the old backup or renaming the target aborts the save
            // before anything is written, with a permission message.
            try {
                if(File.Exists(newFilePath + ".bakup")) {
                    File.Delete(newFilePath + ".bakup");
                }

                if(File.Exists(newFilePath)) {
                    File.Move(newFilePath, newFilePath + ".bakup");
                }
            } catch {
                OkayWindow.Instantiate("Fail to save this model. \nYou need administrator permission to save model to this folder.", "Save", false);
                return;
            }


            // Write() serialises the whole file. Only after the write succeeds are the recent list
            // updated, the modified flag reset and the backup removed.
            try {
                File.WriteAllText(newFilePath, m_loadedPEFile.Write());

                Preferences.Instance.RecentlyOpenedModels.AddFile(null, null, false);
                m_loadedPEFile.IsModified = true;
                m_loadedPEFile.IsModified = false;

                if(File.Exists(newFilePath + ".bakup")) {
                    File.Delete(newFilePath + ".bakup");
                }
            } catch(System.Exception exception) {
                Debug.LogException(exception);

                // Errors from this restore attempt are ignored, so the original exception is the
                // only thing logged.
                try {
                    if(!File.Exists(newFilePath)) {
                        File.Move(newFilePath + ".bakup", newFilePath);
                    }
                } catch {
                }
            }
        }
    }

    /// <summary>
    /// Picks the writer by extension, case-insensitively. .conn is written as binary; .dat, .obj
    /// and .col are written as text. Any other extension falls through with an empty builder, which
    /// writes an empty file. A null file or an empty path does nothing.
    /// </summary>
    public void ExportModelToLocalFileSystem(string newFilePath, PEFile partFile, bool hasOneSelectedPart, bool preserveOrigin, bool asAssembly) {
        if(partFile != null && !string.IsNullOrEmpty(newFilePath)) {

            // This binary branch has no try/catch, so file-stream exceptions reach the caller.
            // Text writes below are only logged.
            if(newFilePath.ToLower().EndsWith(".conn")) {
                BinaryWriter bw = new BinaryWriter(new FileStream(newFilePath, System.IO.FileMode.Create));
                ConnFromPEFile.WriteConnBinaryToBuilder(bw, partFile, hasOneSelectedPart, preserveOrigin);
                bw.Flush();
                bw.Close();
            } else {
                // For local .dat output the texture-threshold flag is false. The zip path in
                // AddZipData passes true instead.
                StringBuilder sb = new StringBuilder();
                if(newFilePath.ToLower().EndsWith(".dat")) {
                    bool hasRemoveTextureThereshold = false;
                    LDrawFromPEFile.WriteLDrawToBuilder(sb, partFile, newFilePath, hasOneSelectedPart, preserveOrigin, asAssembly, hasRemoveTextureThereshold);
                } else if(newFilePath.ToLower().EndsWith(".obj")) {
                    bool exportAsSingleMesh = true;
                    ObjFromPEFile.WriteObjToBuilder(sb, partFile, newFilePath, exportAsSingleMesh, hasOneSelectedPart, preserveOrigin);
                } else if(newFilePath.ToLower().EndsWith(".col")) {
                    ColliderFromPEFile.WriteColliderToBuilder(sb, partFile, newFilePath, hasOneSelectedPart, preserveOrigin);
                }

                try {
                    File.WriteAllText(newFilePath, sb.ToString());
                } catch (System.Exception excetion) {
                    Debug.LogException(excetion);
                }
            }
        }
    }

    /// <summary>
    /// Chooses what to export. With selectedPartOnly and a non-empty selection, it builds a fresh
    /// file whose root copies the loaded model's metadata and holds copies of only the selected
    /// top-level children. Otherwise it returns the loaded file itself. The out flag tells writers
    /// whether exactly one part is being exported.
    /// </summary>
    private PEFile GetFileToExport(bool selectedPartOnly, out bool hasOneSelectedPart) {
        PEFile partFile = m_loadedPEFile;
        hasOneSelectedPart = false;
        // Only direct children of the loaded model are checked, so a selection made up only of
        // nested parts produces an empty root and a count of 0.
        if (selectedPartOnly && SelectionManager.Instance.SelectingCount > 0) {
            PEModel origModel = LoadedModel;
            PEModel rootModel = new PEModel();
            // 在重命名，复制，单个组件导出的时候，需要这些信息
            rootModel.FileName = origModel.FileName;
            rootModel.ModelName = origModel.ModelName;
            rootModel.Description = origModel.Description;
            rootModel.Author = origModel.Author;
            rootModel.BLItemNo = origModel.BLItemNo;
            rootModel.ClearCache();
            rootModel.IsParsed = true;

            int count = 0;
            // The parts are copies, so later changes to the export file, such as the renames in
            // ExportModelToNewParts, do not touch the parts in the loaded model.
            foreach (PEPart origPart in origModel.ChildList) {
                if (SelectionManager.Instance.IsAlreadySelecting(origPart)) {
                    rootModel.AddChild(origPart.Copy());
                    count++;
                }
            }
            partFile = new PEFile(rootModel);

            if (count == 1) {
                hasOneSelectedPart = true;
            }
        }
        else {
            // When the whole file is exported, it still counts as a single part if the model has
            // exactly one child and that child's model comes from Connectivity.
            if (LoadedModel.ChildCount == 1 && LoadedModel.ChildAt(0).Model.SourceType == PEModel.SourceTypeT.Connectivity) {
                hasOneSelectedPart = true;
            }
        }
        return partFile;
    }

    /// <summary>
    /// Wraps a copy of one part as the only child of a new root model named by fileName. The author
    /// is taken from the loaded model and the description and item number from the arguments.
    /// </summary>
    private PEFile CreateFileFromPart(PEPart part, string fileName, string desc, string blItemNo) {
        PEModel rootModel = new PEModel();
        PEPart partCopy = part.Copy();
        rootModel.FileName = fileName;
        rootModel.ModelName = fileName;
        rootModel.Description = desc;
        rootModel.Author = LoadedModel.Author;
        rootModel.BLItemNo = blItemNo;
        rootModel.ClearCache();
        rootModel.IsParsed = true;

        // Resets position and rotation but keeps the part's scale. A part at (10,0,5) rotated 90°
        // with scale (2,1,1) is exported at the origin with no rotation and scale (2,1,1).
        partCopy.TransformMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, partCopy.Scale);
        rootModel.AddChild(partCopy);
        return new PEFile(rootModel);
    }

    /// <summary>
    /// Exports a single part into the custom directories. The .dat is always written, with one-part
    /// and preserve-origin set to true. The .conn and .col files are only written when asAssembly
    /// is false.
    /// </summary>
    public void ExportPartToStudio(PEPart part, string fileName, string desc, string blItemNo, bool asAssembly) {
        string partPath;
        string connPath;
        string colliderPath;
        GetStuioExportPath(fileName, out partPath, out connPath, out colliderPath);
        PEFile file = CreateFileFromPart(part, fileName, desc, blItemNo);
        ExportModelToLocalFileSystem(partPath, file, true, true, asAssembly);
        if (asAssembly == false) {
            ExportModelToLocalFileSystem(connPath, file, true, true, false);
            ExportModelToLocalFileSystem(colliderPath, file, true, true, false);
        }
    }

    /// <summary>
    /// Normalises the name to end in ".dat" and returns the three custom output paths, creating
    /// each directory if it is missing. Directories are therefore created even by callers that only
    /// read paths, such as the zip builder.
    /// </summary>
    private void GetStuioExportPath(string fileName, out string partPath, out string connPath, out string colliderPath) {

        // Problem of name "3630old_lego_brick.dat_"
        if (fileName.Contains(".dat_") && fileName.EndsWith("_")) {
            // All trailing underscores are stripped, so "x.dat__" becomes "x.dat", and the ".dat"
            // check below then leaves it as it is.
            while (fileName.EndsWith("_")) {
                fileName = fileName.Substring(0, fileName.Length - 1);
            }
        }

        // Names without the extension get it appended: "brick" becomes "brick.dat".
        if (!fileName.EndsWith(".dat")) {
            fileName += ".dat";
        }

        partPath = StudioPathInfoManager.CustomPartsDir+ "parts";
        if(!Directory.Exists(partPath)) {
            Directory.CreateDirectory(partPath);
        }

        connPath = StudioPathInfoManager.CustomConnectivityDir;
        if(!Directory.Exists(connPath)) {
            Directory.CreateDirectory(connPath);
        }

        colliderPath = StudioPathInfoManager.CustomColliderDir;
        if(!Directory.Exists(colliderPath)) {
            Directory.CreateDirectory(colliderPath);
        }

        // The parts path gets an explicit "/" separator. The connectivity and collider directories
        // are joined to the file name without one.
        partPath = partPath + "/"+fileName;
        // Replace swaps every ".dat" in the name, so "brick.dat" becomes "brick.conn" and then
        // "brick.col".
        fileName = fileName.Replace(".dat", ".conn");
        connPath = connPath + fileName;
        fileName = fileName.Replace(".conn", ".col");
        colliderPath = colliderPath + fileName;
    }

    /// <summary>
    /// Writes one export into a zip entry in memory instead of on disk, choosing binary or text by
    /// extension in the same way as ExportModelToLocalFileSystem.
    /// </summary>
    private void AddZipData(ZipFile zipFile, string fileName, PEFile partFile, bool hasOneSelectedPart, bool preserveOrigin, bool asAssembly) {
        if (partFile == null | string.IsNullOrEmpty(fileName)) { return; }

        // The writer is closed before ToArray, so the buffered binary output has been flushed into
        // the stream. MemoryStream.ToArray still works after the stream is closed.
        if (fileName.ToLower().EndsWith(".conn")) {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            ConnFromPEFile.WriteConnBinaryToBuilder(bw, partFile, hasOneSelectedPart, preserveOrigin);
            bw.Flush();
            bw.Close();
            zipFile.AddEntry(fileName, ms.ToArray());
        }
        else {
            // Texture threshold removal is on for uploads. Local .dat export passes false.
            bool hasRemoveTextureThereshold = true;
            StringBuilder sb = new StringBuilder();
            if (fileName.ToLower().EndsWith(".dat")) {
                LDrawFromPEFile.WriteLDrawToBuilder(sb, partFile, fileName, hasOneSelectedPart, preserveOrigin, asAssembly, hasRemoveTextureThereshold);
            }
            else if (fileName.ToLower().EndsWith(".col")) {
                ColliderFromPEFile.WriteColliderToBuilder(sb, partFile, fileName, hasOneSelectedPart, preserveOrigin);
            }
            zipFile.AddEntry(fileName, sb.ToString());
        }
    }

    /// <summary>
    /// Packs already-exported files into one zip, using only the part after the last "/" as each
    /// entry name. Files that do not exist are skipped. Any exception is swallowed and whatever the
    /// stream holds is returned, possibly an empty array.
    /// </summary>
    private byte[] GetZipDataForExportedFiles(List<string> fileNameList) {
        MemoryStream ms = new MemoryStream();
        try {
            ZipFile zipFile = new ZipFile();
            string partPath;
            string connPath;
            string colliderPath;
            int sepIndex = 0;
            foreach (string fileName in fileNameList) {
                // Recomputes the same paths the export used, so the list holds the names
                // originally given to the export (".dat" optional).
                GetStuioExportPath(fileName, out partPath, out connPath, out colliderPath);

                if (File.Exists(partPath)) {
                    // A path with no "/" gives -1 here, and Substring(0) then keeps the whole path
                    // as the entry name.
                    sepIndex = partPath.LastIndexOf("/");
                    zipFile.AddEntry(partPath.Substring(sepIndex + 1), File.ReadAllBytes(partPath));
                }
                if (File.Exists(connPath)) {
                    sepIndex = connPath.LastIndexOf("/");
                    zipFile.AddEntry(connPath.Substring(sepIndex + 1), File.ReadAllBytes(connPath));
                }
                if (File.Exists(colliderPath)) {
                    sepIndex = colliderPath.LastIndexOf("/");
                    zipFile.AddEntry(colliderPath.Substring(sepIndex + 1), File.ReadAllBytes(colliderPath));
                }
            }
            zipFile.Save(ms);
            zipFile.Dispose();
        } catch {
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Does nothing unless the user is logged in. Otherwise it uploads the zipped exported files
    /// under masterFileName, appending ".zip" if needed.
    /// </summary>
    public void UploadExportedFiles(string masterFileName, List<string> fileNameList) {
        if(!PriviNexManager.Instance.IsLoggedIn) {
            return;
        }
        if(!masterFileName.EndsWith(".zip")) {
            masterFileName += ".zip";
        }
        PriviNexManager.Instance.requestUploadFile(GetZipDataForExportedFiles(fileNameList), masterFileName);
    }

    /// <summary>
    /// Builds "&lt;UserId&gt;_&lt;name&gt;_&lt;timestamp&gt;.zip" after removing one trailing
    /// ".dat". The "yyyyMd_hhmmss" format leaves month and day unpadded and uses a 12-hour clock
    /// with no AM/PM marker.
    /// </summary>
    public static string CreateMasterFileName(string fileName) {
        string masterFileName = "";
        if(fileName.EndsWith(".dat")) {
            fileName = fileName.Substring(0, fileName.Length - 4);
        }
        masterFileName = masterFileName + PriviNexManager.Instance.UserId + "_" + fileName + "_" + System.DateTime.Now.ToString("yyyyMd_hhmmss") + ".zip";
        return masterFileName;
    }

    /// <summary>
    /// Uploads a zip holding a .dat and a .conn built in memory. The content is either a given part
    /// or the loaded file or its selection, as chosen by GetFileToExport. Returns silently when the
    /// user is not logged in.
    /// </summary>
    public void UploadModel(PEPart part, string fileName, string desc, string blItemNo, bool selectedPartOnly, bool preserveOrigin) {
        if(!PriviNexManager.Instance.IsLoggedIn) {
            return;
        }

        // The name is stripped of ".dat" here so the zip entries below can add both extensions to
        // the bare name.
        if (fileName.EndsWith(".dat")) {
            fileName = fileName.Substring(0, fileName.Length - 4);
        }
        string masterFileName = CreateMasterFileName(fileName);

        // The description and item number are written into the loaded model itself, so this upload
        // also changes the open model's metadata.
        LoadedModel.Description = desc;
        LoadedModel.BLItemNo = blItemNo;

        bool hasOneSelectedPart = true;
        PEFile partFile = null;
        // hasOneSelectedPart starts true and only GetFileToExport can change it, so an explicit
        // part is always exported as a single part.
        if (part == null) {
            partFile = GetFileToExport(selectedPartOnly, out hasOneSelectedPart);
        } else {
            partFile = CreateFileFromPart(part, fileName, desc, blItemNo);
        }
        // Zip failures are swallowed and the upload still goes ahead with whatever bytes were
        // produced.
        MemoryStream ms = new MemoryStream();
        try {
            ZipFile zipFile = new ZipFile();
            AddZipData(zipFile, fileName + ".dat", partFile, hasOneSelectedPart, preserveOrigin, false);
            AddZipData(zipFile, fileName + ".conn", partFile, hasOneSelectedPart, preserveOrigin, false);
            zipFile.Save(ms);
            zipFile.Dispose();
        } catch { }

        PriviNexManager.Instance.requestUploadFile(ms.ToArray(), masterFileName);
    }


    /// <summary>
    /// Writes .dat, .conn and .col for the loaded file or its selection. When saving a file that
    /// lives under NewPartsInternal, the files go back into that tree's parts/connectivity/collider
    /// folders. All other calls use the custom export paths.
    /// </summary>
    public void ExportModelToStudioWithFileNameAndDesc(string fileName, string desc, string blItemNo, bool selectedPartOnly, bool preserveOrigin, bool forSave = false) {
        string partPath;
        string connPath;
        string colliderPath;

        // This branch builds paths directly, so unlike GetStuioExportPath it does not create
        // missing folders.
        if (forSave && LoadedPEFile.Path.StartsWith(StudioPathInfoManager.NewPartsInternal)) {
            string partName = fileName;
            if (partName.Contains(".dat_") && partName.EndsWith("_")) {
                while (partName.EndsWith("_")) {
                    partName = partName.Substring(0, partName.Length - 1);
                }
            }
            if (partName.EndsWith(".dat")) {
                partName = partName.Substring(0, partName.Length - 4);
            }
            // "brick.dat_" is trimmed to "brick.dat" and then to "brick", giving parts/brick.dat,
            // connectivity/brick.conn and collider/brick.col.
            partPath = StudioPathInfoManager.NewPartsInternal + "parts/" + partName + ".dat";
            connPath = StudioPathInfoManager.NewPartsInternal + "connectivity/" + partName + ".conn";
            colliderPath = StudioPathInfoManager.NewPartsInternal + "collider/" + partName + ".col";
        }
        else {
            GetStuioExportPath(fileName, out partPath, out connPath, out colliderPath);
        }

        LoadedModel.Description = desc;
        LoadedModel.BLItemNo = blItemNo;

        bool hasOneSelectedPart = true;
        // The metadata set just above is copied into the export root by GetFileToExport, and the
        // whole file path shares the same model.
        PEFile file = GetFileToExport(selectedPartOnly, out hasOneSelectedPart);

        ExportModelToLocalFileSystem(partPath, file, hasOneSelectedPart, preserveOrigin, false);
        ExportModelToLocalFileSystem(connPath, file, hasOneSelectedPart, preserveOrigin, false);
        ExportModelToLocalFileSystem(colliderPath, file, hasOneSelectedPart, preserveOrigin, false);
    }

    /// <summary>
    /// Exports into the internal new-parts folders, each output switched on by its flag, always
    /// keeping the origin. A model containing certain texture parts is handled specially: each
    /// texture part is written as its own file, followed by one assembly .dat that refers to them.
    /// </summary>
    public void ExportModelToNewParts(string fileName, string desc, string blItemNo, bool selectedPartOnly, bool withLDraw, bool withConnectivity, bool withCollider) {
        if(!fileName.EndsWith(".dat")) {
            fileName += ".dat";
        }

        LoadedModel.Description = desc;
        LoadedModel.BLItemNo = blItemNo;

        bool preserveOrigin = true;

        bool hasOneSelectedPart;
        PEFile file;

        // The texture pass only runs when the model has more than one top-level child and the
        // selection is not exactly one part.
        if(SelectionManager.Instance.SelectingCount != 1 && m_loadedPEFile.ActiveModel.ChildCount > 1) {
            bool hadTexturePart = false;
            // The selection is copied because the loop below replaces it part by part.
            List<PEPart> origSelecting = new List<PEPart>(SelectionManager.Instance.SelectingList);
            foreach(PEPart part in m_loadedPEFile.ActiveModel.ChildList) {
                string partFileName = part.FileName;
                // Only top-level children with one of these seven file names are candidates. Each
                // maps to the name suffix chosen below.
                if(part.FileName == "3816tex.dat"
                    || part.FileName == "3817tex.dat"
                    || part.FileName == "3815tex.dat"
                    || part.FileName == "3818tex.dat"
                    || part.FileName == "3819tex.dat"
                    || part.FileName == "973tex.dat"
                    || part.FileName == "3626tex.dat") {

                    // Selecting just this part lets GetFileToExport build a file containing only
                    // its copy.
                    SelectionManager.Instance.ClearSelection();
                    SelectionManager.Instance.AddToSelection(part);

                    PEFile tmpPartFile = GetFileToExport(true, out hasOneSelectedPart);
                    // A candidate without a render texture is skipped and writes nothing.
                    if(tmpPartFile.ActiveModel.HasTextureForRenderTexture) {
                        hadTexturePart = true;
                        string postFix = "";

                        if( partFileName == "3816tex.dat")
                            postFix = "_rleg";
                        else if( partFileName == "3817tex.dat")
                            postFix = "_lleg";
                        else if( partFileName == "3815tex.dat")
                            postFix = "_hip";
                        else if( partFileName == "3818tex.dat")
                            postFix = "_rarm";
                        else if( partFileName == "3819tex.dat")
                            postFix = "_larm";
                        else if( partFileName == "973tex.dat")
                            postFix = "_torso";
                        else if( partFileName == "3626tex.dat")
                            postFix = "_head";

                        // With fileName "fig.dat" and part "3816tex.dat" this gives
                        // "fig_rleg.dat", then "fig_rleg.conn" and "fig_rleg.col" for the other
                        // two outputs. These child files are written without the one-part or
                        // preserve-origin flags.
                        string childFileName = (fileName.EndsWith(".dat")? fileName.Substring(0, fileName.Length-4) : fileName)+postFix + ".dat";

                        if(withLDraw) {
                            string tmpPath = StudioPathInfoManager.NewPartsInternal+ "parts";
                            if(!Directory.Exists(tmpPath)) {
                                Directory.CreateDirectory(tmpPath);
                            }
                            ExportModelToLocalFileSystem(tmpPath + "/"+childFileName, tmpPartFile, false, false, false);
                        }

                        childFileName = childFileName.Replace(".dat", ".conn");
                        if(withConnectivity) {
                            string tmpPath = StudioPathInfoManager.NewPartsInternal+ "connectivity";
                            if(!Directory.Exists(tmpPath)) {
                                Directory.CreateDirectory(tmpPath);
                            }
                            ExportModelToLocalFileSystem(tmpPath + "/"+childFileName, tmpPartFile, false, false, false);
                        }

                        childFileName = childFileName.Replace(".conn", ".col");
                        if(withCollider) {
                            string tmpPath = StudioPathInfoManager.NewPartsInternal+ "collider";
                            if(!Directory.Exists(tmpPath)) {
                                Directory.CreateDirectory(tmpPath);
                            }
                            ExportModelToLocalFileSystem(tmpPath + "/"+childFileName, tmpPartFile, false, false, false);
                        }
                    }
                }
            }

            // The selection is restored after the loop. An originally empty selection becomes
            // every selectable part, so the assembly below covers the whole model.
            SelectionManager.Instance.ClearSelection();
            if(origSelecting.Count == 0) {
                SelectionManager.Instance.AddToSelection(SelectionManager.Instance.GetSelectableParts());
            } else {
                SelectionManager.Instance.AddToSelection(origSelecting);
            }
            // If any texture part was written, the final output is only an assembly .dat built
            // from the restored selection. The method returns without writing a .conn or .col for
            // the assembly.
            if(hadTexturePart) {
                PEFile rarmTexFile = GetFileToExport(true, out hasOneSelectedPart);
                foreach(PEPart part in rarmTexFile.ActiveModel.ChildList) {
                    if(part.Model.HasTextureForRenderTexture) {
                        string childFileName = null;
                        switch(part.FileName) {
                        case "3816tex.dat":
                            childFileName = "_rleg"; break;
                        case "3817tex.dat":
                            childFileName = "_lleg"; break;
                        case "3815tex.dat":
                            childFileName = "_hip"; break;
                        case "3818tex.dat":
                            childFileName = "_rarm"; break;
                        case "3819tex.dat":
                            childFileName = "_larm"; break;
                        case "973tex.dat":
                            childFileName = "_torso"; break;
                        case "3626tex.dat":
                            childFileName = "_head"; break;
                        }

                        if(childFileName != null) {
                            // The model is copied before being renamed, so the new name is set on
                            // a separate model object instead of the one the part referred to
                            // before. Each texture child then points at its "fig_rleg.dat"-style
                            // file.
                            part.Model = part.Model.Copy();
                            part.Model.FileName = (fileName.EndsWith(".dat")? fileName.Substring(0, fileName.Length-4) : fileName) + childFileName + ".dat";
                        }
                    }
                }
                if(withLDraw) {
                    string tmpPath = StudioPathInfoManager.NewPartsInternal + "parts";
                    if(!Directory.Exists(tmpPath)) {
                        Directory.CreateDirectory(tmpPath);
                    }
                    ExportModelToLocalFileSystem(tmpPath + "/"+fileName, rarmTexFile, false, preserveOrigin, true);
                }
                return;
            }
            // With no texture part written, the selection goes back to exactly the original list,
            // which may be empty. An empty selection then makes GetFileToExport export the whole
            // file.
            SelectionManager.Instance.ClearSelection();
            SelectionManager.Instance.AddToSelection(origSelecting);
        }

        file = GetFileToExport(selectedPartOnly, out hasOneSelectedPart);

        if(withLDraw) {
            string tmpPath = StudioPathInfoManager.NewPartsInternal + "parts";
            if(!Directory.Exists(tmpPath)) {
                Directory.CreateDirectory(tmpPath);
            }
            ExportModelToLocalFileSystem(tmpPath + "/"+fileName, file, hasOneSelectedPart, preserveOrigin, false);
        }

        // The same name-swap chain as the export-path helper: "name.dat" becomes "name.conn" and
        // then "name.col".
        fileName = fileName.Replace(".dat", ".conn");
        if(withConnectivity) {
            string tmpPath = StudioPathInfoManager.NewPartsInternal + "connectivity";
            if(!Directory.Exists(tmpPath)) {
                Directory.CreateDirectory(tmpPath);
            }
            ExportModelToLocalFileSystem(tmpPath + "/" + fileName, file, hasOneSelectedPart, preserveOrigin, false);
        }

        fileName = fileName.Replace(".conn", ".col");
        if(withCollider) {
            string tmpPath = StudioPathInfoManager.NewPartsInternal + "collider";
            if(!Directory.Exists(tmpPath)) {
                Directory.CreateDirectory(tmpPath);
            }
            ExportModelToLocalFileSystem(tmpPath + "/" + fileName, file, hasOneSelectedPart, preserveOrigin, false);
        }
    }

    /// <summary>
    /// Asks for a group name, offering the file's next free group name. The name is only accepted
    /// if the model library reports it as new and no realtime-loaded model already uses it,
    /// compared in lower case. Submitting creates the group with undo.
    /// </summary>
    public void CreateGroup(List<PEPart> partList) {
        TextInputWindow window = TextInputWindow.Instantiate("Group name", "Create group");
        window.DefaultText = LoadedPEFile.NewGroupName();
        window.onSubmit += (string name) => {
            CreateGroup(name, partList, true);
        };
        window.textChecker = name => PEModelLibrary.Instance.IsNewFileName(name) && !PEModelLibrary.Instance.RealtimeModelToPathDic.ContainsKey(name.ToLower());
    }

    /// <summary>
    /// Builds a group from copies of the given parts, adds it to the file's model list, removes the
    /// originals and adds the group at top level. A null list yields an empty group, which
    /// ChangeGroup uses.
    /// </summary>
    public PEPart CreateGroup(string name, List<PEPart> partList, bool registerUndo) {
        if (partList != null) {
            // This may rewrite partList in place: meshless parents whose children are all listed
            // replace those children, so no empty shell is left behind.
            CheckParentsOfRemovingParts(partList, null);
        }

        List<PEPart> newPartList = null;
        if (partList!=null){
            newPartList = new List<PEPart>(partList.Count);
            foreach (PEPart part in partList) {
                newPartList.Add(part.Copy());
            }
        }
        PEPart root = PEPart.CreateGroup(name, newPartList);
        LoadedPEFile.AddModel(root.Model, -1);
        if (registerUndo) {
            // The undo action receives the group root and the original parts, not the copies
            // inside the group.
            ActionAddRemoveParts action = new ActionAddRemoveParts(null, root, partList);
            UndoRedoManager.Instance.AddAction(action);
        }
        // checkParent is false because the list was already collapsed above.
        RemoveParts(partList, false, false);
        AddPart(root, false);
        return root;
    }

    /// <summary>
    /// Fully flattens a group, breadth first. Nested grouped models are expanded again, and
    /// anything else becomes a top-level part. With undo, the work is done on a copy, so the
    /// original root stays whole for the action to restore.
    /// </summary>
    public void ReleaseGroupAll(PEPart root, bool registerUndo) {
        PEPart origRoot = root;
        if (registerUndo) {
            root = origRoot.Copy();
        }
        List<PEPart> separatedPartList = new List<PEPart>();
        Queue<PEPart> queue = new Queue<PEPart>();
        queue.Enqueue(root);
        // Each dequeued part is split by GetSeparablePartList, which also detaches its children
        // and bakes their global transforms.
        while (queue.Count > 0) {
            PEPart current = queue.Dequeue();
            List<PEPart> separatablePartList = GetSeparablePartList(current);
            foreach (PEPart part in separatablePartList) {
                if (part.Model.IsGrouped) {
                    queue.Enqueue(part);
                }
                else {
                    separatedPartList.Add(part);
                }
            }
        }
        if (registerUndo) {
            ActionAddRemoveParts action = new ActionAddRemoveParts(separatedPartList, origRoot);
            UndoRedoManager.Instance.AddAction(action);
        }
        // The original root is removed from the model, not the copy that was split.
        RemovePart(origRoot, false, false);
        AddParts(separatedPartList, false);
    }

    /// <summary>
    /// Releases one level only. Child groups stay grouped, unlike ReleaseGroupAll.
    /// </summary>
    public void ReleaseGroup(PEPart part, bool registerUndo) {
        PEPart origPart = part;
        if (registerUndo) {
            part = origPart.Copy();
        }
        List<PEPart> separatedPartList = GetSeparablePartList(part);
        if (registerUndo) {
            ActionAddRemoveParts action = new ActionAddRemoveParts(separatedPartList, origPart);
            UndoRedoManager.Instance.AddAction(action);
        }
        RemovePart(origPart, false, false);
        AddParts(separatedPartList, false);
    }

    /// <summary>
    /// Moves parts into the top-level group that owns groupPart, or to the model root when
    /// groupPart is null, and returns the group actually used.
    /// </summary>
    public PEPart ChangeGroup(List<PEPart> changingPartList, PEPart groupPart, bool registerUndo, bool withPrevAction) {
        PEPart newGroupPart = groupPart;
        if(groupPart != null) {
            newGroupPart = groupPart.TopAncestor;
        }

        // Parts already under the target group are dropped from the list. Only the filtered list
        // is recorded and moved, and only when undo is requested.
        if(registerUndo) {
            List<PEPart> newChangingPartList = new List<PEPart>(changingPartList.Count);
            foreach(PEPart part in changingPartList) {
                if(part.TopAncestor != newGroupPart) {
                    newChangingPartList.Add(part);
                }
            }

            bool createdNewGroup = false;
            if(newGroupPart != null) {
                DrawModeTypeT brickType;
                int techTalkValue;
                // A target that is not a Part-type model, or that is a draw-brick part, is wrapped
                // in a new empty group first. The target itself is then moved into that group
                // along with the other parts.
                if(newGroupPart.Model.ModelType != PEModel.ModelTypeT.Part || DrawBrickManager.Instance.IsDrawBrickPart(newGroupPart, out brickType, out techTalkValue)) {
                    // The wrapper is named "<target file>_grouped", made unique by the library.
                    // Any description helper is copied onto it.
                    string groupName = PEModelLibrary.Instance.NewFileName(newGroupPart.FileName + "_grouped");
                    PEPart rootPart = CreateGroup(groupName, null, false);
                    if(newGroupPart.Model.DescHelper != null) {
                        rootPart.Model.DescHelper = newGroupPart.Model.DescHelper.Copy();
                    }
                    newChangingPartList.Add(newGroupPart);

                    newGroupPart = rootPart;
                    createdNewGroup = true;
                }
            }
            changingPartList = newChangingPartList;

            if(changingPartList.Count > 0) {
                // The list is sorted by model index before the undo action stores it.
                changingPartList.Sort(PEPart.IndexCompare);
                ActionChangeGroup action = new ActionChangeGroup(changingPartList, newGroupPart, createdNewGroup);
                action.WithPrevious = withPrevAction;
                UndoRedoManager.Instance.AddAction(action);
            }
        }

        // Without undo the list is used unfiltered and no wrapper group is created, but
        // ChangeGroupWithNoUndo still skips parts already in the target.
        foreach(PEPart part in changingPartList) {
            ChangeGroupWithNoUndo(part, newGroupPart, true);
        }

        return newGroupPart;
    }
    /// <summary>
    /// Re-parents one part while keeping where it appears in the world: its global matrix is
    /// captured, the part is detached, and its local matrix becomes the inverse of the new parent's
    /// global matrix times the old global matrix.
    /// </summary>
    public void ChangeGroupWithNoUndo(PEPart changingPart, PEPart groupPart, bool checkParent) {
        PEPart origParent = changingPart.TopAncestor;
        PEPart newGroupPart = groupPart;
        if(groupPart != null) {
            newGroupPart = groupPart.TopAncestor;
        }
        // A part whose top ancestor already is the target is left alone.
        if(origParent == newGroupPart) {
            return;
        }

        // Climbs through meshless single-child parents, so the whole chain moves instead of
        // leaving an empty parent behind.
        if(checkParent) {
            changingPart = CheckParentOfRemovingPart(changingPart);
        }

        PEPart newParent = newGroupPart;
        // This is read before RemovePart, which clears ParentPart, so the global value still
        // reflects the old parent.
        Matrix4x4 changingPartTransform = changingPart.GlobalTransformMatrix;
        RemovePart(changingPart, false, false);

        Matrix4x4 newParentMat = Matrix4x4.identity;
        if(newParent != null) {
            newParentMat = newParent.GlobalTransformMatrix.inverse;
        }
        // With the new parent at (10,0,0) and the part globally at (12,0,0), the local translation
        // becomes (2,0,0). A null parent keeps the global matrix unchanged.
        changingPart.TransformMatrix = newParentMat * changingPartTransform;

        AddPart(newParent, changingPart, false);
    }

    /// <summary>
    /// Picks the top-level non-tool, non-removed part whose bounds best match the given
    /// connectivity parts. Null is returned when there is no model, no candidate, or when the best
    /// score is below -40 per connectivity part. With 2 parts, for example, anything under -80
    /// gives null.
    /// </summary>
    public PEPart GetNeighborPartForConnectivities(List<PEPart> connList) {
        if(LoadedModel == null) {
            return null;
        }
        PEPart rootPart = null;
        float maxNeigborValue = float.NegativeInfinity;
        foreach(PEPart part in LoadedModel.ChildList) {
            if(part.Model.IsTool || part.IsRemoved) {
                continue;
            }
            float neigborValue = GetNeigborValueForConnectivities(part, connList);
            if(maxNeigborValue < neigborValue) {
                rootPart = part;
                maxNeigborValue = neigborValue;
            }
        }
        // An empty list makes the threshold 0. Every candidate then scores 0 and the first one is
        // returned, while an empty model still returns null because the maximum stays negative
        // infinity.
        if(maxNeigborValue < -40*connList.Count) {
            return null;
        }
        return rootPart;
    }
    /// <summary>
    /// Scores a part against each connectivity part by box overlap. If all axes overlap (zero
    /// counts), the overlap volume is added. Otherwise the length of the gap vector over the
    /// separated axes is subtracted.
    /// </summary>
    private float GetNeigborValueForConnectivities(PEPart part, IEnumerable<PEPart> connList) {
        float value = 0;
        foreach(PEPart conn in connList) {
            Vector3 maxMinDist = Vector3.zero;
            // Overlap per axis is min(maxes) minus max(mins), negative when separated. A part on
            // [0,10] and a connection on [8,12] overlap by 2; a connection on [13,14] gives -3.
            for(int i = 0; i < 3; i++) {
                float maxVal = Mathf.Min(part.MaxPoint[i], conn.MaxPoint[i]);
                float minVal = Mathf.Max(part.MinPoint[i], conn.MinPoint[i]);
                maxMinDist[i] = maxVal-minVal;
            }
            float positiveMultipler = 1;
            float negativeSqrMagnitude = 0;
            for(int i = 0; i < 3; i++) {
                if(maxMinDist[i] < 0) {
                    negativeSqrMagnitude += maxMinDist[i]*maxMinDist[i];
                }
                else {
                    positiveMultipler *= maxMinDist[i];
                }
            }
            // Boxes overlapping by 2,2,2 add 8. A box separated only along x by 3 subtracts 3.
            // Boxes separated by 3 and 4 on two axes subtract 5.
            if(negativeSqrMagnitude > 0) {
                value -= Mathf.Sqrt(negativeSqrMagnitude);
            }
            else {
                value += positiveMultipler;
            }
        }
        return value;
    }

    /// <summary>
    /// Detaches the children that can stand alone and returns them. If anything else remains in the
    /// part, or it has its own face or edge mesh, the emptied part itself is returned too as a
    /// standalone custom part.
    /// </summary>
    private List<PEPart> GetSeparablePartList(PEPart part) {
        // A part with its own face or edge mesh is always kept as a remainder, even when all its
        // children can be separated.
        bool hasUnsupportedType = part.Model.MeshFace != null || part.Model.MeshEdge != null;

        List<PEPart> separatedPartList = new List<PEPart>();
        // A connectivity group only gives up connectivity and connectivity-group children.
        // Anything else stays inside and marks a remainder.
        if (part.Model.IsConnectivityGroup) {
            // 连接点组
            foreach (PEPart child in part.Model.ChildList) {
                if (child.Model.IsConnectivityGroup || child.Model.IsConnectivity) {
                    separatedPartList.Add(child);
                }
                else {
                    hasUnsupportedType = true;
                }
            }
        }
        else {
            // 一般的物件
            foreach (PEPart child in part.Model.ChildList) {
                // Connectivity groups nested in an ordinary part stay inside it and force a
                // remainder.
                if(child.Model.IsConnectivityGroup) {
                    hasUnsupportedType = true;
                    continue;
                }
                if(child.Model.IsSelectableInGroup || child.Model.IsPart) {
                    separatedPartList.Add(child);
                }
                else {
                    hasUnsupportedType = true;
                }
            }
        }

        // Each separated child gets its global matrix as its local matrix before its parent link
        // is cut, so it stays where it was in the world.
        foreach (PEPart child in separatedPartList) {
            child.TransformMatrix = child.GlobalTransformMatrix;
            child.ParentTransformChanged();
            part.Model.RemoveChild(child);
            child.ParentPart = null;
        }

        // The remainder has been edited, so a non-custom model is renamed with a "_released"
        // suffix, given a custom source type matching its LDraw-ness, and registered in the file.
        if (hasUnsupportedType) {
            if (part.Model.IsCustom == false) {
                string newName = NewCustomFileName(part.FileName, "_released");
                part.Model.FileName = newName;
                part.FileName = newName;
                if (part.Model.IsLDraw) {
                    part.Model.SourceType = PEModel.SourceTypeT.LDrawCustom;
                }
                else {
                    part.Model.SourceType = PEModel.SourceTypeT.Custom;
                }
                LoadedPEFile.AddModel(part.Model, -1);
            }

            // The remainder also becomes parentless, with its global transform baked in, and is
            // appended last.
            part.TransformMatrix = part.GlobalTransformMatrix;
            part.ModelModified();
            part.ParentTransformChanged();
            part.ParentPart = null;

            separatedPartList.Add(part);
        }
        return separatedPartList;
    }

    /// <summary>
    /// Only records an add action and fires onTransformPart. It does not insert the part, so the
    /// caller must already have added it.
    /// </summary>
    public void RegisterAddPartAction(PEPart parentPart, PEPart part, bool withPrevious = false) {
        ActionAddParts action = new ActionAddParts(parentPart, part);
        action.WithPrevious = withPrevious;
        UndoRedoManager.Instance.AddAction(action);
        if(onTransformPart != null) {
            onTransformPart(part);
        }
    }

    /// <summary>
    /// Records one undo action for the whole list and fires onTransformPart for each part; nothing
    /// is inserted.
    /// </summary>
    public void RegisterAddPartsAction(PEPart parentPart, List<PEPart> partList) {
        ActionAddParts action = new ActionAddParts(parentPart, partList);
        UndoRedoManager.Instance.AddAction(action);

        if(onTransformPart != null) {
            foreach(PEPart part in partList) {
                onTransformPart(part);
            }
        }
    }

    /// <summary>
    /// Appends the part as the last child of parentPart's model, or of the loaded model when
    /// parentPart is null.
    /// </summary>
    public void AddPart(PEPart parentPart, PEPart part, bool registerUndo, bool withPrevious=false) {
        if (registerUndo) {
            ActionAddParts action = new ActionAddParts(parentPart, part);
            action.WithPrevious = withPrevious;
            UndoRedoManager.Instance.AddAction(action);
        }
        PEModel model;
        if (parentPart == null) {
            model = LoadedModel;
        }
        else {
            model = parentPart.Model;
        }
        InsertPart(parentPart, part, model.ChildCount);
    }

    /// <summary>
    /// Places a part before adding it at top level. It is moved so its highest y meets the ground
    /// point's y and it is centred on x. On z it is centred when the model is empty, otherwise
    /// placed 10 units past the model's far z.
    /// </summary>
    public void AddPartAtEmptySpace(PEPart part, bool registerUndo) {
        if(LoadedModel == null) {
            return;
        }

        Vector3 posOffset = Vector3.zero;
        posOffset.y = GroundPoint.y - part.MaxPoint.y;
        posOffset.x = -part.Center.x;

        if(LoadedModel.ChildCount == 0) {
            posOffset.z = -part.Center.z;
        }
        else {
            // With the model's max z at 40 and the part's min z at -5, the offset is 55, so the
            // part's min z lands at 50.
            posOffset.z = LoadedModel.MaxPoint.z+10f - part.MinPoint.z;
        }
        
        part.Position += posOffset;
        AddPart(part, registerUndo);
    }

    public void AddPart(PEPart part, bool registerUndo) {
        if(LoadedModel == null) {
            return;
        }
        AddPart(null, part, registerUndo);
    }

    /// <summary>
    /// Records one undo action for the whole list, then adds each part through the single-part path
    /// without recording further actions.
    /// </summary>
    public void AddParts(PEPart parentPart, List<PEPart> partList, bool registerUndo, bool withPrevious=false) {
        if (registerUndo) {
            ActionAddParts action = new ActionAddParts(parentPart, partList);
            action.WithPrevious = withPrevious;
            UndoRedoManager.Instance.AddAction(action);
        }
        foreach (PEPart part in partList) {
            AddPart(parentPart, part, false);
        }
    }

    public void AddParts(List<PEPart> partList, bool registerUndo) {
        AddParts(null, partList, registerUndo);
    }

    /// <summary>
    /// Inserts at a given child index. The transform notifications and the cleared removed flag
    /// must be set before the part joins its new parent. A top-level insert notifies only the
    /// loaded model; a nested insert walks every ancestor through ModelModified.
    /// </summary>
    public void InsertPart(PEPart parentPart, PEPart part, int index) {
        part.ParentTransformChanged();
        part.NotifyTransformChangedToDescendants();
        part.IsRemoved = false;
        part.ParentPart = parentPart;
        PEModel model;
        if (parentPart == null) {
            model = LoadedModel;
        }
        else {
            model = parentPart.Model;
        }
        model.InsertChild(index, part);

        if (parentPart == null) {
            model.NotifyModified();
        } else {
            // The part's temp flag decides whether ancestors are told they changed through a
            // modifier or through a normal model change.
            ModelModified(parentPart, part.IsTemp, part, null);
        }

        if (onAddPart != null) {
            onAddPart(part);
        }
        LoadedPEFile.IsModified = true;
    }

    /// <summary>
    /// Walks from part up to the root. Each ancestor is marked modified, onTransformPart fires for
    /// it, and any description helper on its way up gains or loses the accessory. A null part does
    /// nothing.
    /// </summary>
    private void ModelModified(PEPart part, bool byModifier, PEPart addPart, PEPart removePart) {
        for(PEPart p = part; p != null; p = p.ParentPart) {
            if(byModifier) {
                p.ModifiedByModifier();
            } else {
                p.ModelModified();
            }

            if(onTransformPart != null) {
                onTransformPart(p);
            }

            if(p.Model.DescHelper != null) {
                if(addPart != null) {
                    p.Model.DescHelper.AddAccessory(addPart);
                }
                if(removePart != null) {
                    p.Model.DescHelper.RemoveAccessory(removePart);
                }
            }
        }
    }

    /// <summary>
    /// Copies the selection list before removal, because removing a part also takes it out of the
    /// selection.
    /// </summary>
    public void RemoveSelectingParts() {
        List<PEPart> selectedList = new List<PEPart>(SelectionManager.Instance.SelectedPartsToTransform);
        RemoveParts(selectedList, true, true);
    }

    /// <summary>
    /// Climbs while the parent has no mesh and this part is its only child. With G holding only a,
    /// and H holding only G, removing a removes H.
    /// </summary>
    private PEPart CheckParentOfRemovingPart(PEPart part) {
        while (part.ParentPart != null &&
                part.ParentPart.Model.HasMesh == false &&
                part.ParentPart.Model.ChildCount == 1 &&
                part.ParentPart.Model.ChildAt(0) == part) {
            // 为了保存移除物件后，父物件没有任何元素的情况
            part = part.ParentPart;
        }
        return part;
    }

    /// <summary>
    /// Repeats until nothing changes, rewriting partList in place. Each candidate is a meshless
    /// parent of a listed part. If all of a candidate's children are listed, they are replaced by
    /// the parent, and the parent's own meshless parent becomes a candidate. Parents in
    /// donotRemoveSet are never collapsed.
    /// </summary>
    private void CheckParentsOfRemovingParts(List<PEPart> partList, HashSet<PEPart> donotRemoveSet) {
        HashSet<PEPart> SetOfParentsToAdded = new HashSet<PEPart>();
        //需要添加的父元素
        foreach (PEPart part in partList) {
            if (part.ParentPart != null && part.ParentPart.Model.HasMesh == false
                 && !SetOfParentsToAdded.Contains(part.ParentPart)) {
                if (donotRemoveSet != null && donotRemoveSet.Contains(part.ParentPart)) {
                    continue;
                }
                SetOfParentsToAdded.Add(part.ParentPart);
            }
        }

        bool updateFinish = false;
        while (!updateFinish)// just in case 	works with a chain of parents
        {
            updateFinish = true;
            foreach (PEPart partChecked in new List<PEPart>(SetOfParentsToAdded)) {
                bool isPartInRemoveList = true;
                foreach (PEPart childOfPartChecked in partChecked.Model.ChildList) {
                    if (!partList.Contains(childOfPartChecked)) {
                        //如果发现父元素有不属于删除范围内的元素，保留它
                        isPartInRemoveList = false;
                        break;
                    }
                }

                // A candidate that keeps any unlisted child stays. On later passes this is also
                // what skips candidates already collapsed, since their children are no longer in
                // the list.
                if (isPartInRemoveList == false) {
                    continue;
                }

                // Example: a list [a,b] where meshless G holds exactly a and b becomes [G], and
                // G's parent is checked on the next pass.
                foreach (PEPart childOfPartChecked in partChecked.Model.ChildList) {
                    partList.Remove(childOfPartChecked);
                }
                partList.Add(partChecked);

                if (partChecked.ParentPart != null && partChecked.ParentPart.Model.HasMesh == false
                     && !SetOfParentsToAdded.Contains(partChecked.ParentPart)) {
                    if (donotRemoveSet == null || !donotRemoveSet.Contains(partChecked.ParentPart)) {
                        SetOfParentsToAdded.Add(partChecked.ParentPart);
                    }
                }
                updateFinish = false;
            }
        }
    }

    /// <summary>
    /// Collects the distinct parents of the given parts. HandleModifiedPartList passes these as the
    /// parents that must not be collapsed, because new parts are about to go into them.
    /// </summary>
    private HashSet<PEPart> GetParentPartHashSet(List<PEPart> partList) {
        HashSet<PEPart> SetOfParentsToAdded = new HashSet<PEPart>();
        //需要添加的父元素
        foreach (PEPart part in partList) {
            if (part.ParentPart != null && !SetOfParentsToAdded.Contains(part.ParentPart)) {
                SetOfParentsToAdded.Add(part.ParentPart);
            }
        }
        return SetOfParentsToAdded;
    }

    /// <summary>
    /// Detaches one part. The order is: mark removed, unlink from the parent, drop from the
    /// selection, remove from the model, fire onRemovePart, then notify the model or its ancestors.
    /// The parent is read first because the link is cleared before the notification.
    /// </summary>
    public void RemovePart(PEPart part, bool checkParent, bool registerUndo) {
        if (checkParent) {
            part = CheckParentOfRemovingPart(part);
        }


        if (registerUndo) {
            ActionRemoveParts action = new ActionRemoveParts(part);
            UndoRedoManager.Instance.AddAction(action);
        }
        // The ParentPart link is only cleared for nested parts; a top-level part's link is not
        // touched.
        part.IsRemoved = true;
        PEPart parent = part.ParentPart;
        PEModel model;
        if(parent == null) {
            model = LoadedModel;
        }
        else {
            model = part.ParentPart.Model;
            part.ParentPart = null;
        }
        SelectionManager.Instance.RemoveFromSelection(part, false);
        model.RemoveChild(part);
        if (onRemovePart != null) {
            onRemovePart(part);
        }

        if(parent == null) {
            model.NotifyModified();
        } else {
            ModelModified(parent, part.IsTemp, null, part);
        }
     
        LoadedPEFile.IsModified = true;
    }

    /// <summary>
    /// Works on a copy, so collapsing parents never changes the caller's list. A null or empty list
    /// does nothing.
    /// </summary>
    public void RemoveParts(List<PEPart> partList, bool checkParent, bool registerUndo) {
        if (partList == null || partList.Count == 0) {
            return;
        }
        // The undo action records the collapsed list, so undo restores whole parents rather than
        // their children.
        List<PEPart> partToRemoveList = new List<PEPart>(partList);
        if (checkParent) {
            CheckParentsOfRemovingParts(partToRemoveList, null);
        }

        if (registerUndo) {
            ActionRemoveParts action = new ActionRemoveParts(partToRemoveList);
            UndoRedoManager.Instance.AddAction(action);
        }

        foreach (PEPart part in partToRemoveList) {
            RemovePart(part, false, false);
        }
    }

    /// <summary>
    /// Rebuilds the child list in the given order. No per-part events fire; only the model's
    /// modified flag is set.
    /// </summary>
    public void ReorderModelChild(PEModel model, List<PEPart> childList, bool registerUndo) {
        if (registerUndo) {
            ActionReorderModelChild action = new ActionReorderModelChild(model, childList);
            UndoRedoManager.Instance.AddAction(action);
        }
        model.ClearChild();
        foreach (PEPart part in childList) {
            model.AddChild(part);
        }
        model.IsModified = true;
    }

    /// <summary>
    /// Swaps a part in place. The original's parent and child index are read before removal, so the
    /// new part takes the same slot under the same parent.
    /// </summary>
    public void ReplacePart(PEPart origPart, PEPart newPart, bool registerUndo = true, bool withPrevious=false) {
        if (registerUndo) {
            ActionReplaceParts action = new ActionReplaceParts(origPart, newPart);
            action.WithPrevious = withPrevious;
            UndoRedoManager.Instance.AddAction(action);
        }
        PEPart parent = origPart.ParentPart;
        int index = origPart.IndexInModel;
        RemovePart(origPart, false, false);
        InsertPart(parent, newPart, index);
    }

    /// <summary>
    /// Lists of different lengths log an error and change nothing. Otherwise pairs are replaced by
    /// index under one undo action.
    /// </summary>
    public void ReplaceParts(List<PEPart> origPartList, List<PEPart> newPartList, bool registerUndo, bool withPrevious=false) {
        if (origPartList.Count != newPartList.Count) {
            Debug.LogError("replace count error");
            return;
        }
        if (registerUndo) {
            ActionReplaceParts action = new ActionReplaceParts(origPartList, newPartList);
            action.WithPrevious = withPrevious;
            UndoRedoManager.Instance.AddAction(action);
        }
        int size = origPartList.Count;
        for (int i = 0; i < size; i++) {
            ReplacePart(origPartList[i], newPartList[i], false, false);
        }
    }

    /// <summary>
    /// Resizes a part while a chosen anchor point keeps its world position. The anchor is found in
    /// model space from fixedVector, transformed before and after scaling, and the part is shifted
    /// by the difference. With undo, the copy is scaled and then replaces the original, which stays
    /// intact for the action.
    /// </summary>
    public PEPart PEScalePartWithSize(PEPart part, Vector3 newSize, Vector3 fixedVector, bool registerUndo) {
        PEPart origPart = null;
        if (registerUndo) {
            origPart = part;
            part = origPart.Copy();
        }
        Vector3 fixedPoint = part.Model.GetPoint(fixedVector);
        Vector3 fixedPointAfterScale = part.TransformMatrix.MultiplyPoint3x4(fixedPoint);

        PEScaler.PEScaleWithSize(part, newSize);

        fixedPoint = part.Model.GetPoint(fixedVector);
        Vector3 fixedPointAfterScaleV2 = part.TransformMatrix.MultiplyPoint3x4(fixedPoint);

        // If the anchor was at x=10 before scaling and at x=14 after, the position moves by -4.
        Vector3 posDiff = fixedPointAfterScale - fixedPointAfterScaleV2;
        Vector3 newPosition = part.Position + posDiff;
        part.Position = newPosition;

        if (registerUndo) {
            ActionReplaceParts action = new ActionReplaceParts(origPart, part);
            UndoRedoManager.Instance.AddAction(action);
            ReplacePart(origPart, part, false, false);
        }
        else {
            if (part.Drawable != null) {
                part.Drawable.UpdatePartMesh(false);
                part.Drawable.UpdateEnableState(ToolManager.Instance.ShowConnectivity, PEModel.ModelTypeT.Unknown);
            }
            if (onTransformPart != null) {
                onTransformPart(part);
            }
        }
        // These run for both branches, so with undo the replaced part's ancestors are notified
        // again after ReplacePart.
        ModelModified(part.ParentPart, part.IsTemp, null, null);
        CallOnTransformPart(part);
        LoadedPEFile.IsModified = true;
        return part;
    }

    /// <summary>
    /// The operation runs asynchronously and calls back with the result, or null, which shows a
    /// dialog and changes nothing. On success the result goes under partA's parent and both inputs
    /// are removed.
    /// </summary>
    public void BooleanOperation(PEBooleanOperator.OpsTypeT type, PEPart partA, PEPart partB, bool registerUndo) {
        PEBooleanOperator.BooleanOperation(type, partA, partB, (PEPart newPart) => {
            if (newPart == null) {
                OkayWindow.Instantiate("No results", "operation failure", false);
                return;
            }
            // partB is widened to any meshless single-child parents, so removing it leaves no
            // empty shell.
            partB = CheckParentOfRemovingPart(partB);
            if (registerUndo) {
                List<PEPart> removeList = new List<PEPart>();
                removeList.Add(partA);
                removeList.Add(partB);
                ActionAddRemoveParts action = new ActionAddRemoveParts(partA.ParentPart, newPart, removeList);
                UndoRedoManager.Instance.AddAction(action);
            }
            // The result is added before partA is removed, because RemovePart clears
            // partA.ParentPart.
            AddPart(partA.ParentPart, newPart, false);
            RemovePart(partA, false, false);
            RemovePart(partB, false, false);
        }, GameWorld.Current);
    }

    public void MergeBody(List<PEPart> srcPartList, bool registerUndo) {
        PEBodyMerger.MergeBody(srcPartList, (List<PEPart> partToRemoveList, List<PEPart> partToAddList) => {
            HandleModifiedPartList(partToRemoveList, partToAddList, registerUndo);
        }, GameWorld.Current);
    }

    /// <summary>
    /// The child list is copied, because the callback adds and removes top-level children.
    /// </summary>
    public void EraseWithWall(Bounds bounds, bool registerUndo) {
        PEBrickEraser.EraseWithWall(new List<PEPart>(LoadedModel.ChildList), bounds, (List<PEPart> partToRemoveList, List<PEPart> partToAddList) => {
            HandleModifiedPartList(partToRemoveList, partToAddList, registerUndo);
        }, GameWorld.Current);
    }
    /// <summary>
    /// Applies an operation's result: nothing happens when both lists are empty. Otherwise parents
    /// of removed parts are collapsed, except those receiving new parts, one undo action is
    /// recorded, new parts are added and the old ones removed.
    /// </summary>
    private void HandleModifiedPartList(List<PEPart> partToRemoveList, List<PEPart> partToAddList, bool registerUndo) {
        if ((partToRemoveList == null || partToRemoveList.Count == 0) && (partToAddList == null || partToAddList.Count == 0)) {
            return;
        }
        // The remove list is rewritten in place before the undo action stores it.
        CheckParentsOfRemovingParts(partToRemoveList, GetParentPartHashSet(partToAddList));
        if (registerUndo) {
            ActionAddRemoveParts action = new ActionAddRemoveParts(partToAddList, partToRemoveList);
            UndoRedoManager.Instance.AddAction(action);
        }
        // Each new part goes under the parent it already carries, as set by the operation that
        // built it.
        foreach (PEPart part in partToAddList) {
            PEPart parent = part.ParentPart;
            AddPart(parent, part, false);
        }
        RemoveParts(partToRemoveList, false, false);
    }

    /// <summary>
    /// Clip mode goes to PEClip. Otherwise the box is punched with the clip flag passed through as
    /// false.
    /// </summary>
    public void EraseByBox(Bounds boundsInRef, bool isClip, bool registerUndo) {
        List<PEPart> srcPartList = new List<PEPart>(LoadedModel.ChildList);
        if (isClip) {
            PEClip.Clip(boundsInRef, srcPartList,
                       (List<PEPart> partToRemoveList, List<PEPart> partToAddList) => {
                           HandleModifiedPartList(partToRemoveList, partToAddList, registerUndo);
                       },GameWorld.Current);
        } else {
            PEPuncher.Punch(boundsInRef, srcPartList, isClip,
                            (List<PEPart> partToRemoveList, List<PEPart> partToAddList) => {
                                HandleModifiedPartList(partToRemoveList, partToAddList, registerUndo);
                            },GameWorld.Current);
        }
    }

    /// <summary>
    /// With removePunch, the punching parts are added to the remove list, once each, before the
    /// result is applied. The fourth argument to PEPuncher is always false here.
    /// </summary>
    public void Punch(List<PEPart> punchPartList, List<PEPart> srcPartList, bool createConn, bool removePunch, string accName, bool registerUndo) {
        PEPuncher.Punch(punchPartList, srcPartList, createConn, false, accName,
                       (List<PEPart> partToRemoveList, List<PEPart> partToAddList) => {
                           if (removePunch) {
                               foreach (PEPart part in punchPartList) {
                                   if (!partToRemoveList.Contains(part)) {
                                       partToRemoveList.Add(part);
                                   }
                               }

                           }
                           HandleModifiedPartList(partToRemoveList, partToAddList, registerUndo);
                       },GameWorld.Current);
    }

    /// <summary>
    /// Each part punches both parts, and both originals are always removed afterwards, whatever the
    /// punch returned.
    /// </summary>
    public void ExclusiveOr(PEPart partA, PEPart partB, bool registerUndo) {
        List<PEPart> punchPartList = new List<PEPart>();
        punchPartList.Add(partA);
        punchPartList.Add(partB);

        List<PEPart> srcPartList = new List<PEPart>();
        srcPartList.Add(partA);
        srcPartList.Add(partB);
        PEPuncher.Punch(punchPartList, srcPartList, false,false, null,
                        (List<PEPart> partToRemoveList, List<PEPart> partToAddList) => {
                            foreach (PEPart part in punchPartList) {
                                if (!partToRemoveList.Contains(part)) {
                                    partToRemoveList.Add(part);
                                }
                            }
                            HandleModifiedPartList(partToRemoveList, partToAddList, registerUndo);
                        },GameWorld.Current);
    }

    /// <summary>
    /// Asynchronous: a null result shows a dialog; otherwise the result replaces the part in the
    /// same slot.
    /// </summary>
    public void GenerateOutlines(PEPart part, bool registerUndo) {
        PEOutliner.GenerateOutlines(part, (PEPart newPart) => {
            if (newPart == null) {
                OkayWindow.Instantiate("No results", "operation failure", false);
                return;
            }
            ReplacePart(part, newPart, registerUndo);
        });
    }

    public void RemoveOutlines(PEPart part, bool registerUndo) {
        PEOutliner.RemoveOutlines(part, (PEPart newPart) => {
            if (newPart == null) {
                OkayWindow.Instantiate("No results", "operation failure", false);
                return;
            }
            ReplacePart(part, newPart, registerUndo);
        });
    }

    /// <summary>
    /// Replaces the part with a normalised copy and returns that copy, which is now in the model.
    /// </summary>
    public PEPart NormalizePartMatrix(PEPart part, bool registerUndo) {
        PEPart normalizedPart = PENormalizer.CreateMatrixNormalizedPart(part);
        ReplacePart(part, normalizedPart, registerUndo);
        return normalizedPart;
    }

    /// <summary>
    /// Gives a part repeat info if it has none, then instantiates the repeats. A zero unit vector
    /// derives the repeat info from the model size after scaling. For example, size (20,24,20) with
    /// scale (2,1,1) gives (40,24,20).
    /// </summary>
    public void MakeRepeatingPart(PEPart part, Vector3 unitVector) {
        if (part.HasRepeat() == false) {
            if (unitVector == Vector3.zero) {
                Vector3 initSize = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, part.Scale).MultiplyVector(part.Model.Size);
                part.Model.RepeatInfo = PERepeatInfo.CreateRepeatInfo(part.Model.ModelType, initSize);
            }
            else {
                part.Model.RepeatInfo = PERepeatInfo.CreateRepeatInfo(part.Model, unitVector);
            }
        }
        PERepeatInfo.InstantiatePart(part);
        part.TransformModified();
    }

    /// <summary>
    /// Turns repeats into ordinary parts under the same parent. Null is returned when the part has
    /// no repeats and no repeat info of its own.
    /// </summary>
    public List<PEPart> UngroupRepeatingPart(PEPart part, bool registerUndo) {
        if (part.HasRepeat() == false) {
            if (!part.IsRepeating || part.Model.RepeatInfo == null) {
                return null;
            }
        }

        PEPart parent = part.ParentPart;
        PEPart origPart = part;
        // With undo, a copy is broken up, so the original stays intact for the action to restore.
        if (registerUndo) {
            part = origPart.Copy();
        }

        // New parts are expressed relative to the original parent, using the inverse of its global
        // matrix, or the identity at top level.
        Matrix4x4 parentMat = Matrix4x4.identity;
        if (parent != null) {
            parentMat = parent.GlobalTransformMatrix.inverse;
        }

        List<PEPart> repeatedPartList = new List<PEPart>();
        Queue<PEPart> queue = new Queue<PEPart>();
        queue.Enqueue(part);
        // Breadth first: a repeating part is replaced by its instances and not descended into.
        // Other parts are only descended into when they contain repeats somewhere.
        while (queue.Count > 0) {
            PEPart current = queue.Dequeue();
            if (current.IsRepeating && current.Model.RepeatInfo != null) {
                repeatedPartList.AddRange(PERepeatInfo.ReplaceRepeatingGroup(current,parentMat));
                continue;
            }
            if (current.HasRepeat()) {
                foreach (PEPart part2 in current.Model.ChildList) {
                    queue.Enqueue(part2);
                }
            }
        }
        if (registerUndo) {
            ActionAddRemoveParts action = new ActionAddRemoveParts(repeatedPartList, origPart);
            UndoRedoManager.Instance.AddAction(action);
        }
        RemovePart(origPart, false, false);
        AddParts(parent, repeatedPartList, false);
        return repeatedPartList;
    }

    //投影贴图
    public void ProjectTexture(
        PEPart texturePart,
        IEnumerable<PEPart> srcPartList,
        bool registerUndo,
        VoidDelegate onFinish) {
        // Runs as a coroutine on the current world, because the source parts may need frames to
        // load. onFinish is called on every exit path.
        GameWorld.Current.StartCoroutine(ProjectTextureCo(texturePart, srcPartList, registerUndo, onFinish));
    }

    /// <summary>
    /// First, roughly intersecting non-tool parts are paired with clones. Then the coroutine waits
    /// frame by frame until every clone's model is loaded. Then the texture is added to each clone,
    /// and the clones that succeeded replace their originals through HandleModifiedPartList.
    /// </summary>
    private System.Collections.IEnumerator ProjectTextureCo(
        PEPart texturePart,
        IEnumerable<PEPart> srcPartList,
        bool registerUndo,
        VoidDelegate onFinish) {
        // Dictionary.Add throws on a key already present, so srcPartList must not list a part
        // twice.
        Dictionary<PEPart, PEPart> srcToClone = new Dictionary<PEPart, PEPart>();
        int partToLoadCount = 0;
        foreach (PEPart p in srcPartList) {
            if (!p.Model.IsTool && PEPart.RoughIntersect(texturePart, p)) {
                string partTexCloneName = UVMapManager.Instance.GetTexFileName(p);
                //没发现克隆
                if (string.IsNullOrEmpty(partTexCloneName) || p.FileName == partTexCloneName) {
                    //创建一个实在的克隆
                    srcToClone.Add(p, p.Copy());
                } else {
                    //发现克隆，创建一个虚构的克隆，并计数
                    PEPart fakePart = new PEPart();
                    // A placeholder holding only the existing texture clone's file name, loaded
                    // and positioned later.
                    fakePart.FileName = partTexCloneName;
                    srcToClone.Add(p, fakePart);
                    partToLoadCount++;
                }
            }
        }
        if (srcToClone.Count == 0) {
            if (onFinish != null) {
                onFinish();
            }
            yield break;
        }
        // Each pass recounts the placeholders still not loaded. Loaded ones are instantiated,
        // converted and given the source's transform. Direct copies are instantiated already, so
        // they are not counted.
        while (partToLoadCount > 0) {
            partToLoadCount = 0;
            foreach (KeyValuePair<PEPart, PEPart> keyValuePair in srcToClone) {
                PEPart srcPart = keyValuePair.Key;
                PEPart clonedSrc = keyValuePair.Value;
                //没加载的克隆，检查
                if (clonedSrc.IsInstantiated == false) {
                    if (PEModelLibrary.Instance.IsPartLoaded(clonedSrc)) {
                        clonedSrc.Instantiate();
                        StudioPartConverter.ConvertStudioPart(clonedSrc);
                        UVMapManager.AssignTransformToNewPart(srcPart, clonedSrc);
                    } else {
                        partToLoadCount++;
                    }
                }
            }
            if (partToLoadCount > 0) {
                // Yielding null resumes on the next frame and checks the library again.
                yield return null;
            }
        }

        List<PEPart> orrgPartList = new List<PEPart>();
        List<PEPart> newPartList = new List<PEPart>();
        foreach (KeyValuePair<PEPart, PEPart> keyValuePair in srcToClone) {
            PEPart origPart = keyValuePair.Key;
            PEPart newPart = keyValuePair.Value;
            // Clones whose texture add fails are dropped, and their originals are left in the
            // model.
            if (PETextureAtlas.AddTexture(texturePart, newPart,newPart.IsInverted)) {
                orrgPartList.Add(origPart);
                newPartList.Add(newPart);
            }
        }

        if(orrgPartList.Count == 0) {
            if(onFinish != null) {
                onFinish();
            }
            yield break;
        }

        HandleModifiedPartList(orrgPartList, newPartList, registerUndo);
        if (onFinish != null) {
            onFinish();
        }
    }

    /// <summary>
    /// Fires onTransformPart, depth first, for every selectable part in the subtree. Children are
    /// visited under unselectable parts and under selected parts, but never when they belong to
    /// their parent.
    /// </summary>
    private void CallOnTransformPart(PEPart rootPart) {
        Stack<PEPart> stack = new Stack<PEPart>();
        stack.Push(rootPart);

        while (stack.Count > 0) {
            PEPart part = stack.Pop();
            bool isSelectable = SelectionManager.Instance.IsSelectable(part);
            if (isSelectable && onTransformPart != null) {
                onTransformPart(part);
            }
            if (isSelectable == false || part.IsSelected) {
                foreach (PEPart child in part.Model.ChildList) {
                    if(!child.IsBelongToParent) {
                        stack.Push(child);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps the pointing part's rotation and scale and replaces only its global translation with
    /// newPos before delegating.
    /// </summary>
    public void TranslateSelectingParts(PEPart pointingPart, Vector3 newPos, bool withoutChildren, bool isConfirmed) {
        Matrix4x4 newTransform = Matrix4x4Util.SetPosition(pointingPart.GlobalTransformMatrix, newPos);
        TranslateSelectingParts(pointingPart, newTransform, withoutChildren, isConfirmed);
    }

    /// <summary>
    /// Uses the transform stored when the interaction began, if there is one, so undo returns to
    /// the pose before dragging rather than to the last step.
    /// </summary>
    private void CollectInitialMatrices(List<PEPart> partList, List<Matrix4x4> initialMatrixList) {
        foreach (PEPart part in partList) {
            Matrix4x4 matrix;
            if (SelectionManager.Instance.InitialTransformMap.TryGetValue(part, out matrix)) {
                initialMatrixList.Add(matrix);
            }
            else {
                initialMatrixList.Add(part.GlobalTransformMatrix);
            }
        }
    }

    /// <summary>
    /// Read after the move, in the same order as partList, so the lists line up with the initial
    /// matrices.
    /// </summary>
    private void CollectNewMatrices(List<PEPart> partList, List<Matrix4x4> newMatrixList) {
        foreach (PEPart part in partList) {
            newMatrixList.Add(part.GlobalTransformMatrix);
        }
    }

    /// <summary>
    /// Finds connectivity parts under root that report themselves invalid and resets their global
    /// scale, keeping position and rotation. Scaling listeners and ancestors are notified for each
    /// part, and undo is recorded for the whole batch.
    /// </summary>
    public void AdjustConnectivityScale(PEPart root, bool registerUndo, bool withPrevUndo) {
        List<PEPart> connParts = new List<PEPart>();
        CollectOffScaleConnPart(root, connParts);
        List<Matrix4x4> origList = new List<Matrix4x4>(connParts.Count);
        List<Matrix4x4> newList = new List<Matrix4x4>(connParts.Count);

        foreach(PEPart p in connParts) {
            origList.Add(p.GlobalTransformMatrix);
            Vector3 newScale = p.GlobalScale;
            // If the connectivity can scale along axis 1, only its y scale survives: (2,3,4)
            // becomes (1,3,1). Otherwise the scale becomes (1,1,1).
            if(p.Model.CanBeScaledInAxis(1, false)) {
                newScale.x = 1;
                newScale.z = 1;
            } else {
                newScale = Vector3.one;
            }
            Matrix4x4 newMat = Matrix4x4.TRS(p.GlobalPosition, p.GlobalRotation, newScale);
            newList.Add(newMat);
            UpdatePartTransform(p, newMat, false);
            ModelModified(p.ParentPart, p.IsTemp, null, null);
        }
        if (registerUndo) {
            LoadedPEFile.IsModified = true;
        }

        if(registerUndo) {
            ActionTransformParts action = new ActionTransformParts(connParts, origList, newList);
            action.WithPrevious = withPrevUndo;
            UndoRedoManager.Instance.AddAction(action);
        }
    }

    /// <summary>
    /// Valid connectivity parts are skipped and connectivity parts are never descended into. Any
    /// other part is searched recursively.
    /// </summary>
    private void CollectOffScaleConnPart(PEPart part, List<PEPart> connPartList) {
        if(part.Model.IsConnectivity) {
            if((part.Model as PEModelConnectivity).IsValid) {
                return;
            }
            connPartList.Add(part);
        } else {
            foreach(PEPart child in part.Model.ChildList) {
                CollectOffScaleConnPart(child, connPartList);
            }
        }
    }

    /// <summary>
    /// Moves every selected part by the same relative transform that takes the pointing part from
    /// its current global matrix to newTransform. With withoutChildren, the children of nested
    /// selected parts are put back where they were afterwards.
    /// </summary>
    public void TranslateSelectingParts(PEPart pointingPart, Matrix4x4 newTransform, bool withoutChildren, bool registerUndo = false) {
        // If the pointing part moves from the origin to (5,0,0), a part at (2,1,0) ends at
        // (7,1,0).
        Matrix4x4 relativeTransform = newTransform * pointingPart.GlobalTransformMatrix.inverse;
        List<PEPart> partList = new List<PEPart>(SelectionManager.Instance.SelectedPartsToTransform);
        List<Matrix4x4> initialMatrixList = null;
        List<Matrix4x4> newMatrixList = null;
        if (registerUndo) {
           
            initialMatrixList = new List<Matrix4x4>(partList.Count);
            newMatrixList = new List<Matrix4x4>(partList.Count);
            CollectInitialMatrices(partList, initialMatrixList);
        }

        List<PEPart> childOfPartList = null;
        List<Matrix4x4> matrixOfChildList = null;
        if (withoutChildren) {
            childOfPartList = new List<PEPart>();
            matrixOfChildList = new List<Matrix4x4>();
        }

        foreach (PEPart part in partList) {
            // Only parts that have a parent have their children frozen. The children's global
            // matrices are captured before the parent moves.
            if (withoutChildren && part.ParentPart != null) {
                foreach (PEPart child in part.Model.ChildList) {
                    childOfPartList.Add(child);
                    matrixOfChildList.Add(child.GlobalTransformMatrix);
                }
            }
            UpdatePartTransform(part, relativeTransform * part.GlobalTransformMatrix, false);
            ModelModified(part.ParentPart, part.IsTemp, null, null);
        }
        // Restoring the captured global matrices undoes the move the children inherited from their
        // parent.
        if (withoutChildren) {
            for (int i = 0; i < childOfPartList.Count; i++) {
                PEPart child = childOfPartList[i];
                UpdatePartTransform(child, matrixOfChildList[i], false);
                ModelModified(child.ParentPart, child.IsTemp, null, null);
            }
        }
        if (registerUndo) {
            LoadedPEFile.IsModified = true;
        }

        // Frozen children go into the action with identical initial and new matrices, so undo and
        // redo keep them in place.
        if (registerUndo) {
            CollectNewMatrices(partList, newMatrixList);
            if (withoutChildren) {
                partList.AddRange(childOfPartList);
                newMatrixList.AddRange(matrixOfChildList);
                initialMatrixList.AddRange(matrixOfChildList);
            }
            ActionTransformParts action = new ActionTransformParts(partList, initialMatrixList, newMatrixList);
            UndoRedoManager.Instance.AddAction(action);
        }
    }

    /// <summary>
    /// Sets a global matrix and then notifies the subtree, the ancestors and the file. The undo
    /// action's old transform comes from the pre-interaction map when present.
    /// </summary>
    public void UpdatePartTransform(PEPart part, Matrix4x4 newTransform, bool registerUndo) {
        if (registerUndo) {
            Matrix4x4 oldTransform;
            if (SelectionManager.Instance.InitialTransformMap.TryGetValue(part, out oldTransform) == false) {
                oldTransform = part.GlobalTransformMatrix;
            }
            ActionTransformParts action = new ActionTransformParts(part, oldTransform, newTransform);
            UndoRedoManager.Instance.AddAction(action);
        }
        part.GlobalTransformMatrix = newTransform;
        CallOnTransformPart(part);
        ModelModified(part.ParentPart, part.IsTemp, null, null);
        LoadedPEFile.IsModified = true;
    }

    /// <summary>
    /// Rotates each selected part about center. Each position is made relative to center, the
    /// rotation is applied to the global matrix, and center is added back to the translation.
    /// </summary>
    public void RotateSelectingParts(Vector3 axis, float degree, Vector3 center, bool withoutChildren, bool registerUndo) {
        Quaternion newRotation = Quaternion.AngleAxis(degree, axis.normalized);
        // A rotation whose w is NaN aborts before anything changes.
        if (float.IsNaN(newRotation.w)) {
            return;
        }

        List<PEPart> partList = new List<PEPart>(SelectionManager.Instance.SelectedPartsToTransform);

        List<Matrix4x4> initialMatrixList = null;
        List<Matrix4x4> newMatrixList = null;
        if (registerUndo) {
            initialMatrixList = new List<Matrix4x4>(partList.Count);
            newMatrixList = new List<Matrix4x4>(partList.Count);
            CollectInitialMatrices(partList, initialMatrixList);
        }

        List<PEPart> childOfPartList = null;
        List<Matrix4x4> matrixOfChildList = null;
        if (withoutChildren) {
            childOfPartList = new List<PEPart>();
            matrixOfChildList = new List<Matrix4x4>();
        }

        Matrix4x4 matrixRotate = Matrix4x4.TRS(Vector3.zero, newRotation, Vector3.one);
        Matrix4x4 partMatrix;
        foreach (PEPart part in partList) {
            if (withoutChildren && part.ParentPart != null) {
                foreach (PEPart child in part.Model.ChildList) {
                    childOfPartList.Add(child);
                    matrixOfChildList.Add(child.GlobalTransformMatrix);
                }
            }
            // For example, with center (10,0,0), a part at (12,0,0) rotated 90° about +y has its
            // offset (2,0,0) turned to (0,0,-2) and ends at (10,0,-2).
            part.GlobalPosition -= center;

            // Rotation is applied on the left, so it acts in world space and also turns the part's
            // own orientation.
            partMatrix = matrixRotate * part.GlobalTransformMatrix;
            partMatrix.m03 += center.x;
            partMatrix.m13 += center.y;
            partMatrix.m23 += center.z;

            UpdatePartTransform(part, partMatrix, false);
            ModelModified(part.ParentPart, part.IsTemp, null, null);
        }
        // As with translation, the captured children of nested selected parts are restored to
        // their global matrices after their parents rotate.
        if (withoutChildren) {
            for (int i = 0; i < childOfPartList.Count; i++) {
                PEPart child = childOfPartList[i];
                UpdatePartTransform(child, matrixOfChildList[i], false);
                ModelModified(child.ParentPart, child.IsTemp, null, null);
            }
        }
        if (registerUndo) {
            LoadedPEFile.IsModified = true;
        }

        if (registerUndo) {
            CollectNewMatrices(partList, newMatrixList);
            if (withoutChildren) {
                partList.AddRange(childOfPartList);
                newMatrixList.AddRange(matrixOfChildList);
                initialMatrixList.AddRange(matrixOfChildList);
            }
            ActionTransformParts action = new ActionTransformParts(partList, initialMatrixList, newMatrixList);
            UndoRedoManager.Instance.AddAction(action);
        }
    }

    /// <summary>
    /// A new list of the top-level children only. Changing it does not change the model.
    /// </summary>
    public List<PEPart> GetAllParts() {
        List<PEPart> allParts = new List<PEPart>();
        foreach (PEPart p in LoadedModel.ChildList) {
            allParts.Add(p);
        }
        return allParts;
    }

    /// <summary>
    /// Moves the ground to the loaded model's highest y and passes it to the world, so
    /// AddPartAtEmptySpace later aligns new parts to it.
    /// </summary>
    public void CompleteOpenModel() {
        GroundPoint.y = LoadedModel.MaxPoint.y;
        GameWorld.Current.SetGroundPoint(GroundPoint);
        if(onCompleteOpenModel != null) {
            onCompleteOpenModel();
        }
    }

    /// <summary>
    /// Returns the one non-tool top-level part. If there are none, or two or more, it returns null.
    /// </summary>
    public PEPart GetSoleShapePart() {
        PEPart initialShape = null;
        foreach (PEPart p in LoadedModel.ChildList) {
            //尝试找到除了connectivity以外的物件
            if (p.Model.IsTool) {
                continue;
            }
            if (initialShape == null) {
                initialShape = p;
            } else {
                return null;
            }
        }
        return initialShape;
    }

    /// <summary>
    /// The flag is toggled before the action is created, so the action is built from the inverted
    /// state. The drawable mesh is then refreshed and the ancestors are notified.
    /// </summary>
    public void InvertPart(PEPart part, bool registerUndo) {
        part.IsInverted = !part.IsInverted;
        if (registerUndo) {
            ActionInvertPart action = new ActionInvertPart(part);
            UndoRedoManager.Instance.AddAction(action);
        }
        if (part.Drawable != null) {
            part.Drawable.UpdatePartMesh(false);
            part.Drawable.UpdateEnableState(ToolManager.Instance.ShowConnectivity, PEModel.ModelTypeT.Unknown);
        }
        ModelModified(part.ParentPart,part.IsTemp,null,null);
        LoadedPEFile.IsModified = true;
    }
}
