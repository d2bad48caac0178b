using UnityEngine;

/// <summary>
/// A tool-bar button's tooltip and enabled look. The kit's camera sends OnTooltip once the pointer
/// rests on the button, and the tooltip then shows TooltipStr. Disabling only greys out the button's
/// colours: its clicks still arrive, so callers check IsEnabled before acting.
/// </summary>
public class ToolBar_TooltipOnly : MonoBehaviour
{
	/// <summary>
	/// The colour components on this object; looked up by LoadButtons, or by a subclass itself.
	/// </summary>
	protected SBButtonColor[] m_buttons;

	private string m_tooltipStr;

	private bool m_isEnabled = true;

	private bool m_isTooltipShown;

	public string TooltipStr
	{
		get
		{
			return m_tooltipStr;
		}
		set
		{
			m_tooltipStr = value;
			// A tooltip already showing follows the new text.
			if (m_isTooltipShown)
			{
				ShowTooltip();
			}
		}
	}

	public bool IsEnabled()
	{
		return m_isEnabled;
	}

	/// <summary>
	/// Shows every colour component as Normal or Disabled; calling again with the same value leaves
	/// a hover or press look alone.
	/// </summary>
	public void SetEnabled(bool value)
	{
		if (m_buttons != null && m_isEnabled == value)
		{
			return;
		}
		m_isEnabled = value;
		LoadButtons();
		foreach (SBButtonColor button in m_buttons)
		{
			button.SetState(value ? SBButtonColor.State.Normal : SBButtonColor.State.Disabled, false);
		}
	}

	/// <summary>
	/// Looks again while none were found, since an object may get its button after this one starts.
	/// </summary>
	protected void LoadButtons()
	{
		if (m_buttons == null || m_buttons.Length == 0)
		{
			m_buttons = GetComponents<SBButtonColor>();
		}
	}

	private void ShowTooltip()
	{
		if (string.IsNullOrEmpty(m_tooltipStr))
		{
			UITooltip.Hide();
		}
		else
		{
			UITooltip.Show(m_tooltipStr);
		}
	}

	private void OnTooltip(bool isShow)
	{
		if (isShow)
		{
			m_isTooltipShown = true;
			ShowTooltip();
		}
		else if (m_isTooltipShown)
		{
			m_isTooltipShown = false;
			UITooltip.Hide();
		}
	}
}
