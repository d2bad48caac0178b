using UnityEngine;

/// <summary>
/// Tints the widget on its object by state: Normal, Hover, Pressed or Disabled. The state is what
/// the owner sets with SetState; only a Button-type colour follows the pointer by itself, showing
/// Hover and Pressed over a Normal state while the pointer is over it or holds it down.
/// </summary>
public class SBButtonColor : MonoBehaviour
{
	public enum State
	{
		Normal,
		Hover,
		Pressed,
		Disabled,
		// The lower-case names some callers use for the same states.
		normal = Normal,
		normalDisable = Disabled,
	}

	public enum Type
	{
		// The owner sets every state (tool-bar buttons, gallery and category items).
		Manual,
		// Follows the pointer's hover and press on its own, as a plain button does.
		Button,
	}

	public Type m_buttonType = Type.Manual;

	public Color hover = new Color(0.9f, 0.9f, 0.9f, 1f);
	public Color pressed = new Color(0.7f, 0.7f, 0.7f, 1f);
	public Color disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);

	protected State mState = State.Normal;
	protected bool mIsOver;
	protected bool mIsDown;

	private Color mDefaultColor = Color.white;
	private bool mHasDefaultColor;
	private bool mInitDone;
	private UIWidget mWidget;

	/// <summary>
	/// The Normal colour; until set it is the widget's own colour when first seen.
	/// </summary>
	public Color defaultColor
	{
		get
		{
			Init();
			return mDefaultColor;
		}
		set
		{
			Init();
			mDefaultColor = value;
			mHasDefaultColor = true;
			Apply();
		}
	}

	public State state
	{
		get
		{
			return mState;
		}
		set
		{
			SetState(value, false);
		}
	}

	/// <summary>
	/// The state shown: a Button-type colour in the Normal state shows the pointer's hover and press.
	/// </summary>
	private State ShownState
	{
		get
		{
			if (mState == State.Normal && m_buttonType == Type.Button)
			{
				if (mIsDown)
				{
					return State.Pressed;
				}
				if (mIsOver)
				{
					return State.Hover;
				}
			}
			return mState;
		}
	}

	/// <summary>
	/// No tween runs here, so immediate or not the colour changes at once.
	/// </summary>
	public virtual void SetState(State state, bool immediate = false)
	{
		mState = state;
		Apply();
	}

	public Color ColorForState(State state)
	{
		Init();
		switch (state)
		{
		case State.Hover:
			return hover;
		case State.Pressed:
			return pressed;
		case State.Disabled:
			return disabledColor;
		default:
			return mDefaultColor;
		}
	}

	protected UIWidget TargetWidget
	{
		get
		{
			Init();
			return mWidget;
		}
	}

	/// <summary>
	/// The tinted widget is the one on this object, a sprite when it has no other.
	/// </summary>
	private void Init()
	{
		if (mInitDone)
		{
			return;
		}
		mInitDone = true;
		UIWidget widget;
		if (TryGetComponent<UIWidget>(out widget))
		{
			mWidget = widget;
		}
		else
		{
			mWidget = GetComponent<UISprite>();
		}
		if (!mHasDefaultColor && mWidget != null)
		{
			mDefaultColor = mWidget.color;
			mHasDefaultColor = true;
		}
	}

	protected void Apply()
	{
		Init();
		State shown = ShownState;
		if (mWidget != null)
		{
			mWidget.color = ColorForState(shown);
		}
		OnStateShown(shown);
	}

	/// <summary>
	/// Lets a subclass show more than the colour for the state, e.g. a sprite.
	/// </summary>
	protected virtual void OnStateShown(State shown)
	{
	}

	protected virtual void OnHover(bool isOver)
	{
		if (m_buttonType != Type.Button || !enabled)
		{
			return;
		}
		mIsOver = isOver;
		Apply();
	}

	protected virtual void OnPress(bool isPressed)
	{
		if (m_buttonType != Type.Button || !enabled)
		{
			return;
		}
		mIsDown = isPressed;
		// On release the pointer is over the button only if the release happened on it.
		if (!isPressed)
		{
			mIsOver = UICamera.currentTouch != null && UICamera.currentTouch.current == gameObject;
		}
		Apply();
	}

	protected virtual void OnDisable()
	{
		// No hover or release reaches a hidden button, so it comes back showing its state.
		mIsOver = false;
		mIsDown = false;
		if (mInitDone)
		{
			Apply();
		}
	}

	protected virtual void Start()
	{
		Apply();
	}
}
