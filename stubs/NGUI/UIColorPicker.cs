// Stand-in for the NGUI widget kit's UIColorPicker; plain: the colour keeps its value; pressing or dragging on the picker runs onPoint (no texture here to pick a new colour from).
using System.Collections.Generic;
using UnityEngine;

public class UIColorPicker : MonoBehaviour
{
	public Color value = Color.white;
	// The project's own addition to the kit's picker: run when the pointer picks a point.
	public List<EventDelegate> onPoint = new List<EventDelegate>();

	void OnPress(bool pressed)
	{
		if (pressed)
			EventDelegate.Execute(onPoint);
	}

	void OnDrag(Vector2 delta)
	{
		EventDelegate.Execute(onPoint);
	}
}
