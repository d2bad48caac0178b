/*
 * Turns a widget into the anchor of a popup list that opens on a click, a right click or a manual
 * Show call. Show either instantiates a named popup prefab as it is, or builds one from the
 * default prefab with one entry per subItems string, sized to this widget's width. It then places
 * the popup at a chosen corner or at the mouse, moves it under an overlay panel so it draws above
 * this widget, and subscribes to its selection and cancel events. A selection destroys the popup
 * before the matching delegate is called, while a cancel is only forwarded.
 */
using UnityEngine;
using System.Collections.Generic;


[ExecuteInEditMode]
[AddComponentMenu("SB/UIPopup List Root")]
public class SBPopupListRoot : UIWidgetContainer
{
	string defaultPopUpListPrefabName = "Prefabs/PopUpList/PopUpList";
	
	public string popUpListPrefabName = "";
	public string menuItemPrefabName = "";

	public List<string> subItems = new List<string> ();
	
	public Vector3 padding = new Vector3(0f, 0f, 0f);
		
	static public SBPopupListRoot current;

	GameObject mChild;

	public bool useParentWidthToChild;
	
	public delegate void VoidDelegate();
	public VoidDelegate onCancel;

	public delegate void SBMenuItemDelegate(SBMenuItem item);
	public SBMenuItemDelegate onSelectMenuItem;
	
	public delegate void SBMenuItemListDelegate(List<SBMenuItem> itemHistory);
	public SBMenuItemListDelegate onSelectMenuItemWithHistory;

	public GameObject ParentPanelGo;

	/// <summary>
	/// Unity's overloaded null test counts a destroyed popup as null. Destroy only takes effect at
	/// the end of the frame, so after Hide this stays true until then.
	/// </summary>
	public bool isOpen { get { return mChild != null; } }

	public bool isColliderEnabled
	{
		get
		{
			Collider col = GetComponent<Collider>();
			if (col != null) return col.enabled;

			Collider2D col2 = GetComponent<Collider2D>();
			return col2 != null && col2.enabled;
		}
	}
	
	public Position position;
	public OpenOn openOn = OpenOn.ClickOrTap;


	public enum Position
	{
		Mouse,
		RightTop,
		RightBottom,
		LeftBottom,
		FitToRightBottom
	}
	public enum OpenOn
	{
		ClickOrTap,
		RightClick,
		DoubleClick,
		Manual
	}

	void OnClickItem(SBMenuItem item)
	{
		Hide();
		if ( onSelectMenuItem != null ){
			onSelectMenuItem(item);
		}
	}

	void OnClickItemWithHistory(List<SBMenuItem> itemHistory)
	{
		Hide();
		if ( onSelectMenuItemWithHistory != null ){
			onSelectMenuItemWithHistory(itemHistory);
		}
	}

	void OnCacnel()
	{
		if ( onCancel != null ){
			onCancel();
		}
	}

	void OnClick ()
	{		
		// In DoubleClick and Manual modes, a single click never opens the popup.
		if ( openOn == OpenOn.DoubleClick || openOn == OpenOn.Manual )
			return;
		if ( openOn == OpenOn.RightClick && UICamera.currentTouchID != -2)
			return; // mouse right click == -2                 

		if ( mChild == null )		
			Show();
		else {
			// The old popup is removed with DestroyImmediate because Show returns early while
			// mChild is set, and a deferred Destroy would leave it set for the rest of the frame.
			DestroyImmediate(mChild);
			Show();
		}
	}

	public void Show ()
	{		
		SBPopUpList list = null;
		if ( mChild != null )
			return;
		// A named prefab is used as it is. subItems is read only when no prefab name is set, and
		// an empty list then opens nothing.
		if ( popUpListPrefabName != "" ){
			mChild = Instantiate( Resources.Load(popUpListPrefabName) ) as GameObject;
		}else{
			if ( subItems.Count == 0 )
				return;
			int width = GetComponent<UIWidget>().width;
			
			mChild = Instantiate( Resources.Load(defaultPopUpListPrefabName) ) as GameObject;	
			mChild.transform.Find("border").GetComponent<UIWidget>().width = width;
			mChild.transform.Find("background").GetComponent<UIWidget>().width = width;
			
			list = mChild.GetComponent<SBPopUpList>();

			foreach( string item in subItems){
				GameObject menuItemGo = null;
				// The literal SEPARATOR entry becomes a separator prefab; any other string becomes
				// a menu item labelled and named with that text.
				if ( item == "SEPARATOR" ){
					menuItemGo = Instantiate( Resources.Load("Prefabs/PopUpList/Separator") ) as GameObject;
				}else{
					menuItemGo = Instantiate( Resources.Load(menuItemPrefabName) ) as GameObject;
					menuItemGo.transform.Find("name").GetComponent<UILabel>().text = item;
					menuItemGo.name = item;
				}
				menuItemGo.GetComponent<UIWidget>().width = width;
				list.addMenuItem ( menuItemGo );
			}
			// Repositions the first flow found anywhere under the popup and also the one under its
			// first child, which may be the same flow.
			if ( mChild.GetComponentInChildren<UIFlow>() ){
				mChild.GetComponentInChildren<UIFlow>().Reposition();
			}

			if ( mChild.transform.GetChild(0).GetComponentInChildren<UIFlow>() ){
				mChild.transform.GetChild(0).GetComponentInChildren<UIFlow>().Reposition();
			}
		}

		UIWidget widgetOfParent = transform.GetComponent<UIWidget>();

		mChild.transform.SetParent(transform);

		// For a named prefab, list is still null here, so mWidth is copied from this widget only
		// when useParentWidthToChild is set. The built path always copies it.
		if ( useParentWidthToChild ){
			list = mChild.GetComponent<SBPopUpList>();
		}

		if ( list != null ){
			list.mWidth = widgetOfParent.width;
		}
		mChild.transform.localScale = Vector3.one;			
		// NGUI's localCorners run bottom-left, top-left, top-right, bottom-right, so RightBottom
		// uses index 3 and RightTop index 2. Padding applies only to LeftBottom.
		if ( position == Position.RightBottom){
			mChild.transform.localPosition = widgetOfParent.localCorners[3];			
		}else if (position == Position.RightTop ) {
			mChild.transform.localPosition = widgetOfParent.localCorners[2];
		}else if (position == Position.LeftBottom ) {
			mChild.transform.localPosition = widgetOfParent.localCorners[0] + padding;
		}else if (position == Position.Mouse ) { 			
			mChild.transform.position = UICamera.lastWorldPosition;
			// After placing the popup at the last pointer position, its local coordinates are
			// rounded to whole units.
			mChild.transform.localPosition = new Vector3(
				Mathf.RoundToInt(mChild.transform.localPosition.x),
				Mathf.RoundToInt(mChild.transform.localPosition.y),
				Mathf.RoundToInt(mChild.transform.localPosition.z)
			);
		}else if ( position == Position.FitToRightBottom ) {		
			// Aligns the popup's right edge with this widget's right edge by shifting it left by
			// its mWidth; corner x 200 with mWidth 150 puts it at 50. This needs mWidth set above
			// or in the prefab.
			mChild.transform.localPosition = new Vector3(
				widgetOfParent.localCorners[3].x - mChild.GetComponent<SBPopUpList>().mWidth ,
				widgetOfParent.localCorners[3].y ,
				widgetOfParent.localCorners[3].z 
			);
		}

		// 바탕 패널의 depth 값을 이용.
		if ( ParentPanelGo == null ){
			ParentPanelGo = GameObject.Find ("PanelForOverlay");
		}
		// A popup with its own panel is always moved under the overlay and given at least this
		// widget's panel depth plus one, so depth 3 under a widget at depth 5 becomes 6. Otherwise
		// it is moved only when the overlay panel already has a higher depth than this widget's
		// panel.
		if ( ParentPanelGo != null) {			
			UIPanel panel = mChild.GetComponent<UIPanel>();
			if ( panel != null ){
				mChild.transform.SetParent( ParentPanelGo.transform);				
				if ( panel.depth < widgetOfParent.panel.depth+1 ){
					panel.depth = widgetOfParent.panel.depth+1;
				}
			}else{
				if ( ParentPanelGo.GetComponent<UIPanel>().depth > widgetOfParent.panel.depth )
					mChild.transform.SetParent ( ParentPanelGo.transform );
			}
		}

		// Requires an SBPopUpList on the popup root on either path, and routes its events back to
		// the handlers above.
		list = mChild.GetComponent<SBPopUpList>();
		list.onClickItem += OnClickItem;
		list.onClickItemWithHistory += OnClickItemWithHistory;
		list.onCancel += OnCacnel;
		list.Parent = gameObject;
	}

	public void Hide ()
	{
		if ( mChild != null ){
			// Destroy is deferred, so a Show call in the same frame still sees the old popup and
			// returns.
			Destroy( mChild );
		}
	}
}
