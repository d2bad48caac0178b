using UnityEngine;

public class SubToolBar_ColorPicker : MonoBehaviour
{
	private void OnClick()
	{
		Debug.Log("OnClick");
		// Sets a fixed colour code on the sole selected part.
		SelectionManager.Instance.GetSolePartSelected().ColorCode = 46;
	}
}
