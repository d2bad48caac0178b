/*
 * Vector input for the eraser size. It writes changes to EraseBrickManager and redisplays the size
 * on mode or length unit changes.
 */
using UnityEngine;

public class SubToolBar_EraserSize : VectorInput
{
	private void Start()
	{
		Init();
		ToolManager.Instance.onModeChanged += UpdateLabel;
		onInputChanged += OnSizeChanged;
		Preferences.Instance.BLPartEditorConfig.onChangedLengthUnit += OnChangeLengthUnit;
		UpdateLabel();
	}

	private void OnSizeChanged(Vector3 value)
	{
		// Only sizes that are positive on every axis are stored; other values are ignored.
		if (value.x > 0f && value.y > 0f && value.z > 0f)
		{
			EraseBrickManager.Instance.Size = value;
		}
	}

	private void UpdateLabel()
	{
		if (ToolManager.Instance.SubMode == ToolSubModeT.Eraser)
		{
			SetLabel(EraseBrickManager.Instance.Size, true);
		}
	}

	private void OnChangeLengthUnit()
	{
		base.transform.Find("End").GetComponent<UILabel>().text = Preferences.Instance.BLPartEditorConfig.LengthUnit.UnitString();
		UpdateLabel();
	}
}
