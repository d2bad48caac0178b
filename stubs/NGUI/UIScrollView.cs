// Stand-in for the NGUI widget kit's UIScrollView; plain: scrolling is layout, so its calls keep values and move nothing.
using UnityEngine;

public class UIScrollView : MonoBehaviour
{
	public delegate void OnDragNotification();

	public UIProgressBar verticalScrollBar;
	public OnDragNotification onMomentumMove;

	Vector2 mDragAmount;

	public UIPanel panel
	{
		get { return GetComponent<UIPanel>(); }
	}

	public void InvalidateBounds()
	{
	}

	public void ResetPosition()
	{
		mDragAmount = Vector2.zero;
	}

	public void UpdatePosition()
	{
	}

	public void UpdateScrollbars()
	{
	}

	public void SetDragAmount(float x, float y, bool updateScrollbars)
	{
		mDragAmount = new Vector2(x, y);
	}
}
