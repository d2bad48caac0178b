using UnityEngine;

/// <summary>
/// Three entry fields ("X", "Y", "Z") for a vector kept in base units and shown in the chosen length
/// unit, rounded to m_eps. Editing a field raises onInputChanged with the vector in base units,
/// Enter in a field raises onEnterKey and Escape onEscapeKey.
/// </summary>
public class VectorInput : MonoBehaviour
{
	public delegate void VectorDelegate(Vector3 value);

	public delegate void VoidDelegate();

	public event VectorDelegate onInputChanged;

	public event VoidDelegate onEnterKey;

	public event VoidDelegate onEscapeKey;

	/// <summary>
	/// Step that shown values are rounded to, and the smallest change that counts.
	/// </summary>
	protected float m_eps = 1E-03f;

	private UIInput[] m_inputs;

	private static readonly string[] s_axisNames = new string[] { "X", "Y", "Z" };

	/// <summary>
	/// May run from both OnEnable and Start; the inputs found mean it already ran.
	/// </summary>
	protected void Init()
	{
		if (m_inputs != null)
		{
			return;
		}
		m_inputs = new UIInput[3];
		for (int i = 0; i < 3; i++)
		{
			m_inputs[i] = transform.Find(s_axisNames[i]).GetComponent<UIInput>();
			EventDelegate.Add(m_inputs[i].onChange, OnChanged);
			EventDelegate.Add(m_inputs[i].onSubmit, OnSubmit);
		}
	}

	public void SetLabel(Vector3 value, bool enabled)
	{
		SetLabel(value, new bool[] { enabled, enabled, enabled });
	}

	/// <summary>
	/// Shows the value without raising onInputChanged; a disabled axis shows its value but takes no
	/// input.
	/// </summary>
	public void SetLabel(Vector3 value, bool[] enabledByAxis)
	{
		Init();
		Vector3 shown = Preferences.Instance.BLPartEditorConfig.LengthUnit.GetUnitFromLDU(value);
		for (int i = 0; i < 3; i++)
		{
			float v = Mathf.Round(shown[i] / m_eps) * m_eps;
			m_inputs[i].Set(string.Format("{0:#0.###}", v), false);
			bool enabled = enabledByAxis == null || i >= enabledByAxis.Length || enabledByAxis[i];
			m_inputs[i].enabled = enabled;
			Collider col;
			if (m_inputs[i].TryGetComponent<Collider>(out col))
			{
				col.enabled = enabled;
			}
		}
	}

	/// <summary>
	/// The fields' vector in base units, each rounded in the shown unit first; false while a field
	/// does not hold a number.
	/// </summary>
	private bool TryGetValue(out Vector3 value)
	{
		value = Vector3.zero;
		Vector3 shown = Vector3.zero;
		for (int i = 0; i < 3; i++)
		{
			float v;
			if (!float.TryParse(m_inputs[i].value, out v))
			{
				return false;
			}
			shown[i] = Mathf.Round(v / m_eps) * m_eps;
		}
		value = Preferences.Instance.BLPartEditorConfig.LengthUnit.GetLDUFromUnit(shown);
		return true;
	}

	private void OnChanged()
	{
		Vector3 value;
		if (TryGetValue(out value) && onInputChanged != null)
		{
			onInputChanged(value);
		}
	}

	private void OnSubmit()
	{
		if (onEnterKey != null)
		{
			onEnterKey();
		}
	}

	private void OnKey(GameObject obj, KeyCode key)
	{
		if (key != KeyCode.Escape || obj == null)
		{
			return;
		}
		for (int i = 0; i < 3; i++)
		{
			if (m_inputs[i] != null && obj == m_inputs[i].gameObject)
			{
				if (onEscapeKey != null)
				{
					onEscapeKey();
				}
				return;
			}
		}
	}

	protected virtual void OnEnable()
	{
		Init();
		UICamera.onKey += OnKey;
	}

	protected virtual void OnDisable()
	{
		UICamera.onKey -= OnKey;
	}
}
