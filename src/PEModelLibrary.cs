/*
 * Caches part models under lowercased file names in three tables: custom, realtime and built-in.
 * Lookups prefer custom, then realtime, then built-in, and skip the first two when onlyBuiltIn is
 * set. Callers poll IsModelLoaded and IsPartLoaded, and each call either reports ready or starts
 * the next stage: reading text on the loader thread, parsing through PEModelParser, or queueing a
 * mesh on PEMeshGenerator.Current. Until every stage is done these calls return false. Names that
 * cannot be found get a placeholder model already marked parsed and mesh-ready, so polling stops.
 * PEPathLibrary scans the primitives folder once into a name-to-path map and per-type name sets,
 * and the model library uses these to find built-in files.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;
using System.IO;


/// <summary>
/// パーツのモデルを非同期で読み込むライブラリ、ビルトイン用とカスタム用がある、ビルトイン用が優先される
/// </summary>
public class PEModelLibrary
{
    /// <summary>
    /// Pairs a base model with its sheared variants, keyed by the rounded matrix; shearedModelDic
    /// stays null until GetShearedModel first needs it.
    /// </summary>
    private class RelatedPEModel
    {
        public PEModel model;
        public Dictionary<Matrix4x4, PEModel> shearedModelDic;
    }

    /// <summary>
    /// The first access builds the library under the lock, which starts both worker threads and
    /// scans the realtime folders.
    /// </summary>
    public static PEModelLibrary Instance
    {
        get
        {
            lock (s_syncRoot)
            {
                if (s_instance == null)
                {
                    s_instance = new PEModelLibrary();
                }
            }

            return s_instance;
        }
    }

    /// <summary>
    /// The dictionaries are created before the threads start, and m_realtimeLoadingPaths must be
    /// filled before UpdateRealtimeLoadingModel reads it.
    /// </summary>
    private PEModelLibrary()
    {
        m_builtInModelsDic = new Dictionary<string, RelatedPEModel>();
        m_customModelsDic = new Dictionary<string, RelatedPEModel>();
        m_realtimeModelDic = new Dictionary<string, RelatedPEModel>();
        m_realtimModelPathToWriteTimeDic = new Dictionary<string, DateTime>();
        m_realtimeModelNameToPathDic = new Dictionary<string, string>();
        m_toLoadDic = new Dictionary<string, bool>();

        m_builtInModelLoader = new StringLoader("Part Model Library");
        m_builtInModelLoaderThread = new Thread(m_builtInModelLoader.doWork);
        m_builtInModelLoaderThread.Start();

        m_modelParser = new PEModelParser();
        m_modelParserThread = new Thread(m_modelParser.doWork);
        m_modelParserThread.Start();

        // Slots 0 and 1 hold the current folder and its "s" subfolder once SetCurrentPath fills
        // them; while they are empty, Directory.Exists fails and they are skipped. Order matters
        // because the scan keeps the first file found for a name, so the current folder shadows
        // CustomPartsDir.
        m_realtimeLoadingPaths = new string[]
        {
            "",			//暫定
            "",
            StudioPathInfoManager.NewPartsInternal + "p/48",
            StudioPathInfoManager.NewPartsInternal + "p",
            StudioPathInfoManager.NewPartsInternal + "p/8",
            StudioPathInfoManager.NewPartsInternal + "parts/s",
            StudioPathInfoManager.NewPartsInternal + "parts",
            StudioPathInfoManager.CustomPartsDir + "parts/s",
            StudioPathInfoManager.CustomPartsDir + "parts",
        };
        
        UpdateRealtimeLoadingModel();
    }

    /// <summary>
    /// Hands out the live dictionary, which UpdateRealtimeLoadingModel clears and refills.
    /// </summary>
    public Dictionary<string, string> RealtimeModelToPathDic
    {
        get { return m_realtimeModelNameToPathDic; }
    }

    /// <summary>
    /// Stops the workers and then aborts their threads; s_instance stays set, so Instance keeps
    /// returning this library afterwards.
    /// </summary>
    public void Terminate()
    {
        m_builtInModelLoader.terminate();
        m_builtInModelLoaderThread.Abort();
        m_modelParser.Terminate();
        m_modelParserThread.Abort();
    }

    /// <summary>
    /// A name counts as new only when neither the custom nor the realtime cache holds it and
    /// neither path library can resolve it; the built-in cache is not consulted here.
    /// </summary>
    public bool IsNewFileName(string filename)
    {
        string fileKey = filename.ToLower();
        if (m_customModelsDic.ContainsKey(fileKey))
        {
            return false;
        }
        if (m_realtimeModelDic.ContainsKey(fileKey))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(LDrawPathLibrary.Instance.getPartPath(fileKey)))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(PEPathLibrary.Instance.GetPartPath(fileKey)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the cached model when there is one. Otherwise it registers a model built from the
    /// path, and AddModel may hand back an entry stored earlier in place of the new object.
    /// </summary>
    public PEModel GetModelWithPath(string path, bool onlyBuiltIn)
    {
        string modelName = LDrawPathLibrary.extractFileNameFromPath(path);

        RelatedPEModel relatedModel = GetRelatedPEModel(modelName, onlyBuiltIn);
        if (relatedModel != null)
        {
            return relatedModel.model;
        }

        PEModel model = new PEModel(path);

        return AddModel(model, onlyBuiltIn);
    }

    /// <summary>
    /// Lookup only: no loading is started, and null means the name is not cached yet.
    /// </summary>
    public PEModel GetModel(string modelName, bool onlyBuiltIn)
    {
        RelatedPEModel relatedModel = GetRelatedPEModel(modelName, onlyBuiltIn);
        if (relatedModel == null)
        {
            return null;
        }
        return relatedModel.model;
    }

    /// <summary>
    /// Sheared variants go with their entries; the realtime cache and m_toLoadDic are left as they
    /// are.
    /// </summary>
    public void ClearBuiltInModelLibrary()
    {
        m_builtInModelsDic.Clear();
    }

    public void ClearCustomModelLibrary()
    {
        m_customModelsDic.Clear();
    }

    /// <summary>
    /// 組み立てリストからパーツ追加する時に呼び出される
    /// </summary>
    /// <returns>既存モデルをリストから削除する可能性があるので、戻り値を必ず受け取る必要がある</returns>
    public PEModel AddModel(PEModel model, bool onlyForBuiltIn = false)
    {
        // Keys are case-insensitive: "3001.DAT" and "3001.dat" share one entry.
        string modelNameKey = model.FileName.ToLower();
        RelatedPEModel relatedModel;

        // Names that match a scanned realtime file go to the realtime cache whatever IsCustom
        // says, unless the caller restricts this to built-in models.
        if (!onlyForBuiltIn && m_realtimeModelNameToPathDic.ContainsKey(modelNameKey))
        {
            if (m_realtimeModelDic.TryGetValue(modelNameKey, out relatedModel))
            {
                return relatedModel.model;
            }
            else
            {
                relatedModel = new RelatedPEModel();
                relatedModel.model = model;
                m_realtimeModelDic.Add(modelNameKey, relatedModel);
                return model;
            }
        }

        Dictionary<string, RelatedPEModel> dic;
        if (model.IsCustom)
        {
            dic = m_customModelsDic;
        }
        else
        {
            dic = m_builtInModelsDic;
        }

        // The first model stored under a key wins and the argument is dropped, which is why
        // callers must use the return value.
        if (dic.TryGetValue(modelNameKey, out relatedModel))
        {
            return relatedModel.model;
        }
        else
        {
            relatedModel = new RelatedPEModel();
            relatedModel.model = model;
            dic.Add(modelNameKey, relatedModel);

            return model;
        }
    }

    /// <summary>
    /// Uses the default onlyForBuiltIn=false, so a realtime-named LDraw model lands in the realtime
    /// cache.
    /// </summary>
    public PEModel AddLDrawModel(LDrawModel ldrawModel)
    {
        PEModel model = new PEModel(ldrawModel);
        return AddModel(model);
    }

    /// <summary>
    /// Binds part.Model on first success and then advances one stage per call: parse, own mesh,
    /// then child meshes. It returns true only when the whole tree is ready.
    /// </summary>
    public bool IsPartLoaded(PEPart part)
    {
        if (part.Model != null)
        {
            if (!Instance.IsModelFullyLoaded(part.Model))
            {
                return false;
            }
        }
        else
        {
            // 剪断行列のチェック
            bool isConverdedPart = part.IsConvertedStudioPart;
            // While the model is still loading nothing is bound, so the next poll runs this branch
            // again.
            if (!Instance.IsModelLoaded(part.FileName, isConverdedPart))
            {
                return false;
            }

            // 剪断行列付きがあるか？
            if (!part.IsShearChecked)
            {
                Matrix4x4 shearMat;
                // A sheared part gets its own cached variant, so parts with different shears do
                // not share one model.
                if (part.IsShearedPart(out shearMat))
                {
                    part.Model = GetShearedModel(part.FileName, shearMat, isConverdedPart);
                }
                else
                {
                    part.Model = GetModel(part.FileName, isConverdedPart);
                }
            } 
            else
            {
                part.Model = GetModel(part.FileName, isConverdedPart);
            }
        }

        // ここまで来ることで、part.Model は正しく設定された Modelのはず
        // 作成する方法が全ビルトイン、試作配色済みビルトイン、正しいカスタム品番、不正なカスタム品番など多様にあるため

        if (!part.Model.IsParsed)
        {
            // Queues parsing and reports not loaded; a later poll continues once IsParsed turns
            // true.
            m_modelParser.ParseModel(part.Model);
            return false;
        }

        if (!part.Model.IsMeshReady)
        {
            // With no current mesh generator nothing is queued, and the part keeps reporting not
            // loaded.
            if (PEMeshGenerator.Current != null)
            {
                PEMeshGenerator.Current.Add(part.Model);
            }

            return false;
        }

        // 子供のメッシュをチェック
        bool ret =  IsModelMeshReadyRecursively(part.Model);
        if (ret)
        {
            PEModel.CorrectRecursion(part);
        }
        return ret;
    }

    /// <summary>
    /// Waits for LDrawModelLibrary. A model that is still null once loading is reported means the
    /// file does not exist, and a placeholder ends the polling.
    /// </summary>
    private bool IsLDrawModelLoaded(string key, bool onlyBuiltIn)
    {
        if (!LDrawModelLibrary.Instance.isModelLoaded(key))
        {
            return false;
        }

        LDrawModel ldrawModel = LDrawModelLibrary.Instance.getModelForFileName(key);
        if (ldrawModel == null)
        {
            AddEmptyBuiltInModel(key, PEModel.SourceTypeT.LDrawP);

            return true;
        }
        
        // AddModel may return an earlier registered instance, and the readiness check runs on that
        // cached one.
        PEModel model = AddModel(new PEModel(ldrawModel), onlyBuiltIn);

        return IsModelFullyLoaded(model);
    }

    /// <summary>
    /// モデルの状態を返し、同時に読み込みも開始する、ビルトインを優先して返す
    /// </summary>
    /// <param name="modelName">ファイル名の形で渡す</param>
    public bool IsModelLoaded(string modelName, bool onlyBuiltIn)
    {
        // A null name reports not loaded, and no placeholder is recorded for it.
        if (modelName == null)
        {
            return false;
        }

        string key = modelName.ToLower();

        // GetRelatedPEModel lowercases the name itself, so passing the raw name is enough.
        RelatedPEModel relatedPEModel = GetRelatedPEModel(modelName, onlyBuiltIn);
        if (relatedPEModel != null)
        {
            return IsModelFullyLoaded(relatedPEModel.model);
        }

        bool fromRealtimeModel;
        string path = null;
        // realtimeは onlyBuiltIn時は参照しない
        fromRealtimeModel = !onlyBuiltIn && m_realtimeModelNameToPathDic.TryGetValue(key, out path);

        // LDraw データの場合は PE専用と違って、直接ライブラリから得ることも可能
        if ((!fromRealtimeModel) && key.EndsWith(".dat"))
        {
            path = LDrawPathLibrary.Instance.getPartPath(key);
            if (string.IsNullOrEmpty(path))
            {
                AddEmptyBuiltInModel(key, PEModel.SourceTypeT.LDrawP);

                return true;
            }
            else
            {
                return IsLDrawModelLoaded(key, onlyBuiltIn);
            }
        }

        // This early check skips the path lookup while a read for the same key is pending.
        lock (s_syncRoot)
        {
            // ビルトインリスト から、同名のファイルを読み込み中なら戻る
            if (m_toLoadDic.ContainsKey(key))
            {
                return false;
            }
        }

        // Realtime files are tagged LDrawCustom and take their path from the scan; everything else
        // is looked up in PEPathLibrary.
        PEModel.SourceTypeT defaultSourceType = PEModel.SourceTypeT.PartEditor;
        if (fromRealtimeModel)
        {
            defaultSourceType = PEModel.SourceTypeT.LDrawCustom;
        }
        else
        {
            path = PEPathLibrary.Instance.GetPartPath(key);
        }
        // 見つからなかったら、その旨を記録し、戻る
        if (string.IsNullOrEmpty(path))
        {
            // Records a not-found placeholder so later polls find it in the built-in cache and
            // return true.
            AddEmptyBuiltInModel(key, defaultSourceType);

            // 安全のために toLoadDicから削除
            m_toLoadDic.Remove(key);

            return true;
        }

        // The check and the add run together under the lock, so two callers that both passed the
        // first check still queue only one read.
        lock (s_syncRoot)
        {
            // ビルトインリスト から、同名のファイルを読み込み中なら戻る
            if (m_toLoadDic.ContainsKey(key))
            {
                return false;
            }

            // 読み込み中のアイテムに追加する
            m_toLoadDic.Add(key, true);
        }

        // 文字列として、まずは取って来る
        m_builtInModelLoader.readAllLines(path,
            delegate(string data)
            {
                // データがない時は、その旨を追記する
                if (data == null)
                {
                    // Null data means the read produced nothing; a placeholder stops further
                    // polling for this key.
                    AddEmptyBuiltInModel(key, defaultSourceType);

                    // 安全のために toLoadDicから削除
                    m_toLoadDic.Remove(key);

                    return;
                }

                // modelの作成
                string[] lines = data.Split((char) 10);
                // Splits on line feed (char 10) only, so any carriage returns stay at the ends of
                // lines.
                PEModel model = new PEModel(key, lines);
                if (model == null)
                {
                    AddEmptyBuiltInModel(key, defaultSourceType);
                }
                else
                {
                    // With the default flag, realtime names go to the realtime cache and other
                    // names go to the cache chosen by IsCustom. The key is removed only after the
                    // add, so the next poll finds the model cached.
                    AddModel(model);
                }

                // 読み込み済みなので、リストから削除
                m_toLoadDic.Remove(key);
            });

        // The read is asynchronous, so the caller has to poll again.
        return false;
    }

    /// <summary>
    /// The public overload also searches custom and realtime models.
    /// </summary>
    public PEModel GetShearedModel(string modelName, Matrix4x4 scaleShearMatrix)
    {
        return GetShearedModel(modelName, scaleShearMatrix, false);
    }

    private PEModel GetShearedModel(string modelName, Matrix4x4 scaleShearMatrix, bool onlyBuiltIn)
    {
        string key = modelName.ToLower();

        // 小数点以下の丸め（これでハッシュを使い剪断行列から切り替えが可能）
        const float CAST = 100;
        for (int i = 0; i < 4;++i)
        {
            for (int j = 0; j < 4;++j)
            {
                // Rounds each element to two decimals so nearly equal matrices share one key:
                // 0.7071068 becomes 70.71068, then 71, then 0.71. Matrix4x4 is a struct, so the
                // caller's matrix is not changed.
                scaleShearMatrix[i, j] = (float) Math.Round((scaleShearMatrix[i, j] * CAST)) / CAST;
            }
        }
        RelatedPEModel relatedModel = GetRelatedPEModel(key, onlyBuiltIn);
        if (relatedModel == null)
        {
            // A sheared variant needs its base model registered first; otherwise null is returned.
            Debug.LogError("No Related Modele for " + key);
            return null;
        }

        if (relatedModel.shearedModelDic == null)
        {
            relatedModel.shearedModelDic = new Dictionary<Matrix4x4, PEModel>();
        }

        Dictionary<Matrix4x4, PEModel> dic = relatedModel.shearedModelDic;

        PEModel model;
        if (!dic.TryGetValue(scaleShearMatrix, out model))
        {
            // The first request for a given rounded matrix builds the variant, and later requests
            // reuse it.
            model = relatedModel.model.CreateShearedModel(scaleShearMatrix);

            dic.Add(scaleShearMatrix, model);
        }

        return model;
    }


    /// <summary>
    /// Custom entries override realtime ones, and both override built-in entries of the same name.
    /// An empty name yields null.
    /// </summary>
    private RelatedPEModel GetRelatedPEModel(string modelName, bool onlyBuiltIn)
    {
        if (string.IsNullOrEmpty(modelName))
        {
            return null;
        }

        string modelNameKey = modelName.ToLower();

        RelatedPEModel relatedModel;

        // realtimeはビルトインと同名のモデルが有った際に、オーバーライドする
        if (!onlyBuiltIn)
        {
            if (m_customModelsDic.TryGetValue(modelNameKey, out relatedModel))
            {
                return relatedModel;
            }
            if (m_realtimeModelDic.TryGetValue(modelNameKey, out relatedModel))
            {
                return relatedModel;
            }
        }

        if (m_builtInModelsDic.TryGetValue(modelNameKey, out relatedModel))
        {
            return relatedModel;
        }

        return null;
    }

    /// <summary>
    /// True when no realtime model is cached for the name, either because it was never loaded or
    /// because UpdateRealtimeLoadingModel dropped it after the file changed.
    /// </summary>
    public bool IsRealtimeModelUpdated(string fileName)
    {
        string key = LDrawPathLibrary.extractFileNameFromPath(fileName).ToLower();
        return !m_realtimeModelDic.ContainsKey(key);
    }

    /// <summary>
    /// 前回読み込んだ時点よりもファイルが更新されていたら、realtimeのモデルを無効にする
    /// </summary>
    public void UpdateRealtimeLoadingModel()
    {
        // The name-to-path map is rebuilt on every call, while write times are kept across calls,
        // keyed by full path.
        m_realtimeModelNameToPathDic.Clear();

        foreach (string path in m_realtimeLoadingPaths)
        {
            if (Directory.Exists(path))
            {
                foreach (string fileAbsPath in Directory.GetFiles(path))
                {
                    string key = fileAbsPath.ToLower();

                    // The extension test runs on the lowercased path, so ".DAT" also matches.
                    if (key.EndsWith(".dat") || key.EndsWith(".part"))
                    {
                        string fileName = LDrawPathLibrary.extractFileNameFromPath(fileAbsPath).ToLower();

                        // When a name appears in several folders, the first folder in
                        // m_realtimeLoadingPaths wins.
                        if (!m_realtimeModelNameToPathDic.ContainsKey(fileName))
                        {
                            m_realtimeModelNameToPathDic.Add(fileName, fileAbsPath);

                            DateTime nowModifyTime = File.GetLastWriteTimeUtc(fileAbsPath);
                            DateTime prevModifyTime;

                            if (m_realtimModelPathToWriteTimeDic.TryGetValue(fileAbsPath, out prevModifyTime))
                            {
                                // A changed write time drops the cached model so the next
                                // IsModelLoaded reads the file again; a file seen for the first
                                // time only records its time.
                                if (nowModifyTime != prevModifyTime)
                                {
                                    m_realtimModelPathToWriteTimeDic[fileAbsPath] = nowModifyTime;
                                    m_realtimeModelDic.Remove(fileName);
                                }
                            }
                            else
                            {
                                m_realtimModelPathToWriteTimeDic.Add(fileAbsPath, nowModifyTime);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Placeholders always go to the built-in cache, even for realtime sources, so a custom or
    /// realtime model with the same name still takes priority. An existing key is left alone.
    /// </summary>
    private void AddEmptyBuiltInModel(string key, PEModel.SourceTypeT sourceType)
    {
        if (m_builtInModelsDic.ContainsKey(key))
        {
            return;
        }

        // まずは読み込み済みとして、反応しないようにしないといけない（終わりのないループ）
        RelatedPEModel relatedModel = new RelatedPEModel();
        relatedModel.model = new PEModel();
        relatedModel.model.FileName = key;
        relatedModel.model.ModelName = key;
        relatedModel.model.Description = key + NotFoundDescPostfix;
        relatedModel.model.SourceType = sourceType;
        // Marking it parsed and mesh-ready stops IsPartLoaded and IsModelFullyLoaded from queueing
        // work for it again and again.
        relatedModel.model.IsParsed = true;
        relatedModel.model.IsMeshReady = true;

        m_builtInModelsDic.Add(key, relatedModel);
    }

    /// <summary>
    /// Divided models count as loaded at once, with only their mesh queued. Others must be parsed,
    /// and then every child is polled.
    /// </summary>
    private bool IsModelFullyLoaded(PEModel model)
    {
        if (model.IsDivided)
        {
            if (!model.IsMeshReady && PEMeshGenerator.Current != null)
            {
                PEMeshGenerator.Current.Add(model);
            }
            return true;
        }

        if (!model.IsParsed)
        {
            m_modelParser.ParseModel(model);
            return false;
        }

        bool isFullyLoaded = true;
        // 子側を強制的に IsPartLoaded で確認、Mesh生成待ちリストの登録を優先する処理
        foreach (PEPart part in model.ChildList)
        {
            if (!IsPartLoaded(part))
            {
                isFullyLoaded = false;
            }
            
        }

        // The model's own mesh is queued here, but the result depends only on its children;
        // IsPartLoaded checks this mesh separately.
        if (!model.IsMeshReady && PEMeshGenerator.Current != null)
        {
            PEMeshGenerator.Current.Add(model);
        }

        if (isFullyLoaded)
        {
            PEModel.CorrectRecursion(model);
        }
        return isFullyLoaded;
    }

    /// <summary>
    /// Starts loading if needed and, once the model is loaded, checks meshes through the whole
    /// child tree.
    /// </summary>
    public bool IsModelMeshReady(string modelName)
    {
        if (string.IsNullOrEmpty(modelName))
        {
            return false;
        }

        if (!IsModelLoaded(modelName, false))
        {
            return false;
        }

        return IsModelMeshReadyRecursively(GetModel(modelName, false));
    }

    /// <summary>
    /// Stops at the first model or child that is unbound or not mesh-ready.
    /// </summary>
    private bool IsModelMeshReadyRecursively(PEModel model)
    {
        if (!model.IsMeshReady)
        {
            return false;
        }

        foreach (PEPart childPart in model.ChildList)
        {
            if (childPart.Model == null)
            {
                return false;
            }

            if (!childPart.Model.IsMeshReady)
            {
                return false;
            }

            if (!IsModelMeshReadyRecursively(childPart.Model))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Splits only on the platform separator; with a backslash separator "parts\3001.dat" gives
    /// "3001.dat" but "parts/3001.dat" is returned whole.
    /// </summary>
    public string ModelNameFromPath(string path)
    {
        string modelName = path;
        if (path.Contains(Path.DirectorySeparatorChar.ToString()))
        {
            modelName = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
        }

        return modelName;
    }

    /// <summary>
    /// 履歴読み込時や、proxify等で作成されたコピーを作る時に使用、
    /// アイテムの同名衝突を防ぐため、UNIQUEになるようリネームを行う
    /// </summary>
    /// <param name="candidate"></param>
    public string NewFileName(string candidate)
    {
        // Appends underscores until the name is free: if "brick.dat" is taken, the result is
        // "brick.dat_", then "brick.dat__".
        string newName = Path.GetFileName(candidate);
        while (!IsNewFileName(newName))
        {
            newName += "_";
        }
        return newName;
    }

    public void RenameModel(string oldName, string newName)
    {
        string oldKey = oldName.ToLower();
        // The new name is made unique before the lookup, so renaming to the same name still gains
        // an underscore.
        newName = NewFileName(newName);

        RelatedPEModel relatedModel;
        // Only custom models can be renamed; other names return silently.
        if (!m_customModelsDic.TryGetValue(oldKey, out relatedModel))
        {
            return;
        }

        relatedModel.model.FileName = newName;
        if (relatedModel.shearedModelDic != null)
        {
            // Sheared variants carry the file name too, so they are renamed with the base model.
            foreach (PEModel model in relatedModel.shearedModelDic.Values)
            {
                model.FileName = newName;
            }
        }

        m_customModelsDic.Remove(oldKey);
        m_customModelsDic.Add(newName.ToLower(), relatedModel);
              
    }

    /// <summary>
    /// JSONのディレクトリを変えるごとに callしてくれるとC#側で、パーツ検索に利用する事ができます
    /// </summary>
    public void SetCurrentPath(string pathWithFileName)
    {
        // Backslashes become slashes. A path with no slash is ignored, and a slash only at index 0
        // leaves the directory empty. For example "C:\a\b.json" sets "C:/a" and "C:/a/s".
        string path = pathWithFileName.Replace("\\", "/");

        int index = path.LastIndexOf('/');
        if (index < 0)
        {
            return;
        }
        
        string dirPath = "";
        if (index > 0)
        {
            dirPath = path.Substring(0, index);
        }

        // Only the search folders change; files are picked up at the next
        // UpdateRealtimeLoadingModel call.
        m_realtimeLoadingPaths[0] = dirPath;
        m_realtimeLoadingPaths[1] = dirPath + "/s";
    }

    public string GetCurrentPath()
    {
        // Before SetCurrentPath has run, this returns just "/".
        return m_realtimeLoadingPaths[0] + "/";
    }

    /// <summary>
    /// Appended to the description of every not-found placeholder.
    /// </summary>
    public const string NotFoundDescPostfix = " (Not Founded)";

    // パーツ登録パス
    private string[] m_realtimeLoadingPaths;

    // ビルトインのモデルを保持するディクショナリ
    private Dictionary<string, RelatedPEModel> m_builtInModelsDic;

    // カスタム用
    private Dictionary<string, RelatedPEModel> m_customModelsDic;


    //////////////////////////////////
    // リロード用に realtime用の辞書を追加
    ///////////////////////////////////
    private Dictionary<string, RelatedPEModel> m_realtimeModelDic;

    // リロード判定用にフルパスと更新日時を保持するディクショナリ
    private Dictionary<string, DateTime> m_realtimModelPathToWriteTimeDic;

    // モデル名とフルパスを紐づける、アイテム参照用
    private Dictionary<string, string> m_realtimeModelNameToPathDic;

    // ビルトインリストから、読み込み中のアイテムを参照して、同じ物を複数読み込んで代入しないようチェックする
    private Dictionary<string, bool> m_toLoadDic;

    private StringLoader m_builtInModelLoader;
    private Thread m_builtInModelLoaderThread;
    private PEModelParser m_modelParser;
    private Thread m_modelParserThread;

    private static PEModelLibrary s_instance = null;
    private static object s_syncRoot = new object();
}

/// <summary>
/// 型情報付きのパスを取得する、PEモデルライブラリから呼ばれる
/// </summary>
public class PEPathLibrary
{
    /// <summary>
    /// These names serve both as subfolders of primitives and as keys of m_typeToNameDic.
    /// </summary>
    private const string SystemType = "system";
    private const string PartType = "parts";
    private const string PType = "p";
    private const string PunchType = "punch";
    private const string ConnType = "conn";

    /// <summary>
    /// パス検索用のディクショナリ
    /// </summary>
    private Dictionary<string, HashSet<string>> m_typeToNameDic;

    /// <summary>
    /// Decides which type sets exist and which subfolders are scanned.
    /// </summary>
    private List<string> m_partTypeList;

    /// <summary>
    /// ファイルパスルックアップ用の辞書
    /// </summary>
    private Dictionary<string, string> m_nameToPathDic;

    /// <summary>
    /// The first access scans the disk synchronously under this lock.
    /// </summary>
    public static PEPathLibrary Instance
    {
        get
        {
            lock (s_syncRoot)
            {
                if (s_instance == null)
                {
                    s_instance = new PEPathLibrary();
                }
            }

            return s_instance;
        }
    }

    /// <summary>
    /// 種類からファイル名リストを返す、
    /// </summary>
    public ICollection<string> GetPartNameList(string typeString)
    {
        // Returns the live set, not a copy; an unknown type gives null.
        HashSet<string> hashSet;
        if (m_typeToNameDic.TryGetValue(typeString, out hashSet))
        {
            return hashSet;
        }
        return null;
    }

    //型情報を返すメソッド
    public List<string> GetTypeStringList()
    {
        List<string> list = new List<string>(m_typeToNameDic.Keys);
        // The "p" type is left out of the list that is returned.
        list.Remove(PType);
        return list;
    }

    PEPathLibrary()
    {
        m_typeToNameDic = new Dictionary<string, HashSet<string>>();
        m_nameToPathDic = new Dictionary<string, string>();

        m_partTypeList = new List<string>();
        m_partTypeList.Add(PartType);
        m_partTypeList.Add(PType);
        // ビルトインの primitives/ 直下の system, punch, conn フォルダ
        m_partTypeList.Add(SystemType);
        m_partTypeList.Add(PunchType);
        m_partTypeList.Add(ConnType);

        // Must run after m_partTypeList is filled, because the type sets are created from it.
        InitFromCode();
    }

    void InitFromCode()
    {
        m_typeToNameDic.Clear();
        m_nameToPathDic.Clear();

        string fileName = ""; // パスファイル
        string path;
        // フォルダからデータ取得
        //パス追加
        string primitivesPath = StudioPathInfoManager.AppFolderPath + "primitives/";

        HashSet<string> list;
        foreach (string type in m_partTypeList)
        {
            list = new HashSet<string>();
            m_typeToNameDic.Add(type, list);
        }

        // primitives.txt is read before the folders are scanned. Because the first entry for a
        // name wins, listed paths take priority over files found in the folders.
        string primitivesTxt = primitivesPath + "primitives.txt";
        if(File.Exists(primitivesTxt))
        {
            string[] lines = File.ReadAllLines(primitivesTxt, System.Text.Encoding.UTF8);
            foreach (var line in lines)
            {
                path = line.Trim();
                // The type comes from the listed path as written, before the primitives prefix is
                // added.
                string typeStr = GetTypeStrFromPath(path);
                //パスを追加
                path = primitivesPath + path;

                if (File.Exists(path))
                {
                    fileName = Path.GetFileName(path).ToLower();
                    if (!m_nameToPathDic.ContainsKey(fileName))
                    {
                        m_nameToPathDic.Add(fileName, path);
                        m_typeToNameDic[typeStr].Add(fileName);
                    }
                }
            }
        }

        foreach (string type in m_partTypeList)
        {
            path = primitivesPath + type;
            list = m_typeToNameDic[type];
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    // Folder scans accept only ".part" files, while listed lines accept any file
                    // that exists.
                    if (file.EndsWith(".part"))
                    {
                        // Folder paths are stored with forward slashes; paths from the list are
                        // stored as read.
                        string replacedPath = file.Replace("\\", "/").Trim();
                        fileName = Path.GetFileName(replacedPath).ToLower();
                        if (!m_nameToPathDic.ContainsKey(fileName))
                        {
                            m_nameToPathDic.Add(fileName, replacedPath);
                            m_typeToNameDic[type].Add(fileName);
                        }
                    }
                }
            }
        }
    }

    public string GetPartPath(string partName)
    {
        // Strips any directory and lowercases the name, so "sub/ABC.part" finds "abc.part";
        // unknown names give null.
        string fileName = Path.GetFileName(partName).ToLower();
        string path;
        if (m_nameToPathDic.TryGetValue(fileName, out path))
        {
            return path;
        }

        return null;
    }

    /// <summary>
    /// パーツ名から、プリミティブ判定を行って返す、無ければ false
    /// </summary>
    public bool IsPrimitive(string partName)
    {
        // True for names in the "p" set, which also holds listed files that have no folder.
        return m_typeToNameDic[PType].Contains(partName.ToLower());
    }

    /// <summary>
    /// True for names in the "parts" set.
    /// </summary>
    public bool IsAccessory(string partName)
    {
        return m_typeToNameDic[PartType].Contains(partName.ToLower());
    }

    /// <summary>
    /// punchフォルダ内にあるかチェック
    /// </summary>
    public bool IsPunch(string partName)
    {
        return m_typeToNameDic[PunchType].Contains(partName.ToLower());
    }

    /// <summary>
    /// Returns the name of the immediate parent folder: "punch/abc.part" gives "punch" and
    /// "x/system/abc.part" gives "system". A bare "abc.part" gives "p".
    /// </summary>
    private string GetTypeStrFromPath(string path)
    {
        int endIndex = path.LastIndexOf("/");
        if(endIndex < 0)
        {
            return PType;
        }

        string tmp = path.Substring(0, endIndex);
        endIndex = tmp.LastIndexOf("/");
        if (endIndex < 0)
        {
            return tmp;
        }

        return tmp.Substring(endIndex + 1, tmp.Length - endIndex - 1);
    }


    private static PEPathLibrary s_instance = null;
    /// <summary>
    /// This lock is separate from the one in PEModelLibrary.
    /// </summary>
    private static object s_syncRoot = new object();
}
