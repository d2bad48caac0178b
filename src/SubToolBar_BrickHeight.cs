/*
 * Text field for DrawBrickManager's brick height, shown in the chosen length unit. SetValue
 * converts the manager's height for display, and OnInputChanged converts typed text back and
 * pushes it through SetHeight. Return applies the text and then redisplays the manager's value.
 */
using UnityEngine;

public class SubToolBar_BrickHeight : MonoBehaviour
{
    protected float m_eps = 1E-03f;
    private UIInput m_input;
    private float m_oldValue;

	// Use this for initialization
	void Start () {
        Init();
	}

    /// <summary>
    /// Guarded so both Start and OnEnable can call it; Unity runs OnEnable before Start, so
    /// OnEnable does the first setup.
    /// </summary>
    private void Init()
    {
        if (m_input != null)
        {
            return;
        }
        
        m_oldValue = 0f;
        m_input = transform.Find("Y").GetComponent<UIInput>();

        EventDelegate.Add(m_input.onChange, OnInputChanged);

        DrawBrickManager.Instance.onHeightChange += SetValue;
        Preferences.Instance.BLPartEditorConfig.onChangedLengthUnit += OnChangeLengthUnit;

        UpdateUnitLabel();
    }
	
    protected virtual void OnDisable()
    {
        UICamera.onKey -= OnKey;
    }
 
    protected virtual void OnEnable()
    {
        Init();
        SetValue(DrawBrickManager.Instance.Height);
        UICamera.onKey += OnKey;
    }

    private void SetValue(float value)
    {
        // m_oldValue stays in internal units while the field shows converted units rounded to
        // 0.001, so 1.23456 shows as 1.235.
        m_oldValue = value;
        value = Mathf.Round((value * Preferences.Instance.BLPartEditorConfig.LengthUnit.InverseUnitValue()) / m_eps) * m_eps;
        m_input.Set(string.Format("{0:#0.###}", value), false);
        m_input.RemoveFocus();
    }

    private void OnInputChanged()
    {
        float value;
        if (!float.TryParse(m_input.value, out value))
        {
            return;
        }
        // Rounds to 0.001 before converting to internal units. Changes smaller than m_eps from the
        // last value are ignored.
        value = Mathf.Round(value / m_eps) * m_eps;

        value *= Preferences.Instance.BLPartEditorConfig.LengthUnit.UnitValue();

        if (Mathf.Abs(value - m_oldValue) < m_eps)
        {
            return;
        }
        m_oldValue = value;
        DrawBrickManager.Instance.SetHeight(value);
    }

    private void OnKey(GameObject obj, KeyCode key)
    {
        // Return applies the text and then shows the manager's height, which replaces text that
        // was invalid or unchanged.
        if (key == KeyCode.Return)
        {
            OnInputChanged();
            SetValue(DrawBrickManager.Instance.Height);
        }
    }

    private void OnChangeLengthUnit()
    {
        UpdateUnitLabel();
        SetValue(DrawBrickManager.Instance.Height);
    }

    private void UpdateUnitLabel()
    {
        transform.Find("End").GetComponent<UILabel>().text = Preferences.Instance.BLPartEditorConfig.LengthUnit.UnitString();
    }
}
