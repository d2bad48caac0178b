/*
 * Lays out the sub toolbar for the current tool mode and sub mode. On Start, and whenever
 * ToolManager reports a real mode or sub mode change, UpdateButtons shows or hides the fixed
 * option panels and, where needed, rebuilds the row of SubToolBar_Button items inside Container.
 * Each Init method places its buttons left to right by chaining the offset that SetParent returns,
 * and sets a default detail when ToolManager has none. The Capped panel is also refreshed on every
 * selection change.
 */
using System.Collections.Generic;
using UnityEngine;

public class SubToolBar_Main : MonoBehaviour
{
	private UIWidget m_containerWidget;

	private GameObject m_eraseSizeGO;

	private GameObject m_eraseOptionGO;

	private GameObject m_positionGO;

	private GameObject m_selectGO;

	private GameObject m_selectPrimitiveGO;

	private GameObject m_selectTriangleGO;

	private GameObject m_cappedGO;

	private GameObject m_brickHeightGO;

	private ToolModeT m_mode;

	private ToolSubModeT m_subMode;

	private HashSet<ToolSubModeT> m_eraserModeSet;

	private void GetComponents()
	{
		m_containerWidget = base.transform.Find("Container").GetComponent<UIWidget>();
		m_eraseSizeGO = base.transform.Find("Size").gameObject;
		m_eraseOptionGO = base.transform.Find("EraseOption").gameObject;
		m_positionGO = base.transform.Find("Position").gameObject;
		m_selectGO = base.transform.Find("Select").gameObject;
		m_selectPrimitiveGO = base.transform.Find("Primitive").gameObject;
		m_selectTriangleGO = base.transform.Find("Triangle").gameObject;
		m_cappedGO = base.transform.Find("Capped").gameObject;
		m_brickHeightGO = base.transform.Find("BrickHeight").gameObject;
	}

	private void OnModeChanged()
	{
		// Compares against the cached pair so events that leave both unchanged cause no rebuild.
		if (m_mode != ToolManager.Instance.Mode || m_subMode != ToolManager.Instance.SubMode)
		{
			UpdateButtons();
		}
	}

	private void InitEventHandler()
	{
		ToolManager.Instance.onModeChanged += OnModeChanged;
		ToolManager.Instance.onSubModeChanged += OnModeChanged;
		EventDelegate.Add(SelectionManager.Instance.onChanged, UpdateCapped);
	}

	private void Start()
	{
		m_eraserModeSet = new HashSet<ToolSubModeT>();
		m_eraserModeSet.Add(ToolSubModeT.Eraser);
		m_eraserModeSet.Add(ToolSubModeT.LineEraser);
		m_eraserModeSet.Add(ToolSubModeT.TextureEraser);
		GetComponents();
		InitEventHandler();
		UpdateButtons();
	}

	private void UpdateCapped()
	{
		// Uses the cached m_mode but the live sub mode, and needs a sole selected part that
		// IsCappedNeeded accepts.
		bool isOn = m_mode == ToolModeT.Conn && ToolManager.Instance.SubMode == ToolSubModeT.Brick && SubToolBar_Capped.IsCappedNeeded(SelectionManager.Instance.GetSolePartSelected());
		m_cappedGO.SetActive(isOn);
	}

	private void UpdateButtons()
	{
		m_mode = ToolManager.Instance.Mode;
		// Keeps the previous sub mode for the rebuild check below.
		ToolSubModeT subMode = m_subMode;
		m_subMode = ToolManager.Instance.SubMode;
		m_selectGO.SetActive(m_mode == ToolModeT.Build && m_subMode == ToolSubModeT.Select);
		m_selectPrimitiveGO.SetActive(m_mode == ToolModeT.Build && m_subMode == ToolSubModeT.Primitive);
		m_selectTriangleGO.SetActive(m_mode == ToolModeT.Build && m_subMode == ToolSubModeT.Triangle);
		m_positionGO.SetActive(m_subMode == ToolSubModeT.Brick || m_subMode == ToolSubModeT.Primitive);
		m_eraseSizeGO.SetActive(m_subMode == ToolSubModeT.Eraser);
		m_eraseOptionGO.SetActive(m_subMode == ToolSubModeT.Eraser);
		m_brickHeightGO.SetActive(m_mode == ToolModeT.Build && m_subMode == ToolSubModeT.Brick);
		UpdateCapped();
		// The row is rebuilt unless both the old and new sub modes are eraser modes. Moving
		// between Eraser, LineEraser and TextureEraser keeps the same three buttons, which already
		// carry their own sub modes.
		if (!m_eraserModeSet.Contains(m_subMode) || !m_eraserModeSet.Contains(subMode))
		{
			// Sub modes with no case in the switch are left with an empty row.
			NGUITools.DestroyChildren(m_containerWidget.transform);
			switch (m_subMode)
			{
			case ToolSubModeT.Element:
				InitSubModeElement();
				break;
			case ToolSubModeT.Brick:
			case ToolSubModeT.Stud:
			case ToolSubModeT.Bottom:
			case ToolSubModeT.Acc:
			case ToolSubModeT.Hole:
				InitEtcs();
				break;
			case ToolSubModeT.Eraser:
			case ToolSubModeT.LineEraser:
			case ToolSubModeT.TextureEraser:
				InitEraser();
				break;
			}
		}
	}

	private void InitSubModeElement()
	{
		int left = 0;
		PEModel.ModelTypeT[] modelTypes = new PEModel.ModelTypeT[3]
		{
			PEModel.ModelTypeT.Stud,
			PEModel.ModelTypeT.BottomTube,
			PEModel.ModelTypeT.Accessory
		};
		string[] names = new string[3] { "Stud", "Bottoms", "Acc." };
		string[] descs = new string[3] { "Select studs only", "Select bottom components only", "Select accessories only" };
		if (ToolManager.Instance.Mode == ToolModeT.Conn)
		{
			descs[1] = "Select bottom connectivities only";
		}
		string[] iconSpriteNames = new string[3] { "elm-stud", "elm-bottom", "elm-acc" };
		for (int i = 0; i < modelTypes.Length; i++)
		{
			// Details are lowercased enum names, e.g. "stud", which UpdateIcon compares with
			// ToolManager's detail, ignoring case.
			left = SubToolBar_Button.Instantiate(m_mode, m_subMode, modelTypes[i].ToString().ToLower(), names[i], descs[i], iconSpriteNames[i]).SetParent(m_containerWidget.transform, left);
		}
		// Selects the first type, studs, by default when no detail is set yet.
		if (string.IsNullOrEmpty(ToolManager.Instance.Detail))
		{
			ToolManager.Instance.SetDetail(m_mode, m_subMode, modelTypes[0].ToString().ToLower());
		}
	}

	private void InitEraser()
	{
		int left = 0;
		ToolSubModeT[] subModes = new ToolSubModeT[3]
		{
			ToolSubModeT.Eraser,
			ToolSubModeT.LineEraser,
			ToolSubModeT.TextureEraser
		};
		string[] names = new string[3] { "Shape", "Line", "Texture" };
		string[] descs = new string[3] { "Erase shapes", "Erase outlines", "Erase texture" };
		string[] iconSpriteNames = new string[3] { "era-shape", "era-outline", "era-texture" };
		for (int i = 0; i < subModes.Length; i++)
		{
			// Each eraser button uses its own sub mode, with its lowercased label as detail:
			// "shape", "line" or "texture".
			left = SubToolBar_Button.Instantiate(m_mode, subModes[i], names[i].ToLower(), names[i], descs[i], iconSpriteNames[i]).SetParent(m_containerWidget.transform, left);
		}
		if (string.IsNullOrEmpty(ToolManager.Instance.Detail))
		{
			ToolManager.Instance.SetDetail(m_mode, m_subMode, names[0].ToLower());
		}
	}

	/// <summary>
	/// Builds one button per tool element and returns the right edge reached, or 0 when the mode
	/// has no tool.
	/// </summary>
	private int InitEtcs()
	{
		ToolBase toolBase = ToolManager.Instance.GetToolBase(m_mode, m_subMode);
		if (toolBase == null)
		{
			return 0;
		}
		int left = 0;
		int elementCount = toolBase.ElementCount;
		// For Conn/Stud without HasNewPartsInternal the last element is left out; e.g. 5 elements
		// yield buttons for indices 0 to 3.
		if (!BLPartEditor.Instance.HasNewPartsInternal && m_mode == ToolModeT.Conn && m_subMode == ToolSubModeT.Stud)
		{
			elementCount--;
		}
		for (int i = 0; i < elementCount; i++)
		{
			string name = toolBase.GetName(i);
			string partName = toolBase.GetPartName(i);
			string iconSpriteName = toolBase.GetIconSpriteName(i);
			string desc = toolBase.GetDesc(i);
			// Elements without an icon get no button and take no width.
			if (!string.IsNullOrEmpty(iconSpriteName))
			{
				left = SubToolBar_Button.Instantiate(m_mode, m_subMode, partName, name, desc, iconSpriteName).SetParent(m_containerWidget.transform, left);
			}
		}
		if (m_subMode == ToolSubModeT.Acc)
		{
			string moreDesc = "More accessory components";
			if (m_mode == ToolModeT.Conn)
			{
				moreDesc = "More accessory connectivities";
			}
			// The More button has null details, so pressing it sets no detail. Instead, its
			// handler returns it to Normal and opens the accessory window.
			SubToolBar_Button sub_button = SubToolBar_Button.Instantiate(m_mode, m_subMode, null, "More", moreDesc, "acc-more");
			left = sub_button.SetParent(m_containerWidget.transform, left);
			sub_button.onClicked += delegate
			{
				sub_button.SetState(SBButtonColor.State.Normal, false);
				AccessoryWindow.Instantiate();
			};
		}
		return left;
	}
}
