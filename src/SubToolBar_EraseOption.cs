/*
 * Two checkboxes, Surface and Wall, encode the eraser's three erase types, and Wall stays checked
 * only while Surface is checked. Start reads the current type into the sprites. Each click updates
 * the sprites and writes the resulting type back to EraseBrickManager.
 */
using UnityEngine;

public class SubToolBar_EraseOption : MonoBehaviour
{
	private UISprite m_surface;

	private UISprite m_wall;

	private void Start()
	{
		m_surface = base.transform.Find("Surface").Find("Value").GetComponent<UISprite>();
		m_wall = base.transform.Find("Wall").Find("Value").GetComponent<UISprite>();
		m_surface.transform.GetComponent<UIEventListener>().onClick += OnClicked;
		m_wall.transform.GetComponent<UIEventListener>().onClick += OnClicked;
		switch (EraseBrickManager.Instance.GetEraseType())
		{
		case EraseBrickManager.TypeT.Fill:
			m_surface.spriteName = "checkbox-on";
			m_wall.spriteName = "checkbox-on";
			break;
		case EraseBrickManager.TypeT.Subtract:
			m_surface.spriteName = "checkbox-on";
			m_wall.spriteName = "checkbox-off";
			break;
		case EraseBrickManager.TypeT.Clip:
			m_surface.spriteName = "checkbox-off";
			m_wall.spriteName = "checkbox-off";
			break;
		}
	}

	private void OnClicked(GameObject go)
	{
		// Unchecking Surface also unchecks Wall, and checking Wall also checks Surface, so Wall-on
		// with Surface-off never occurs.
		if (go == m_surface.gameObject)
		{
			if (m_surface.spriteName == "checkbox-on")
			{
				m_surface.spriteName = "checkbox-off";
				m_wall.spriteName = "checkbox-off";
			}
			else
			{
				m_surface.spriteName = "checkbox-on";
			}
		}
		else if (m_wall.spriteName == "checkbox-on")
		{
			m_wall.spriteName = "checkbox-off";
		}
		else
		{
			m_wall.spriteName = "checkbox-on";
			m_surface.spriteName = "checkbox-on";
		}
		// Surface off gives Clip, Surface on with Wall off gives Subtract, and both on gives Fill.
		if (m_surface.spriteName == "checkbox-off")
		{
			EraseBrickManager.Instance.SetEraseType(EraseBrickManager.TypeT.Clip);
		}
		else if (m_wall.spriteName == "checkbox-off")
		{
			EraseBrickManager.Instance.SetEraseType(EraseBrickManager.TypeT.Subtract);
		}
		else
		{
			EraseBrickManager.Instance.SetEraseType(EraseBrickManager.TypeT.Fill);
		}
	}
}
