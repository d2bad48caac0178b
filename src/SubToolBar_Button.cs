/*
 * Creates and drives a toolbar button tied to one detail of a tool mode and sub mode. Instantiate
 * loads the prefab and stores its settings. SetParent places the button in a row, and Start caches
 * child widgets, subscribes to ToolManager and syncs the look. A click applies the details to
 * ToolManager and raises onClicked, while UpdateIcon shows Pressed whenever ToolManager's detail
 * matches the button's details.
 */
using System;
using UnityEngine;

public class SubToolBar_Button : ToolBar_TooltipOnly
{
	public delegate void VoidDelegate();

	private UILabel m_label;

	private bool m_isPressed;

	private ToolModeT m_toolMode;

	private ToolSubModeT m_toolSubMode;

	/// <summary>
	/// Detail sent to ToolManager on click; when null or empty, a click only raises onClicked.
	/// </summary>
	private string m_details;

	private string m_name;

	private string m_iconName;

	private GameObject m_bar;

	public event VoidDelegate onClicked;

	public bool IsPressed
	{
		get
		{
			return m_isPressed;
		}
	}

	public void SetDetails(string value)
	{
		m_details = value;
	}

	public static SubToolBar_Button Instantiate(ToolModeT mode, ToolSubModeT subMode, string details, string name, string desc, string iconSpriteName)
	{
		GameObject go = UnityEngine.Object.Instantiate(Resources.Load("Prefabs/Toolbar/SubToolBarButton")) as GameObject;
		SubToolBar_Button button = go.GetComponent<SubToolBar_Button>();
		go.transform.localScale = Vector3.one;
		go.transform.localPosition = Vector3.zero;
		go.name = name;
		button.m_toolMode = mode;
		button.m_toolSubMode = subMode;
		button.m_details = details;
		button.m_name = name;
		button.m_iconName = iconSpriteName;
		button.TooltipStr = desc;
		return button;
	}

	/// <summary>
	/// Needs GetComponents to have run first for the cached buttons and bar. Only Pressed shows the
	/// bar and sets m_isPressed.
	/// </summary>
	public void SetState(SBButtonColor.State state, bool immediate)
	{
		foreach (SBButtonColor button in m_buttons)
		{
			button.SetState(state, immediate);
		}
		if (state == SBButtonColor.State.Pressed)
		{
			m_isPressed = true;
			m_bar.SetActive(true);
		}
		else
		{
			m_isPressed = false;
			m_bar.SetActive(false);
		}
	}

	public void SetNormalEvent()
	{
		GetComponents();
		foreach (SBButtonColor button in m_buttons)
		{
			button.m_buttonType = SBButtonColor.Type.Button;
		}
	}

	private void OnHover(bool isOver)
	{
		if (!m_isPressed)
		{
			SetState((!isOver) ? SBButtonColor.State.Normal : SBButtonColor.State.Hover, false);
		}
	}

	private void OnPress(bool isPressed)
	{
		if (isPressed)
		{
			SetState(SBButtonColor.State.Pressed, false);
		}
		else if (UICamera.currentTouch.current == base.gameObject)
		{
			// Acts only if the touch ends over this object; releasing elsewhere resets the button
			// to Normal. On this path the pressed look is kept, and UpdateIcon re-evaluates it
			// when ToolManager raises its sub mode or detail events.
			if (!string.IsNullOrEmpty(m_details))
			{
				ToolManager.Instance.SubMode = m_toolSubMode;
				ToolManager.Instance.SetDetail(m_toolMode, m_toolSubMode, m_details);
			}
			if (this.onClicked != null)
			{
				this.onClicked();
			}
		}
		else
		{
			SetState(SBButtonColor.State.Normal, false);
		}
	}

	private void UpdateIcon()
	{
		if (m_buttons != null)
		{
			// Pressed needs a matching mode, sub mode and detail. An empty ToolManager detail
			// falls back to the tool's part name 0, and the comparison ignores case, so details
			// "stud" matches "Stud".
			if (ToolManager.Instance.Mode == m_toolMode && ToolManager.Instance.SubMode == m_toolSubMode)
			{
				string detail = ToolManager.Instance.Detail;
				if (string.IsNullOrEmpty(detail))
				{
					ToolBase toolBase = ToolManager.Instance.GetToolBase(m_toolMode, m_toolSubMode);
					if (toolBase != null)
					{
						detail = toolBase.GetPartName(0);
					}
				}
				if (detail != null && m_details != null && m_details.ToLower() == detail.ToLower())
				{
					SetState(SBButtonColor.State.Pressed, false);
				}
				else
				{
					SetState(SBButtonColor.State.Normal, false);
				}
			}
			else
			{
				SetState(SBButtonColor.State.Normal, false);
			}
		}
	}

	private void HandleOnModeChanged()
	{
		UpdateIcon();
	}

	private void HandleOnDetailChanged(ToolModeT mode, ToolSubModeT subMode)
	{
		if (m_toolMode == mode && m_toolSubMode == subMode)
		{
			UpdateIcon();
		}
	}

	protected virtual void InitEventHandler()
	{
		ToolManager.Instance.onSubModeChanged += HandleOnModeChanged;
		ToolManager.Instance.onDetailChanged += HandleOnDetailChanged;
	}

	protected virtual void GetComponents()
	{
		// The lookups run once, so repeated calls from Start, SetParent and SetNormalEvent are
		// cheap.
		if (m_buttons == null)
		{
			m_buttons = GetComponents<SBButtonColor>();
			m_label = base.transform.Find("Label").GetComponent<UILabel>();
			m_bar = base.transform.Find("bar").gameObject;
		}
	}

	/// <summary>
	/// Anchors the widget from left to left + width and returns the next left with a 1-unit gap;
	/// e.g. left 0 and width 40 give anchors 0 to 40 and return 41.
	/// </summary>
	public int SetParent(Transform parent, int left)
	{
		GetComponents();
		UIWidget widget = base.transform.GetComponent<UIWidget>();
		int width = widget.width;
		base.transform.SetParent(parent);
		base.transform.localScale = Vector3.one;
		base.transform.localPosition = Vector3.zero;
		widget.updateAnchors = UIRect.AnchorUpdate.OnStart;
		widget.leftAnchor.Set(parent, 0f, left);
		widget.rightAnchor.Set(parent, 0f, left + width);
		widget.ResetAndUpdateAnchors();
		return left + width + 1;
	}

	private void Start()
	{
		GetComponents();
		InitEventHandler();
		UpdateIcon();
		m_label.text = m_name;
		if (!string.IsNullOrEmpty(m_iconName))
		{
			UISprite sprite = base.transform.Find("Sprite").GetComponent<UISprite>();
			sprite.spriteName = m_iconName;
		}
	}

	private void OnDestroy()
	{
		ToolManager.Instance.onSubModeChanged -= HandleOnModeChanged;
		ToolManager.Instance.onDetailChanged -= HandleOnDetailChanged;
	}
}
