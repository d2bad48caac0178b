// Stand-in for the NGUI widget kit's UIViewport; plain: the corners and size keep their values; onViewportUpdated runs when the corners' place on the screen changes (no camera rectangle is set).
using UnityEngine;

public class UIViewport : MonoBehaviour
{
	public delegate void OnViewportUpdated();

	public Camera sourceCamera;
	public Transform topLeft;
	public Transform bottomRight;
	public float fullSize = 1f;
	// The project's own addition to the kit's viewport.
	public OnViewportUpdated onViewportUpdated;

	Vector3 mLastTopLeft;
	Vector3 mLastBottomRight;
	bool mUpdated;

	void LateUpdate()
	{
		if (sourceCamera == null || topLeft == null || bottomRight == null)
			return;
		Vector3 tl = sourceCamera.WorldToScreenPoint(topLeft.position);
		Vector3 br = sourceCamera.WorldToScreenPoint(bottomRight.position);
		if (mUpdated && tl == mLastTopLeft && br == mLastBottomRight)
			return;
		mUpdated = true;
		mLastTopLeft = tl;
		mLastBottomRight = br;
		if (onViewportUpdated != null)
			onViewportUpdated();
	}
}
