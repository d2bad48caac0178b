/*
 * Finds, loads and caches connector lists for part files, handing out copies so callers can change
 * them freely. A part file name is first turned into a connectivity file key, then looked up in
 * three live directories read anew on every call, and otherwise in an index of the library's
 * connectivity folder built once when the single instance is created. isConnectivityForModelLoaded
 * loads from that index into the cache, recording null for names with no file, while
 * getConnectivityForName only reads the cache, so for indexed files the first must run before the
 * second. One lock guards instance creation and the cache.
 */
using System.Collections.Generic;
using System;
using System.IO;

/// <summary>
/// Connectivity library.
/// </summary>
public class ConnectivityLibrary{
	#region Singleton
	private static ConnectivityLibrary _instance = null;
	private static object syncRoot = new object();
    private static string[] m_realtimeLoadingPaths = null;

	public static ConnectivityLibrary Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new ConnectivityLibrary();
				}
			}

			return _instance;
		}
	}
	#endregion
	
	/// <summary>
	/// Key: dat name
	/// Value: connectivity 
	/// if value is null, no connectivity was found for the name
	/// </summary>
	private Dictionary<string, List<IConnectivity>> m_loadedConnectivityMap;
	/// <summary>
	/// From name to path mapping
	/// </summary>
	private Dictionary<string, string> m_nameToPathMap;
	/// <summary>
	/// Shortcut to study filesystem, can access files in archive, under this root
	/// </summary>
	private StudioArchiveManager m_archiveManager;

	private ConnectivityLibrary()
	{
		// init data 
		m_loadedConnectivityMap = new Dictionary<string, List<IConnectivity>>();

		m_archiveManager = StudioArchiveManager.Instance;

        // Slot 0 is overwritten with the current model path before each search; the two fixed
        // directories follow in search order.
        m_realtimeLoadingPaths = new string[]{
              "",
              StudioPathInfoManager.NewPartsInternal + "connectivity/",
              StudioPathInfoManager.CustomConnectivityDir
        };

		m_nameToPathMap = new Dictionary<string, string>();
		string[] paths = new String[] {
			StudioPathInfoManager.LDrawHomeDirectory + "connectivity",
		};
		foreach (string path in paths) {
			if (m_archiveManager.ExistsDirectory(path)) {
				foreach (string entryName in m_archiveManager.GetFiles(path)) {
					String formalizedName = LDrawPathLibrary.extractFileNameFromPath(entryName.Replace("\\","/").Trim());
					// Names starting with a dot are skipped, and the first path found for a name
					// wins over later duplicates.
					if (!formalizedName.StartsWith(".") && !m_nameToPathMap.ContainsKey(formalizedName)) {
						m_nameToPathMap.Add(formalizedName, entryName.Replace("\\","/").Trim());
					}
				}
			}
		}

	}
    private string GetKeyFromFileName(string modelFileName)
    {
        //trim the input file name
        string file_name = modelFileName;
        // Trailing underscores are removed first, then surrounding whitespace.
        file_name = file_name.TrimEnd('_');
        file_name = file_name.Trim();

        // For a name such as 3001tex.dat, 3001tex.conn is returned if a live directory or the
        // index has it; otherwise the name falls back to 3001.dat and goes on like any other.
        string scale12Tex = "tex.dat";
        if (file_name.EndsWith(scale12Tex, StringComparison.OrdinalIgnoreCase))
        {
            m_realtimeLoadingPaths[0] = PEModelLibrary.Instance.GetCurrentPath();
            string texturedFormattedPath = file_name.Replace(".dat", ".conn");
            foreach (var path in m_realtimeLoadingPaths)
            {
                if (System.IO.File.Exists(path + texturedFormattedPath))
                {
                    return texturedFormattedPath;
                }
            }

            if (m_nameToPathMap.ContainsKey(texturedFormattedPath))
            {
                return texturedFormattedPath;
            }
            file_name = file_name.Replace(scale12Tex, ".dat");
        }


        // Naming mapping
        PartInfo pi = PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw(file_name);
        // When a part mapping exists, the key follows the LDraw number of the mapped base item.
        if (pi != null)
        {
            file_name = PartIdInfoManager.Instance.GetMappingInfoFromStudioItemNo(pi.baseStudioItemNo).ldrawItemNo;
        }
        // A remaining .dat name becomes the key, e.g. 3001.dat gives 3001.conn; other names come
        // back unchanged and callers treat them as having no connectivity.
        if (file_name.EndsWith(".dat"))
        {
            file_name = file_name.Replace(".dat", ".conn");
        }
        return file_name;
    }
    public List<IConnectivity> GetConnectivityForModel(PEModel model)
    {
        List<IConnectivity> result = null;

        // Tries the model's own file first; a missing or empty list falls back to the part
        // returned by GetOrigPartForTexture.
        if (this.isConnectivityForModelLoaded(model.FileName))
        {
            result = getConnectivityForName(model.FileName);

        }
        if (result != null && result.Count > 0)
        {
            return result;
        }
        PEPart part = model.GetOrigPartForTexture();

        if (part != null && this.isConnectivityForModelLoaded(part.FileName))
        {
            List<IConnectivity> partConn = getConnectivityForName(part.FileName);
            if (partConn != null && partConn.Count > 0)
            {
                result = new List<IConnectivity>();
                foreach (IConnectivity sourceConn in partConn)
                {
                    IConnectivity conn = Connectivity.copy(sourceConn);
                    // Composes the part's transform onto each copied connector so the connectors
                    // sit where that part sits in the model.
                    conn.TransformMatrix = part.TransformMatrix * sourceConn.TransformMatrix;
                    result.Add(conn);
                }
            }
        }

        return result;
    }

	/// <summary>
	/// Get connectivities for a model 
	/// </summary>
	/// <returns>a List of connectivity objects that
	/// The original objects will not be returned
    /// if the parameter modelFileName is null,
    /// return null
	/// </returns>
	public List<IConnectivity> getConnectivityForName(String modelFileName) {

        if (modelFileName == null)return null;
        // Naming mapping
		string file_name = GetKeyFromFileName(modelFileName);
        // A key that is not a .conn name means no connectivity.
        if (!file_name.EndsWith(".conn", StringComparison.OrdinalIgnoreCase)) return null;

        m_realtimeLoadingPaths[0] = PEModelLibrary.Instance.GetCurrentPath();
        // Live directories win over the cache and are parsed from disk on every call, which yields
        // fresh objects without copying.
        foreach (var path in m_realtimeLoadingPaths)
        {
            if (System.IO.File.Exists(path + file_name))
            {
                return LoadConnListFromPath(path + file_name);
            }
        }
        lock (syncRoot)
        {

            List<IConnectivity> source;
            if (m_loadedConnectivityMap.TryGetValue(file_name, out source))
            {
                // A null entry records a name already looked up with no file found.
                if (source == null)
                {
                    return null;
                }
                // Callers get copies, so changing them leaves the cached connectors untouched.
                List<IConnectivity> copyOfSource = new List<IConnectivity>();
                foreach (IConnectivity sinfo in source)
                {
                    copyOfSource.Add(Connectivity.copy(sinfo));
                }
                return copyOfSource;
            }

			
		}
		// Names never loaded through isConnectivityForModelLoaded also end here with null.
		return null;
	}

    private List<IConnectivity> LoadConnListFromPath(string connPath)
    {
		// Tries the archive first and opens the path as a plain file only when the archive gives
		// no stream.
		System.IO.Stream stream = m_archiveManager.Stream (connPath, FileMode.Open); 
		if (stream == null)
		{
			stream = System.IO.File.Open(connPath, FileMode.Open, FileAccess.Read);
			if (stream == null) {
				return null;
			}
		}

        BinaryReader br = new BinaryReader(stream);
        ICollection<IPhysics> conns = Connectivity.parseConnectivities(br);
        br.Close();
        List<IConnectivity> result = new List<IConnectivity>();
        foreach (IPhysics conn in conns)
        {
            result.Add(conn as IConnectivity);
        }
        return result;

    }

    public bool isConnectivityForModelLoaded(string modelFileName)
    {
        // Every path of this method returns true; its work is the side effect of filling the cache
        // for indexed names.
        if (modelFileName == null)
            return true;


        // Naming mapping
        string file_name = GetKeyFromFileName(modelFileName);
        if (!file_name.EndsWith(".conn", StringComparison.OrdinalIgnoreCase)) return true;
        //file name is valid

        m_realtimeLoadingPaths[0] = PEModelLibrary.Instance.GetCurrentPath();
        foreach (var path in m_realtimeLoadingPaths)
        {
            if (System.IO.File.Exists(path + file_name))
            {
                return true;
            }
        }

        lock (syncRoot)
        {
            if (m_loadedConnectivityMap.ContainsKey(file_name))
            {
                return true;
            }
        }
        //if not find in loadedConnectivity and path search
        String path2 = null;
        // Loading runs outside the lock, which is taken only to store the result.
        if (m_nameToPathMap.TryGetValue(file_name, out path2))
        {
            List<IConnectivity> loaded = LoadConnListFromPath(path2);
            lock (syncRoot)
            {
                m_loadedConnectivityMap[file_name] = loaded;
            }
            return true;
        }

        lock (syncRoot)
        {
            // Later calls find this null entry and skip the index lookup.
            m_loadedConnectivityMap[file_name] = null;
        }
        return true;
    }

	/// <summary>
	/// flush the connecivity connection 
	/// </summary>
	public void clear(){
		lock (syncRoot)
		{
			// Only the cache is emptied, null markers included; the name index built at creation
			// stays.
			m_loadedConnectivityMap.Clear();
		}
	}
}
