/*
 * Lets the user pick a connection type from a drop-down and create a new custom connectivity part
 * of that type. CustomConn_DropDown keeps two parallel arrays that map menu text to PhysicalT
 * values, and it raises onChange on every selection. CustomConn_Main listens to that event and
 * enables the cap checkboxes only for sliders. On Create, Main builds the matching connectivity
 * object, gives it a new sub-type ID, adds the resulting part to the editor and closes. The
 * overlay shadow shown on creation is hidden on destroy.
 */
using UnityEngine;

public class CustomConn_DropDown : MonoBehaviour
{
	public delegate void VoidDelegate();
	public event VoidDelegate onChange;

	public SBPopupListRoot m_popupListRoot;
	public UILabel m_Label;

	public PhysicalT ConnType
    {
        get{ return m_connType; }
    }

	/// <summary>
	/// Finds the selected text in the string array and takes the enum at the same index. If nothing
	/// matches, the type stays as it was but the label still shows the text.
	/// </summary>
	void OnSelectMenuItem(SBMenuItem item)
    {
		for(int i = 0; i < m_connTypeStrArray.Length; i++)
        {
			if(m_connTypeStrArray[i] == item.OriginalText)
            {
				m_connType = m_connTypeArray[i];
				break;
            }
        }

		m_Label.text = item.OriginalText;

		if (onChange != null) { onChange(); }
    }

	private void InitList()
    {
		m_popupListRoot.subItems.Clear();

		foreach(var connTypeStr in m_connTypeStrArray)
        {
			m_popupListRoot.subItems.Add(connTypeStr);
        }
    }

	/// <summary>
	/// Falls back to the first entry, Fixed, if the current type is not in the array.
	/// </summary>
	private void UpdateLabel()
    {
		int index = 0;
		for(int i = 0; i < m_connTypeArray.Length; i++)
        {
			if(m_connTypeArray[i] == m_connType)
            {
				index = i;
				break;
            }
        }

		m_Label.text = m_connTypeStrArray[index];
    }

	private void OnDestroy()
	{
		
	}

	// Use this for initialization
	private void Start()
	{
		m_popupListRoot.onSelectMenuItem += this.OnSelectMenuItem;
		InitList();
		UpdateLabel();
	}

	/// <summary>
	/// The two arrays below must keep the same length and order, because an index found in one is
	/// used in the other.
	/// </summary>
	private PhysicalT m_connType = PhysicalT.Fixed;

	private PhysicalT[] m_connTypeArray = new PhysicalT[]
	{
		PhysicalT.Fixed,
		PhysicalT.Hinge,
		PhysicalT.Ball,
		PhysicalT.Slider
	};

	private string[] m_connTypeStrArray = new string[]
	{
		"Fixed",
		"Hinge",
		"Ball",
		"Slider"
	};
}

public class CustomConn_Main : MonoBehaviour
{
	public static CustomConn_Main Instantiate()
    {
		var dlg = Instantiate(Resources.Load("Prefabs/Windows/CustomConn_Main")) as GameObject;
		dlg.transform.SetParent(GameObject.Find("PanelForOverlay").transform);

		dlg.transform.localScale = Vector3.one;
		dlg.transform.localPosition = Vector3.zero;

		var drag = dlg.transform.Find("Title").GetComponent<UIDragObject>() as UIDragObject;
		drag.restrictWithinPanel = true;
		drag.contentRect = dlg.GetComponent<UIWidget>();
		drag.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

		PanelForOverlay.ShowShadow();

		return dlg.GetComponent<CustomConn_Main>();
	}

	/// <summary>
	/// Unlisted types fall through to Fixed. Sliders also get a length of one coarse grid unit and
	/// cap flags read from the checkbox sprites.
	/// </summary>
	public void OnHandleOkay()
    {
		Connectivity conn = null;

		switch(m_connTypeDropDown.ConnType)
        {
			default:
			case PhysicalT.Fixed:
				conn = new Fixed();
				break;
			case PhysicalT.Hinge:
				conn = new Hinge();
				break;
			case PhysicalT.Ball:
				conn = new Ball();
				break;
			case PhysicalT.Slider: {
				conn = new Slider();
				conn.Length = GridType.Coarse.UnitValueXZ();
				(conn as Slider).IsStartCapped = m_capStart.spriteName == "checkbox-on";
				(conn as Slider).IsEndCapped = m_capEnd.spriteName == "checkbox-on";
			} 
				break;
        }

		// Each creation asks the preferences for a new custom connectivity ID.
		conn.SubType = Preferences.Instance.BLPartEditorConfig.AssignCustomConnectivityID();

		var curModel = PEPart.CreateConnPart(conn, 0);
		BLPartEditor.Instance.AddPartAtEmptySpace(curModel, true);
		ToolManager.Instance.SubMode = ToolSubModeT.Select;
		Destroy(gameObject);
	}


	private void Close()
    {
		Destroy(gameObject);
    }

	// Use this for initialization
	private void Start ()
	{
		GetComponents();
		InitEventListener();
		UpdateCaps();
	}

	void GetComponents()
    {
		m_connTypeDropDown = transform.Find("DropDownMenu").GetComponent<CustomConn_DropDown>();

		m_caps = transform.Find("Caps").GetComponent<UISprite>();
		m_capStart = m_caps.transform.Find("Start").Find("Value").GetComponent<UISprite>();
		m_capEnd = m_caps.transform.Find("End").Find("Value").GetComponent<UISprite>();
	}

	void InitEventListener()
    {
		EventDelegate.Add(transform.Find("Title").Find("CloseButton").GetComponent<UIButton>().onClick, new EventDelegate.Callback(Close));
		EventDelegate.Add(transform.Find("Bottom").Find("Cancel").GetComponent<UIButton>().onClick, new EventDelegate.Callback(Close));
		EventDelegate.Add(transform.Find("Bottom").Find("Create").GetComponent<UIButton>().onClick, new EventDelegate.Callback(() => { OnHandleOkay(); }));

		m_connTypeDropDown.onChange += () => { UpdateCaps(); };

		m_capStart.transform.GetComponent<UIEventListener>().onClick += delegate (GameObject menuItem)
		{
			OnClickCapsButton(m_capStart);
		};

		m_capEnd.transform.GetComponent<UIEventListener>().onClick += delegate (GameObject menuItem)
		{
			OnClickCapsButton(m_capEnd);
		};
	}

	/// <summary>
	/// The alpha of the caps group also serves as its enabled flag. UpdateCaps sets 0.5 for
	/// non-slider types, which fails the 0.9 test and blocks toggling.
	/// </summary>
	void OnClickCapsButton(UISprite button)
    {
		// meaning disable
		if(m_caps.color.a < 0.9f)
        {
			return;
        }


		if(button.spriteName == "checkbox-on")
        {
			button.spriteName = "checkbox-off";
        }
		else
        {
			button.spriteName = "checkbox-on";
        }
    }

	/// <summary>
	/// Leaving the slider type clears both caps, so a later Create for another type never reads
	/// leftover cap state from the sprites.
	/// </summary>
	void UpdateCaps()
    {
		var newColor = m_caps.color;
		
		if(m_connTypeDropDown.ConnType != PhysicalT.Slider)
        {
			m_capStart.spriteName = "checkbox-off";
			m_capEnd.spriteName = "checkbox-off";

			newColor.a = 0.5f;
        }
		else
        {
			newColor.a = 1.0f;
		}

		m_caps.color = newColor;
    }

	private void OnDestroy()
	{
		PanelForOverlay.HideShadow();
	}

	CustomConn_DropDown m_connTypeDropDown;
	UISprite m_caps, m_capStart, m_capEnd;
}
