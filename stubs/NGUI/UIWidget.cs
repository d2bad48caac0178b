// Stand-in for the NGUI widget kit's UIWidget; plain: size, pivot, depth and colour keep their values, nothing is drawn.
using UnityEngine;

public class UIWidget : UIRect
{
	public enum Pivot
	{
		TopLeft,
		Top,
		TopRight,
		Left,
		Center,
		Right,
		BottomLeft,
		Bottom,
		BottomRight,
	}

	public delegate void OnDimensionsChanged();

	// Raised when this widget updates its anchors, for the widgets that follow it (AnchorUpdate.OnUpdateParentAnchors).
	public OnDimensionsChanged onUpdateParentAnchors;

	Color mColor = Color.white;
	Pivot mPivot = Pivot.Center;
	int mWidth = 100;
	int mHeight = 100;
	int mDepth;
	UIPanel mPanel;

	public Color color
	{
		get { return mColor; }
		set { mColor = value; }
	}

	public int width
	{
		get { return mWidth; }
		set { mWidth = value; }
	}

	public int height
	{
		get { return mHeight; }
		set { mHeight = value; }
	}

	public int depth
	{
		get { return mDepth; }
		set { mDepth = value; }
	}

	// The panel the widget belongs to: the nearest one above it; as the kit does, one is made on
	// the top of the hierarchy when there is none.
	public UIPanel panel
	{
		get
		{
			if (mPanel == null)
			{
				UIPanel[] panels = GetComponentsInParent<UIPanel>(true);
				if (panels.Length > 0)
					mPanel = panels[0];
				else
					mPanel = transform.root.gameObject.AddComponent<UIPanel>();
			}
			return mPanel;
		}
	}

	// Where the pivot lies within the rectangle: (0,0) bottom-left to (1,1) top-right.
	Vector2 pivotOffset
	{
		get
		{
			float x = (mPivot == Pivot.TopLeft || mPivot == Pivot.Left || mPivot == Pivot.BottomLeft) ? 0f
				: (mPivot == Pivot.TopRight || mPivot == Pivot.Right || mPivot == Pivot.BottomRight) ? 1f : 0.5f;
			float y = (mPivot == Pivot.BottomLeft || mPivot == Pivot.Bottom || mPivot == Pivot.BottomRight) ? 0f
				: (mPivot == Pivot.TopLeft || mPivot == Pivot.Top || mPivot == Pivot.TopRight) ? 1f : 0.5f;
			return new Vector2(x, y);
		}
	}

	// The corners in the widget's own space: bottom-left, top-left, top-right, bottom-right.
	public Vector3[] localCorners
	{
		get
		{
			Vector2 po = pivotOffset;
			float x0 = -po.x * mWidth;
			float y0 = -po.y * mHeight;
			float x1 = x0 + mWidth;
			float y1 = y0 + mHeight;
			return new Vector3[] { new Vector3(x0, y0, 0f), new Vector3(x0, y1, 0f), new Vector3(x1, y1, 0f), new Vector3(x1, y0, 0f) };
		}
	}

	// Places the widget so that its rectangle starts at (x, y) in the parent's space, with the given size.
	public void SetRect(float x, float y, float width, float height)
	{
		Vector2 po = pivotOffset;
		mWidth = Mathf.RoundToInt(width);
		mHeight = Mathf.RoundToInt(height);
		Vector3 pos = transform.localPosition;
		transform.localPosition = new Vector3(x + po.x * width, y + po.y * height, pos.z);
	}

	// Collider sizes are layout: nothing to do here.
	public void ResizeCollider()
	{
	}

	public override void UpdateAnchors()
	{
		if (onUpdateParentAnchors != null)
			onUpdateParentAnchors();
	}
}
