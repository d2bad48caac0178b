using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A button of the project's colour family: follows the pointer's hover and press, swaps its sprite
/// by the state shown, and runs onClick on a click while it is enabled. A check box or radio button
/// is checked while its state is Pressed.
/// </summary>
public class SBButton : SBButtonColor
{
	// The button whose onClick delegates are running.
	public static SBButton current;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	private string mNormalSprite;
	private string mHoverSprite;
	private string mPressedSprite;
	private string mDisabledSprite;
	private bool mIsEnabled = true;

	public SBButton()
	{
		m_buttonType = Type.Button;
	}

	/// <summary>
	/// Whether a click runs onClick. Turning it off shows the Disabled state; a Disabled state set
	/// with SetState alone only changes the look.
	/// </summary>
	public bool isEnabled
	{
		get
		{
			return enabled && mIsEnabled;
		}
		set
		{
			bool wasEnabled = mIsEnabled;
			mIsEnabled = value;
			if (!value)
			{
				SetState(State.Disabled, true);
			}
			else if (!wasEnabled || mState == State.Disabled)
			{
				SetState(State.Normal, true);
			}
		}
	}

	public bool IsChecked
	{
		get
		{
			return mState == State.Pressed;
		}
		set
		{
			SetState(value ? State.Pressed : State.Normal, false);
		}
	}

	public string normalSprite
	{
		get
		{
			return mNormalSprite;
		}
		set
		{
			mNormalSprite = value;
			Apply();
		}
	}

	public string hoverSprite
	{
		get
		{
			return mHoverSprite;
		}
		set
		{
			mHoverSprite = value;
			Apply();
		}
	}

	public string pressedSprite
	{
		get
		{
			return mPressedSprite;
		}
		set
		{
			mPressedSprite = value;
			Apply();
		}
	}

	public string disabledSprite
	{
		get
		{
			return mDisabledSprite;
		}
		set
		{
			mDisabledSprite = value;
			Apply();
		}
	}

	/// <summary>
	/// A state without a sprite of its own shows the normal sprite, which is the sprite's own name
	/// until set.
	/// </summary>
	protected override void OnStateShown(State shown)
	{
		UISprite sprite = TargetWidget as UISprite;
		if (sprite == null)
		{
			return;
		}
		if (mNormalSprite == null)
		{
			mNormalSprite = sprite.spriteName;
		}
		string name = null;
		switch (shown)
		{
		case State.Hover:
			name = mHoverSprite;
			break;
		case State.Pressed:
			name = mPressedSprite;
			break;
		case State.Disabled:
			name = mDisabledSprite;
			break;
		}
		if (string.IsNullOrEmpty(name))
		{
			name = mNormalSprite;
		}
		if (!string.IsNullOrEmpty(name))
		{
			sprite.spriteName = name;
		}
	}

	protected override void OnHover(bool isOver)
	{
		if (!isEnabled)
		{
			mIsOver = isOver;
			return;
		}
		base.OnHover(isOver);
	}

	protected override void OnPress(bool isPressed)
	{
		if (!isEnabled)
		{
			mIsDown = false;
			return;
		}
		base.OnPress(isPressed);
	}

	protected virtual void OnClick()
	{
		if (current != null || !isEnabled)
		{
			return;
		}
		current = this;
		try
		{
			EventDelegate.Execute(onClick);
		}
		finally
		{
			current = null;
		}
	}
}
