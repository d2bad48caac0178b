/*
 * A process-wide singleton that finds collider files for part names, reads them on a background
 * loader thread and caches the parsed collider lists by collider file name.
 * isColliderForModelLoaded both checks and starts a load: the first call for a name queues a read
 * and returns false, the read callback parses the lines and moves the name from waitToLoadMap to
 * loadedColliderMap, and later calls return true. getColliderForPart only reads the cache, so it
 * returns null until that load has finished. syncRoot guards singleton creation and both maps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class ColliderLibrary
{
    private static ColliderLibrary _instance = null;
	private static object syncRoot = new System.Object();
	private StringLoader loaderThread;
    private StudioArchiveManager m_archiveManager;

	/// <summary>
	/// Names whose read is queued but whose callback has not yet run; only the keys are checked.
	/// </summary>
	private Dictionary<string, bool> waitToLoadMap;
	/// <summary>
	/// A null list is stored for names with no collider file or a failed read, so such names still
	/// count as loaded.
	/// </summary>
	private Dictionary<string, List<ICollider>> loadedColliderMap;

    private Thread colliderLoaderThread;

    private Dictionary<string, string> nameToPathMap;
    
    private ColliderLibrary()
    {
		m_archiveManager = StudioArchiveManager.Instance;
		loadedColliderMap = new Dictionary<string, List<ICollider>>();
		waitToLoadMap = new Dictionary<string, bool>();
		loaderThread = new StringLoader("Collider Library");
		// The loader runs on its own thread from construction onward; terminate stops it through
		// the loader object.
		colliderLoaderThread = new Thread(loaderThread.doWork);
		colliderLoaderThread.Start();
    }

	public static ColliderLibrary Instance
	{
		get
		{
			lock(syncRoot)
			{
				if(_instance == null)	_instance = new ColliderLibrary();
			}
			return _instance;
		}
	}

	public void terminate()
	{
		loaderThread.terminate();
	}

	public void clear()
	{
		lock(syncRoot)
		{
			loadedColliderMap.Clear();
		}
	}

	public Dictionary<string, List<ICollider>> LoadedColliderMap
	{
		get
		{
			lock(syncRoot)
			{
				return loadedColliderMap;
			}
		}
	}

	public List<ICollider> getColliderForPart(LDrawPart part)
	{
		if(part.Model == null)
			return null;

		if(part.Model.FileName == null)
			return null;
		// The part name maps to its first studio item, then to that item's base item and back to
		// an LDraw name, so variants of a part use the base part's collider file.
		PartInfo partInfo = PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw(part.PartName);
		string colliderFileName = part.PartName;
		//converting baseline of origin in collider information(which based on origin not based on attach point) to studio attach point
		if(partInfo != null)
		{
			colliderFileName = PartIdInfoManager.Instance.GetMappingInfoFromStudioItemNo( partInfo.baseStudioItemNo ).ldrawItemNo;
		}

		// Replace swaps every ".dat" in the name, not only the suffix; "3001.dat" becomes
		// "3001.col".
		if(colliderFileName.EndsWith(".dat")) colliderFileName = colliderFileName.Replace(".dat", ".col");
		lock(syncRoot)
		{
			List<ICollider> colList;
			// A null result means either not yet loaded or loaded with no colliders.
			if(loadedColliderMap.TryGetValue(colliderFileName, out colList))
			{
				return colList;
			}
		}
		return null;
	}
	public bool isColliderForModelLoaded(string modelFileName)
	{
		// A null name counts as loaded, so callers waiting on it do not stall.
		if(modelFileName == null)
			return true;

        string colliderFileName = modelFileName;

		//1. ldraw file name to studio item no mapping
		PartInfo partInfo = PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw(modelFileName);
		//2-1. studio item no(.dat) to collider file name
		if(partInfo != null)
		{
			colliderFileName = PartIdInfoManager.Instance.GetMappingInfoFromStudioItemNo( partInfo.baseStudioItemNo ).ldrawItemNo;
		}

        if (colliderFileName.EndsWith(".dat")) colliderFileName = colliderFileName.Replace(".dat", ".col");
		lock(syncRoot)
		{
			// if it is in midway of loading, return false
			if(loadedColliderMap.ContainsKey(colliderFileName)) return true;
			if(waitToLoadMap.ContainsKey(colliderFileName)) return false;
		}
        // The collider directory is listed once, on the first call that misses both maps. Each
        // file name maps to its path with forward slashes.
        if (nameToPathMap == null)
        {
            nameToPathMap = new Dictionary<string, string>();
            string path = StudioPathInfoManager.LDrawHomeDirectory + "collider";
            if (m_archiveManager.ExistsDirectory(path))
            {
                ICollection<string> files = m_archiveManager.GetFiles(path);
                string name;
                foreach (string file in files)
                {
                    name = LDrawPathLibrary.extractFileNameFromPath(file.Replace("\\", "/").Trim());
                    nameToPathMap.Add(name, file.Replace("\\", "/").Trim());
                }
            }
        }
        string targetPath;
        if (nameToPathMap.TryGetValue(colliderFileName, out targetPath))
        {
            lock (syncRoot)
            {
                // The name is registered before the read is queued, so a repeat call while the
                // read is pending returns false instead of queueing a second read.
                waitToLoadMap.Add(colliderFileName, true);
            }
            loaderThread.readAllLines(targetPath, delegate (string data)
            {
                // A null payload is cached as a null entry so that the name stops being reported
                // as pending.
                if (data == null)
                {
                    lock (syncRoot)
                    {
                        loadedColliderMap.Add(colliderFileName, null);
                        waitToLoadMap.Remove(colliderFileName);
                    }

                    return;
                }

                // Each line is parsed on its own. Lines that parse to nothing or to connectivity
                // are dropped, leaving only collider shapes.
                string[] lines = data.Split('\n');
                List<ICollider> colliderList = new List<ICollider>();
                for (int i = 0; i < lines.Length; i++)
                {
                    IPhysics col = Connectivity.parseCollider(lines[i]);
                    if (col != null && col.PhysicsType != PhysicalT.Connectivity)
                        colliderList.Add(col as ICollider);
                }
                
                lock (syncRoot)
                {
                    loadedColliderMap.Add(colliderFileName, colliderList);
                    waitToLoadMap.Remove(colliderFileName);
                }
            });
        }
        else
        {
            lock (syncRoot)
            {
                // With no matching file, the name is cached as null and reported as loaded at
                // once.
                loadedColliderMap.Add(colliderFileName, null);
                return true;
            }
        }
		// The read has only just been queued, so the collider is not available yet.
		return false;
    }
}
