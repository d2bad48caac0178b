using UnityEngine;

/// <summary>
/// Hides its object a while after being set to tween: IsSetToTween true starts the countdown,
/// false stops it and keeps the object shown. The action palette's sub-menu uses it to go away
/// shortly after the pointer leaves its buttons.
/// </summary>
public class SBActiveTween : MonoBehaviour
{
	/// <summary>
	/// Seconds from being set to tween to being hidden.
	/// </summary>
	public float delay = 0.5f;

	private bool m_isSetToTween;

	private float m_elapsed;

	public bool IsSetToTween
	{
		get
		{
			return m_isSetToTween;
		}
		set
		{
			// Setting it again while counting down starts the countdown over.
			m_isSetToTween = value;
			m_elapsed = 0f;
		}
	}

	private void Update()
	{
		if (!m_isSetToTween)
		{
			return;
		}
		m_elapsed += Time.deltaTime;
		if (m_elapsed >= delay)
		{
			m_isSetToTween = false;
			m_elapsed = 0f;
			gameObject.SetActive(false);
		}
	}
}
