/*
 * Builds one collapsible group of keyboard shortcut rows. Instance creates the group from a prefab
 * and titles it, AddItem places rows in its flow layout, and Start makes a click on the title
 * collapse the group.
 */
using System;

/// <summary>
/// Keyboard short cut family item.
/// </summary>
public class KeyboardShortCutFamilyItem : UnityEngine.MonoBehaviour
{
	public UnityEngine.Transform m_FlowLayout;
	public UILabel m_Title;
	public UIEventListener m_TitleEventListener;
	public CollapsableWidget m_CollapsableWidget;
	public int TotalHeight { get; set; }


	/// <summary>
	/// Instance the specified familyName.
	/// </summary>
	/// <param name="familyName">Family name.</param>
	public static KeyboardShortCutFamilyItem Instance(string familyName)
	{
		// The family name is used both as the object name and as the title text.
		var obj = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Prefabs/Windows/Preferences/KeyboardShortcutFamilyItem") as UnityEngine.GameObject).GetComponent<KeyboardShortCutFamilyItem>();
		obj.name = familyName;
		obj.m_Title.text = familyName;
		return obj;
	}

	public KeyboardShortcutItem AddItem( KeyboardShortcutItemT keyItem, string key )
	{
		KeyboardShortcutItem item = KeyboardShortcutItem.Instance( keyItem, key );
		// SetParent keeps the world transform, which can alter the local scale, so the local scale
		// is reset to one.
		item.transform.SetParent(m_FlowLayout);
		item.transform.localScale = UnityEngine.Vector3.one;
		return item;
	}

	void Start()
	{
		this.m_TitleEventListener.onClick += this.m_CollapsableWidget.OnClickCollapseButton;
	}

}
