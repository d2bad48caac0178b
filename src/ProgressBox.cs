/*
 * Shows an overlay progress window with a message, a count line and a bar, and runs it as a small
 * state machine in Update. Instance creates at most one box at a time from a prefab under
 * PanelForOverlay, stores it in the static current and calls init. Callers update progress through
 * setProgressInfo, which redraws at once, or through the TotalCount, CurrentCount and Text
 * setters, which only set m_isChanged so the next Update redraws. Complete clears current and lets
 * Update destroy the box. The close button moves it to Abort and calls onAbort.
 */
using UnityEngine;


/// <summary>
/// About text to show a File download Progress Window
/// </summary>
public class ProgressBox : MonoBehaviour
{
    #region Resources
    public delegate void VoidDelegate();
    public VoidDelegate onAbort = null;

    /// <summary>
    /// Example: 3 of 12 formats as "3 / 12 (  25 % )", the percent right-aligned in three
    /// characters.
    /// </summary>
    const string NUMBER_INFO_FORMAT = "{0} / {1} ( {2,3:d} % )";
    #endregion

    #region Components
    Transform trsContents = null;
    UIPanel contetnsPanel = null;
    Collider m_collider = null;

    UILabel labelTextInfo = null;
    UILabel labelNumberInfo = null;
    UIProgressBar progressBar = null;
    GameObject close_Go = null;
    #endregion

    long mTotalCount;
    long mCurrentCount;
    public long TotalCount {
        set {
            if (mTotalCount != value) {
                m_isChanged = true;
                mTotalCount = value;
            }
        }
    }
    public long CurrentCount {
        get {
            return mCurrentCount;
        }
        set {
            if (mCurrentCount != value) {
                m_isChanged = true;
                mCurrentCount = value;
            }
        }
    }

    string mText;
    public string Text {
        set {
            if (mText != value) {
                m_isChanged = true;
                mText = value;
            }
            mText = value;
        }
    }

    ProgressBoxStateT m_state;

    float m_initializedTimeInSec;

	public static ProgressBox current;

    public static void Instance(bool allowAbort = true, bool showImmediate = true)
    {
		// While a box is already current this returns at once, so nested callers share one box and
		// the first call's options win.
		if(current != null)
		{
			return;
		}

        // Requires an object named PanelForOverlay in the scene; its transform becomes the parent.
        GameObject progressBoxInstance = (GameObject)Instantiate(Resources.Load("Prefabs/Windows/ProgressBox"));
        progressBoxInstance.transform.SetParent(GameObject.Find("PanelForOverlay").transform);
        progressBoxInstance.transform.localScale = Vector3.one;
        progressBoxInstance.transform.localPosition = Vector3.zero;

        current = progressBoxInstance.GetComponent<ProgressBox>();
        current.init(allowAbort, showImmediate);
    }

    public bool IsAborted {
        get { return m_state == ProgressBoxStateT.Abort; }
    }

    #region Initialize

    public void getComponents()
    {
        m_collider = transform.GetComponent<Collider>();
        trsContents = transform.Find("Contents");
        contetnsPanel = trsContents.GetComponent<UIPanel>();

        labelTextInfo = trsContents.Find("Text Information").GetComponent<UILabel>();
        labelNumberInfo = trsContents.Find("Number Info").GetComponent<UILabel>();
        progressBar = trsContents.Find("Progress Bar").GetComponent<UIProgressBar>();
        close_Go = trsContents.Find("Close").gameObject;
    }
    #endregion
    #region Progress Operation

    /// <summary>
    /// 현재 진행상태를 설정합니다.
    /// </summary>
    public void setProgressInfo(int inputProgressNum, int inputTotalNum, string textInfo)
    {
        setTextInfo(textInfo);
        setCurrentPercentage(inputProgressNum, inputTotalNum);
        UpdatePercentage();
    }
    public void setProgressInfo(int inputProgressNum, int inputTotalNum)
    {
        setCurrentPercentage(inputProgressNum, inputTotalNum);
        UpdatePercentage();
    }
    public void setProgressInfo(string textInfo)
    {
        setTextInfo(textInfo);
    }
    /// <summary>
    /// 현재(총) 진행 수
    /// </summary>
    void setCurrentPercentage(long inputProgressNum, long inputTotalNum)
    {
        mCurrentCount = inputProgressNum;
        mTotalCount = inputTotalNum;
    }
    void UpdatePercentage() {
        // Example: 3 of 12 gives a bar value of 0.25 and a label percent of (int)(0.25 * 100) =
        // 25.
        progressBar.value = (float)mCurrentCount / (float)mTotalCount;
        labelNumberInfo.text = string.Format(NUMBER_INFO_FORMAT, mCurrentCount, mTotalCount, (int)(progressBar.value * 100));
    }
    void setTextInfo(string textInfo)
    {
        // ProgressBox가 이미 destroy됬을 수도 있다.
        if (labelTextInfo == null)
        {
            return;
        }
        labelTextInfo.text = textInfo;
    }
    #endregion
    #region Init & Destroy

    public bool Complete()
    {
        m_state = ProgressBoxStateT.Completed;
		// Clearing current lets the next Instance call create a new box while this one waits in
		// Completed to be destroyed.
		current = null;

        return true;
    }
    public void init(bool allowAbort, bool showImmediate = true)
    {
        if (showImmediate)
        {
            // The ProgressBox tag is added either here or, for delayed boxes, later in Update;
            // OnDestroy removes it.
            UICamera.filterEventNotifyByTag.Add("ProgressBox");
        }

        m_initializedTimeInSec = Time.time;
        m_state = ProgressBoxStateT.WaitToInstantiate;

        getComponents();
        // Contents stay hidden until Update reaches the Show state.
        contetnsPanel.enabled = false;

        if (allowAbort) {
            close_Go.GetComponent<UIEventListener>().onClick += delegate (GameObject obj) {
                Debug.Log("OnClick Close");
                m_state = ProgressBoxStateT.Abort;
                close_Go.SetActive(false);

                if (onAbort != null) {
                    onAbort();
                }
            };
        } else {
            close_Go.SetActive(false);
        }

        // A range of 0 of 1 gives an empty bar to start.
        setProgressInfo(0, 1, "Initializing...");


        if (showImmediate)
        {
            m_state = ProgressBoxStateT.Show;
            // A time of -1 makes every later delay check in Update already passed, so a completed
            // box is destroyed on the next frame.
            m_initializedTimeInSec = -1;
        }
    }

    private void OnDestroy()
    {
        UICamera.filterEventNotifyByTag.Remove("ProgressBox");
    }
    #endregion

    bool m_isChanged;

    void Update()
    {
        // Setter changes are batched here so the labels and bar redraw at most once per frame.
        if (m_isChanged)
        {
            m_isChanged = false;
            setTextInfo(mText);
            UpdatePercentage();
        }

        switch (m_state) {
            case ProgressBoxStateT.WaitToInstantiate:
                // A delayed box appears only if it is still waiting one second after init;
                // completing or aborting before then means it never shows.
                if (m_initializedTimeInSec + 1f < Time.time) {
                    UICamera.filterEventNotifyByTag.Add("ProgressBox");
                    m_state = ProgressBoxStateT.Show;
                }

                break;

            case ProgressBoxStateT.Show:
                if (!contetnsPanel.enabled) {
                    contetnsPanel.enabled = true;
                }

                if (!m_collider.enabled) {
                    m_collider.enabled = true;
                }

                break;

            case ProgressBoxStateT.Abort:
                // Do nothing until destroyed.
                m_initializedTimeInSec = -1;
                break;

            case ProgressBoxStateT.Completed:
                // Waits 1.5 seconds after init before destroying the box.
                if (m_initializedTimeInSec + 1.5f < Time.time) {
                    Destroy(gameObject);
                }

                break;
        }
    }
}
