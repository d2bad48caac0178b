/*
 * Runs a one-shot fade of a color's alpha using shared static state. SetFlagToBlink arms the
 * effect, Start begins a cycle only when it is armed, Update advances a counter by 0.2 each call,
 * and GetColor sets alpha to one minus that counter while the effect runs.
 */
using UnityEngine;

class SnapInEffect
{
	static bool m_isBlinkForSnapIn = false;
	static bool m_isBlinkForSpanInStarted = false;
	static int m_TotalBlinkCount = 1;
	static int m_CurrentBlinkCount = 1;
	const float blinkSpeed = 0.2f;
	static float m_Cnt = 0;

	public static void Start()
	{
		if (m_isBlinkForSnapIn)
		{
			m_Cnt = 0;
			m_CurrentBlinkCount = 1;
			m_isBlinkForSpanInStarted = true;
		}
	}

	public static void SetFlagToBlink(bool bValue)
	{
		m_isBlinkForSnapIn = bValue;
	}

	public static void GetColor(ref Color color)
	{
		if (m_isBlinkForSpanInStarted)
		{
			float alpha = m_Cnt;
			color.a = 1 - alpha;
		}
	}

	public static void Update()
	{
		if (m_isBlinkForSpanInStarted)
		{
			m_Cnt += blinkSpeed;
			if (m_Cnt > 1)
			{
				// Once m_CurrentBlinkCount reaches m_TotalBlinkCount (1 here), the effect stops
				// and GetColor leaves alpha untouched.
				if (m_CurrentBlinkCount >= m_TotalBlinkCount)
				{
					m_isBlinkForSpanInStarted = false;
				}
				else
				{
					m_CurrentBlinkCount++ ;
				}
				m_Cnt = 0;
			}
		}
	}

}
