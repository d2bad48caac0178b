/*
 * Opens native file and folder dialogs asynchronously through StandaloneFileBrowser and runs their
 * results on the main thread. Each request creates a FileModalData with a callback and records it
 * in s_RunningMap before the dialog starts. The dialog's completion handler stores the chosen path
 * and moves the entry into s_CompletedQueue, and the MEC coroutine _CheckQueue drains that queue
 * once per frame, invoking the callbacks until no requests are pending. Every callback resets
 * input axes and refocuses the app; open and model-save requests also remember the last used
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;

using UnityEngine;

using MEC;
using SFB;

public class FileBrowserHelper : MonoBehaviour
{
	public delegate void StringDelegator(string filePath);
	public delegate void VoidDelegator();
	public delegate void BoolDelegator(bool value);

	private static string s_LastOpenedFolderPath = "";
	private static string s_LastSavedFolderPath = "";


	#region Async NFD

	/// <summary>
	/// NFD calls are using global thread states, returning on the same
	/// thread is a must.
	/// Queues a pending file browsing modal for running on the next
	/// Update()
	/// </summary>
	private class FileModalData
	{
		public StringDelegator Callback;
		public string Path;
	}
	/// <summary>
	/// Filled by dialog completion handlers, drained by _CheckQueue.
	/// </summary>
	private static readonly ConcurrentQueue<FileModalData> s_CompletedQueue = new ConcurrentQueue<FileModalData>();
	/// <summary>
	/// Only the keys are used; the map counts requests whose dialog has not completed yet.
	/// </summary>
	private static readonly ConcurrentDictionary<FileModalData, int> s_RunningMap = new ConcurrentDictionary<FileModalData, int>();
	private static CoroutineHandle s_RunningHandle;

	/// <summary>
	/// Check file browser modal completion status and invoke its callback
	/// on the main thread.
	/// </summary>
	private static IEnumerator<float> _CheckQueue()
	{
		// Keeps running while any dialog is open or any result is waiting, so it outlives the
		// frame in which it was started.
		while (s_RunningMap.Count > 0 || s_CompletedQueue.Count > 0)
		{
			while (s_CompletedQueue.Count > 0)
			{
				if (s_CompletedQueue.TryDequeue(out FileModalData data))
				{
					data.Callback.Invoke(data.Path);
				}
				else
				{
					break;
				}
			}
			yield return Timing.WaitForOneFrame;
		}
		// Reset so the next QueueFileModalForRunning starts a fresh coroutine.
		s_RunningHandle = default;
	}

	private static void QueueFileModalForRunning(FileModalData data)
	{
		// Registered before the dialog opens, so the coroutine cannot find both collections empty
		// and stop before the result arrives.
		s_RunningMap.TryAdd(data, 0);
		if (!s_RunningHandle.IsValid)
			s_RunningHandle = Timing.RunCoroutine(_CheckQueue());
	}

	private static void MarkFileModalAsComplete(FileModalData data, string path)
	{
		data.Path = path;
		// Enqueued before the entry leaves the map, so at every moment one of the two collections
		// holds the request and the coroutine keeps running.
		s_CompletedQueue.Enqueue(data);
		s_RunningMap.TryRemove(data, out int temp);
	}

	private static void MarkFileModalAsComplete(FileModalData data, string[] paths)
	{
		// Only the first path is used; with no valid path, Path stays null and the callback treats
		// the request as cancelled.
		if (HasValidPath(paths))
		{
			data.Path = paths[0];
		}
		s_CompletedQueue.Enqueue(data);
		s_RunningMap.TryRemove(data, out int temp);
	}

	private static bool HasValidPath(string[] paths)
	{
		return paths != null && paths.Length > 0 && !string.IsNullOrEmpty(paths[0]);
	}

	private static void ExtractDirectoryAndFileNameOfLoadedFile(out string directoryPath, out string filename)
	{
		// Both outputs stay null when no file is loaded, which opens the dialog without a default
		// folder or name.
		filename = directoryPath = null;
		if (string.IsNullOrEmpty(BLPartEditor.Instance.LoadedPEFile.Path))
			return;

		filename = Path.GetFileNameWithoutExtension(BLPartEditor.Instance.LoadedPEFile.Path);
		directoryPath = Path.GetDirectoryName(BLPartEditor.Instance.LoadedPEFile.Path);
	}
	#endregion

	private static void _OpenModelAsync(string[] formats, VoidDelegator callback, VoidDelegator cancelCallback)
	{
		ExtensionFilter[] extensionFilters = new[]
		{
			new ExtensionFilter("Model Files", formats),
			new ExtensionFilter("All Files", "*"),
		};
		// A remembered folder that has since been deleted is dropped, so the dialog uses its
		// default location.
		if (!Directory.Exists(s_LastOpenedFolderPath))
			s_LastOpenedFolderPath = string.Empty;

		FileModalData data = new FileModalData()
		{
			Callback = (string path) =>
			{
				UnityEngine.Input.ResetInputAxes();
				GameWorld.OnApplicationFocus_static(true);
				// Null means the dialog was cancelled.
				if (path != null)
				{
					s_LastOpenedFolderPath = Path.GetDirectoryName(path);
					BLPartEditor.Instance.openModelByPath(path);
					callback?.Invoke();
				}
				else
				{
					cancelCallback?.Invoke();
				}
			}
		};

		QueueFileModalForRunning(data);
		StandaloneFileBrowser.OpenFilePanelAsync("", s_LastOpenedFolderPath, extensionFilters, false, (paths) =>
		{
			MarkFileModalAsComplete(data, paths);
		});
	}

	private static void _OpenFileAsync(StringDelegator callback, VoidDelegator cancelCallback, ExtensionFilter[] extensionFilters)
	{
		if (!Directory.Exists(s_LastOpenedFolderPath))
			s_LastOpenedFolderPath = string.Empty;

		FileModalData data = new FileModalData()
		{
			Callback = (path) =>
			{
				UnityEngine.Input.ResetInputAxes();
				GameWorld.OnApplicationFocus_static(true);
				if (!string.IsNullOrEmpty(path))
				{
					s_LastOpenedFolderPath = Path.GetDirectoryName(path);
					callback?.Invoke(path);
				}
				else
				{
					cancelCallback?.Invoke();
				}
			}
		};
		QueueFileModalForRunning(data);
		StandaloneFileBrowser.OpenFilePanelAsync("", s_LastOpenedFolderPath, extensionFilters, false, (paths) =>
		{
			MarkFileModalAsComplete(data, paths);
		});
	}


	private static void _SaveModelAsync(StringDelegator callback = null, VoidDelegator cancelCallback = null)
	{
		string defaultName = null;
		if (!string.IsNullOrEmpty(BLPartEditor.Instance.LoadedPEFile.Path))
		{
			defaultName = Path.GetFileNameWithoutExtension(BLPartEditor.Instance.LoadedPEFile.Path);
			// A .part source gets a suffix so the default does not overwrite it: "car.part"
			// suggests "car_Copy", "car.ldr" suggests "car".
			if (BLPartEditor.Instance.LoadedPEFile.Path.EndsWith(".part"))
				defaultName += "_Copy";
		}

		if (!Directory.Exists(s_LastSavedFolderPath))
			s_LastSavedFolderPath = string.Empty;

		FileModalData data = new FileModalData()
		{
			Callback = (path) =>
			{
				UnityEngine.Input.ResetInputAxes();
				GameWorld.OnApplicationFocus_static(true);
				// cancelCallback also runs when no callback was given, even if a path was chosen.
				if (callback != null && !string.IsNullOrEmpty(path))
				{
					s_LastSavedFolderPath = Path.GetDirectoryName(path);
					callback.Invoke(path);
				}
				else
				{
					cancelCallback?.Invoke();
				}
			}
		};
		QueueFileModalForRunning(data);
		StandaloneFileBrowser.SaveFilePanelAsync("", s_LastSavedFolderPath, defaultName, "part" , (path) =>
		{
			MarkFileModalAsComplete(data, path);
		});
	}

	private static void _SaveFileAsync(StringDelegator callback, VoidDelegator cancelCallback, string startingDirectory, string defaultName, ExtensionFilter[] extensionFilters)
	{
		// Unlike the other helpers, it does not check or remember the folder; the caller provides
		// the starting directory.
		FileModalData data = new FileModalData()
		{
			Callback = (path) =>
			{
				UnityEngine.Input.ResetInputAxes();
				GameWorld.OnApplicationFocus_static(true);
				if (!string.IsNullOrEmpty(path))
				{
					callback?.Invoke(path);
				}
				else
				{
					cancelCallback?.Invoke();
				}
			}
		};
		QueueFileModalForRunning(data);
		StandaloneFileBrowser.SaveFilePanelAsync("", startingDirectory, defaultName, extensionFilters, (path) =>
		{
			MarkFileModalAsComplete(data, path);
		});
	}


	public static void OpenModelAsync(VoidDelegator callback = null, VoidDelegator cancelCallback = null)
	{
		_OpenModelAsync(new[] { "ldr", "mpd", "lxf", "lxfml", "dat", "conn", "part" }, callback, cancelCallback);
	}

	public static void SaveModelAsync(VoidDelegator callback, VoidDelegator cancelCallback = null)
	{
		_SaveModelAsync((filePath) =>
		{
			BLPartEditor.Instance.SaveModelToLocalFileSystem(filePath);
			callback?.Invoke();
		}, cancelCallback);
	}

	public static void SaveModelAsync(StringDelegator callback, VoidDelegator cancelCallback = null)
	{
		_SaveModelAsync(callback, cancelCallback);
	}

	public static void ImportModelAsync(StringDelegator callback, VoidDelegator cancelCallback)
	{
		ExtensionFilter[] extensionFilters = new[]
		{
			new ExtensionFilter("Model Files", "ldr", "mpd", "lxf", "lxfml", "dat", "obj", "png", "part"),
			new ExtensionFilter("All Files", "*"),
		};
		_OpenFileAsync(callback, cancelCallback, extensionFilters);
	}

	public static void InsertImageAsync(StringDelegator callback, VoidDelegator cancelCallback)
	{
		ExtensionFilter[] extensionFilters = new[]
		{
			new ExtensionFilter("Image Files", "png"),
		};
		_OpenFileAsync(callback, cancelCallback, extensionFilters);
	}

	public static void ExportAsLDrawAsync(StringDelegator callback, VoidDelegator cancelCallback)
	{
		ExtractDirectoryAndFileNameOfLoadedFile(out string path, out string filename);

		ExtensionFilter[] extensionFilters = new[]
		{
			new ExtensionFilter("Model Files", "dat"),
			new ExtensionFilter("All Files", "*"),
		};
		// Starts in the last save folder, while the OBJ and conn exports start in the loaded
		// file's folder.
		_SaveFileAsync(callback, cancelCallback, s_LastSavedFolderPath, filename, extensionFilters);
	}

	public static void ExportAsObjAsync(StringDelegator callback, VoidDelegator cancelCallback)
	{
		ExtractDirectoryAndFileNameOfLoadedFile(out string path, out string filename);
		
		ExtensionFilter[] extensionFilters = new[]
		{
			new ExtensionFilter("Model Files", "obj"),
			new ExtensionFilter("All Files", "*"),
		};
		_SaveFileAsync(callback, cancelCallback, path, filename, extensionFilters);
	}

	public static void ExportAsConnAsync(StringDelegator callback, VoidDelegator cancelCallback)
	{
		ExtractDirectoryAndFileNameOfLoadedFile(out string path, out string filename);

		ExtensionFilter[] extensionFilters = new[]
		{
			new ExtensionFilter("Model Files", "conn"),
			new ExtensionFilter("All Files", "*"),
		};
		_SaveFileAsync(callback, cancelCallback, path, filename, extensionFilters);
	}

	public static void GetStudioAppFolderAsync(StringDelegator callback)
	{
		string defaultPath = StudioPathInfoManager.AppFolderPath;

		FileModalData data = new FileModalData()
		{
			Callback = (folderPath) =>
			{
				UnityEngine.Input.ResetInputAxes();
				GameWorld.OnApplicationFocus_static(true);
				// There is no cancel branch; a cancelled dialog passes a null folderPath to the
				// callback.
				callback?.Invoke(folderPath);
			}
		};
		QueueFileModalForRunning(data);
		StandaloneFileBrowser.OpenFolderPanelAsync("Studio App Folder", defaultPath, false, (paths) =>
		{
			MarkFileModalAsComplete(data, paths);
		});
	}
}
