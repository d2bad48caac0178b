using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The scene behaviour every menu item, tool-bar button and shortcut goes through: it maps an item's
/// name to the job, which the editor's own classes do.
/// </summary>
public class MenuHandler : MonoBehaviour
{
	public delegate void VoidDelegator();

	public static MenuHandler Current;

	public const string HelpURL = "https://www.store.example/help";
	public const string UserForumURL = "https://www.store.example/forum";
	public const string TermsOfServiceURL = "https://www.store.example/terms";
	public const string LDrawURL = "https://www.ldraw.org";

	/// <summary>
	/// True while a save waits on its file dialog.
	/// </summary>
	public bool IsSaving { get; private set; }

	/// <summary>
	/// The next file imported by ImportFile is split into its parts.
	/// </summary>
	public bool UngroupNextImportedFile;

	private PEPart m_tempSubtractPart;

	// The file loader calls back on its own thread; the work goes on here, on the main loop.
	private readonly ConcurrentQueue<PEFile> m_importedFiles = new ConcurrentQueue<PEFile>();
	private readonly ConcurrentQueue<PEFile> m_importedImages = new ConcurrentQueue<PEFile>();

	void Awake()
	{
		Current = this;
	}

	void OnDestroy()
	{
		if (Current == this)
		{
			Current = null;
		}
	}

	void Update()
	{
		PEFile file;
		while (m_importedFiles.TryDequeue(out file))
		{
			StartCoroutine(ImportFileCo(file, false));
		}
		while (m_importedImages.TryDequeue(out file))
		{
			StartCoroutine(ImportFileCo(file, true));
		}
	}

	/// <summary>
	/// Runs the job of a menu item by its name. With checkSave, the jobs that replace the loaded model
	/// first offer to save its changes.
	/// </summary>
	public void handleMenuSelection(string itemName, VoidDelegator callback = null, bool checkSave = false)
	{
		BLPartEditor editor = BLPartEditor.Instance;
		Viewport viewport = ViewportsManager.Instance.CurrentViewport;
		switch (itemName)
		{
		case "New":
			RunAfterSaveCheck(checkSave, delegate
			{
				editor.newEmptyModel();
				if (callback != null) callback();
			});
			break;
		case "NewFromWelcome":
			editor.newEmptyModel();
			if (Preferences.Instance.BLPartEditorConfig.OpenCreateNew) WizardStartWindow.Instantiate();
			if (callback != null) callback();
			break;
		case "Open":
			RunAfterSaveCheck(checkSave, delegate
			{
				FileBrowserHelper.OpenModelAsync(delegate { if (callback != null) callback(); });
			});
			break;
		case "Open Custom Parts":
			RunAfterSaveCheck(checkSave, delegate { OpenCustomParts_Main.Instantiate(); });
			break;
		case "Save":
			Save(callback);
			break;
		case "Save As":
			SaveAs(callback);
			break;
		case "Exit":
			// GameWorld offers to save before the quit goes through.
			Application.Quit();
			break;
		case "Import":
			Import_Main.Instantiate(0, callback);
			break;
		case "Import Studio":
			Import_Main.Instantiate(1, callback);
			break;
		case "Image":
			FileBrowserHelper.InsertImageAsync(delegate(string path)
			{
				editor.openModelByPath(path, m_importedImages.Enqueue);
			}, null);
			break;
		case "Export to Studio":
			ExportStudioWindow.Instantiate(false);
			break;
		case "Submit to Server":
			if (PriviNexManager.Instance.IsLoggedIn)
			{
				ExportStudioWindow.Instantiate(true);
			}
			else
			{
				LogInDialog.Instantiate().onSuccessLogIn += delegate { ExportStudioWindow.Instantiate(true); };
			}
			break;
		case "Export As LDraw":
		case "Export as LDraw":
			FileBrowserHelper.ExportAsLDrawAsync(ExportLoadedFile, null);
			break;
		case "Export As Obj":
		case "Export as Obj":
			FileBrowserHelper.ExportAsObjAsync(ExportLoadedFile, null);
			break;
		case "Export As Conn":
		case "Export as Conn":
			FileBrowserHelper.ExportAsConnAsync(ExportLoadedFile, null);
			break;
		case "Undo":
			UndoRedoManager.Instance.Undo();
			break;
		case "Redo":
			UndoRedoManager.Instance.Redo();
			break;
		case "Cut":
			CopyNPasteManager.Instance.Cut();
			break;
		case "Copy":
			CopyNPasteManager.Instance.Copy();
			break;
		case "Paste":
			CopyNPasteManager.Instance.Paste(Vector3.zero, true);
			break;
		case "Duplicate":
			if (SelectionManager.Instance.SelectingCount > 0)
			{
				CopyNPasteManager.Instance.Copy();
				CopyNPasteManager.Instance.Paste(Vector3.zero, true);
			}
			break;
		case "Delete":
			editor.RemoveSelectingParts();
			break;
		case "Group":
			if (SelectionManager.Instance.SelectingCount >= 2)
			{
				editor.CreateGroup(SelectionManager.Instance.SelectedPartsToTransform);
			}
			break;
		case "Ungroup":
			foreach (PEPart part in new List<PEPart>(SelectionManager.Instance.SelectingList))
			{
				if (part.Model.IsGrouped)
				{
					editor.ReleaseGroup(part, true);
				}
			}
			break;
		case "Ungroup All":
			foreach (PEPart part in new List<PEPart>(SelectionManager.Instance.SelectingList))
			{
				if (part.Model.IsGrouped)
				{
					editor.ReleaseGroupAll(part, true);
				}
			}
			break;
		case "Put in Near Group":
		{
			List<PEPart> parts = new List<PEPart>(SelectionManager.Instance.SelectingList);
			PEPart neighbor = GetNearestOtherPart(parts);
			if (neighbor != null)
			{
				editor.ChangeGroup(parts, neighbor, true, false);
			}
			break;
		}
		case "Remove from Group":
			editor.ChangeGroup(new List<PEPart>(SelectionManager.Instance.SelectingList), null, true, false);
			break;
		case "Generate Outlines":
			if (GetIsGenerateOutlinesPossible())
			{
				GenerateOutlinesWindow.Instantiate(SelectionManager.Instance.GetSolePartSelected());
			}
			break;
		case "Remove All Outlines":
			if (GetIsGenerateOutlinesPossible())
			{
				editor.RemoveOutlines(SelectionManager.Instance.GetSolePartSelected(), true);
			}
			break;
		case "Invert Part":
			foreach (PEPart part in new List<PEPart>(SelectionManager.Instance.SelectingList))
			{
				editor.InvertPart(part, true);
			}
			break;
		case "Free Scale":
			if (GetIsFreeScalePossible())
			{
				ActionPalette.Instance.ReadyScale();
			}
			break;
		case "Snap to Grid":
			SnapToGrid();
			break;
		case "Zoom In":
			viewport.zoomIn();
			break;
		case "Zoom Out":
			viewport.zoomOut();
			break;
		case "Zoom to Fit":
			viewport.zoomToFit();
			break;
		case "Enter Full Screen":
			Screen.fullScreen = true;
			break;
		case "Exit Full Screen":
			Screen.fullScreen = false;
			break;
		case "Show Ground":
			GameWorld.Current.IsHidedGround = false;
			break;
		case "Hide Ground":
			GameWorld.Current.IsHidedGround = true;
			break;
		case "Perspective":
			viewport.SetCameraOrientation(CameraOrientationT.Free);
			break;
		case "Orthogonal":
			viewport.SetCameraOrientation(CameraOrientationT.Orthogonal);
			break;
		case "Front":
			viewport.SetCameraOrientation(CameraOrientationT.Front);
			break;
		case "Back":
			viewport.SetCameraOrientation(CameraOrientationT.Back);
			break;
		case "Left":
			viewport.SetCameraOrientation(CameraOrientationT.Left);
			break;
		case "Right":
			viewport.SetCameraOrientation(CameraOrientationT.Right);
			break;
		case "Top":
			viewport.SetCameraOrientation(CameraOrientationT.Top);
			break;
		case "Bottom":
			viewport.SetCameraOrientation(CameraOrientationT.Bottom);
			break;
		case "Preferences":
			PreferencesWindow.Instantiate();
			break;
		case "Clear Recent List":
			Preferences.Instance.RecentlyOpenedModels.Clear();
			break;
		case "Help":
			HandleHelp();
			break;
		case "User Forum":
			HandleUserForum();
			break;
		case "Terms of Service":
			HandleTermsOfService();
			break;
		case "LDraw":
			HandleLDraw();
			break;
		case "About":
			AboutDialog.Instantiate();
			break;
		}
	}

	private void RunAfterSaveCheck(bool checkSave, VoidDelegator job)
	{
		if (checkSave)
		{
			CheckSave(job);
		}
		else
		{
			job();
		}
	}

	/// <summary>
	/// Asks to save a modified model first, then runs the callback; Cancel runs nothing. With
	/// closeWindows, the open windows are closed before the question, as on exit.
	/// </summary>
	public void CheckSave(VoidDelegator callback, bool closeWindows = true)
	{
		PEFile file = BLPartEditor.Instance.LoadedPEFile;
		if (file == null || !file.IsModified)
		{
			callback();
			return;
		}
		if (closeWindows)
		{
			GameObject panelForOverlay = GameObject.Find("PanelForOverlay");
			if (panelForOverlay != null)
			{
				for (int i = 0; i < panelForOverlay.transform.childCount; i++)
				{
					Destroy(panelForOverlay.transform.GetChild(i).gameObject);
				}
			}
		}
		SaveNoCancelMessageDialog dialog = SaveNoCancelMessageDialog.Instantiate();
		dialog.Text = "Save changes of this model?";
		dialog.onSubmit += delegate(bool save)
		{
			if (save)
			{
				Save(callback);
			}
			else
			{
				callback();
			}
		};
	}

	/// <summary>
	/// Saves to the loaded file's path when it can, and asks for one otherwise.
	/// </summary>
	private void Save(VoidDelegator callback)
	{
		PEFile file = BLPartEditor.Instance.LoadedPEFile;
		if (file == null)
		{
			return;
		}
		if (file.IsFastSavePossible)
		{
			SetSaving(true);
			BLPartEditor.Instance.SaveModelToLocalFileSystem();
			SetSaving(false);
			if (callback != null) callback();
		}
		else
		{
			SaveAs(callback);
		}
	}

	private void SaveAs(VoidDelegator callback)
	{
		if (BLPartEditor.Instance.LoadedPEFile == null)
		{
			return;
		}
		SetSaving(true);
		FileBrowserHelper.SaveModelAsync(delegate()
		{
			SetSaving(false);
			if (callback != null) callback();
		}, delegate
		{
			SetSaving(false);
		});
	}

	/// <summary>
	/// While a save is in progress the tool's preview part is out of the model (DragPart takes it
	/// out while IsSaving), so it is not saved; it comes back with the pointer's next move, once the
	/// part's old drawable is gone.
	/// </summary>
	private void SetSaving(bool saving)
	{
		IsSaving = saving;
		if (saving && DragPart.DraggingDragPart != null)
		{
			DragPart.DraggingDragPart.OnDragDropMove();
		}
	}

	/// <summary>
	/// The top-level part, other than these, whose box is the least far from theirs (0 when touching).
	/// </summary>
	private static PEPart GetNearestOtherPart(List<PEPart> parts)
	{
		PEPart nearest = null;
		float nearestGap = float.PositiveInfinity;
		foreach (PEPart other in BLPartEditor.Instance.LoadedModel.ChildList)
		{
			if (other.IsRemoved || other.Model.IsTool || parts.Contains(other))
			{
				continue;
			}
			foreach (PEPart part in parts)
			{
				Vector3 gap = Vector3.Max(Vector3.zero, Vector3.Max(other.MinPoint - part.MaxPoint, part.MinPoint - other.MaxPoint));
				if (gap.magnitude < nearestGap)
				{
					nearestGap = gap.magnitude;
					nearest = other;
				}
			}
		}
		return nearest;
	}

	private void ExportLoadedFile(string path)
	{
		BLPartEditor editor = BLPartEditor.Instance;
		editor.ExportModelToLocalFileSystem(path, editor.LoadedPEFile, false, true, false);
	}

	/// <summary>
	/// Moves the selection so that the part it is pointed by sits on the move grid.
	/// </summary>
	private void SnapToGrid()
	{
		if (SelectionManager.Instance.SelectingCount == 0)
		{
			return;
		}
		PEPart part = SelectionManager.Instance.SelectingList[0];
		Vector3 newPos = KeyboardShortCutManager.MoveGrid.PositionRound(part, part.GlobalPosition);
		BLPartEditor.Instance.TranslateSelectingParts(part, newPos, false, true);
	}

	/// <summary>
	/// Loads a file and adds it to the loaded model as one part, or as its parts when
	/// UngroupNextImportedFile is set.
	/// </summary>
	public void ImportFile(string path)
	{
		BLPartEditor.Instance.openModelByPath(path, m_importedFiles.Enqueue);
	}

	private IEnumerator ImportFileCo(PEFile file, bool asImage)
	{
		while (!IsFileLoaded(file))
		{
			yield return null;
		}
		PEPart part = file.GetImportingPart();
		if (part == null)
		{
			yield break;
		}
		GameWorld.CheckNotFoundParts(part.Model);
		if (asImage)
		{
			ToolManager.Instance.Mode = ToolModeT.Shape;
			ToolManager.Instance.SubMode = ToolSubModeT.Select;
			DecalManager.Instance.StartTool(part);
			yield break;
		}
		BLPartEditor.Instance.AddPart(part, false);
		if (UngroupNextImportedFile)
		{
			UngroupNextImportedFile = false;
			if (part.Model.IsGrouped)
			{
				BLPartEditor.Instance.ReleaseGroup(part, false);
			}
		}
	}

	private static bool IsFileLoaded(PEFile file)
	{
		if (file == null || file.ActiveModel == null)
		{
			return true;
		}
		if (!PEModelLibrary.Instance.IsModelLoaded(file.ActiveModel.FileName, false))
		{
			return false;
		}
		foreach (PEPart part in file.ActiveModel.ChildList)
		{
			if (!PEModelLibrary.Instance.IsPartLoaded(part))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Union needs two or more selected shapes; the other operations exactly two.
	/// </summary>
	public void HandleCSG(PEBooleanOperator.OpsTypeT opsType)
	{
		ResetTempSubtractPart();
		bool unionPossible, otherPossible;
		GetIsCSGPossible(out unionPossible, out otherPossible);
		List<PEPart> parts = SelectionManager.Instance.SelectedPartsToTransform;
		BLPartEditor editor = BLPartEditor.Instance;
		switch (opsType)
		{
		case PEBooleanOperator.OpsTypeT.Union:
			if (!unionPossible)
			{
				return;
			}
			if (parts.Count == 2)
			{
				editor.BooleanOperation(opsType, parts[0], parts[1], true);
			}
			else
			{
				editor.MergeBody(parts, true);
			}
			break;
		case PEBooleanOperator.OpsTypeT.ExclusiveOr:
			if (otherPossible)
			{
				editor.ExclusiveOr(parts[0], parts[1], true);
			}
			break;
		default:
			if (otherPossible)
			{
				// The second selected part is subtracted from, or intersected with, the first.
				editor.BooleanOperation(opsType, parts[0], parts[1], true);
			}
			break;
		}
	}

	/// <summary>
	/// Shows the second selected part as a punch while the subtract button is hovered.
	/// </summary>
	public void UpdateTempSubtractPart()
	{
		bool unionPossible, otherPossible;
		GetIsCSGPossible(out unionPossible, out otherPossible);
		PEPart part = otherPossible ? SelectionManager.Instance.SelectedPartsToTransform[1] : null;
		if (part == m_tempSubtractPart)
		{
			return;
		}
		ResetTempSubtractPart();
		if (part != null)
		{
			m_tempSubtractPart = part;
			SetTemporaryPunch(part, true);
		}
	}

	public void ResetTempSubtractPart()
	{
		if (m_tempSubtractPart != null)
		{
			SetTemporaryPunch(m_tempSubtractPart, false);
			m_tempSubtractPart = null;
		}
	}

	private static void SetTemporaryPunch(PEPart part, bool value)
	{
		part.SetTemporaryPunch(value);
		if (part.Drawable != null)
		{
			part.Drawable.UpdatePartMesh(false);
		}
	}

	private static bool IsShape(PEPart part)
	{
		return part != null && part.Model != null && !part.Model.IsTool;
	}

	public static void GetIsGroupUngroupPossible(out bool isGroupPossible, out bool isUngroupPossible, out bool isAddToGroupPossible, out bool isRemoveFromGroupPossible)
	{
		isGroupPossible = isUngroupPossible = isAddToGroupPossible = isRemoveFromGroupPossible = false;
		List<PEPart> parts = SelectionManager.Instance.SelectingList;
		if (parts == null || parts.Count == 0)
		{
			return;
		}
		isGroupPossible = parts.Count >= 2;
		isAddToGroupPossible = true;
		foreach (PEPart part in parts)
		{
			if (part.Model != null && part.Model.IsGrouped)
			{
				isUngroupPossible = true;
			}
			if (part.ParentPart != null)
			{
				isRemoveFromGroupPossible = true;
			}
		}
	}

	public static bool GetIsGenerateOutlinesPossible()
	{
		return IsShape(SelectionManager.Instance.GetSolePartSelected());
	}

	public static void GetIsCSGPossible(out bool isUnionPossible, out bool isOtherPossible)
	{
		List<PEPart> parts = SelectionManager.Instance.SelectedPartsToTransform;
		bool allShapes = parts != null && parts.Count >= 2;
		if (allShapes)
		{
			foreach (PEPart part in parts)
			{
				allShapes &= IsShape(part);
			}
		}
		isUnionPossible = allShapes;
		isOtherPossible = allShapes && parts.Count == 2;
	}

	public static bool GetIsFreeScalePossible()
	{
		return IsShape(SelectionManager.Instance.GetSolePartSelected());
	}

	/// <summary>
	/// The sole selected shape that has a textured version, whose decal image can be edited; null
	/// otherwise.
	/// </summary>
	public static PEPart GetTexEditPossiblePart()
	{
		PEPart part = SelectionManager.Instance.GetSolePartSelected();
		if (!IsShape(part) || UVMapManager.Instance.GetTexFileName(part) == null)
		{
			return null;
		}
		return part;
	}

	/// <summary>
	/// True when the widget that last took the keyboard is a text input, so edit shortcuts belong to it.
	/// </summary>
	public static bool IsLastSelectedObjectTextBox()
	{
		GameObject selected = UICamera.selectedObject;
		return selected != null && selected.GetComponent<UIInput>() != null;
	}

	public static void HandleHelp()
	{
		Application.OpenURL(HelpURL);
	}

	public static void HandleUserForum()
	{
		Application.OpenURL(UserForumURL);
	}

	public static void HandleTermsOfService()
	{
		Application.OpenURL(TermsOfServiceURL);
	}

	public static void HandleLDraw()
	{
		Application.OpenURL(LDrawURL);
	}
}
