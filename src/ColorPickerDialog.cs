/*
 * Edits one RGB colour through a picker texture, three decimal fields and a six-digit hex field.
 * SetColor keeps them in step: it stores the colour, rewrites every field and the preview sprite,
 * and raises onColorChange. Change handlers apply only input that parses and otherwise do nothing.
 * Deselect handlers also restore the last good value when the text is empty or does not parse. The
 * caller sets the start colour through Instantiate and the public delegates before Start runs.
 * Okay passes the final colour to onOkay, Cancel calls onCancel, and both destroy the window.
 */
using System;
using System.Globalization;
using UnityEngine;

public class ColorPickerDialog : MonoBehaviour
{
	public delegate void VoidDelegate();
	public delegate void ColorDelegate(Color color);

	/// <summary>
	/// m_color is set here before Start, so initComponents can seed the fields and the preview from
	/// it.
	/// </summary>
	public static ColorPickerDialog Instantiate(Color color)
	{
		var newDlg = Instantiate(Resources.Load("Prefabs/Windows/ColorPickerDialog")) as GameObject;

		newDlg.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
		newDlg.transform.localScale = Vector3.one;
		newDlg.transform.localPosition = Vector3.zero;

		var drag = newDlg.transform.GetComponent<UIDragObject>() as UIDragObject;
		drag.restrictWithinPanel = true;
		drag.contentRect = newDlg.GetComponent<UIWidget>();
		drag.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

		var dlg = newDlg.GetComponent<ColorPickerDialog>() as ColorPickerDialog;
		dlg.m_color = color;

		return dlg;
	}

	void initComponents()
	{
		var panel = transform.Find("Panel");

		m_colorPicker = panel.Find("ColorPickerTexture").GetComponent<UIColorPicker>();
		m_colorSprite = panel.Find("Sprite").GetComponent<UISprite>();
		m_colorSprite.color = m_color;

		var rgbPanel = panel.Find("RGB");
		m_redInputField = rgbPanel.Find("R").GetComponent<UIInput>();
		m_redInputField.label.text = "";
		m_greenInputField = rgbPanel.Find("G").GetComponent<UIInput>();
		m_greenInputField.label.text = "";
		m_blueInputField = rgbPanel.Find("B").GetComponent<UIInput>();
		m_greenInputField.label.text = "";
		m_hexaCodeInputField = panel.Find("Hex").GetComponent<UIInput>();

		// Forced so the fields are filled even though m_color already equals the colour being set.
		SetColor(m_color, true);
	}

	void initEventHandler()
	{
		EventDelegate.Add(m_colorPicker.onPoint, delegate ()
		{
			// Not forced, so a picker point that lands on the current colour leaves the fields
			// untouched.
			SetColor(m_colorPicker.value);
		});

		EventDelegate.Add(m_redInputField.onChange, OnInputRed);
		EventDelegate.Add(m_redInputField.onDeselected, OnDeselectInputRed);

		EventDelegate.Add(m_greenInputField.onChange, OnInputGreen);
		EventDelegate.Add(m_greenInputField.onDeselected, OnDeselectInputGreen);

		EventDelegate.Add(m_blueInputField.onChange, OnInputBlue);
		EventDelegate.Add(m_blueInputField.onDeselected, OnDeselectInputBlue);

		EventDelegate.Add(m_hexaCodeInputField.onChange, OnInputHexaCode);
		EventDelegate.Add(m_hexaCodeInputField.onDeselected, OnDeselectInputHexaCode);

		EventDelegate.Add(transform.Find("Panel").Find("Cancel").GetComponent<UIButton>().onClick, delegate ()
		{
			if (onCancel != null)
			{
				onCancel();
			}

			Destroy(gameObject);
		});

		EventDelegate.Add(transform.Find("Panel").Find("Okay").GetComponent<UIButton>().onClick, delegate ()
		{
			if (onOkay != null)
			{
				onOkay(m_color);
			}

			Destroy(gameObject);
		});
	}


	/// <summary>
	/// Only r, g and b are shown, and alpha passes through unchanged. Example: (0.5, 1, 0) gives
	/// the fields 127, 255 and 0 and the hex 7FFF00, because conversion truncates 127.5 to 127.
	/// </summary>
	private void SetColor(Color newColor, bool forced = false)
	{
		if (forced == false && m_color.Equals(newColor))
		{
			return;
		}

		m_color = newColor;

		int r = ConvertColorFloatToInt(newColor.r);
		int g = ConvertColorFloatToInt(newColor.g);
		int b = ConvertColorFloatToInt(newColor.b);

		m_redInputField.value = r.ToString();
		m_greenInputField.value = g.ToString();
		m_blueInputField.value = b.ToString();

		m_hexaCodeString = string.Format("{0}{1}{2}", r.ToString("X2"), g.ToString("X2"), b.ToString("X2"));
		m_hexaCodeInputField.value = m_hexaCodeString;

		m_colorSprite.color = newColor;

		if (onColorChange != null)
		{
			onColorChange(newColor);
		}
	}

	#region RGB Inputs
	/// <summary>
	/// Runs on every keystroke. An empty field is skipped so the user can clear it and retype, and
	/// a non-number is ignored. Forcing SetColor rewrites the field with the clamped value, so
	/// typing 300 leaves 255.
	/// </summary>
	void OnInputRed()
	{
		if (m_redInputField.value.Length == 0)
		{
			return;
		}

		try
		{
			int r = int.Parse(m_redInputField.value);

			m_color.r = ConvertColorIntToFloat(r);
			SetColor(m_color, true);
		}
		catch
		{
		}
	}

	/// <summary>
	/// On leaving the field, empty or unparseable text is replaced by the current red value, so the
	/// field does not stay invalid.
	/// </summary>
	void OnDeselectInputRed()
	{
		if (m_redInputField.value.Length == 0)
		{
			m_redInputField.value = ConvertColorFloatToInt(m_color.r).ToString();
			return;
		}

		try
		{
			int r = int.Parse(m_redInputField.value);

			m_color.r = ConvertColorIntToFloat(r);
			SetColor(m_color, true);
		}
		catch
		{
			m_redInputField.value = ConvertColorFloatToInt(m_color.r).ToString();
		}
	}

	void OnInputGreen()
	{
		if (m_greenInputField.value.Length == 0)
		{
			return;
		}

		try
		{
			int g = int.Parse(m_greenInputField.value);
			m_color.g = ConvertColorIntToFloat(g);

			SetColor(m_color, true);
		}
		catch
		{
		}
	}

	void OnDeselectInputGreen()
	{
		if (m_greenInputField.value.Length == 0)
		{
			m_greenInputField.value = ConvertColorFloatToInt(m_color.g).ToString();
		}

		try
		{
			int g = int.Parse(m_greenInputField.value);
			m_color.g = ConvertColorIntToFloat(g);

			SetColor(m_color, true);
		}
		catch
		{
			m_greenInputField.value = ConvertColorFloatToInt(m_color.g).ToString();
		}
	}

	void OnInputBlue()
	{
		if (m_blueInputField.value.Length == 0)
		{
			return;
		}

		try
		{
			int b = int.Parse(m_blueInputField.value);
			m_color.b = ConvertColorIntToFloat(b);
			SetColor(m_color, true);
		}
		catch
		{
		}
	}

	void OnDeselectInputBlue()
	{
		if (m_blueInputField.value.Length == 0)
		{
			m_blueInputField.value = ConvertColorFloatToInt(m_color.b).ToString();
			return;
		}

		try
		{
			int b = int.Parse(m_blueInputField.value);
			m_color.b = ConvertColorIntToFloat(b);
			SetColor(m_color, true);
		}
		catch
		{
			m_blueInputField.value = ConvertColorFloatToInt(m_color.b).ToString();
		}
	}
	#endregion

	#region Hex Code
	/// <summary>
	/// Waits until exactly six characters are present. Each pair is parsed as hex, so FF8000 gives
	/// 255, 128 and 0, which become 1.0, about 0.502 and 0.
	/// </summary>
	void OnInputHexaCode()
	{
		if (m_hexaCodeInputField.value.Length != 6)
		{
			return;
		}

		try
		{
			string hexaCode = m_hexaCodeInputField.value;
			NumberStyles hexStyle = NumberStyles.HexNumber;
			int r = int.Parse(hexaCode.Substring(0, 2), hexStyle);
			int g = int.Parse(hexaCode.Substring(2, 2), hexStyle);
			int b = int.Parse(hexaCode.Substring(4, 2), hexStyle);

			m_color.r = ConvertColorIntToFloat(r);
			m_color.g = ConvertColorIntToFloat(g);
			m_color.b = ConvertColorIntToFloat(b);

			SetColor(m_color, true);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Unlike the change handler, a wrong length here becomes an exception, so the catch puts back
	/// the last hex string that SetColor produced.
	/// </summary>
	void OnDeselectInputHexaCode()
	{
		if (m_hexaCodeInputField.value.Length == 0)
		{
			m_hexaCodeInputField.value = m_hexaCodeString;
			return;
		}

		try
		{
			string hexaCode = m_hexaCodeInputField.value;
			if (hexaCode.Length != 6)
			{
				throw new Exception("wrong hex format");
			}

			NumberStyles hexStyle = NumberStyles.HexNumber;
			int r = int.Parse(hexaCode.Substring(0, 2), hexStyle);
			int g = int.Parse(hexaCode.Substring(2, 2), hexStyle);
			int b = int.Parse(hexaCode.Substring(4, 2), hexStyle);

			m_color.r = ConvertColorIntToFloat(r);
			m_color.g = ConvertColorIntToFloat(g);
			m_color.b = ConvertColorIntToFloat(b);


			SetColor(m_color, true);
		}
		catch
		{
			m_hexaCodeInputField.value = m_hexaCodeString;
		}
	}
	#endregion

	/// <summary>
	/// Truncates, then clamps to 0–255. For example, 0.999 gives 254, and values outside 0–1 pin to
	/// the ends.
	/// </summary>
	int ConvertColorFloatToInt(float value)
	{
		int convertedValue = (int)(value * 255);
		convertedValue = Mathf.Max(0, Mathf.Min(255, convertedValue));

		return convertedValue;
	}

	/// <summary>
	/// Clamps to 0–1, so a negative entry gives 0 and any entry above 255 gives 1.
	/// </summary>
	float ConvertColorIntToFloat(int value)
	{
		return Mathf.Max(0.0f, Mathf.Min(1.0f, value / 255.0f));
	}

	/// <summary>
	/// Components must be looked up before the handlers are attached, because initEventHandler uses
	/// the cached fields.
	/// </summary>
	void Start()
	{
		initComponents();
		initEventHandler();
	}

	void Update()
	{

	}

	private UIColorPicker m_colorPicker;
	private UISprite m_colorSprite;
	private UIInput m_redInputField, m_greenInputField, m_blueInputField, m_hexaCodeInputField;
	/// <summary>
	/// The last hex text written by SetColor, used to restore the hex field after bad input.
	/// </summary>
	private string m_hexaCodeString;

	public ColorDelegate onColorChange, onOkay;
	public VoidDelegate onCancel;

	private Color m_color;
}
