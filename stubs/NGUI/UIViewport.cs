// Stand-in for the NGUI widget kit's UIViewport; plain: the camera's orthographic size is fullSize times the corners' share of the screen's height, set each frame and at once when fullSize changes (the code measures the picture right after a zoom); onViewportUpdated runs when the corners' place on the screen changes (no camera rectangle is set).
using UnityEngine;

public class UIViewport : MonoBehaviour
{
	public delegate void OnViewportUpdated();

	public Camera sourceCamera;
	public Transform topLeft;
	public Transform bottomRight;
	[SerializeField]
	float mFullSize = 1f;
	// The project's own addition to the kit's viewport.
	public OnViewportUpdated onViewportUpdated;

	Vector3 mLastTopLeft;
	Vector3 mLastBottomRight;
	bool mUpdated;

	public float fullSize
	{
		get { return mFullSize; }
		set
		{
			mFullSize = value;
			if (sourceCamera != null && topLeft != null && bottomRight != null)
				SetSize(sourceCamera.WorldToScreenPoint(topLeft.position), sourceCamera.WorldToScreenPoint(bottomRight.position));
		}
	}

	void SetSize(Vector3 tl, Vector3 br)
	{
		Camera cam = GetComponent<Camera>();
		float size = mFullSize * (tl.y - br.y) / Screen.height;
		if (cam.orthographicSize != size)
			cam.orthographicSize = size;
	}

	void LateUpdate()
	{
		if (sourceCamera == null || topLeft == null || bottomRight == null)
			return;
		Vector3 tl = sourceCamera.WorldToScreenPoint(topLeft.position);
		Vector3 br = sourceCamera.WorldToScreenPoint(bottomRight.position);
		SetSize(tl, br);
		if (mUpdated && tl == mLastTopLeft && br == mLastBottomRight)
			return;
		mUpdated = true;
		mLastTopLeft = tl;
		mLastBottomRight = br;
		if (onViewportUpdated != null)
			onViewportUpdated();
	}
}
