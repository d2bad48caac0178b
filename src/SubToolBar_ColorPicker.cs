/*
 * Sets the color code of the sole selected part to 46 on click.
 */
using UnityEngine;

public class SubToolBar_ColorPicker : MonoBehaviour
{
	private void OnClick()
	{
		Debug.Log("OnClick");
		var part = SelectionManager.Instance.GetSolePartSelected();
		if (part != null)
		{
			part.ColorCode = 46;
		}
	}
}
