/*
 * A single shared library builds every part bucket at construction time and serves them to the UI.
 * Part lists come from text files: accessory, connector and texture-part lists under the app's
 * primitives folder, a tab-separated category definition, and custom-part folders matched against
 * the realtime model path table. Each bucket lands in loadedBuckets and, by kind, in its own list:
 * accessory, connector, texture, BL and XP categories, or sub-category dictionaries. Callers pick
 * the current bucket, maintain favorites, reload custom parts, save the recent-items bucket and
 * refresh search caches. Delegates notify listeners of these changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class BucketLibrary
{
    /// <summary>
    /// In the list files, a line starting with this marker opens a new bucket; see
    /// CreateBucketFromLine for the "name:icon" split.
    /// </summary>
    private const string BucketSeparator = "!!NAME:";
    private const string BucketComment = "#";

    public delegate void VoidDelegate();

    /// <summary>
    /// Each delegate is invoked only when not null, so listeners are optional; they are raised
    /// synchronously from the mutating method.
    /// </summary>
    public VoidDelegate onCurrentBucketChanged;
    public VoidDelegate onBucketLibraryChanged;
    public VoidDelegate onFavoriteBucketLibraryChanged;
    public VoidDelegate onCachedSearchResultUpdated;
    /// <summary>
    /// Maps a BL category index to its sub-category buckets, in file order; only rows with SubIndex
    /// above 0 are added.
    /// </summary>
    public Dictionary<int, List<Bucket>> subCategoryDicForBLMode;
    /// <summary>
    /// Maps an XP category index to sub-index → bucket; the first bucket seen for an (index,
    /// sub-index) pair is kept, and later duplicates are dropped.
    /// </summary>
    public Dictionary<int, Dictionary<int, Bucket>> subCategoryDicForXPMode;
    public Dictionary<int, Bucket> indexToCategoryDicForEasyMode;
    private List<Bucket> loadedBuckets;
    private List<Bucket> loadedCategoriesForBLMode;
    private List<Bucket> loadedCategoriesForEasyMode;
    private List<Bucket> loadedCategoriesForXPMode;
    private Bucket allBucket;
    private List<Bucket> m_accessoryBucketList;
    private Bucket m_recentItemsBucket;
    private Bucket m_customPartsBucket;
    private Bucket m_newPartsBucket;
    private Bucket m_openCustomPartsBucket;
    private List<Bucket> m_loadedCategoriesForOpenCustomPartsBucket;
    private List<Bucket> m_connBucketList;
    private List<Bucket> m_texturePartBucketList;
    private string m_recentItemsBucketPath;
    private StudioArchiveManager m_archiveManager;

    private Bucket mCurrentBucket;
    public Bucket CurrentBucket
    {
        get
        {
            // Falls back to the "All Parts" bucket when nothing is selected, so the getter does
            // not return null once construction has finished.
            if (mCurrentBucket == null)
            {
                mCurrentBucket = BucketAll;
            }

            return mCurrentBucket;
        }

        set
        {
            // The change event fires only when the assigned bucket differs from the current one,
            // so re-selecting the same bucket raises nothing.
            if (mCurrentBucket != value)
            {
                mCurrentBucket = value;

                if (onCurrentBucketChanged != null)
                {
                    onCurrentBucketChanged();
                }
            }
        }
    }

    public Bucket BucketAll
    {
        get
        {
            return allBucket;
        }
    }

    public Bucket OpenCustomPartsBucket
    {
        get
        {
            return m_openCustomPartsBucket;
        }
    }

    private List<Bucket> m_favoriteBucketList_shape;
    private List<Bucket> m_favoriteBucketList_bl;
    public List<Bucket> FavoriteBuckets_Shape
    {
        get
        {
            if (m_favoriteBucketList_shape == null)
            {
                // Loaded once from preferences on first access; later adds and removes change this
                // same list object.
                m_favoriteBucketList_shape = Preferences.Instance.BucketLibraryConfig.FavoriteBuckets_Shape;
            }
            return m_favoriteBucketList_shape;
        }
    }

    public List<Bucket> FavoriteBuckets_BL
    {
        get
        {
            if (m_favoriteBucketList_bl == null)
            {
                m_favoriteBucketList_bl = Preferences.Instance.BucketLibraryConfig.FavoriteBuckets_BL;
            }
            return m_favoriteBucketList_bl;
        }
    }

    public List<Bucket> AccessoryBucketList
    {
        get
        {
            return m_accessoryBucketList;
        }
    }

    public List<Bucket> ConnBucketList
    {
        get
        {
            return m_connBucketList;
        }
    }

    public List<Bucket> TexturePartBucketList
    {
        get
        {
            return m_texturePartBucketList;
        }
    }

    public Bucket RecentItemsBucket
    {
        get
        {
            return m_recentItemsBucket;
        }
    }

    public Bucket CustomPartsBucket
    {
        get
        {
            return m_customPartsBucket;
        }
    }

    public bool IsCurrentSystemBucket
    {
        get
        {
            // Compares the field, not the CurrentBucket property, so it is false while no bucket
            // has been selected.
            return mCurrentBucket == m_recentItemsBucket || mCurrentBucket == m_customPartsBucket;
        }
    }

    public ICollection Buckets
    {
        get
        {
            return loadedBuckets;
        }
    }

    public ICollection CategoriesForBLMode
    {
        get
        {
            return loadedCategoriesForBLMode;
        }
    }
    public ICollection CategoriesForEasyMode
    {
        get
        {
            return loadedCategoriesForEasyMode;
        }
    }
    public ICollection CategoriesForXPMode
    {
        get
        {
            return loadedCategoriesForXPMode;
        }
    }

    public ICollection CategoriesForOpenCustomParts
    {
        get
        {
            return m_loadedCategoriesForOpenCustomPartsBucket;
        }
    }

    /// <summary>
    /// Skips buckets the list already Contains, and in that case raises no event; otherwise it
    /// appends the bucket and notifies favorite listeners. isShape picks the shape list or the BL
    /// list.
    /// </summary>
    public void AddToFavorite(Bucket bucket, bool isShape = true)
    {
        if (isShape)
        {
            if (m_favoriteBucketList_shape.Contains(bucket))
            {
                return;
            }
            m_favoriteBucketList_shape.Add(bucket);
        }
        else
        {
            if (m_favoriteBucketList_bl.Contains(bucket))
            {
                return;
            }
            m_favoriteBucketList_bl.Add(bucket);
        }

        if (onFavoriteBucketLibraryChanged != null)
        {
            onFavoriteBucketLibraryChanged();
        }
    }

    /// <summary>
    /// Matches by BucketName rather than by reference: every favorite with the same name has
    /// IsFavoriteBucket cleared and is then removed. The event is raised even when no entry
    /// matched.
    /// </summary>
    public void RemoveFromFavorite(Bucket bucket, bool isShape = true)
    {
        if (isShape)
        {
            foreach (var item in m_favoriteBucketList_shape)
            {
                if (item.BucketName.Equals(bucket.BucketName))
                {
                    item.IsFavoriteBucket = false;
                }
            }
            m_favoriteBucketList_shape.RemoveAll(item => item.BucketName.Equals(bucket.BucketName));
        }
        else
        {
            foreach (var item in m_favoriteBucketList_bl)
            {
                if (item.BucketName.Equals(bucket.BucketName))
                {
                    item.IsFavoriteBucket = false;
                }
            }
            m_favoriteBucketList_bl.RemoveAll(item => item.BucketName.Equals(bucket.BucketName));
        }
        
        if (onFavoriteBucketLibraryChanged != null)
        {
            onFavoriteBucketLibraryChanged();
        }
    }

    /// <summary>
    /// With the easy-mode flag set, the result is the XP dictionary's values; otherwise it is the
    /// BL list. Either way, null is returned when the index has no sub-categories.
    /// </summary>
    public ICollection getSubCategories(int index){
        if (Preferences.Instance.BLPartEditorConfig.IsEasyModeCategory)
        {
            Dictionary<int,Bucket> bucketDictionary;
            if (subCategoryDicForXPMode.TryGetValue(index, out bucketDictionary))
            {
                return bucketDictionary.Values;
            }
        }
        else
        {
            List<Bucket> bucketList;
            if (subCategoryDicForBLMode.TryGetValue(index, out bucketList))
            {
                return bucketList;
            }
        }
        return null;
    }

    private static BucketLibrary _instance = null;
    private static object syncRoot = new object();
    public static BucketLibrary Instance
    {
        get
        {
            // The lock makes sure only one instance is created when threads race on first access;
            // the returned reference is read after the lock is released.
            lock (syncRoot)
            {
                if (_instance == null)
                {
                    _instance = new BucketLibrary();
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Construction order matters: "All Parts" is added first, then custom parts, accessories
    /// (which also create the recent-items bucket), connectors and texture parts, and then the
    /// category buckets. The category lists are sorted only after all of these are loaded, and the
    /// open-custom-parts group is built last so it can reference the custom and new-parts buckets.
    /// </summary>
    private BucketLibrary()
    {
        m_archiveManager = StudioArchiveManager.Instance;
        m_recentItemsBucketPath = StudioPathInfoManager.BucketFolderDirectory + "CustomAccessories";
        subCategoryDicForBLMode = new Dictionary<int, List<Bucket>>();
        subCategoryDicForXPMode = new Dictionary<int, Dictionary<int, Bucket>>();
        indexToCategoryDicForEasyMode = new Dictionary<int, Bucket>();
        
        loadedBuckets = new List<Bucket>();
        loadedCategoriesForBLMode = new List<Bucket>();
        loadedCategoriesForEasyMode = new List<Bucket>();
        loadedCategoriesForXPMode = new List<Bucket>();

        allBucket = new Bucket();
        allBucket.BucketName = "All Parts";
        allBucket.IsCategory = true;
        allBucket.IsLoaded = true;
        allBucket.IsMetaCategory = true;
        // The meta "All Parts" bucket heads every collection, so every mode's list starts with it
        // before sorting.
        loadedBuckets.Add(allBucket);
        loadedCategoriesForBLMode.Add(allBucket);
        loadedCategoriesForXPMode.Add(allBucket);
        loadedCategoriesForEasyMode.Add(allBucket);

        mCurrentBucket = allBucket;

        // A failure in custom-part loading is logged and construction continues. The later loaders
        // are not wrapped, so their exceptions propagate out of the constructor.
        try
        {
            LoadCustomParts();
        }
        catch (Exception e)
        {
            Debug.LogError (string.Format ("Failed to load custom parts: {0}", e));
        }

        LoadAccessories();
        LoadConns();
        LoadTextureParts();

        loadCategories();
        // BL and XP categories are ordered by SortingIndex; easy-mode categories are ordered by
        // Index and then SubIndex, for example (2,1) before (2,3) before (3,0).
        loadedCategoriesForBLMode.Sort((Bucket x, Bucket y) => x.SortingIndex - y.SortingIndex);
        loadedCategoriesForEasyMode.Sort((Bucket x, Bucket y) => x.Index != y.Index ? x.Index - y.Index : x.SubIndex - y.SubIndex);
        loadedCategoriesForXPMode.Sort((Bucket x, Bucket y) => x.SortingIndex - y.SortingIndex);

        m_openCustomPartsBucket = new Bucket();
        m_openCustomPartsBucket.BucketName = "Open Custom Parts";
        m_openCustomPartsBucket.IsCategory = true;
        m_openCustomPartsBucket.IsLoaded = true;
        m_openCustomPartsBucket.IsMetaCategory = true;
        m_loadedCategoriesForOpenCustomPartsBucket = new List<Bucket>();
        m_loadedCategoriesForOpenCustomPartsBucket.Add(m_customPartsBucket);
        // The new-parts bucket is listed only when the editor reports internal new parts, matching
        // the condition under which LoadCustomParts creates it.
        if (BLPartEditor.Instance.HasNewPartsInternal)
        {
            m_loadedCategoriesForOpenCustomPartsBucket.Add(m_newPartsBucket);
        }
    }

    /// <summary>
    /// Reads the texture list with File.ReadAllLines, not through the archive manager, so the file
    /// must exist on disk or the call throws.
    /// </summary>
    private void LoadTextureParts()
    {
        m_texturePartBucketList = new List<Bucket>();
        string[] lines;
        lines = File.ReadAllLines (StudioPathInfoManager.AppFolderPath + "primitives/buckets_texture.txt");
        Bucket currentBucket = null;
        BucketItem newItem = null;
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line) || line.Trim().Length == 0 || line.StartsWith(BucketComment))
            {
                continue;
            }
            if (line.StartsWith(BucketSeparator))
            {
                currentBucket = CreateBucketFromLine(line);
                loadedBuckets.Add(currentBucket);
                m_texturePartBucketList.Add(currentBucket);
            }
            else
            {
                // Data lines are tab-separated, with the part file name in the second field; lines
                // with fewer than two fields, or whose part path cannot be resolved, are skipped.
                string[] properties = line.Split('\t');
                if (properties.Length < 2)
                {
                    continue;
                }
                string partName = properties[1];
                newItem = CreateBucketItem(partName);
                if (newItem == null)
                {
                    continue;
                }
                // Items that appear before any separator line go into an unnamed "No Name" bucket,
                // created once and then reused.
                if (currentBucket == null)
                {
                    currentBucket = new Bucket();
                    currentBucket.BucketName = "No Name";
                    currentBucket.IsCategory = false;
                    currentBucket.loadFromCode();
                    loadedBuckets.Add(currentBucket);
                    m_texturePartBucketList.Add(currentBucket);
                }
                currentBucket.addItem(newItem, false);
            }
        }
    }

    /// <summary>
    /// Each data line is space-separated and needs at least six fields. Field 0 is the display name
    /// and field 5 is the icon file. Fields 6–14, when present, give the icon's 3×3 rotation.
    /// </summary>
    private void LoadConns()
    {
        m_connBucketList = new List<Bucket>();
        string[] lines;
        lines = File.ReadAllLines(StudioPathInfoManager.AppFolderPath + "primitives/buckets_conn.txt");
        Bucket currentBucket = null;
        ConnBucketItem newItem = null;
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line) || line.Trim().Length == 0 || line.StartsWith(BucketComment))
            {
                continue;
            }

            if (line.StartsWith(BucketSeparator))
            {
                currentBucket = CreateBucketFromLine(line);
                loadedBuckets.Add(currentBucket);
                m_connBucketList.Add(currentBucket);
            }
            else
            {
                string[] properties = line.Split(' ');
                if (properties.Length < 6)
                {
                    continue;
                }
                // Underscores stand for spaces in the name because spaces separate the fields, so
                // "Axle_Hole" becomes "Axle Hole".
                string connectorName = properties[0].Replace("_", " ");
                string iconName = properties[5];
                PhysicalT connType;
                int connSubType, capValue;
                float connLength;
                // Only lines whose connection info parses successfully produce an item; the others
                // are dropped silently.
                if (PEModelConnectivity.ParseConnInfo(PEModelConnectivity.SkipString(line, ' ', 1), out connType, out connSubType, out connLength, out capValue))
                {
                    int index = 6;
                    Matrix4x4 iconMatrix = Matrix4x4.identity;
                    // Fills the upper-left 3×3 of the matrix column by column: field 6 → [0,0], 7
                    // → [1,0], 8 → [2,0], 9 → [0,1], up to field 14 → [2,2]. The translation part
                    // stays as in identity.
                    if (properties.Length >= 15)
                    {
                        try
                        {
                            for (int j = 0; j < 3; j++)
                            {
                                for (int k = 0; k < 3; k++)
                                {
                                    iconMatrix[k, j] = float.Parse(properties[index + 3 * j + k]);
                                }
                            }
                        }
                        catch
                        {
                            // Any unparsable number discards the partly filled matrix and falls
                            // back to identity, so the item is still created.
                            iconMatrix = Matrix4x4.identity;
                        }
                    }

                    newItem = ConnBucketItem.Create(connType, connSubType, connLength, capValue, connectorName, iconName, iconMatrix);
                    if (currentBucket == null)
                    {
                        currentBucket = new Bucket();
                        currentBucket.BucketName = "No Name";
                        currentBucket.IsCategory = false;
                        currentBucket.loadFromCode();
                        loadedBuckets.Add(currentBucket);
                        m_connBucketList.Add(currentBucket);
                    }
                    currentBucket.addItem(newItem, false);
                }
            }
        }
    }

    private Bucket CreateBucketFromLine(string line)
    {
        Bucket bucket = new Bucket();
        // The marker is removed and the rest is split at its first colon: "!!NAME: Bricks :
        // brick_icon" gives name "Bricks" and icon "brick_icon". A colon at position 0 is not
        // treated as a separator, so the whole text stays as the name.
        string name = line.Substring(BucketSeparator.Length).Trim();
        int ind = name.IndexOf(':');
        if (ind > 0)
        {
            bucket.IconName = name.Substring(ind + 1).Trim();
            name = name.Substring(0, ind).Trim();
        }
        bucket.BucketName = name;
        bucket.IsCategory = false;
        bucket.loadFromCode();
        return bucket;
    }

    /// <summary>
    /// May be called again after construction to resync. The buckets are created only on the first
    /// call; on every call, items whose model is gone, changed or outside the bucket's folder are
    /// removed, and then each model path under that folder is added.
    /// </summary>
    public void LoadCustomParts()
    {
        if (m_customPartsBucket == null)
        {
            m_customPartsBucket = new Bucket();
            m_customPartsBucket.BucketName = "Custom Parts";
            m_customPartsBucket.IsCategory = false;
            m_customPartsBucket.loadFromCode();
            loadedBuckets.Add(m_customPartsBucket);
            if (BLPartEditor.Instance.HasNewPartsInternal)
            {
                m_newPartsBucket = new Bucket();
                m_newPartsBucket.BucketName = "New Parts";
                m_newPartsBucket.IsCategory = false;
                m_newPartsBucket.loadFromCode();
                loadedBuckets.Add(m_newPartsBucket); // Add the bucket for bucket mode library, we still need it.
            }
        }

        // The realtime model table is refreshed before any lookups, because both the removal and
        // the add passes read RealtimeModelToPathDic.
        PEModelLibrary.Instance.UpdateRealtimeLoadingModel ();

        // partsHomes[k] pairs with bucketList[k]; backslashes become '/' so the prefix checks
        // match the normalized paths.
        var partsHomes = new string [] { StudioPathInfoManager.CustomPartsDir.Replace ("\\", "/") + "parts/" };
        var bucketList = new Bucket[] { m_customPartsBucket };
        if (BLPartEditor.Instance.HasNewPartsInternal)
        {
            partsHomes = new string[] { StudioPathInfoManager.CustomPartsDir.Replace ("\\", "/") + "parts/", StudioPathInfoManager.NewPartsInternal.Replace("\\", "/") + "parts/" };
            bucketList = new [] { m_customPartsBucket, m_newPartsBucket };
        }
        // Items are collected first and removed after the loop, because removing from the bucket
        // while enumerating its cached list would break the enumeration.
        List<BucketItem> itemToRemove = new List<BucketItem>();
        for (int k = 0; k < partsHomes.Length; ++k)
        {
            var partDir = partsHomes[k];
            var bucket = bucketList[k];

            foreach (BucketItem item in bucket.CachedBucketItemList)
            {
                string itemModelFileName = item.ModelFileName.ToLower();
                string path;
                // Uses the non-short-circuit '|', so IsRealtimeModelUpdated is evaluated even for
                // missing models. Keys are lowercased before lookup. An updated model is removed
                // here and then re-added with fresh data by the loop below.
                if (!PEModelLibrary.Instance.RealtimeModelToPathDic.TryGetValue(itemModelFileName, out path) | 
                    PEModelLibrary.Instance.IsRealtimeModelUpdated(itemModelFileName))
                {
                    itemToRemove.Add (item);
                    continue;
                }
                else
                {
                    // A model that now resolves to a different folder, for example the other parts
                    // home, is dropped from this bucket.
                    if (!path.StartsWith(partDir))
                    {
                        itemToRemove.Add (item);
                        continue;
                    }
                }
            }   

            foreach (BucketItem item in itemToRemove)
            {
                bucket.removeItem (item);
            }

            itemToRemove.Clear ();

            foreach (var pair in PEModelLibrary.Instance.RealtimeModelToPathDic)
            {
                
                string path = pair.Value.Replace("\\", "/");
                // Skips the "s/" subfolder directly under the parts folder. For example, with
                // partDir ".../parts/", the path ".../parts/s/x.dat" is ignored while
                // ".../parts/x.dat" is loaded.
                if (path.StartsWith(partDir) && !path.StartsWith (partDir + "s/"))
                {
                    try
                    {
                        // Passes false so the model lookup is not limited to built-in models.
                        BucketItem item = CreateBucketItemFromPath(path, false);
                        bucket.addItem(item, true);
                    }
                    catch (Exception e)
                    {
                        // Failure to build one item is logged and only that path is skipped; the
                        // rest still load.
                        Debug.LogError(string.Format("Failed to load custom part from path: {0} +, exception: {1}", path, e));
                        continue;
                    }
                }
            }
        }
    }

    private void LoadAccessories()
    {
        m_accessoryBucketList = new List<Bucket>();
        string[] lines;
        string accessoryFileName;
        // The macOS editor reads "accessories_dev.txt" instead of "accessories.txt".
        if (Application.platform == RuntimePlatform.OSXEditor)
        {
            accessoryFileName = "accessories_dev.txt";
        }
        else
        {
            accessoryFileName = "accessories.txt";
        }

        string accPath = StudioPathInfoManager.AppFolderPath + "primitives/" + accessoryFileName;
        if (!m_archiveManager.Exists(accPath))
        {
            // If the accessory file is absent the method returns at this point, before the
            // recent-items bucket further down is built.
            return;
        }
        
        lines = m_archiveManager.ReadAllLines(accPath);

        Bucket currentBucket = null;
        BucketItem newItem = null;
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line) || line.Trim().Length == 0 || line.StartsWith(BucketComment))
            {
                continue;
            }
            else if (line.StartsWith(BucketSeparator))
            {
                currentBucket = CreateBucketFromLine(line);
                loadedBuckets.Add(currentBucket);
                m_accessoryBucketList.Add(currentBucket);
            }
            else if (currentBucket != null)
            {
                // A line ending in ".part" or ".dat" is a single part. Any other line is a name
                // that GetPartNameList expands into several part names, and it is skipped when
                // that returns null.
                if (line.EndsWith(".part") || line.EndsWith(".dat"))
                {
                    newItem = CreateBucketItem(line);
                    if (newItem != null)
                    {
                        currentBucket.addItem(newItem, false);
                    }
                }
                else
                {
                    if (PEPathLibrary.Instance.GetPartNameList(line) == null)
                    {
                        continue;
                    }

                    foreach (string item in PEPathLibrary.Instance.GetPartNameList(line))
                    {
                        newItem = CreateBucketItem(item);
                        if (newItem != null)
                        {
                            currentBucket.addItem(newItem, false);
                        }
                    }
                }
            }                
        }

        // The recent-items bucket is read from local storage and left unsorted, so its items keep
        // their stored order.
        m_recentItemsBucket = new Bucket();
        m_recentItemsBucket.IsSorted = false;
        m_recentItemsBucket.loadFromLocal (m_recentItemsBucketPath);
        m_recentItemsBucket.BucketName = "Recent items";
        loadedBuckets.Add(m_recentItemsBucket);
    }

    /// <summary>
    /// onlyBuiltIn defaults to true, so accessory, texture and category items resolve only built-in
    /// models; the model's name, description and file name are copied into a new item.
    /// </summary>
    private BucketItem CreateBucketItemFromPath(string path, bool onlyBuiltIn = true)
    {
        PEModel m = PEModelLibrary.Instance.GetModelWithPath(path, onlyBuiltIn);
        BucketItem newItem = new BucketItem() { ModelName = m.ModelName, Description = m.Description, ModelFileName = m.FileName };
        return newItem;
    }

    /// <summary>
    /// The extension picks the path library: ".part" goes through PEPathLibrary and ".dat" through
    /// LDrawPathLibrary. Any other extension, or an unresolved path, returns null, and callers skip
    /// null.
    /// </summary>
    private BucketItem CreateBucketItem(string partName)
    {
        string path = null;
        if (partName.EndsWith(".part")) {
            path = PEPathLibrary.Instance.GetPartPath (partName);
        } else if (partName.EndsWith(".dat")) {
            path = LDrawPathLibrary.Instance.getPartPath(partName);
        }
        if(string.IsNullOrEmpty(path)) {
            return null;
        }

		return CreateBucketItemFromPath(path);
    }

	private void loadCategories(){
        string categoryPath = StudioPathInfoManager.MappingInfoDirectory + "StudioCategoryDefinition.txt";
        
        if (!m_archiveManager.Exists(categoryPath))
        {
            return;
        }

        string[] lines = m_archiveManager.ReadAllLines(categoryPath);
        // Starts at 1 to skip the header row. Each row needs at least 11 tab-separated fields, or
        // the indexing below throws.
        for (int i = 1; i < lines.Length; i++)
        {
            // Columns used: 0 name, 2 XP name, 3 XP alias, 4/5 BL index and sub-index, 7/8 XP
            // index and sub-index, 9 XP sort, 10 BL sort. A row may produce a BL bucket, an XP
            // bucket, both, or neither.
            string[] splitLine = lines[i].Split('\t');

            var StudioName = splitLine[0].Trim();
            var XPName = splitLine[2].Trim();
            var XPAliasName = splitLine[3].Trim();
            var BLIndex = splitLine[4].Trim();
            var BLSubIndex = splitLine[5].Trim();
            var XPIndex = splitLine[7].Trim();
            var XPSubIndex = splitLine[8].Trim();
            var XPSortingString = splitLine[9].Trim();
            var SortingString = splitLine[10].Trim();

            if (!string.IsNullOrEmpty(BLIndex))
            {
                Bucket bucket = new Bucket();
                bucket.IsCategory = true;
                bucket.BucketName = StudioName;
                bucket.Index = int.Parse(BLIndex);
                bucket.SubIndex = int.Parse(BLSubIndex);
                if (!string.IsNullOrEmpty(SortingString)) {
                    bucket.SortingIndex = int.Parse (SortingString);
                }

                String categoryIndexKey = PartIdInfoManager.Instance.GenerateKeyForCategoryItem(bucket.Index, bucket.SubIndex);

                // Sub-index 0 marks a top-level (meta) category that gets no part items of its
                // own.
                if (bucket.SubIndex != 0)
                {
                    List<PartInfo> pis;
                    if (PartIdInfoManager.Instance.blCategoryIndexToPartInfo.TryGetValue(categoryIndexKey, out pis))
                    {
                        foreach (PartInfo pi in pis)
                        {
                            // Several PartInfo entries can share one LDraw number. Only the one
                            // that GetFirstMappingInfoFromLDraw returns is added, so each LDraw
                            // part appears once per category.
                            if (PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw(pi.ldrawItemNo) != pi) // Add the first material only
                            {
                                continue;
                            }
                            BucketItem bi = new BucketItem();
                            bi.ModelName = pi.blItemNo;
                            bi.Description = pi.description;
                            bi.ModelFileName = pi.ldrawItemNo;
                            bucket.addItem(bi, false);
                        }
                    }
                }

                bucket.loadFromCode();
                bucket.IsCategory = true;
                // Only buckets that report IsLoaded after loadFromCode join the global and BL
                // lists. The sub-category grouping below does not check this.
                if (bucket.IsLoaded)
                {
                    loadedBuckets.Add(bucket);
                    loadedCategoriesForBLMode.Add(bucket);
                }
                if (bucket.SubIndex == 0)
                {
                    bucket.IsMetaCategory = true;
                }
                if (bucket.SubIndex > 0)
                {
                    List<Bucket> subCategoryList;
                    if (!subCategoryDicForBLMode.TryGetValue(bucket.Index, out subCategoryList))
                    {
                        subCategoryList = new List<Bucket>();
                        subCategoryDicForBLMode.Add(bucket.Index, subCategoryList);
                    }
                    subCategoryList.Add(bucket);
                }
            }

			if (!string.IsNullOrEmpty(XPIndex))
			{
				Bucket bucket = new Bucket();
				bucket.IsCategory = true;
                // A non-empty alias in column 3 overrides the XP name for display.
                if (string.IsNullOrEmpty(XPAliasName))
                {
                    bucket.BucketName = XPName;
                }
                else
                {
                    bucket.BucketName = XPAliasName;
                }
				bucket.Index = int.Parse(XPIndex);
                if (string.IsNullOrEmpty(XPSubIndex))
                {
                    // An empty XP sub-index becomes -1, so the row is not a meta category and is
                    // grouped under sub-index -1 in the dictionary.
                    XPSubIndex = "-1";
                }
                bucket.SubIndex = int.Parse(XPSubIndex);
                if (!string.IsNullOrEmpty(XPSortingString)) {
                    bucket.SortingIndex = int.Parse (XPSortingString);
                }

                String categoryIndexKey = PartIdInfoManager.Instance.GenerateKeyForCategoryItem(bucket.Index, bucket.SubIndex);

                if (bucket.SubIndex != 0)
                {
                    List<PartInfo> pis;
                    if (PartIdInfoManager.Instance.xpCategoryIndexToPartInfo.TryGetValue(categoryIndexKey, out pis))
                    {
                        foreach (PartInfo pi in pis)
                        {
                            if (PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw(pi.ldrawItemNo) != pi) // Add the first material only
                            {
                                continue;
                            }
                            BucketItem bi = new BucketItem();
                            bi.ModelName = pi.blItemNo;
                            bi.Description = pi.description;
                            bi.ModelFileName = pi.ldrawItemNo;
                            bucket.addItem(bi, false);
                        }
                    }
                }

                bucket.loadFromCode();
				bucket.IsCategory = true;
				if (bucket.SubIndex == 0)
				{
					bucket.IsMetaCategory = true;
				}

                // Duplicates are checked only for sub-categories; meta rows (sub-index 0) are
                // never put in the dictionary and always pass.
                bool isDuplicate = false;
				if (bucket.SubIndex != 0)
				{
                    Dictionary<int, Bucket> subCategoryDic;
                    if (!subCategoryDicForXPMode.TryGetValue(bucket.Index, out subCategoryDic))
                    {
                        subCategoryDic = new Dictionary<int, Bucket>();
                        subCategoryDicForXPMode.Add(bucket.Index, subCategoryDic);
                    }
                    if (!subCategoryDic.ContainsKey(bucket.SubIndex))
                    {
                        subCategoryDic.Add(bucket.SubIndex, bucket);
                    }
                    else
                    {
                        isDuplicate = true;
                    }
				}
				// A duplicate (index, sub-index) pair stays out of every list, so the first row in
				// the file wins.
				if (bucket.IsLoaded && !isDuplicate)
				{
					loadedBuckets.Add(bucket);
					loadedCategoriesForXPMode.Add(bucket);
				}
			}
        }
	}

    public void writeFolderToLocal()
    {
        // Overwrites the file at the recent-items path with the bucket's serialized text.
        File.WriteAllText(m_recentItemsBucketPath, m_recentItemsBucket.write());
    }

    /// <summary>
    /// Calls getBucketItemList with the current search keyword for every bucket except "All Parts",
    /// then notifies listeners that the cached results changed.
    /// </summary>
    public void updateCachedSearchResult(string text)
    {
        foreach (Bucket b in Buckets)
        {
            if (b != allBucket)
            {
                b.getBucketItemList(BuildingPaletteSearch.Instance.SearchKeyword);
            }
        }

        if (onCachedSearchResultUpdated != null)
        {
            onCachedSearchResultUpdated();
        }
    }
}
