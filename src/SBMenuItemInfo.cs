/// <summary>
/// One entry of a menu item's sub-list, from which the item builds its child pop-up list: a text,
/// or a separator, with the flags the built entry gets and a value it carries (e.g. a file path).
/// </summary>
public class SBMenuItemInfo
{
	private string mText;
	private string mValue;
	private bool mIsSeparator;
	private bool mIsOpenWindow;
	private bool mIsDisabled;

	public string Text
	{
		get
		{
			return mText;
		}
		set
		{
			mText = value;
		}
	}

	public string Value
	{
		get
		{
			return mValue;
		}
		set
		{
			mValue = value;
		}
	}

	public bool IsSeparator
	{
		get
		{
			return mIsSeparator;
		}
		set
		{
			mIsSeparator = value;
		}
	}

	/// <summary>
	/// The entry opens a window, so its text is shown with "...".
	/// </summary>
	public bool IsOpenWindow
	{
		get
		{
			return mIsOpenWindow;
		}
		set
		{
			mIsOpenWindow = value;
		}
	}

	public bool IsDisabled
	{
		get
		{
			return mIsDisabled;
		}
		set
		{
			mIsDisabled = value;
		}
	}

	public SBMenuItemInfo(string text)
		: this(text, false, false, false)
	{
	}

	public SBMenuItemInfo(string text, bool isSeparator)
		: this(text, isSeparator, false, false)
	{
	}

	public SBMenuItemInfo(string text, bool isSeparator, bool isOpenWindow, bool isDisabled)
	{
		mText = text;
		mIsSeparator = isSeparator;
		mIsOpenWindow = isOpenWindow;
		mIsDisabled = isDisabled;
	}
}
