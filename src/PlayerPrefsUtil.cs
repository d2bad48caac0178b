/*
 * Stores application preferences in Unity PlayerPrefs. KeyValuePreferences puts a preference name
 * and a dot in front of every key and encodes bools and colors. LayoutInfo builds on it to load
 * right-panel split positions and collapse flags, clamping them in Flush before writing them back.
 * Preferences is a lazily created singleton whose properties create each preference object on
 * first read and save it on assignment, either through its own Flush or by storing its ToString
 * under a fixed key. LoadAll and SaveAll run those getters and setters for every cached object.
 */
using UnityEngine;
using System;

public class KeyValuePreferences{
	/// <summary>
	/// The prefix is joined to each type name with a ".", so preference "LayoutInfo" and type
	/// "BottomHeight" use the key "LayoutInfo.BottomHeight".
	/// </summary>
	private string m_keyPrefix = null;

	public KeyValuePreferences(string preferenceName){
		m_keyPrefix = preferenceName;
	}

	public void SetPlayerPrefString(string type, string value) {
		PlayerPrefs.SetString (m_keyPrefix + "." + type, value);
	}

	public void SetPlayerPrefFloat(string type, float value) {
		PlayerPrefs.SetFloat (m_keyPrefix + "." + type, value);
	}

	public void SetPlayerPrefInt(string type, int value) {
		PlayerPrefs.SetInt (m_keyPrefix + "." + type, value);
	}

	public void SetPlayerPrefBool(string type, bool value) {
		// Bools are stored as the ints 1 or 0.
		PlayerPrefs.SetInt (m_keyPrefix + "." + type,value ? 1 : 0 );
	}

	public void SetPlayerPrefColor(string type, Color value){
		PlayerPrefs.SetString (m_keyPrefix + "." + type, colorToString (value));
	}

	public string GetPlayerPrefString(string type, string defaultValue ="")
	{
		return PlayerPrefs.GetString (m_keyPrefix + "." + type, defaultValue);
	}

	public float GetPlayerPrefFloat (string type, float defaultValue =0f)
	{
		return PlayerPrefs.GetFloat (m_keyPrefix + "." + type, defaultValue);
	}

	public int GetPlayerPrefInt (string type, int defaultValue = 0)
	{
		return PlayerPrefs.GetInt (m_keyPrefix + "." + type, defaultValue);
	}

	public bool GetPlayerPrefBool (string type, bool defaultValue = false)
	{
		// The default is encoded the same way, and only a stored 1 reads as true; any other stored
		// int reads as false.
		return PlayerPrefs.GetInt (m_keyPrefix + "." + type, defaultValue? 1:0) == 1;
	}

	public Color GetPlayerPrefColor(string type){
		return GetPlayerPrefColor (type, Color.white);
	}

	public Color GetPlayerPrefColor(string type, Color defaultValue){
		string colorString = PlayerPrefs.GetString (m_keyPrefix + "." + type,"");
		return parseStringToColor (colorString, defaultValue);
	}

	private string colorToString(Color color){
		// Channels are joined by ':' using float.ToString, so a color with every channel at 1
		// becomes "1:1:1:1"; parseStringToColor reads this format back.
		return color.r.ToString()+":"+color.g.ToString()
			+":" +color.b.ToString()+":"+color.a.ToString() ;
	}

	private Color parseStringToColor(string colorString, Color defaultValue){
		string[] tempArr = colorString.Split (':');
		// A missing key yields "", which splits into one element and so returns the default.
		// Malformed numbers in a four-part string make float.Parse throw.
		if (tempArr.Length != 4) {
			return defaultValue;
		}
		Color tempColor = new Color (float.Parse(tempArr[0]), float.Parse(tempArr[1]), float.Parse(tempArr[2]), float.Parse(tempArr[3]));
		return tempColor;
	}

}

public class LayoutInfo: KeyValuePreferences {

	public delegate void VoidDelegate();

	public VoidDelegate onChangedRightPanelSize;
	public VoidDelegate onChangedBottomPanelSize;
	public VoidDelegate onBottomPanelExpandingStateChanged;


	int[] m_rightChildSplitPosY;
	bool[] m_rightChildIsCollapsed;

	public int[] RightChildSplitPosY {
		get{ return m_rightChildSplitPosY;}
		set{ m_rightChildSplitPosY = value;}
	}
	public bool[] RightChildIsCollapsed {
		get{ return m_rightChildIsCollapsed;}
		set{ m_rightChildIsCollapsed = value;}
	}

	private enum LayoutInfoTypeT{
		BottomHeight,RightWidth,RightChildSplitPosY0,RightChildSplitPosY1,	RightChildIsCollapsed0,RightChildIsCollapsed1,RightChildIsCollapsed2,
		IsRightPanelMinimized,IsBottomPaneleMinimized,
	}

	/// <summary>
	/// Reads the saved values under the "LayoutInfo." prefix. Both split positions fall back to
	/// 200, and all three collapse flags fall back to false.
	/// </summary>
	public LayoutInfo():base("LayoutInfo"){
		m_rightChildSplitPosY = new int[2];
		m_rightChildSplitPosY[0] = GetPlayerPrefInt(  LayoutInfoTypeT.RightChildSplitPosY0.ToString(),200);
		m_rightChildSplitPosY[1] = GetPlayerPrefInt(  LayoutInfoTypeT.RightChildSplitPosY1.ToString(),200);
		m_rightChildIsCollapsed = new bool[3];
		m_rightChildIsCollapsed[0] = GetPlayerPrefBool( LayoutInfoTypeT.RightChildIsCollapsed0.ToString(),false);
		m_rightChildIsCollapsed[1] = GetPlayerPrefBool( LayoutInfoTypeT.RightChildIsCollapsed1.ToString(),false);
		m_rightChildIsCollapsed[2] = GetPlayerPrefBool( LayoutInfoTypeT.RightChildIsCollapsed2.ToString(),false);

	}

	public void Flush(){
		// The clamping order matters. First position 1 is raised to at least 20, then position 0
		// is kept between 20 and Screen.height - 30, and last position 1 is capped at 20 below
		// position 0. With Screen.height 600, positions 700 and 600 become 570 and 550. With 10
		// and 5 they become 20 and 0, because the last cap overrides the first floor.
		if (m_rightChildSplitPosY [1] < 20) {
			m_rightChildSplitPosY [1] = 20;
		}

		if (m_rightChildSplitPosY [0] > Screen.height - 30) {
			m_rightChildSplitPosY [0] = Screen.height - 30;
		}

		if (m_rightChildSplitPosY [0] <= 20) {
			m_rightChildSplitPosY [0] = 20;
		}

		if (m_rightChildSplitPosY [1] > m_rightChildSplitPosY [0] - 20) {
			m_rightChildSplitPosY [1] = m_rightChildSplitPosY [0] - 20;
		}



		// The clamped values are written back into the arrays before saving, so readers of
		// RightChildSplitPosY see them too.
		SetPlayerPrefInt (LayoutInfoTypeT.RightChildSplitPosY0.ToString() , m_rightChildSplitPosY [0]);
		SetPlayerPrefInt (LayoutInfoTypeT.RightChildSplitPosY1.ToString() , m_rightChildSplitPosY [1]);
		SetPlayerPrefBool (LayoutInfoTypeT.RightChildIsCollapsed0.ToString(),m_rightChildIsCollapsed[0]);
		SetPlayerPrefBool (LayoutInfoTypeT.RightChildIsCollapsed1.ToString(),m_rightChildIsCollapsed[1]);
		SetPlayerPrefBool (LayoutInfoTypeT.RightChildIsCollapsed2.ToString(),m_rightChildIsCollapsed[2]);
	}

	public void NotifyBottomPanelExpandingStateChanged(){
		if (onBottomPanelExpandingStateChanged != null) {
			onBottomPanelExpandingStateChanged ();
		}
	}
}

public class Preferences {
	private static Preferences _instance = null;
	private static System.Object syncRoot = new System.Object();

	private LayoutInfo m_layoutInfo ;
	private ViewportsLayoutInfo mViewportsLayoutInfo;
	private RecentlyOpenedModels mRecentlyOpenedModels;
	private Appearance mAppearance;
	private BLPartEditorConfig m_partEditorConfig;
	private BasePlate mBasePlate;
	private PriviNexConfig mPriviNexConfig;
	private BucketLibraryPref mBucketLibraryPref;
	private KeyboardShortcutPref m_keyboardShortcutPref;

	private Preferences(){
		
	}

	/// <summary>
	/// Double-checked locking: the unlocked test skips the lock once the instance exists, and the
	/// second test inside the lock stops two threads from each creating one.
	/// </summary>
	public static Preferences Instance{
		get{
			if(_instance == null){
				lock(syncRoot){
					if(_instance == null){
						_instance = new Preferences();
					}
				}
			}
			return _instance;
		}

	}

	/// <summary>
	/// Each getter creates and caches its object if it is absent, so this loads everything up
	/// front; RecentlyOpenedModels is also refreshed.
	/// </summary>
	public void LoadAll(){
		m_layoutInfo = LayoutInfo;
		mViewportsLayoutInfo = ViewportsLayoutInfo;
		mRecentlyOpenedModels = RecentlyOpenedModels;
		mAppearance = Appearance;
		m_partEditorConfig = BLPartEditorConfig;
		mBasePlate = BasePlate;
		mPriviNexConfig = PriviNexConfig;
		mBucketLibraryPref = BucketLibraryConfig;
		m_keyboardShortcutPref = KeyboardShortcutPref;
	}

	/// <summary>
	/// Every setter uses its value through ToString or Flush, so all nine objects must already
	/// exist, for example after LoadAll, before this is called.
	/// </summary>
	public void SaveAll(){
		RecentlyOpenedModels = mRecentlyOpenedModels;
		Appearance = mAppearance;
		BLPartEditorConfig = m_partEditorConfig;
		BasePlate = mBasePlate;
		LayoutInfo = m_layoutInfo;
		ViewportsLayoutInfo = mViewportsLayoutInfo;
		PriviNexConfig = mPriviNexConfig;
		BucketLibraryConfig = mBucketLibraryPref;
		KeyboardShortcutPref = m_keyboardShortcutPref;
	}

	public BucketLibraryPref BucketLibraryConfig{
		get{
			if (mBucketLibraryPref == null) {
				// An absent key yields an empty string, which the BucketLibraryPref constructor
				// treats as no favorites.
				mBucketLibraryPref = new BucketLibraryPref(PlayerPrefs.GetString("BucketLibraryConfig"));
			}
			return mBucketLibraryPref;
		}

		set{
			mBucketLibraryPref = value;
			PlayerPrefs.SetString("BucketLibraryConfig",value.ToString());
		}
	}

	public Vector2 WindowSize{
		get{
			// A width or height that was never saved reads as 0.
			return new Vector2(PlayerPrefs.GetFloat("WindowSize_Width"),PlayerPrefs.GetFloat("WindowSize_Height"));
		}

		set{
			PlayerPrefs.SetFloat("WindowSize_Width",value.x);
			PlayerPrefs.SetFloat("WindowSize_Height",value.y);
		}
	}

	public LayoutInfo LayoutInfo{
		get{
			if (m_layoutInfo == null) {
				m_layoutInfo = new LayoutInfo ();
			}
			return m_layoutInfo;
		}

		set{
			m_layoutInfo = value;
			// Flush clamps the split positions and writes the layout to PlayerPrefs.
			m_layoutInfo.Flush ();
		}
	}


	public ViewportsLayoutInfo ViewportsLayoutInfo{
		get{
			if (mViewportsLayoutInfo == null) {
				mViewportsLayoutInfo = new ViewportsLayoutInfo (PlayerPrefs.GetString ("ViewportLayoutInfo"));
			}
			return mViewportsLayoutInfo;
		}
		set{
			mViewportsLayoutInfo = value;
			PlayerPrefs.SetString("ViewportLayoutInfo",value.ToString());
		}
	}

	public RecentlyOpenedModels RecentlyOpenedModels{
		get{
			if (mRecentlyOpenedModels == null) {
				mRecentlyOpenedModels = new RecentlyOpenedModels ();
			}
			// Refresh runs on every read, not only on first creation.
			mRecentlyOpenedModels.Refresh();
			return mRecentlyOpenedModels;
		}
		set{
			mRecentlyOpenedModels = value;
			mRecentlyOpenedModels.Flush ();
		}
	}


	public Appearance Appearance{
		get{
			if (mAppearance == null) {
				mAppearance = new Appearance();
			}
			return mAppearance;
		}
		set{
			mAppearance = value;
			mAppearance.Flush ();
		}
	}

	public BasePlate BasePlate{
		get{
			if (mBasePlate == null) {
				mBasePlate = new BasePlate ();
			}
			return mBasePlate;
		}
		set{
			mBasePlate = value;
			mBasePlate.Flush();
		}
	}

	public BLPartEditorConfig BLPartEditorConfig{
		get{
			if (m_partEditorConfig == null) {
				m_partEditorConfig = new BLPartEditorConfig ();
			}
			return m_partEditorConfig;
		}
		set{
			m_partEditorConfig = value;
			m_partEditorConfig.Flush ();
		}
	}

	public PriviNexConfig PriviNexConfig{
		get{
			if (mPriviNexConfig == null) {
				mPriviNexConfig = new PriviNexConfig ( PlayerPrefs.GetString("PriviNexConfig"));
			}
			return mPriviNexConfig;
		}
		set{
			mPriviNexConfig = value;
			PlayerPrefs.SetString ("PriviNexConfig", value.ToString ());
		}
	}

	public KeyboardShortcutPref KeyboardShortcutPref{
		get{ 
			if (m_keyboardShortcutPref == null) {
				// An empty stored string leaves the shortcut map empty and UpdateDate at 0.
				m_keyboardShortcutPref = new KeyboardShortcutPref (PlayerPrefs.GetString ("KeyboardShortcutPref"));
			}
			return m_keyboardShortcutPref;
		}
		set{
			m_keyboardShortcutPref = value;
			PlayerPrefs.SetString ("KeyboardShortcutPref", value.ToString());
		}
	}
		
}
