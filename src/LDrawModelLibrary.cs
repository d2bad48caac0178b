/*
 * Keeps a process-wide cache of parsed LDraw models keyed by lower-cased file name, with custom
 * submodels added by callers held apart from library models loaded in the background.
 * isModelLoaded is the polling entry point: on a miss it resolves a path through LDrawPathLibrary,
 * marks the key pending and hands the read to a StringLoader running on its own thread. The
 * loader's callback parses the text and publishes a model, or a placeholder null model, before
 * clearing the pending mark. A false result means the load is still in flight. isModelOptimized
 * polls the same way and queues library models on the optimizer thread.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.IO;

public class LDrawModelLibrary
{
	private StringLoader loaderThread;
	/// <summary>
	/// Keys here are loads already handed to the loader. Only key presence matters, and every
	/// access is under syncRoot because the loader callback removes entries.
	/// </summary>
	private Dictionary<String, bool> waitToLoadedLDrawModelsDic;
	private ConcurrentDictionary<String, LDrawModel> loadedLDrawModelsDic;
	private ConcurrentDictionary<String, LDrawModel> m_loadedCustomModelsDic;

	private static LDrawModelLibrary _instance = null;
	/// <summary>
	/// Guards both singleton creation and every access to waitToLoadedLDrawModelsDic.
	/// </summary>
	private static object syncRoot = new object();

	private Thread modelLoaderThread;
	private Thread modelOptimizerThread;
	private LDrawModelOptimizer modelOptimizer;

	public static LDrawModelLibrary Instance
	{
		get
		{
			lock (syncRoot)
			{

				if (_instance == null)
				{
					_instance = new LDrawModelLibrary();
				}
			}
			return _instance;
		}
	}

	public ConcurrentDictionary<String, LDrawModel> LoadedCustomModels
	{
		get
		{
			return m_loadedCustomModelsDic;
		}
	}
	/// <summary>
	/// Runs once, on the first Instance read, and starts both worker threads immediately.
	/// </summary>
	private LDrawModelLibrary()
	{
		loadedLDrawModelsDic = new ConcurrentDictionary<string, LDrawModel>();
		m_loadedCustomModelsDic = new ConcurrentDictionary<string, LDrawModel>();
		waitToLoadedLDrawModelsDic = new Dictionary<string, bool>();
		loaderThread = new StringLoader("Model Library");
		modelLoaderThread = new Thread(loaderThread.doWork);
		modelLoaderThread.Start();

		modelOptimizer = new LDrawModelOptimizer();
		modelOptimizerThread = new Thread(modelOptimizer.doWork); ;
		modelOptimizerThread.Start();
	}

	public void terminate()
	{
		loaderThread.terminate();
		modelLoaderThread.Abort();

		modelOptimizer.terminate();
		modelOptimizerThread.Abort();
	}

	/// <summary>
	/// Only reads the caches and never starts a load, so it returns null until isModelLoaded has
	/// finished for this name. A custom submodel shadows a library model with the same lower-cased
	/// name.
	/// </summary>
	public LDrawModel getModelForFileName(string modelFileName)
	{
		if (modelFileName == null)
		{
			return null;
		}

		string key = modelFileName.ToLower();
		LDrawModel til;
		if (m_loadedCustomModelsDic.TryGetValue(key, out til))
		{
			return til;
		}
		if (loadedLDrawModelsDic.TryGetValue(key, out til))
		{
			return til;
		}
		return null;
	}

	public void clearModelLibrary()
	{
		loadedLDrawModelsDic.Clear();
	}

	public void ClearCustomModelLibrary()
	{
		m_loadedCustomModelsDic.Clear();
	}

	public void AddCustomModel(LDrawModel subModel)
	{
		// Flagging it as a submodel sends isModelOptimized down its recursive branch. TryAdd keeps
		// the first model for a duplicate name.
		subModel.IsSubModel = true;

		m_loadedCustomModelsDic.TryAdd(subModel.FileName.ToLower(), subModel);
	}

	/// <summary>
	/// A false result can mean not loaded, not fully loaded, or optimization just queued. Polling
	/// again advances each stage.
	/// </summary>
	public bool isModelOptimized(string modelFileName)
	{
		if (!isModelLoaded(modelFileName))
		{
			return false;
		}

		LDrawModel model = getModelForFileName(modelFileName);
		bool ret = true;
		if (model.IsSubModel)
		{

			if (!model.IsFullyLoaded)
			{
				return false;
			}

			foreach (LDrawPart subPart in model.SubLDrawPartsList)
			{

				// The loop sets ret instead of returning early, so every sub-part is checked, and
				// therefore queued for loading or optimizing, on each call.
				if (!isModelOptimized(subPart.PartName))
				{
					ret = false;
				}
			}

			return ret;

		}
		else
		{
			if (model.IsOptimized)
			{
				return true;
			}
			else
			{
				// Queues the model and reports false. A later call sees IsOptimized once the
				// optimizer has finished.
				modelOptimizer.optimizeModel(model);
				return false;
			}
		}

	}

	/// <summary>
	/// Reads and parses synchronously, bypassing both caches, and stores nothing. An unknown or
	/// unparsable name yields a null model with one empty step instead of null.
	/// </summary>
	public LDrawModel getModelForFileNameReload(string modelFileName)
	{
		string path = LDrawPathLibrary.Instance.getPartPath(modelFileName);
		LDrawModel ldrawModel = new LDrawModel();

		string[] lines;
		if (path != null)
		{
			lines = File.ReadAllLines(path);

			if (lines != null && ldrawModel.initWithLines(lines))
			{
				ldrawModel.FileName = modelFileName;
				return ldrawModel;
			}
		}

		ldrawModel.isNullModel = true;
		ldrawModel.IsParsed = true;
		ldrawModel.IsSubModel = false;
		ldrawModel.Description = ldrawModel.ModelName = ldrawModel.FileName = ldrawModel.ldrawModelName = modelFileName;
		ldrawModel.ModelNameWOExt = AliasedPartsMap.excludeExt(modelFileName);
		ldrawModel.addStep(new LDrawStep());
		return ldrawModel;
	}

	public bool isModelLoaded(string modelFileName)
	{
		if (modelFileName == null)
		{
			return false;
		}

		string key = modelFileName.ToLower();
		bool isInLoadedLDrawModels = false;
		if (m_loadedCustomModelsDic.ContainsKey(key))
		{
			isInLoadedLDrawModels = true;
		}
		else if (loadedLDrawModelsDic.ContainsKey(key))
		{
			isInLoadedLDrawModels = true;
		}
		else
		{
			// Cheap early exit before the path lookup. The check is repeated under the lock below,
			// because another thread may add the key in between.
			lock (syncRoot)
			{
				if (waitToLoadedLDrawModelsDic.ContainsKey(key))
				{
					return false;
				}
			}

			string path = LDrawPathLibrary.Instance.getPartPath(key);
			bool isNullModel = false;
			// A name with no known path is loaded from null.dat instead and flagged, so the
			// PartInfo lookup is skipped for it.
			if (String.IsNullOrEmpty(path))
			{
				isNullModel = true;
				path = LDrawPathLibrary.Instance.getPartPath("null.dat");
				Debug.Log(key + "=>" + path);
			}

			if (path != null)
			{

				// The check and the Add share one lock, so only one caller queues a read for a
				// given key.
				lock (syncRoot)
				{

					if (waitToLoadedLDrawModelsDic.ContainsKey(key))
					{
						return false;
					}
					else
					{
						waitToLoadedLDrawModelsDic.Add(key, true);
					}
				}
				loaderThread.readAllLines(path,
					(data) =>
					{
						LDrawModel ldrawModel = new LDrawModel();

						if (data == null)
						{
							ldrawModel.isNullModel = true;
							ldrawModel.IsParsed = true;
							ldrawModel.IsSubModel = false;
							ldrawModel.Description = ldrawModel.ModelName = ldrawModel.FileName = ldrawModel.ldrawModelName = key;
							ldrawModel.ModelNameWOExt = AliasedPartsMap.excludeExt(key);
							ldrawModel.addStep(new LDrawStep());
							// The model is published before the pending mark is removed. Otherwise
							// a caller could find the key in neither place and queue a second
							// read.
							loadedLDrawModelsDic.TryAdd(key, ldrawModel);

							lock (syncRoot)
							{
								waitToLoadedLDrawModelsDic.Remove(key);
							}

						}
						else
						{
							string[] lines = data.Split('\n');

							if (ldrawModel.initWithLines(lines, new Range(0, lines.Length)))
							{
								// FileName keeps the caller's casing, while the dictionary key is
								// lower-cased.
								ldrawModel.FileName = modelFileName;
								ldrawModel.isNullModel = isNullModel;

								if (!isNullModel)
								{
									PartInfo pi = PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw(ldrawModel.FileName);

									ldrawModel.PartInfo = pi;
								}

								loadedLDrawModelsDic.TryAdd(key, ldrawModel);

								lock (syncRoot)
								{
									waitToLoadedLDrawModelsDic.Remove(key);
								}

							}
							else
							{
								ldrawModel.isNullModel = true;
								ldrawModel.IsParsed = true;
								ldrawModel.IsSubModel = false;
								ldrawModel.Description = ldrawModel.ModelName = ldrawModel.FileName = ldrawModel.ldrawModelName = key;
								ldrawModel.ModelNameWOExt = AliasedPartsMap.excludeExt(key);
								ldrawModel.addStep(new LDrawStep());
								loadedLDrawModelsDic.TryAdd(key, ldrawModel);

								lock (syncRoot)
								{
									waitToLoadedLDrawModelsDic.Remove(key);
								}
							}

						}
					}
				);
				return false;
			}
		}

		// Reached only when even null.dat has no path. A placeholder is stored synchronously, so
		// the result is true at once.
		if (!isInLoadedLDrawModels)
		{
			LDrawModel ldrawModel = new LDrawModel();
			ldrawModel.isNullModel = true;
			ldrawModel.IsParsed = true;
			ldrawModel.IsSubModel = false;
			ldrawModel.Description = ldrawModel.ModelName = ldrawModel.FileName = ldrawModel.ldrawModelName = key;
			ldrawModel.ModelNameWOExt = AliasedPartsMap.excludeExt(key);
			ldrawModel.addStep(new LDrawStep());
			loadedLDrawModelsDic.TryAdd(key, ldrawModel);
			return true;
		}
		else
		{
			// A model can sit in a dictionary before it is fully loaded.
			return getModelForFileName(modelFileName).IsFullyLoaded;
		}
	}

}
