/*
 * Hides this toolbar object unless it is running in the macOS Unity Editor.
 */
using UnityEngine;

public class ToolBar_DevOnly : MonoBehaviour
{
	private void Start()
	{
		if (Application.platform != RuntimePlatform.OSXEditor) {
			gameObject.SetActive(false);
		}
	}
}
