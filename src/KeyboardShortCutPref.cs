/*
 * Parses and writes keyboard shortcut preferences as comma-separated "key:value" entries. The
 * "UpdateData" key carries UpdateDate, and every other key maps to a KeyboardShortcutItemT enum
 * name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KeyboardShortcutPref
{
	public Dictionary<string,KeyboardShortcutItemT> KeyStringToShortcutItemDic{get{return m_keyStringToShortcutItemDic;}}
	public int UpdateDate{ get; set; }
	Dictionary<string, KeyboardShortcutItemT> m_keyStringToShortcutItemDic = new Dictionary<string, KeyboardShortcutItemT>();

	public KeyboardShortcutPref ()
	{

	}

	public KeyboardShortcutPref(string contents):this(){
		if (string.IsNullOrEmpty (contents)) {
			return;
		}
		string[] strArr = contents.Split (',');
		if (strArr == null || strArr.Length == 0) {
			return;
		}
		foreach (String item in strArr) {
			string[] itemArr = item.Split (':');
			if (itemArr == null || itemArr.Length == 0 || itemArr.Length != 2)
				continue;
			if (itemArr [0].Equals ("UpdateData")) {
				UpdateDate = int.Parse (itemArr [1]);
			} else {
				try{
					// Unknown enum names and repeated keys throw inside this call and are skipped,
					// so the first occurrence of a key wins.
					m_keyStringToShortcutItemDic.Add (itemArr [0],(KeyboardShortcutItemT)Enum.Parse(typeof(KeyboardShortcutItemT),itemArr [1]));
				}catch{
				}
			}
		}
	}

	public override string ToString ()
	{
		// UpdateData always comes first and static shortcuts are left out. A trailing comma
		// remains, which the parser reads as an empty entry and ignores.
		string contents = "UpdateData" + ":" + UpdateDate.ToString () + ",";
		foreach (var item in m_keyStringToShortcutItemDic) {
			if (item.Value.IsStaticShortcut ())
				continue;
			contents += (item.Key + ":" + item.Value.ToString() + ",");
		}
		return contents;
	}
}
