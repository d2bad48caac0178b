/*
 * Drives the 3D scene of a part editor: it turns the parts of the loaded model into Drawable
 * objects under its own transform, tracks the opening of a model with a small state machine, and
 * runs startup, update checks and a guarded quit. Startup runs Awake, then Start (which finds the
 * app folder and calls InitializeApp), then Update, which waits one more frame through
 * m_startPartEditorCount before calling StartPartEditor. Parts enter the scene through
 * m_waitingPartToAddList, which editor events fill and Update drains in batches of up to 100 per
 * frame. Opening a file moves m_openModelState through Wait_ReadFile, Wait_ModelLoaded,
 * Wait_AnswerOfCheckConnDialog and Wait_LoadDrawableOfParts, then back to Normal once the queue is
 * empty. Quitting is cancelled unless isAllowQuit is set, so exits go through a save prompt first.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;
using System.Globalization;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices;

using System.Net.Sockets;

using Ionic.Zip;

// ReSharper disable once CheckNamespace

public class GameWorld : MonoBehaviour
{
	public delegate void VoidDelegate();
	/// <summary>
	/// Signature shared by the two part events. onAddedPart fires only while no model is being
	/// opened, and onRemovedPart fires only for parts that had a drawable.
	/// </summary>
	public delegate void PartDelegate(PEPart part);
	public event PartDelegate onAddedPart;
	public event PartDelegate onRemovedPart;

	public GameObject partPrefab;

	/// <summary>
	/// Assigned in Awake. Dialog callbacks use it to reach the live instance, for example to clear
	/// IsOnExitRoutine.
	/// </summary>
	public static GameWorld Current;

	/// <summary>
	/// Windows API imports. CheckUpdate uses them to bring the window forward on every platform
	/// except macOS.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
	static extern IntPtr GetActiveWindow();

	[DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
	static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

	/// <summary>
	/// Phases of opening a model. Update advances the phases, and any value other than Normal makes
	/// IsOnOpenOrLoadingModel true.
	/// </summary>
	enum OpenModelStateT
	{
		Normal = 0,
		Wait_ReadFile = 1,
		Wait_ModelLoaded = 2,
		Wait_AnswerOfCheckConnDialog = 3,
		Wait_LoadDrawableOfParts = 4,
	}

	OpenModelStateT m_openModelState;
	/// <summary>
	/// A size.x of 0 marks the bounds as empty, so the next top-level part replaces them instead of
	/// being merged into them.
	/// </summary>
	Bounds m_modelBounds;
	/// <summary>
	/// Dirty flag set by tool and selection events. Update consumes it at most once per frame, so
	/// several events in one frame cause a single refresh.
	/// </summary>
	bool m_isSelectionChanged;
	bool m_isAppInitialized;
	/// <summary>
	/// Filled by name lookup in Start, and the starting intensity of each light is recorded next to
	/// it.
	/// </summary>
	Light[] m_lights;
	float[] m_origianlIntensity;
	/// <summary>
	/// Per-frame batch buffer that ConsumeWaitingPartToAddList clears and refills each time it
	/// runs.
	/// </summary>
	List<PEPart> tempList = new List<PEPart>();
	public float m_brightness = 1f;

	public bool IsNormal
	{
		get 
		{
			return m_openModelState == OpenModelStateT.Normal;
		}
	}


	/// <summary>
	/// Every assignment of m_partToDrawableDic in this class points it at this dictionary, so the
	/// two fields are one map. Clearing either one clears both.
	/// </summary>
	Dictionary<PEPart,Drawable> m_partToDrawableDicForFile;

	/// <summary>
	/// Holds only top-level parts (those parented directly to this transform), mapped to their
	/// drawables. Nested drawables are reached through their parents.
	/// </summary>
	Dictionary<PEPart,Drawable> m_partToDrawableDic;

	/// <summary>
	/// Instance constructor, run by the engine when the component is created. The zero size marks
	/// the model bounds as empty.
	/// </summary>
	GameWorld()
	{
		m_partToDrawableDicForFile = new Dictionary<PEPart, Drawable>();
		m_partToDrawableDic = m_partToDrawableDicForFile;
		m_modelBounds.size = Vector3.zero;
	}

	/// <summary>
	/// Name of the entry in the patcher zip that lists files to delete before the other entries are
	/// extracted.
	/// </summary>
	const string DeletionFileName = "delete.txt";
	/// <summary>
	/// Only read when the message about a too-old app version is formatted in Start.
	/// </summary>
	Version_Date RequiredStudioVersion = new Version_Date ("2.1.5_22");

	/// <summary>
	/// Countdown to StartPartEditor. -1 means idle, and Awake sets it to 1. On the first
	/// initialized frame Update lowers it to 0. On the next frame it calls StartPartEditor and
	/// lowers it to -1, so the call happens once.
	/// </summary>
	int m_startPartEditorCount = -1;

	/// <summary>
	/// Queues parts with no checks. They become drawables over later frames in
	/// ConsumeWaitingPartToAddList.
	/// </summary>
	public void OnAddParts(IEnumerable<PEPart> partList)
	{
		m_waitingPartToAddList.AddRange(partList);
	}

	/// <summary>
	/// A part whose parent exists but has no drawable yet is dropped instead of queued.
	/// </summary>
	public void OnAddPart(PEPart part)
	{
		if (part.ParentPart != null && part.ParentPart.Drawable == null)
		{
			return;
		}
		m_waitingPartToAddList.Add(part);
	}

	/// <summary>
	/// Returns false and re-appends the part to the queue when the model library has not loaded it
	/// yet, so it is retried in a later frame. Returns true once a drawable exists.
	/// </summary>
	public bool AddPartRecursively(PEPart part)
	{
        if (PEModelLibrary.Instance.IsPartLoaded(part) == false)
        {
            this.m_waitingPartToAddList.Add(part);
            return false;
		}
        part.Instantiate();

		// A drawable goes under its parent's drawable when that exists. Otherwise it goes under
		// this transform, and only then does it enter the dictionary below.
		Transform parentTr = this.transform;
		if ( part.ParentPart != null && part.ParentPart.Drawable != null )
		{
			parentTr = part.ParentPart.Drawable.transform;
		}

		Drawable drawable = Drawable.CreateDrawable(parentTr, part, -1, true, false, false);

		bool showConnectivity = false;
		if (ToolManager.Instance.ShowConnectivity)
		{
			showConnectivity = true;
		}

		// New drawables copy the current connectivity and selection filter, so they match
		// drawables that OnSelectionModeChanged refreshed earlier.
		drawable.UpdateEnableState(showConnectivity, GetModelTypeForDrawableState());

		if (this.transform == parentTr)
		{
			m_partToDrawableDic.Add(part, drawable);
		}

		if (onAddedPart != null)
		{
            // While a model is opening the event is held back. Listeners only hear about parts
            // added during normal editing.
            if (this.m_openModelState == OpenModelStateT.Normal)
            {
                onAddedPart(part);
            }
        }

		// Only top-level parts grow the model bounds. For example, a part centred at the origin
		// with min (-1,-1,-1) and max (1,1,1) gives bounds of size 2, and later parts are
		// encapsulated into them.
		if (part.ParentPart == null)
		{
			var bounds = new Bounds(part.Center, part.MaxPoint - part.MinPoint);

			if (m_modelBounds.size.x == 0)
			{
				m_modelBounds = bounds;
			}
			else
			{
				m_modelBounds.Encapsulate(bounds);
			}
		}

		// A part that is selected while a drag is in progress gets a drawable that ignores
		// raycasts.
		if (SelectionManager.Instance.IsOnDraggingPart && part.IsSelected)
		{
			drawable.SetIgnoreRayCast(true, true);
		}

		return true;
	}


	/// <summary>
	/// Called once from InitializeApp. Calling it again would subscribe every handler a second
	/// time.
	/// </summary>
	void initEventHandler()
	{
		Preferences.Instance.Appearance.onBackGroundColorChanged += OnViewportBackgroundColorChanged;

		BLPartEditor.Instance.onAddPart += OnAddPart;
		BLPartEditor.Instance.onRemovePart += OnRemovePart;

		BLPartEditor.Instance.onOpenFile += OnActiveModelModified;

		BLPartEditor.Instance.onActiveModelChanged += OnActiveModelModified;

		// Runs before a file is read: it empties the drawable map, enters Wait_ReadFile, resets
		// the tool to Shape/Select and opens a progress box. Later progress callbacks write into
		// that box.
		BLPartEditor.Instance.onPrepareOpenFile += delegate
			{
				m_partToDrawableDicForFile.Clear();
				m_partToDrawableDic = m_partToDrawableDicForFile;

				m_openModelState = OpenModelStateT.Wait_ReadFile;
				if (MainBar_ModeTab.Current != null)
				{
					MainBar_ModeTab.Current.ResetTab();
				}
				ToolManager.Instance.Mode = ToolModeT.Shape;
				ToolManager.Instance.SubMode = ToolSubModeT.Select;

				ProgressBox.Instance(true, true);
				ProgressBox.current.Text = "Parsing a file...";
			};

		BLPartEditor.Instance.onProgressChanged += OnSutdioProgressChanged;

		ToolManager.Instance.onSubModeChanged += () => { m_isSelectionChanged = true; };
		ToolManager.Instance.onModeChanged += () => { m_isSelectionChanged = true; };
		// Only a change into the Element sub-mode counts as a selection change, because that is
		// when the selection filter in GetModelTypeForDrawableState applies.
		ToolManager.Instance.onDetailChanged += delegate(ToolModeT mode, ToolSubModeT subMode)
		{
			if (subMode == ToolSubModeT.Element)
			{
				m_isSelectionChanged = true;
			}
		};

		EventDelegate.Add(SelectionManager.Instance.onChanged, delegate { m_isSelectionChanged = true; });
	}

	/// <summary>
	/// Progress reports are ignored when no progress box is open.
	/// </summary>
	void OnSutdioProgressChanged(string text, long currentCount, long totalCount)
	{
		if (ProgressBox.current != null)
		{
			ProgressBox.current.CurrentCount = currentCount;
			ProgressBox.current.TotalCount = totalCount;
			ProgressBox.current.Text = text;
		}
	}

	/// <summary>
	/// Handles both opening a file and switching the active model. It clears the queue, the map and
	/// the bounds, then enters Wait_ModelLoaded so Update polls the library until the model is
	/// ready.
	/// </summary>
	void OnActiveModelModified()
	{
		m_openModelState = OpenModelStateT.Wait_ModelLoaded;
		m_partToDrawableDicForFile.Clear();
		m_partToDrawableDic = m_partToDrawableDicForFile;

		m_waitingPartToAddList.Clear();
		m_modelBounds.size = Vector3.zero;
	}

	/// <summary>
	/// Sets fixed half-transparent grey edge colours and pushes them into the shared edge
	/// materials, with a lighter grey for black parts.
	/// </summary>
	void OnOutlineEdgeChanged()
	{
		ColorLibrary.Instance.DefaultEdgeColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
		ColorLibrary.Instance.DefaultEdgeColorForBlack = new Color(0.3f, 0.3f, 0.3f, 0.5f);

		ColorLibrary.Instance.DefaultTransparentEdgeColor = new Color(0, 0, 0, 0.05f);

		MaterialForDrawable.Edge.SetColor("_TintColor", ColorLibrary.Instance.DefaultEdgeColor);
		MaterialForDrawable.EdgeForBlack.SetColor("_TintColor", ColorLibrary.Instance.DefaultEdgeColorForBlack);
	}

	void OnViewportBackgroundColorChanged()
	{
		foreach (Viewport viewport in ViewportsManager.Instance.ViewportList)
		{
			viewport.reConfigureBackgroundColor();
		}
	}

	/// <summary>
	/// Called again through the async folder picker after each wrong choice, so the loop ends only
	/// with a valid folder or with Exit. InitializeApp runs only after a valid path has been
	/// stored.
	/// </summary>
	void CheckStudioAppPath(string path)
	{
		if (string.IsNullOrEmpty(path) || StudioPathInfoManager.IsStudioAppPath (path) == false)
		{
			var window = UpdateCancelWindow.Instantiate ("Studio app folder is invalid. Would you like to try another folder?", "Invalid Stuio app folder");
			window.CancelText = "Exit";
			window.UpdateNowText = "Okay";
			window.onCancel = delegate
			{
				isAllowQuit = true;
				Application.Quit();
			};
			window.onSubmit = delegate
			{
				FileBrowserHelper.GetStudioAppFolderAsync (CheckStudioAppPath);
			};
			return;
		}

		StudioPathInfoManager.StudioAppPath = path;

		InitializeApp ();
	}

	bool CheckStudioVersion()
	{
		VersionInfoForClient versionInfo = new VersionInfoForClient ();
		Debug.Log ("StudioAppPath: " + StudioPathInfoManager.StudioAppPath);
		// The file name is appended directly to StudioAppPath, so that path must already end with
		// a separator.
		versionInfo.parseString (File.ReadAllText (StudioPathInfoManager.StudioAppPath + "version.txt"));
		Debug.Log ("studioVersion: " + versionInfo.version.ToStringForDisplay ());
		return true;
	}

	// Use this for initialization

	void Start()
	{
		// Three outcomes: the path is found and passes the version check, so the app initializes;
		// the version is rejected, so an error box quits on submit; or no path is found, so the
		// user is asked to pick a folder through CheckStudioAppPath.
		if (StudioPathInfoManager.InitStudioAppPath ()) {
			bool studioVersionOK = CheckStudioVersion ();
			if (studioVersionOK == false) {
				OkayWindow.Instantiate(string.Format("Part Designer requires Studio {0} to run.\r\nPlease update now to continue using the application.", RequiredStudioVersion.ToStringForDisplay ()), "Error", false).onSubmit += delegate()
				{
					isAllowQuit = true;
					UnityEngine.Application.Quit();
				};

			}
			else {

				InitializeApp ();
			}
		} else {
			OkayWindow.Instantiate("Please specify Studio app folder.", "Cannot find Studio app folder", false).onSubmit += delegate()
				{
					FileBrowserHelper.GetStudioAppFolderAsync (CheckStudioAppPath);
				};
			
		}

        // These lookups run in every branch above, even while a dialog is still open. A missing
        // light object fails at the GetComponent call.
        m_lights = new Light[5];
		m_lights [0] = GameObject.Find ("Point light_Top_1").GetComponent<Light>();
		m_lights [1] = GameObject.Find ("Point light_Top_2").GetComponent<Light>();
		m_lights [2] = GameObject.Find ("Point light_Top_3").GetComponent<Light>();
		m_lights [3] = GameObject.Find ("Point light_Top_4").GetComponent<Light>();
		m_lights [4] = GameObject.Find ("Point light_Bottom_2").GetComponent<Light>();
		m_origianlIntensity = new float[m_lights.Length];
		for (int i = 0; i < m_lights.Length; i++) {
			m_origianlIntensity [i] = m_lights [i].intensity;
		}
	}

	/// <summary>
	/// step records the stage that was reached, so the error text names where initialization
	/// failed. An exception while loading PunchManager leaves step at -6 and shows "Failed to
	/// initialize PartEditor.-6".
	/// </summary>
	void InitializeApp()
	{
		int step = -1;

		try
		{
			initEventHandler();
			OnOutlineEdgeChanged();

			step = -2;
			SecurityPlayerPrefs.init();

			// Reading each Instance property creates that singleton. A null result is only logged
			// and does not stop initialization.
			if (PriviNexManager.Instance == null)	{Debug.Log("no PriviNexManager");}
			step = -3;
			if (PartIdInfoManager.Instance == null)	{Debug.Log("no PartIdInfoManager");}
			step = -4;

			if (CoupledBrickManager.Instacne == null) { Debug.Log("no CoupledBrickManager"); }

			step = -5;
			DrawBrickManager.Instance.LoadModels(this);
			step = -6;
			PunchManager.Instance.LoadModels(this);

			step = -7;
			DrawEtcManager.LoadAll(this);

			step = -8;
			DrawBottomManager.Instance.LoadModels(this);

			step = -9;
			StudioPartConverter.Instance.LoadModels(this);

			step = -10;
			ConnMeshManager.Instance.LoadModels(this);

			step = -11;
			if (BucketLibrary.Instance == null) { Debug.Log("no BucketLibrary"); }

			step = -12;
			UVMapManager.Instance.Load();
		}
		catch(Exception e)
		{
			Debug.Log(e);
			EventTrackingHelper.Instance.SendExceptionLog(new Exception(string.Format("Failed to initialize PartEditor.{0}", step), e));
			OkayWindow.Instantiate(string.Format("Failed to initialize PartEditor.{0}\r\nPlease report to support@partdesigner.example", step), "Error", false).onSubmit += delegate() { 
				isAllowQuit = true;
				UnityEngine.Application.Quit();
			};
		}

		// Set even after a failure, so Update starts running while the error dialog waits to quit
		// the app.
		m_isAppInitialized = true;
	}

	/// <summary>
	/// Called after a model finishes loading. It turns connectivity display off and resets every
	/// top-level drawable to the Unknown element type.
	/// </summary>
	void OnModelChanged()
	{
		m_partToDrawableDic = m_partToDrawableDicForFile;

		foreach (Drawable drawable in m_partToDrawableDic.Values)
		{
			drawable.UpdateEnableState(false, PEModel.ModelTypeT.Unknown);
		}
	}

	/// <summary>
	/// Parts added since the current progress box opened. It is reset when the box is created and
	/// when the queue drains.
	/// </summary>
	int m_loadCompletedPartsCount = 0;

	List<PEPart> m_waitingPartToAddList =new List<PEPart>();

	/// <summary>
	/// Moves up to 100 queued parts into drawables per call and updates the progress box. For
	/// example, with 250 parts queued, the first frame takes 100, counts the other 150 only toward
	/// the progress totals, and the rest follow on later frames.
	/// </summary>
	void ConsumeWaitingPartToAddList()
	{
		if ( this.m_waitingPartToAddList.Count == 0 )
		{
			return;
		}

		if ( ProgressBox.current == null )
		{
			// The box is created without the two true flags that the file-open path uses, and the
			// completed count restarts from zero.
			ProgressBox.Instance( false, false);
			this.m_loadCompletedPartsCount = 0;
		}

		long totalCountOfPartsOnLoading = m_loadCompletedPartsCount;
		long totalCountOfPartsOnAdding = m_loadCompletedPartsCount;
		long totalCountOfTotalParts = m_loadCompletedPartsCount;

		long totalCount = m_loadCompletedPartsCount;

		tempList.Clear();

		// The 100-part cap spreads the cost of creating drawables over several frames.
		if ( this.m_waitingPartToAddList.Count > 100 )
		{
			this.tempList.AddRange( this.m_waitingPartToAddList.GetRange(0, 100 ) );
			this.m_waitingPartToAddList.RemoveRange( 0, 100 );
		}
		else
		{
			this.tempList.AddRange( this.m_waitingPartToAddList );
			this.m_waitingPartToAddList.Clear();
		}

		// This pass over the parts left in the queue creates nothing. It only raises the progress
		// totals: loaded parts add to the loading, adding and current counts, and unloaded parts
		// add to loading and adding only.
		for ( int i = 0; i < m_waitingPartToAddList.Count; i++)
		{
			PEPart part = m_waitingPartToAddList[i];
			
			if ( PEModelLibrary.Instance.IsPartLoaded( part ) )
			{
				if ( ProgressBox.current != null )
				{
					int totalCountOfPartsOnLoading_add = 1;
                    int totalCount_add = 1;
					totalCountOfPartsOnLoading += totalCountOfPartsOnLoading_add;
					totalCount += totalCount_add;
					totalCountOfPartsOnAdding += totalCountOfPartsOnLoading_add;
				}
			}
			else
			{
				++totalCountOfPartsOnLoading;
				++totalCountOfPartsOnAdding;
			}
		}
		
		// Parts that fail are already back in the queue, because AddPartRecursively re-appends
		// them. They count toward the totals but not toward the current count.
		for ( int i = 0; i < this.tempList.Count; i++ )
		{
			bool suc = this.AddPartRecursively( this.tempList[i] );

			if ( suc )
			{
				if ( ProgressBox.current != null )
				{
					++m_loadCompletedPartsCount;

					++totalCount;
					
					++totalCountOfPartsOnLoading;
					++totalCountOfPartsOnAdding;
					++totalCountOfTotalParts;
				}
			}
			else
			{
				if ( ProgressBox.current != null )
				{
					++totalCountOfPartsOnLoading;
					++totalCountOfPartsOnAdding;
				}
			}
		}

		if ( ProgressBox.current != null )
		{
			// While loading still outweighs finished work, the box shows loading. For example, one
			// unloaded part gives loading 1 against current 0, so it shows "Loading parts..." at 0
			// of 1. Three loaded parts give 3 against 3, so it shows "Rendering parts..." at 3 of
			// 3.
			if ( totalCountOfPartsOnLoading > totalCount )
			{
				ProgressBox.current.TotalCount = totalCountOfPartsOnLoading;
				ProgressBox.current.CurrentCount = totalCount;
				ProgressBox.current.Text = "Loading parts...";
			}
			else
			{
				ProgressBox.current.TotalCount = totalCountOfPartsOnAdding;
				ProgressBox.current.CurrentCount = totalCountOfTotalParts;
				ProgressBox.current.Text = "Rendering parts...";
			}
		}

		// An empty queue means this run is finished, so the counter resets and the progress box
		// closes.
		if ( this.m_waitingPartToAddList.Count == 0 )
		{
			this.m_loadCompletedPartsCount = 0;
			if ( ProgressBox.current != null )
			{
				ProgressBox.current.Complete();
			}
		}
	}
    /// <summary>
    /// Order each frame: wait for initialization, run the startup countdown, check for a
    /// full-screen change, refresh drawables after a selection change, drain the part queue, then
    /// step the open-model state machine and handle an abort.
    /// </summary>
    private void Update()
    {
        if (m_isAppInitialized == false)
        {
            return;
        }
        if (m_startPartEditorCount >= 0)
        {
            if (m_startPartEditorCount == 0)
            {
                StartPartEditor();
            }
            --m_startPartEditorCount;
        }

        ScreenSizeManager.Instance.CheckFullScreenChanged();
        if (m_isSelectionChanged)
        {
            m_isSelectionChanged = false;
            OnSelectionModeChanged();

            GridManager.ClearGuideLine();
        }

        ConsumeWaitingPartToAddList();

        // In the Normal state Update returns here, so the abort check further down only runs while
        // a model is opening.
        if (this.m_openModelState == OpenModelStateT.Normal)
        {
            return;
        }
		if (m_openModelState == OpenModelStateT.Wait_ModelLoaded)
		{
            // Polled every frame until the model library reports the loaded file ready.
            var isModelLoaded = PEModelLibrary.Instance.IsModelLoaded(BLPartEditor.Instance.LoadedModel.FileName, false);
            if (isModelLoaded)
            {
                SelectionManager.Instance.ClearSelection();
                // Children from the previous model are destroyed and the shared map is emptied
                // before the new parts are queued.
                if (transform.childCount != 0)
                {
                    for (int i = 0; i < transform.childCount; i++)
                    {
                        Destroy(transform.GetChild(i).gameObject);
                    }
                    m_partToDrawableDic.Clear();
                }

                // This call moves the state past Wait_ModelLoaded, so this branch runs once per
                // model.
                LoadPartsOfActiveModel();
            }
		}

        // Finishing needs both the right phase and an empty queue. Then it closes progress, resets
        // drawables, reports missing parts, records a recent file only when the file has a path,
        // tells the editor the open is complete, and returns to Normal.
        if ((m_openModelState == OpenModelStateT.Wait_LoadDrawableOfParts) && ( m_waitingPartToAddList.Count == 0 ) )
        {
            this.m_loadCompletedPartsCount = 0;
            
            if (ProgressBox.current != null)
            {
                ProgressBox.current.Complete();
            }
            this.OnModelChanged();

            GameWorld.CheckNotFoundParts( BLPartEditor.Instance.LoadedModel );

            if (string.IsNullOrEmpty(BLPartEditor.Instance.LoadedPEFile.Path) == false)
            {
                Preferences.Instance.RecentlyOpenedModels.AddFile(null, null, false);
            }

            BLPartEditor.Instance.CompleteOpenModel();

            this.m_openModelState = OpenModelStateT.Normal;
        }

        // An aborted progress box drops the queued parts and returns to Normal. It then tries
        // SaveFile, with any exception swallowed, and cancels the file open in the editor.
        if (ProgressBox.current != null && ProgressBox.current.IsAborted)
        {
            this.m_openModelState = OpenModelStateT.Normal;
            this.m_waitingPartToAddList.Clear();

            try
            {
                this.SaveFile();
            }
            catch
            {
            }

            ProgressBox.current.Complete();
            m_loadCompletedPartsCount = 0;

            BLPartEditor.Instance.CancelFileOpen();
            
            return;
        }
    }

    /// <summary>
    /// Walks the model tree. A child counts as missing when its model description ends with " (Not
    /// Founded)" and starts with its file name, compared ignoring case. Other children are searched
    /// recursively unless their source type is LDrawP. The set removes duplicate names.
    /// </summary>
    public static void CollectNotFound(PEModel model, HashSet<string> notFoundNameSet)
    {
        foreach (PEPart part in model.ChildList)
        {
            if ( part.Model.Description.EndsWith(" (Not Founded)") && part.Model.Description.ToLower().StartsWith(part.FileName.ToLower()))
            {
                notFoundNameSet.Add(part.FileName);
            }
            else
            {
                if (part.Model.SourceType != PEModel.SourceTypeT.LDrawP)
                {
                    GameWorld.CollectNotFound(part.Model, notFoundNameSet);
                }
            }
        }
    }

	/// <summary>
	/// Shows one message listing every missing name, joined with ", " in the set's enumeration
	/// order. For example, {a.dat, b.dat} gives "Parts Not Found: a.dat, b.dat". Nothing is shown
	/// when the set is empty or the model is null.
	/// </summary>
	public static void CheckNotFoundParts( PEModel model )
	{
        if (model == null)
        {
            return;
        }
        var notFoundNameSet = new HashSet<string>();
        GameWorld.CollectNotFound(model, notFoundNameSet);
        string notFoundPartsStr = "";
        foreach (string name in notFoundNameSet)
        {
            if (string.IsNullOrEmpty(notFoundPartsStr) == false)
            {
                notFoundPartsStr += ", ";
            }
            notFoundPartsStr += name;
        }

        if (string.IsNullOrEmpty(notFoundPartsStr) == false)
        {
            notFoundPartsStr = "Parts Not Found: " + notFoundPartsStr;
            OkayWindow.Instantiate(notFoundPartsStr, "Parts Not Found", false);
        }
	}

    /// <summary>
    /// Gives the connectivity list to the child with the largest padded bounding volume. Padding
    /// each axis by 0.1 keeps flat parts above zero: a size of (2,0,4) scores 2.1*0.1*4.1 = 0.861.
    /// The strict &gt; keeps the first child on ties. With no children, the model itself receives
    /// the list.
    /// </summary>
    void AddConnListToModel(PEModel model, List<IConnectivity> connectivityList)
    {
        PEPart driver = null;
        float curVolumn = -1.0f;

        foreach (PEPart part in model.ChildList)
        {
            var volumn = (Mathf.Abs(part.Size.x) + 0.1f) * (Mathf.Abs(part.Size.y) + 0.1f) * (Mathf.Abs(part.Size.z) + 0.1f);
            if (volumn > curVolumn)
            {
                driver = part;
                curVolumn = volumn;
            }
        }

        if (driver != null)
        {
            int connIndex = 0;
            // Only Connectivity instances are added, and only they use up an index. Other
            // IConnectivity entries are skipped, so indices stay 0, 1, 2 and so on without gaps.
            foreach (var conn in connectivityList)
            {
                if (conn is Connectivity)
                {
                    driver.AddConnectivity(conn as Connectivity, connIndex++);
                }
            }
        }
        else
        {
            int connIndex = 0;
            foreach (var conn in connectivityList)
            {
                if (conn is Connectivity)
                {
                    model.AddConnectivity(conn as Connectivity, connIndex++);
                }
            }
        }
    }
    void LoadPartsOfActiveModel()
    {
		// The state leaves Wait_ModelLoaded first, so Update does not call this again while the
		// dialog below is open.
		this.m_openModelState = OpenModelStateT.Wait_AnswerOfCheckConnDialog;

        if (BLPartEditor.Instance.LoadedModel.HasTempTextureInfo)
        {
            BLPartEditor.Instance.LoadedModel.PushTempPathAtlasToChildren();
        }

        var model = BLPartEditor.Instance.LoadedModel;

        // Connectivity lookup applies only to LDraw models not opened from the custom part window.
        // Without a match, the parts are queued directly.
        if (model.IsLDraw && BLPartEditor.Instance.LoadedPEFile.ByOpenCustomPartWindow == false)
        {
            var connList = ConnectivityLibrary.Instance.GetConnectivityForModel(model);
            if (connList != null && connList.Count > 0)
            {
                // When asking is enabled, the dialog's two callbacks store the choice, queue the
                // parts and advance the state. Returning here leaves the state waiting until the
                // user answers.
                if (Preferences.Instance.BLPartEditorConfig.AlwaysAskConnLoad)
                {
                    CheckConnDialog.Instantiate(delegate
                    {
                        Preferences.Instance.BLPartEditorConfig.AutoConnLoad = true;
                        AddConnListToModel(model, connList);
                        this.OnAddParts(model.ChildList);
                        this.m_openModelState = OpenModelStateT.Wait_LoadDrawableOfParts;
                    }, delegate
                    {
                        Preferences.Instance.BLPartEditorConfig.AutoConnLoad = false;
                        this.OnAddParts(model.ChildList);
                        this.m_openModelState = OpenModelStateT.Wait_LoadDrawableOfParts;
                    });
                    return;
                }
                else
                {
                    // Without the prompt, the stored AutoConnLoad choice decides on its own
                    // whether connectivity is attached.
                    if (Preferences.Instance.BLPartEditorConfig.AutoConnLoad)
                    {
                        AddConnListToModel(model, connList);
                    }
                }
            }
        }

		this.OnAddParts(model.ChildList);

		this.m_openModelState = OpenModelStateT.Wait_LoadDrawableOfParts;
	}
	public bool IsOnOpenOrLoadingModel
	{
		get {return this.m_openModelState != OpenModelStateT.Normal;}
	}

	/// <summary>
	/// Destroys the drawable and raises onRemovedPart only when the part had one. The part is also
	/// taken out of the queue and the map, so a part removed while still queued is never drawn.
	/// </summary>
	public void OnRemovePart(PEPart part)
	{
		if (part.Drawable != null)
		{
			Destroy(part.Drawable.gameObject);
			if (onRemovedPart != null)
			{ 
				onRemovedPart(part); 
			}
			
		}

		if (m_waitingPartToAddList.Contains(part))
		{
			m_waitingPartToAddList.Remove(part);
		}

		if (m_partToDrawableDic.ContainsKey(part))
		{
			m_partToDrawableDic.Remove(part);
		}
	}


	bool m_isHideGround = false;
	/// <summary>
	/// The setter only acts on a real change, and it then shows or hides the ground mesh renderer
	/// to match.
	/// </summary>
	public bool IsHidedGround
	{
		get { return m_isHideGround; }
		set 
		{
			if (m_isHideGround != value)
			{
				m_isHideGround = value;
				hideGround();
			}
		}
	}

	void hideGround()
	{
		if (m_isHideGround == true)
		{
			m_groundTr.GetComponent<MeshRenderer>().enabled = false;
		}
		else
		{
			m_groundTr.GetComponent<MeshRenderer>().enabled = true;
		}
	}



	/// <summary>
	/// Found by name in Awake. Its starting local position becomes the offset that SetGroundPoint
	/// adds to each position.
	/// </summary>
	Transform m_groundTr;
	Vector3 m_groundBaseOffset = Vector3.zero;

	/// <summary>
	/// For example, a base offset of (0,-0.5,0) and a position of (0,2,0) put the ground at
	/// (0,1.5,0).
	/// </summary>
	public void SetGroundPoint(Vector3 position)
	{
		m_groundTr.localPosition = position + m_groundBaseOffset;
	}

	/// <summary>
	/// Unless isAllowQuit is set, the quit is cancelled and sent through the save-prompt routine.
	/// An allowed quit marks the run as not crashed, saves preferences and shuts down the
	/// libraries.
	/// </summary>
	void OnApplicationQuit()
	{
		if (isAllowQuit == false)
		{
			Application.CancelQuit();
			handApplicationExit();
			return;
		}

		EventTrackingHelper.Instance.ReportLaunch("Quit");
		// Awake sets IsCrashed to true in built players, so a run that ends without reaching this
		// line leaves it true in the saved preferences.
		Preferences.Instance.BLPartEditorConfig.IsCrashed = false;
		Preferences.Instance.SaveAll();
		BucketLibrary.Instance.writeFolderToLocal();
		PriviNexManager.Instance.terminate();
		LDrawModelLibrary.Instance.terminate();
		PEModelLibrary.Instance.Terminate();
		ColliderLibrary.Instance.terminate();
		EventTrackingHelper.Instance.terminate();
	}

    /// <summary>
    /// The invariant culture makes number formatting and parsing on this thread, and on new
    /// threads, ignore the OS locale, so decimals always use '.'.
    /// </summary>
    void Awake()
    {
		Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
		CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

		// The window cannot shrink below 1024 by 768.
		ScreenSizeManager.Instance.SetMinMax (1024, 768, -1, -1);
		try
		{
			Preferences.Instance.LoadAll();

			if (EventTrackingHelper.Instance == null) { Debug.Log("no event traker"); }

			if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.WindowsEditor)
			{
				Preferences.Instance.BLPartEditorConfig.IsCrashed = true;
			}
			Preferences.Instance.BLPartEditorConfig = Preferences.Instance.BLPartEditorConfig;
		}
		catch (System.Exception ex)
		{
			Debug.LogException(ex);
		}
		
        GameWorld.Current = this;
		// IsReportLaunch makes sure the "Start" launch is reported once.
		if (EventTrackingHelper.Instance.IsReportLaunch == false)
		{
			EventTrackingHelper.Instance.IsReportLaunch = true;
			EventTrackingHelper.Instance.ReportLaunch("Start");
		}

		m_groundTr = GameObject.Find("BasePlatePlane").transform;
		m_groundBaseOffset = m_groundTr.localPosition;

        // Lets StartPartEditor run only after initialization, on a later frame (see
        // m_startPartEditorCount).
        m_startPartEditorCount = 1;
    }

    /// <summary>
    /// Applies a pending patcher zip, making up to 30 attempts, then brings the window forward and
    /// compares local and server versions. Returns true when an update dialog is shown, because
    /// that dialog then decides about the welcome window. Editors always return false.
    /// </summary>
    bool CheckUpdate() {
        for (int i = 0; i < 30; i++) {
            try {
                string patcherUpdatePath = StudioPathInfoManager.AppFolderPath + "patcherUpdate.zip";
                if (File.Exists(patcherUpdatePath)) {
                    var baseDir = StudioPathInfoManager.AppFolderPath;
                    var zip = new ZipFile(patcherUpdatePath);

                    // The deletion list is applied before extraction, so files named in it are
                    // removed before the new ones are written.
                    if (zip.ContainsEntry(DeletionFileName)) {
                        var entry = zip[DeletionFileName];

                        HandleFileDeletionForPatcher(entry);
                    }

                    foreach (ZipEntry entry in zip) {
                        // Entries whose resolved path falls outside the app folder are skipped.
                        if (!IsPathInsideFolder(baseDir, baseDir + entry.FileName)) {
                            continue;
                        }

                        var fileName = Path.GetDirectoryName(baseDir + entry.FileName);

                        if (!Directory.Exists(fileName)) {
                            Directory.CreateDirectory(fileName);
                        }

                        // Directory entries only need their folder created. File entries are
                        // written over any existing file through FileMode.Create.
                        if (!entry.IsDirectory) {
                            var stream = new FileStream(baseDir + entry.FileName, FileMode.Create, FileAccess.ReadWrite);

                            entry.Extract(stream);

                            stream.Close();
                        }
                    }

                    zip.Dispose();
                    // The pause comes between disposing the zip and deleting its file.
                    Thread.Sleep(1000);

                    File.Delete(patcherUpdatePath);

                    StudioLauncherLib.changePermissionOfExecutable();

                    EventTrackingHelper.Instance.ReportUpdate();
                }
            }
            catch (ZipException ) {
                // skip error, we getting the file to lock and something happening in the ZipFile.dispose(), probably because of our Thread.Sleep logic
                Thread.Sleep(100);
                // A ZipException waits 100 ms and retries, using up one of the 30 attempts.
                // Success, or any other exception, falls through to the break.
                continue;
            }
            catch (System.Exception ) {
            }
            break;
        }

        try {
            StudioLauncherLib.changePermissionOfExecutable();
        }
        catch {
            //do nothing
        }

        // On macOS an AppleScript run through osascript makes the process frontmost. Other
        // platforms use the Windows API imports.
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor) {
            var prog = "tell application \"System Events\"\n\t\t\t\t\t\t\t\t\t" +
            "tell process \"PartDesigner\"\n\t\t\t\t\t\t\t\t\t\t" +
            "set frontmost to true\n\t\t\t\t\t\t\t\t\tend tell\n\t\t\t\t\t\t\t\tend tell";
            var proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = "/usr/bin/osascript";
            proc.StartInfo.Arguments = "-e '"+prog+"'";
            proc.Start();
        }
        else {
            SwitchToThisWindow(GetActiveWindow(), fAltTab: true);
        }

        if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor)
        {
            return false;
        }

        var localVersion = LocalRepository.Instance.getVersionInfo();
        StudioLauncherLib.registerFileAssosiation();
        // Launching with the skipupdate argument skips the server version check.
        if (StudioLauncherLib.parseArguments().ContainsKey("skipupdate")) {
            //skip update
            return false;
        }
        var mandatory = false;
        var optional = false;
        var serverVersionStr = "";
        var serverVersion = NetworkRepository.Instance.ReadVersionInfoSync();
        // A server version with no readable local version forces a mandatory update.
        if (localVersion == null && serverVersion != null) {
            //something wrong with local version?
            mandatory = true;
        }
        else if (serverVersion != null) {
            if (serverVersion.isMyVersionIsValid(localVersion.version) == false) {
                mandatory = true;
            }
            else {
                if (serverVersion.getNewVersionDates(localVersion.version).Count != 0) {
                    optional = true;
                }
                if (serverVersion.isHaveMandatory(localVersion.version)) {
                    mandatory = true;
                }
            }
        }
        // The version shown to the user is the last entry of the server's patch list.
        if (mandatory || optional) {
            serverVersionStr = serverVersion.patchVersionList[serverVersion.patchVersionList.Count - 1].ToString();
        }
        var Title = "New Part Designer Version Available";
        // A mandatory update offers only Update, which launches the patcher and quits, or Exit.
        if (mandatory)
        {
            var window = UpdateCancelWindow.Instantiate("Part Designer " + serverVersionStr + " has been released and is required to run." + "\r\n" +
                                                        "Please update now to continue using the application.", Title);
            window.CancelText = "Exit";
            window.UpdateNowText = "Update";
            window.onSubmit += LaunchPatcherAndExit;
            window.onCancel += delegate
            {
                isAllowQuit = true;
                Application.Quit();
            };
            return true;
        }

        // An optional update can be declined. Declining opens the welcome window if the preference
        // asks for it, the same as when no update is found.
        if (optional) {
            var window = UpdateCancelWindow.Instantiate("Part Designer " + serverVersionStr + " has been released." + "\r\n" + "Would you like to update now?",
                                                        Title);
            window.onSubmit += LaunchPatcherAndExit;
            window.onCancel += delegate
            {
                if (Preferences.Instance.BLPartEditorConfig.OpenWelcomeMain) {
                    WelcomeWindow.Instantiate();
                }
            };
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the entry as UTF-8, splits it on CR and LF, and drops blank lines. Each line is a path
    /// relative to the app folder. Trim is used only to find blank lines, so spaces around a name
    /// stay in the path. Paths outside the folder and missing files are skipped.
    /// </summary>
    private void HandleFileDeletionForPatcher(ZipEntry entry) {
        using (var ms = new MemoryStream()) {
            entry.Extract(ms);
            var lines = new List<string>();
            lines.AddRange(Encoding.UTF8.GetString(ms.ToArray()).Split(new char[]{'\n', '\r'}));
            lines.RemoveAll(s => string.IsNullOrEmpty(s.Trim()));
            var baseDir = StudioPathInfoManager.AppFolderPath;
            foreach (var line in lines) {
                var pathToBeDeleted = baseDir + line;
                if (!IsPathInsideFolder(baseDir, pathToBeDeleted)) {
                    continue;
                }
                if (File.Exists(pathToBeDeleted)) {
                    File.Delete(pathToBeDeleted);
                }
            }
        }
    }

    /// <summary>
    /// Both paths are normalized with GetFullPath, and the base gets a trailing separator so that
    /// "/app" does not match "/app2/x". For example, "/app/../etc/x" resolves to "/etc/x" and fails
    /// the prefix test. The comparison ignores case.
    /// </summary>
    private static bool IsPathInsideFolder(string baseDir, string path) {
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
            baseFull += Path.DirectorySeparatorChar;
        }
        var full = Path.GetFullPath(path);
        return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// isAllowQuit is set before Quit, so OnApplicationQuit lets this quit through instead of
    /// cancelling it.
    /// </summary>
    private void LaunchPatcherAndExit() {
        isAllowQuit = true;
        StudioLauncherLib.LaunchPatcher();
        Application.Quit();
    }

    /// <summary>
    /// Runs once, from Update: it starts an empty model, checks for updates, shows the welcome
    /// window only when no update dialog took its place, and records the app folder path.
    /// </summary>
    void StartPartEditor()
    {
		BLPartEditor.Instance.newEmptyModel();

        var updateFinished = CheckUpdate();
        if (!updateFinished
            && Preferences.Instance.BLPartEditorConfig.OpenWelcomeMain) {
            WelcomeWindow.Instantiate();
        }

        CreatePathFile();
    }

    /// <summary>
    /// The quit gate read by OnApplicationQuit. Every intended exit path sets it before calling
    /// Application.Quit.
    /// </summary>
    bool isAllowQuit = false;
    public void handApplicationExit()
    {
        IsOnExitRoutine = true;
        StartCoroutine(ApplicationExitRoutine());
    }

    public bool IsQuitting
    {
        get
        {
            return isAllowQuit;
        }
    }

    /// <summary>
    /// Cleared by the save dialog's cancel callback or by cancelling the save-as picker in
    /// SaveFile. That ends ApplicationExitRoutine without quitting.
    /// </summary>
    public bool IsOnExitRoutine
    {
        get;
        set;
    }

    /// <summary>
    /// Clears both overlay panels, then asks to save if the file is modified. The loop checks
    /// IsModified each frame, so it ends when a save completes, when "no" is chosen, or when the
    /// exit is cancelled. One extra frame passes before the quit.
    /// </summary>
    private System.Collections.IEnumerator ApplicationExitRoutine()
    {
        var panelForOverlay = GameObject.Find("PanelForOverlay");
        if (panelForOverlay != null)
        {
            for (int i = 0; i < panelForOverlay.transform.childCount; i++)
            {
                Destroy(panelForOverlay.transform.GetChild(i).gameObject);
            }
        }
        panelForOverlay = GameObject.Find("PanelForOverlayDepth1");
        if (panelForOverlay != null)
        {
            for (int i = 0; i < panelForOverlay.transform.childCount; i++)
            {
                Destroy(panelForOverlay.transform.GetChild(i).gameObject);
            }
        }
        var file = BLPartEditor.Instance.LoadedPEFile;
        var shouldSave = file != null && file.IsModified;
        if (shouldSave)
        {
            var dialog = SaveNoCancelMessageDialog.Instantiate();
            dialog.Text = "Save changes of this model before closing?";
            dialog.onSubmit += (flag) =>
            {
                if (flag)
                {
                    SaveFile();
                }
                else
                {
                    shouldSave = false;
                }
            };
            dialog.onCancel += (flag) =>
            {
                Current.IsOnExitRoutine = false;
            };
        }
        while (shouldSave && IsOnExitRoutine)
        {
            shouldSave = file.IsModified;
            yield return null;
        }

        if (IsOnExitRoutine == false)
        {
            yield break;
        }
        yield return null;

        isAllowQuit = true;
        Application.Quit();
    }

    public static bool IsFocused
    {
        get;
        set;
    }

    /// <summary>
    /// Only the Element sub-mode narrows drawables to one element type, with priority Stud, then
    /// BottomTube, then Accessory. Every other case gives Unknown.
    /// </summary>
    PEModel.ModelTypeT GetModelTypeForDrawableState()
    {
        var modelType = PEModel.ModelTypeT.Unknown;
        if (ToolManager.Instance.SubMode == ToolSubModeT.Element)
        {
            if (ToolManager.Instance.IsSelectable(PEModel.ModelTypeT.Stud))
            {
                modelType = PEModel.ModelTypeT.Stud;
            }
            else if (ToolManager.Instance.IsSelectable(PEModel.ModelTypeT.BottomTube))
            {
                modelType = PEModel.ModelTypeT.BottomTube;
            }
            else if (ToolManager.Instance.IsSelectable(PEModel.ModelTypeT.Accessory))
            {
                modelType = PEModel.ModelTypeT.Accessory;
            }
        }
        return modelType;
    }
    void OnSelectionModeChanged()
    {
        var modelType = GetModelTypeForDrawableState();
        var showConnectivity = false;
        if (ToolManager.Instance.ShowConnectivity)
        {
            showConnectivity = true;
        }
        // Only top-level drawables from the map are refreshed here. The check skips drawables that
        // have already been destroyed.
        foreach (var drawable in m_partToDrawableDic.Values)
        {
            if (drawable.IsDestroyed == false)
            {
                drawable.UpdateEnableState(showConnectivity, modelType);
            }
        }
    }

    void OnApplicationFocus(bool isFocused)
    {
        OnApplicationFocus_static(isFocused);
    }

	/// <summary>
	/// When the window loses focus, UI events are ignored and the frame rate drops from 30 to 8.
	/// vSync is turned off in both cases so that targetFrameRate takes effect.
	/// </summary>
	public static void OnApplicationFocus_static(bool isFocused)
	{
		UICamera.ignoreAllEvents = !isFocused;
		IsFocused = isFocused;
		if (isFocused)
		{
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = 30;
		}
		else
		{
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = 8;
		}
	}

	public void OnDestroy()
	{
		Debug.Log ("Destroy");
		PEModelLibrary.Instance.Terminate ();
		LDrawModelLibrary.Instance.terminate ();
	}

	void SaveFile()
	{
		// When a quick save is not possible the user picks a path asynchronously, so the save
		// completes later, not within this call; cancelling the dialog ends the exit routine.
		if (BLPartEditor.Instance.LoadedPEFile.IsFastSavePossible == false)
		{
			FileBrowserHelper.SaveModelAsync (delegate(string filePath) {
				BLPartEditor.Instance.SaveModelToLocalFileSystem (filePath);
			}, delegate {
				Current.IsOnExitRoutine = false;
			});
		}
		else
		{
			BLPartEditor.Instance.SaveModelToLocalFileSystem ();
		}
	}

    /// <summary>
    /// Pairs a socket with a receive buffer whose size is fixed when the object is created.
    /// </summary>
    public class AsyncObject
    {
        public Socket WorkingSocket;
        public byte[] Buffer;

        public AsyncObject(int bufferSize)
        {
            Buffer = new byte[bufferSize];
        }
    }

    /// <summary>
    /// Writes the app folder path to a file in the cached app data directory. The write is skipped
    /// when the file already holds exactly the same text.
    /// </summary>
    void CreatePathFile()
    {
        string pathFilePath = StudioPathInfoManager.DefaultCachedAppDataDirectory + "partDesignerPath.txt";
        string pathString = StudioPathInfoManager.AppFolderPath;
        if (File.Exists (pathFilePath)) {
            string path = File.ReadAllText (pathFilePath);

            if (path == pathString) {
                return;
            }
        }

        File.WriteAllText (pathFilePath, pathString);
    }
}
