/*
 * Hosts a popup menu whose items sit under a flow layout, found either directly under this object
 * or inside its scroll view. Start resolves those components, subscribes to the global press event
 * and runs init. Init sizes each item's collider, totals the menu height, wires each item's hover
 * and click events back here, keeps the popup on screen and resizes the border and background.
 * Clicks on leaf items and whole selection paths are passed on through the public delegates, and
 * hovering an item opens its submenu. A release on any object with a different tag cancels and
 * destroys the popup.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("SB/Popup List")]
public class SBPopUpList : MonoBehaviour
{
	public delegate void VoidDelegate();
	public VoidDelegate onCancel;

	public delegate void SBMenuItemDelegate(SBMenuItem menuItem);
	public SBMenuItemDelegate onClickItem;

	public delegate void SBMenuItemListDelegate(List<SBMenuItem> menuItem);
	public SBMenuItemListDelegate onClickItemWithHistory;

	public int mWidth;

	public bool isPopUpSafetyOn = false;		// 자식이 ScrollView일경우 스크롤이 안될수 있기 때문에 체크할 때 사용

	private UIFlow mFlowLayout;
	private UIScrollView mScrollView;
	private GameObject parent;
	public GameObject Parent
	{
		get
		{
			return parent;
		}
		set
		{
			parent = value;
		}
	}

	/// <summary>
	/// Items with children are not reported here; their submenus are opened on hover through Expand
	/// instead.
	/// </summary>
	void OnClickItem(SBMenuItem item)
	{
		if ( item.HasChild ) {
			return;

		}
		if ( onClickItem != null ){
			onClickItem(item);
		}		
	}

	// onClickItem과 onClickItemWithHistory 중 하나만 사용하길 바람
	void OnClickItemWithHistory(List<SBMenuItem> itemHistory)
	{
		if ( onClickItemWithHistory != null ){
			onClickItemWithHistory(itemHistory);
		}		
	}

	void OnHoverItem(SBMenuItem item, bool isOver)
	{
		if ( isOver )
			Expand(item);
	}

	/// <summary>
	/// This handler is subscribed to the global press event, so it sees presses anywhere. Only a
	/// release on an object whose tag differs from this popup's tag cancels and destroys it, so
	/// presses on objects sharing the tag keep it open.
	/// </summary>
	void OnPress( GameObject obj, bool isPress )
	{
		if (!isPress && obj.tag != gameObject.tag) {
			if ( onCancel != null ){
				onCancel();
			}
			Destroy( gameObject );
		}
	}
	
	public void clear()
	{
		if ( mFlowLayout == null ){
			getComponents();
		}
		NGUITools.DestroyChildren( mFlowLayout.transform );
	}

	public void addMenuItem( GameObject obj )
	{
		// The flow layout is resolved lazily, so items can be added before Start has run.
		if ( mFlowLayout == null ){
			getComponents();
		}
		
		if ( mFlowLayout == null ){
			Debug.LogError("Please, check the position of FlowLayout.");
		}else{			
			obj.transform.SetParent( mFlowLayout.transform );
		}

		// Scale is reset after parenting because SetParent keeps the world transform, which would
		// otherwise carry over the old parent's scale. This runs even when no flow layout was
		// found.
		obj.transform.localScale = Vector3.one;
	}
	
	public List<Transform> GetMenuItems()
	{
		return mFlowLayout.GetChildList();
	}

	/// <summary>
	/// Only the direct children of the flow layout are searched. When the hovered item is found and
	/// is not already showing its submenu, that submenu is shown and every other item's submenu is
	/// hidden. Hovering an already expanded item, or one not in this list, changes nothing.
	/// </summary>
	void Expand(SBMenuItem item)
	{
		bool IsExpanding = false;
		Transform tr = mFlowLayout.transform;
		for (int i = 0; i < tr.childCount; i++) {
			SBMenuItem menuItem = tr.GetChild(i).GetComponent<SBMenuItem>();
			if ( menuItem != null && item != null && item == menuItem ) {
				if ( !menuItem.isExpandingChild ) {
					menuItem.ShowChild();
					IsExpanding = true;
					break;
				}
			}				
		}

		if ( IsExpanding == true ) {
			for (int i = 0; i < tr.childCount; i++) {
				SBMenuItem menuItem = tr.GetChild(i).GetComponent<SBMenuItem>();
				if ( menuItem != null && item != null && item != menuItem ) {
					menuItem.HideChild();
				}
			}
		}
	}
	
	/// <summary>
	/// Converts this popup's position to a screen y measured from the screen centre and trims the
	/// height where it runs off screen; it returns 0 when no Camera_UI object exists. For example,
	/// on an 800-pixel screen a screen y of 700 gives 300, and a height of 800 reaches -500, which
	/// is below -400, so 400 - 300 = 100 is removed and 700 is returned.
	/// </summary>
	int getAdjustedHeightOfPopUp(int height, out int yPos){
		yPos = 0;
		int adjustedHeight = height;
		Vector3 v = transform.position;
		if ( GameObject.Find("Camera_UI") == null){
			return 0;
		}

		float adjustedPosY = GameObject.Find("Camera_UI").transform.GetComponent<Camera>().WorldToScreenPoint(v).y;		
		adjustedPosY -= Screen.height/2;

		if ( adjustedPosY > Screen.height/2 ){
			adjustedHeight -= (int)adjustedPosY - height/2;
			yPos = Screen.height/2;
		}
		
		if ( adjustedPosY - height < -Screen.height/2 ){
			adjustedHeight -= height/2 - (int)adjustedPosY;
		}
		
		return adjustedHeight;		
	}
	
	/// <summary>
	/// Needs mFlowLayout already resolved; Start does this by calling getComponents first.
	/// </summary>
	public void init ()
	{
		Transform menuItems = mFlowLayout.transform;
		if ( mScrollView != null){
			isPopUpSafetyOn = true;
		}

		{
			int height = 0;
			int temp = 0;
			for (int i = 0; i < menuItems.childCount; i++)
			{
				menuItems.GetChild(i).GetComponent<UIWidget>().ResizeCollider();

				// For a horizontal flow with several items per line, each row adds its tallest
				// item when its last column is reached. For example, maxPerLine 3 with heights 20,
				// 30, 25, 40 adds 30 at the third item and leaves 40 pending in temp.
				if ( mFlowLayout.arrangement == UIFlow.Arrangement.Horizontal && mFlowLayout.maxPerLine > 1 ){
					temp = Mathf.Max(temp, menuItems.GetChild(i).GetComponent<UIWidget>().height);					
					if ( i % mFlowLayout.maxPerLine == mFlowLayout.maxPerLine - 1 ){
						height += temp;
						temp = 0;
					}
				}else{
					height += menuItems.GetChild(i).GetComponent<UIWidget>().height;
				}

				SBMenuItem menuItem = menuItems.GetChild(i).GetComponent<SBMenuItem>();
				if ( menuItem != null ){
					menuItem.onHoverItem += OnHoverItem;
					menuItem.onClickItem += OnClickItem;
					menuItem.onClickItemWithHistory += OnClickItemWithHistory;
				}
			}

			// Adds the tallest item of a trailing partial row; in the one-per-line case temp stays
			// 0.
			height += temp;

			{
				Vector3 pos = UICamera.mainCamera.WorldToScreenPoint(transform.position);
				// This works in screen pixels with pos.y as the popup's top edge. A menu taller
				// than the screen height less 60 is capped to that and pinned 30 pixels from the
				// top; on a 720 screen, a height of 700 becomes 660 at y 690. Otherwise, a menu
				// whose bottom would fall within 10 pixels of the screen bottom is raised.
				if ( height > Screen.height-60){
					pos.y = Screen.height-30;
					height = Screen.height - 60;
				} else if ( (pos.y - height) < 10 ){
					pos.y = height + 10;
				}
				
				// 오른쪽 끝으로 맞춤
				
				if ( pos.x + mFlowLayout.width > Screen.width-10){		
					// Shifts the popup left so its right edge stays 10 pixels inside the screen.
					pos.x = Screen.width-mFlowLayout.width-10;
				}
				
				pos = UICamera.mainCamera.ScreenToWorldPoint(pos);			
				transform.position = pos;
			}

			// Resizing runs only when the popup has more than two direct children. The border is
			// looked up directly or under Panel.
			if ( transform.childCount > 2 ){
				Transform border = transform.Find("border");
				if ( border == null ){
					border = transform.Find("Panel").Find("border");
				}
				GameObject borderGv = border.gameObject;
				GameObject backgroundGv = transform.Find("background").gameObject;
				int borderGvWidth = borderGv.GetComponent<UISprite>().width;
				// Width priority is the border sprite's own width, replaced by mWidth when
				// nonzero, and replaced in turn by the flow layout width for a horizontal flow.
				if ( mWidth != 0 ){
					borderGvWidth = mWidth;
				}
				if ( mFlowLayout.arrangement == UIFlow.Arrangement.Horizontal){
					borderGvWidth = mFlowLayout.width;
				}

				if ( borderGv != null ){
					// A zero height hides the border and background instead of sizing them.
					if ( height != 0 ){
						borderGv.SetActive(true);
						borderGv.GetComponent<UISprite>().height = height;
						borderGv.GetComponent<UISprite>().width = borderGvWidth;
					}else{
						borderGv.SetActive(false);
					}
				}

				if ( backgroundGv != null ){
					if ( height != 0){
						backgroundGv.SetActive(true);
						backgroundGv.GetComponent<UISprite>().height = height;
						backgroundGv.GetComponent<UISprite>().width = borderGvWidth;
					}else{
						backgroundGv.SetActive(false);
					}
				}
			}

		}
	}


	
	void getComponents ()
	{
		// A scroll view, when present, takes precedence: the flow layout is then searched only
		// under it and never directly under this object.
		Transform t = transform.Find("Scroll View");
		if ( t != null ){
			mScrollView = t.GetComponent<UIScrollView>();
		}
		
		if ( mScrollView != null ){
			t = mScrollView.transform.Find("FlowLayout");
			if ( t != null ){
				mFlowLayout = t.GetComponent<UIFlow>();
			}
		}else{
			t = transform.Find("FlowLayout");
			if ( t != null ){
				mFlowLayout = t.GetComponent<UIFlow>();
			}
		}
	}
	
	void initEventHandler()
	{		
		UICamera.onPress += OnPress;
	}	
	
	void Start ()
	{		
		// Order matters here, because init reads mFlowLayout and mScrollView, which getComponents
		// fills.
		getComponents();
		initEventHandler();
		init();
		UICamera.filterEventNotifyByTag.Add("PopUpList");
	}
	
	void OnDestroy()
	{
		// Undoes both registrations from Start so the global press event no longer calls into a
		// destroyed popup.
		UICamera.onPress -= OnPress;
		UICamera.filterEventNotifyByTag.Remove("PopUpList");
	}
}
