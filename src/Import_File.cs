/*
 * Runs the file-import panel of the import window. A file chosen through the file browser is
 * loaded by the editor and handed back through a callback into a pending field. Update picks that
 * field up on the next frame and starts a coroutine that waits for the model and its child parts
 * to load while reporting progress. When loading ends, the panel shows the file name and,
 * depending on the extension, LDraw author and description, PNG pixel size or the size controls,
 * and it sets scale and outline defaults. The scale percentage and the per-axis dimension inputs
 * stay consistent through a shared scale factor and a rounded size derived from the part's
 * original size.
 */
using LinearAlgebra;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Import_File : MonoBehaviour
{
	public PEPart Part
	{
		get
		{
			return this.m_part;
		}
	}

	public float Scale
	{
		get
		{
			return this.m_scale;
		}
	}

	public bool IsFixedSize
	{
		get
		{
			return this.m_isFixedSize;
		}
	}

	public bool IsOutlineGeneratingNeeded
	{
		get
		{
			// Outline state is held only in the checkbox sprite name, with no separate flag, so
			// the sprite toggle set up in InitEventListener is what this property reads.
			return this.m_createOutline.spriteName == "checkbox-on";
		}
	}

	public Import_File()
	{
	}

	/// <summary>
	/// Stores the part, records its unscaled size and derives the displayed size from the saved
	/// import scale, rounded to 0.01 per axis by m_roundVector; e.g. origSize (40, 24, 20) at scale
	/// 0.5 gives (20, 12, 10). Passing -1 to UpdateContents refreshes every size input and the
	/// scale input.
	/// </summary>
	private void SetValue(PEPart part, string fileName)
	{
		this.m_part = part;
		this.m_origSize = part.Size;
		this.m_scale = Preferences.Instance.BLPartEditorConfig.ImportScale;
		this.m_size = Vector3Util.Round(this.m_scale * this.m_origSize, this.m_roundVector);
		this.m_fileName.text = fileName;
		this.UpdateContents(-1f);
		// Texture models hide the Y (height) input and show the unit label that sits beside the
		// inputs, because m_unitLabelWithHeight is a child of the Y input and disappears with it.
		if (part.Model.ModelType == PEModel.ModelTypeT.Texture)
		{
			this.m_sizeInput[1].gameObject.SetActive(false);
			this.m_unitLabelWithNoHeight.gameObject.SetActive(true);
		}
		else
		{
			this.m_sizeInput[1].gameObject.SetActive(true);
			this.m_unitLabelWithNoHeight.gameObject.SetActive(false);
		}
		// Files ending in these extensions default to no outline generation, while any other file,
		// e.g. "model.obj", turns the checkbox on; matching ignores case through ToLower.
		string[] noOutlineExtensions = new string[] { ".ldr", ".mpd", ".lxf", ".lxfml", ".dat", ".png", ".part" };
		string lowerFileName = fileName.ToLower();
		bool isOutlineNeeded = true;
		foreach (string extension in noOutlineExtensions)
		{
			if (lowerFileName.EndsWith(extension))
			{
				isOutlineNeeded = false;
				break;
			}
		}
		if (isOutlineNeeded)
		{
			this.m_createOutline.spriteName = "checkbox-on";
		}
		else
		{
			this.m_createOutline.spriteName = "checkbox-off";
		}
	}

	/// <summary>
	/// GetComponents must run before InitEventListener because the listeners attach to the widgets
	/// it looks up; Remove then leaves the panel in its choose-a-file state.
	/// </summary>
	private void Start()
	{
		this.GetComponents();
		this.InitEventListener();
		this.m_lengthUnit = Preferences.Instance.BLPartEditorConfig.LengthUnit;
		this.m_unitLabelWithHeight.text = this.m_lengthUnit.UnitString();
		this.m_unitLabelWithNoHeight.text = this.m_lengthUnit.UnitString();
		this.Remove();
	}

	/// <summary>
	/// axis names the input the user is editing so it is not overwritten: 0 to 2 skip that size
	/// input, 3 skips the scale input, and -1 refreshes all of them. In fixed-size mode the scale
	/// and dimension controls are shown normal with colliders on; otherwise they are shown disabled
	/// with colliders off, so they take no clicks.
	/// </summary>
	private void UpdateContents(float axis)
	{
		this.m_fixedSizeOn.IsChecked = this.m_isFixedSize;
		this.m_fixedSizeOff.IsChecked = !this.m_isFixedSize;
		if (this.m_isFixedSize)
		{
			this.m_labelFixedSizeOn.ambigiousFont = BLPartEditor.FontBold;
			this.m_labelFixedSizeOff.ambigiousFont = BLPartEditor.FontRegular;
			SBButtonColor[] scaleButtons = this.m_scaleTr.GetComponents<SBButtonColor>();
			for (int i = 0; i < scaleButtons.Length; i++)
			{
				scaleButtons[i].SetState(SBButtonColor.State.Normal, false);
			}
			SBButtonColor[] dimensionButtons = this.m_dimensionTr.GetComponents<SBButtonColor>();
			for (int i = 0; i < dimensionButtons.Length; i++)
			{
				dimensionButtons[i].SetState(SBButtonColor.State.Normal, false);
			}
			this.m_scaleBox.enabled = true;
			for (int i = 0; i < this.m_sizeBox.Length; i++)
			{
				this.m_sizeBox[i].enabled = true;
			}
		}
		else
		{
			this.m_labelFixedSizeOn.ambigiousFont = BLPartEditor.FontRegular;
			this.m_labelFixedSizeOff.ambigiousFont = BLPartEditor.FontBold;
			SBButtonColor[] scaleButtons = this.m_scaleTr.GetComponents<SBButtonColor>();
			for (int i = 0; i < scaleButtons.Length; i++)
			{
				scaleButtons[i].SetState(SBButtonColor.State.Disabled, false);
			}
			SBButtonColor[] dimensionButtons = this.m_dimensionTr.GetComponents<SBButtonColor>();
			for (int i = 0; i < dimensionButtons.Length; i++)
			{
				dimensionButtons[i].SetState(SBButtonColor.State.Disabled, false);
			}
			this.m_scaleBox.enabled = false;
			for (int i = 0; i < this.m_sizeBox.Length; i++)
			{
				this.m_sizeBox[i].enabled = false;
			}
		}
		// m_size is kept in LDraw units and is converted to the chosen length unit only for
		// display.
		Vector3 unitFromLDU = this.m_lengthUnit.GetUnitFromLDU(this.m_size);
		for (int i = 0; i < 3; i++)
		{
			if (i != (int)axis)
			{
				this.m_sizeInput[i].Set(unitFromLDU[i].ToString(), false);
			}
		}
		if (axis != 3f)
		{
			// Scale is shown as a percentage, e.g. 0.5 displays as "50".
			this.m_scaleInput.Set((this.m_scale * 100f).ToString(), false);
		}
	}

	/// <summary>
	/// Both Start and Remove call this, so the m_isInitialized guard makes whichever runs first do
	/// the lookups exactly once.
	/// </summary>
	private void GetComponents()
	{
		if (this.m_isInitialized)
		{
			return;
		}
		this.m_isInitialized = true;
		this.m_openedGO = base.transform.Find("FileInfo").Find("Opened").gameObject;
		this.m_chooseGO = base.transform.Find("FileInfo").Find("Choose").gameObject;
		this.m_descGO = base.transform.Find("Desc").gameObject;
		this.m_sizeGO = base.transform.Find("Size").gameObject;
		this.m_ldrawGO = base.transform.Find("LDraw").gameObject;
		this.m_pngGO = base.transform.Find("PNG").gameObject;
		this.m_fileName = this.m_openedGO.transform.Find("FileName").GetComponent<UILabel>();
		this.m_fixedSizeOff = this.m_sizeGO.transform.Find("FixedSizeOff").Find("RadioButton").GetComponent<SBButton>();
		this.m_labelFixedSizeOff = this.m_fixedSizeOff.transform.Find("Label").GetComponent<UILabel>();
		this.m_fixedSizeOn = this.m_sizeGO.transform.Find("FixedSizeOn").Find("RadioButton").GetComponent<SBButton>();
		this.m_labelFixedSizeOn = this.m_fixedSizeOn.transform.Find("Label").GetComponent<UILabel>();
		this.m_scaleTr = this.m_sizeGO.transform.Find("Scale");
		this.m_scaleInput = this.m_scaleTr.Find("ScaleValue").GetComponent<UIInput>();
		this.m_scaleBox = this.m_scaleInput.transform.GetComponent<BoxCollider>();
		this.m_dimensionTr = this.m_sizeGO.transform.Find("Dimension");
		this.m_createOutline = this.m_sizeGO.transform.Find("CheckBox").Find("Value").GetComponent<UISprite>();
		this.m_ldrawAuthor = this.m_ldrawGO.transform.Find("Author").GetComponent<UILabel>();
		this.m_ldrawDesc = this.m_ldrawGO.transform.Find("Desc").GetComponent<UILabel>();
		this.m_pngSize = this.m_pngGO.transform.Find("Size").GetComponent<UILabel>();
		this.m_sizeInput = new UIInput[3];
		this.m_sizeBox = new BoxCollider[3];
		string[] inputNames = new string[] { "XValue", "YValue", "ZValue" };
		for (int i = 0; i < 3; i++)
		{
			this.m_sizeInput[i] = this.m_dimensionTr.Find(inputNames[i]).GetComponent<UIInput>();
			this.m_sizeBox[i] = this.m_sizeInput[i].transform.GetComponent<BoxCollider>();
		}
		this.m_unitLabelWithNoHeight = this.m_dimensionTr.Find("Unit").GetComponent<UILabel>();
		this.m_unitLabelWithHeight = this.m_sizeInput[1].transform.Find("Unit").GetComponent<UILabel>();
	}

	/// <summary>
	/// Drops the part, shows the choose-file area and description, and hides the opened-file, size,
	/// LDraw and PNG sections.
	/// </summary>
	public void Remove()
	{
		this.GetComponents();
		this.m_part = null;
		this.m_openedGO.SetActive(false);
		this.m_chooseGO.SetActive(true);
		this.m_sizeGO.SetActive(false);
		this.m_descGO.SetActive(true);
		this.m_ldrawGO.SetActive(false);
		this.m_pngGO.SetActive(false);
	}

	/// <summary>
	/// m_file is set by the openModelByPath callback in Choose; clearing it right after starting
	/// the coroutine means each loaded file starts exactly one import.
	/// </summary>
	private void Update()
	{
		if (this.m_file == null)
		{
			return;
		}
		base.StartCoroutine(this.ImportFileCo(this.m_file));
		this.m_file = null;
	}

	private IEnumerator ImportFileCo(PEFile partFile)
	{
		if (ProgressBox.current == null)
		{
			ProgressBox.Instance(true, true);
		}
		// When the imported file has the same file name as the file open in the editor, the import
		// is renamed through the model library so the two stay apart.
		string openFileName = Path.GetFileName(BLPartEditor.Instance.LoadedPEFile.Path);
		string importFileName = Path.GetFileName(partFile.Path);
		if (openFileName == importFileName)
		{
			partFile.Path = PEModelLibrary.Instance.NewFileName(importFileName);
		}
		// Polls once per frame. While the active model itself is not loaded, progress shows 0 of
		// 1; once it is, loaded children are counted, e.g. 3 of 5 shows 3/5 and waits another
		// frame. A loaded model with no children counts as fully loaded, and an abort from the
		// progress box ends the coroutine without filling the panel.
		while (true)
		{
			if (ProgressBox.current.IsAborted)
			{
				ProgressBox.current.Complete();
				yield break;
			}
			int partCount = 0;
			int loadedCount = 0;
			bool isAllLoaded = true;
			if (!PEModelLibrary.Instance.IsModelLoaded(partFile.ActiveModel.FileName, false))
			{
				partCount = 1;
				loadedCount = 0;
				isAllLoaded = false;
			}
			else
			{
				foreach (PEPart child in partFile.ActiveModel.ChildList)
				{
					partCount++;
					if (PEModelLibrary.Instance.IsPartLoaded(child))
					{
						loadedCount++;
					}
					else
					{
						isAllLoaded = false;
					}
				}
			}
			ProgressBox.current.setProgressInfo(loadedCount, partCount);
			if (isAllLoaded)
			{
				break;
			}
			yield return null;
		}
		ProgressBox.current.Complete();
		// SetValue runs before the extension branch below, so the scale it derived can be
		// replaced: LDraw-style files set scale to 1, PNG keeps it, and other formats reload the
		// saved import scale and show the size controls.
		this.SetValue(partFile.GetImportingPart(), Path.GetFileName(partFile.Path));
		if (this.m_part != null && this.m_part.Model != null)
		{
			GameWorld.CheckNotFoundParts(this.m_part.Model);
		}
		this.m_openedGO.SetActive(true);
		this.m_chooseGO.SetActive(false);
		string lowerFileName = this.m_fileName.text.ToLower();
		if (lowerFileName.EndsWith(".dat") || lowerFileName.EndsWith(".ldr") || lowerFileName.EndsWith(".part"))
		{
			this.m_ldrawGO.SetActive(true);
			// An empty author shows "Unknown", and an empty description falls back to the
			// lowercased file name.
			if (string.IsNullOrEmpty(this.m_part.Model.Author))
			{
				this.m_ldrawAuthor.text = "Unknown";
			}
			else
			{
				this.m_ldrawAuthor.text = this.m_part.Model.Author;
			}
			if (string.IsNullOrEmpty(this.m_part.Model.Description))
			{
				this.m_ldrawDesc.text = lowerFileName;
			}
			else
			{
				this.m_ldrawDesc.text = this.m_part.Model.Description;
			}
			this.m_scale = 1f;
		}
		else if (lowerFileName.EndsWith(".png"))
		{
			// The PNG size label appears only when the part's model really is a texture model.
			PEModelTexture textureModel = this.m_part.Model as PEModelTexture;
			if (textureModel != null)
			{
				this.m_pngGO.SetActive(true);
				this.m_pngSize.text = string.Concat(new string[]
				{
					textureModel.Tex.Texture.width.ToString(),
					" X ",
					textureModel.Tex.Texture.height.ToString(),
					" px"
				});
			}
		}
		else
		{
			this.m_scale = Preferences.Instance.BLPartEditorConfig.ImportScale;
			this.m_sizeGO.SetActive(true);
		}
		this.m_descGO.SetActive(false);
		yield break;
	}

	/// <summary>
	/// Opens an asynchronous file picker and has the editor load the chosen path, storing the
	/// loaded file in m_file for Update. A progress box is created here only if none is showing,
	/// and ImportFileCo reuses it.
	/// </summary>
	private void Choose()
	{
		FileBrowserHelper.ImportModelAsync(delegate(string filePath)
		{
			if (ProgressBox.current == null)
			{
				ProgressBox.Instance(false, true);
				ProgressBox.current.Text = "Reading the file...";
				ProgressBox.current.setProgressInfo(0, 1);
			}
			BLPartEditor.Instance.openModelByPath(filePath, delegate(PEFile loadedFile)
			{
				ProgressBox.current.Text = "Loading parts...";
				this.m_file = loadedFile;
			}, false);
		}, null);
	}

	private void InitEventListener()
	{
		EventDelegate.Add(this.m_openedGO.transform.Find("Remove").GetComponent<SBButton>().onClick, new EventDelegate.Callback(this.Remove));
		EventDelegate.Add(this.m_chooseGO.transform.Find("Choose").GetComponent<UIButton>().onClick, new EventDelegate.Callback(this.Choose));
		EventDelegate.Add(this.m_fixedSizeOff.onClick, delegate
		{
			this.m_isFixedSize = false;
			this.UpdateContents(-1f);
		});
		EventDelegate.Add(this.m_fixedSizeOn.onClick, delegate
		{
			this.m_isFixedSize = true;
			this.UpdateContents(-1f);
		});
		EventDelegate.Add(this.m_scaleInput.onChange, delegate
		{
			float scale;
			if (float.TryParse(this.m_scaleInput.value, out scale))
			{
				scale *= 0.01f;
				if (scale == 0f)
				{
					return;
				}
				this.m_scale = scale;
				this.m_size = Vector3Util.Round(this.m_scale * this.m_origSize, this.m_roundVector);
			}
			this.UpdateContents(3f);
		});
		for (int i = 0; i < 3; i++)
		{
			// The index is copied into a per-iteration local so each closure keeps its own axis
			// instead of sharing the loop variable.
			int axis = i;
			EventDelegate.Add(this.m_sizeInput[axis].onChange, delegate
			{
				float size;
				if (float.TryParse(this.m_sizeInput[axis].value, out size))
				{
					// Zero on either side is ignored so the ratio never divides by zero or
					// collapses the part. The typed value is converted from the display unit back
					// to LDraw units, and its ratio to the original size on that axis becomes the
					// uniform scale; e.g. origSize.x 40 and a typed 20 LDU give scale 0.5, so y 24
					// becomes 12.
					if (this.m_origSize[axis] == 0f || size == 0f)
					{
						return;
					}
					size = LengthExtenstions.UnitValue(this.m_lengthUnit) * size;
					this.m_scale = size / this.m_origSize[axis];
					this.m_size = Vector3Util.Round(this.m_scale * this.m_origSize, this.m_roundVector);
				}
				this.UpdateContents(axis);
			});
		}
		// Clicking the checkbox flips its sprite, and IsOutlineGeneratingNeeded reads that sprite.
		this.m_createOutline.transform.GetComponent<UIEventListener>().onClick += delegate(GameObject item)
		{
			if (this.m_createOutline.spriteName == "checkbox-on")
			{
				this.m_createOutline.spriteName = "checkbox-off";
			}
			else
			{
				this.m_createOutline.spriteName = "checkbox-on";
			}
		};
	}

	private UILabel m_fileName;

	private GameObject m_openedGO;

	private GameObject m_chooseGO;

	private GameObject m_descGO;

	private GameObject m_sizeGO;

	private GameObject m_ldrawGO;

	private GameObject m_pngGO;

	/// <summary>
	/// Fixed-size mode is the default and is the mode in which the scale and dimension inputs are
	/// enabled.
	/// </summary>
	private bool m_isFixedSize = true;

	private SBButton m_fixedSizeOff;

	private UILabel m_labelFixedSizeOff;

	private SBButton m_fixedSizeOn;

	private UILabel m_labelFixedSizeOn;

	private Transform m_scaleTr;

	private Transform m_dimensionTr;

	private UIInput m_scaleInput;

	private UIInput[] m_sizeInput;

	private UILabel m_unitLabelWithNoHeight;

	private UILabel m_unitLabelWithHeight;

	private UILabel m_ldrawAuthor;

	private UILabel m_ldrawDesc;

	private UILabel m_pngSize;

	private LengthUnitT m_lengthUnit;

	private BoxCollider m_scaleBox;

	private BoxCollider[] m_sizeBox;

	private UISprite m_createOutline;

	/// <summary>
	/// Uniform scale factor where 1 is the original size; shown to the user as a percentage.
	/// </summary>
	private float m_scale;

	/// <summary>
	/// Scaled size in LDraw units, recomputed from m_origSize and m_scale and rounded to 0.01
	/// whenever scale changes.
	/// </summary>
	private Vector3 m_size;

	private Vector3 m_origSize;

	private Vector3 m_roundVector = 0.01f * Vector3.one;

	private PEPart m_part;

	/// <summary>
	/// Loaded file waiting for Update to start its import; null when nothing is pending.
	/// </summary>
	private PEFile m_file;

	private bool m_isInitialized;
}
