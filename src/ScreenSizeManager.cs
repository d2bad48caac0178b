using System.Runtime.InteropServices;
using UnityEngine;


public class ScreenSizeManager
{
    private ScreenSizeManager()
    {
        UICamera.onScreenResize += OnResizeScreen;
        m_isFullScreen = Screen.fullScreen;
        m_minWidth = 1024;
        m_minHeight = 768;
        m_maxWidth = -1;
        m_maxHeight = -1;

        m_notFullScreenWidth = Screen.width;
        m_notFullScreenHeight = Screen.height;
    }

    public static ScreenSizeManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                lock (s_syncRoot)
                {
                    if (s_instance == null)
                    {
                        s_instance = new ScreenSizeManager();
                    }
                }
            }
            return s_instance;
        }
    }

    private static ScreenSizeManager s_instance = null;
    private static object s_syncRoot = new object();

    public delegate void VoidDelegate();
    public event VoidDelegate onScreenSizeChanged;

    private const int PositionCheckSkipNumber = 30;
    private int m_positionCheckCount = 0;
    private bool m_isFullScreen;
    private bool m_disableFullScreen = false;

    public bool DisableFullScreen
    {
        set
        {
            m_disableFullScreen = value;
        }
    }

    private int m_notFullScreenWidth;
    private int m_notFullScreenHeight;

    private int m_minWidth;
    private int m_minHeight;
    private int m_maxWidth;
    private int m_maxHeight;

    public void CheckFullScreenChanged()
    {
        if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            if (Screen.fullScreen == false)
            {
                if (m_positionCheckCount++ > PositionCheckSkipNumber)
                {
                    m_positionCheckCount = 0;
                }
            }
        }

#if UNITY_EDITOR
        if (m_isFullScreen != Screen.fullScreen)
#else
        if (m_isFullScreen != Screen.fullScreen || m_disableFullScreen && m_isFullScreen)
#endif
        {
            if (m_disableFullScreen)
                m_isFullScreen = false;
            else
                m_isFullScreen = Screen.fullScreen;
            if (m_isFullScreen)
            {
                Vector2 res = GetResolution();
                int width = (int)res.x;
                int height = (int)res.y;
                width -= width % 2;
                height -= height % 2;
                Screen.SetResolution(width, height, true);
                if (onScreenSizeChanged != null)
                    onScreenSizeChanged();
            }
            else
            {
                SetScreenSize(m_notFullScreenWidth, m_notFullScreenHeight);
                if (onScreenSizeChanged != null)
                    onScreenSizeChanged();
            }
        }
    }

    private void SetScreenSize(int width, int height)
    {
        Screen.SetResolution(width, height, false);
    }

    public void SetMinMax(int minWidth, int minHeight, int maxWidth, int maxHeight)
    {
        m_minWidth = minWidth;
        m_minHeight = minHeight;
        m_maxWidth = maxWidth;
        m_maxHeight = maxHeight;
        AdjustScreenSizeOnWindowMode();
    }

    public void SetSize(int width, int height)
    {
        if (m_maxWidth > 0)
            width = Mathf.Min(m_maxWidth, width);
        if (m_maxHeight > 0)
            height = Mathf.Min(m_maxHeight, height);

        if (m_minWidth > 0)
            width = Mathf.Max(m_minWidth, width);
        if (m_minHeight > 0)
            height = Mathf.Max(m_minHeight, height);
        width -= width % 2;
        height -= height % 2;

        m_notFullScreenWidth = width;
        m_notFullScreenHeight = height;

        Preferences.Instance.WindowSize = new Vector2(m_notFullScreenWidth, m_notFullScreenHeight);
        int oldWidth, oldHeight;
        GetCurrentSize(out oldWidth, out oldHeight);

        if (width != oldWidth || height != oldHeight)
        {
            SetScreenSize(width, height);
        }
    }

    public void AdjustScreenSizeOnWindowMode()
    {
        int width, height;
        GetCurrentSize(out width, out height);
        SetSize(width, height);
    }

    private void GetCurrentSize(out int oldWidth, out int oldHeight)
    {
        oldWidth = UnityEngine.Screen.width;
        oldHeight = UnityEngine.Screen.height;
    }

    private void OnResizeScreen()
    {
        if (m_isFullScreen == false)
            AdjustScreenSizeOnWindowMode();
        if (onScreenSizeChanged != null)
            onScreenSizeChanged();
    }

    private Vector2 GetResolution()
    {
        return new Vector2(GetResolutionWidth(), GetResolutionHeight());
    }

    [DllImport("OSXResolution", EntryPoint = "GetResolutionWidth")]
    public static extern int GetResolutionWidth();
    [DllImport("OSXResolution", EntryPoint = "GetResolutionHeight")]
    public static extern int GetResolutionHeight();

}
