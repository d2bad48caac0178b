/*
 * Runs a popup-menu item whose text sits on a child named Text, finding that label lazily on first
 * access or in init; init stores the starting text and applies the gray, collider-off state when
 * isDisable is set.
 */
using UnityEngine;

[AddComponentMenu("SB/Menu Item Style3 : PopUpMenu")]
public class SBMenuItem_Style3 : SBMenuItem
{

	private UILabel mainTextLabel;
	public string MainText{
		get{
			if(mainTextLabel == null){
				getComponents ();
			}
			return mainTextLabel.text;
		}
		set{
			if(mainTextLabel == null){
				getComponents ();
			}
			mainTextLabel.text = value;
		}
	}


	public override void enable(){
		foreach(UILabel label in GetComponentsInChildren<UILabel>()){
			label.color = Color.black;
		}
		GetComponent<BoxCollider> ().enabled = true;
	}

	public override void disable(){
		foreach (UILabel label in GetComponentsInChildren<UILabel>()) {
			label.color = Color.gray;
		}
		GetComponent<BoxCollider> ().enabled = false;
	}
		

	public override void init(){
		getComponents ();

		// Set only while null, so repeated init calls keep the first text seen.
		if (originalText == null) {
			originalText = mainTextLabel.text;
		}

		if (isDisable) {
			disable ();
		}
	}

	void getComponents(){
		mainTextLabel = transform.Find ("Text").GetComponent<UILabel> ();
	}
}
