using UnityEngine;

[AddComponentMenu("SB/Search Box")]
public class SearchBox : MonoBehaviour {
    public delegate void VoidDelegate();

    public static SearchBox Current;
    public VoidDelegate onSelected;

    private UIInput uiInput;
    private UILabel textLabel;

    private UISprite deleteSprite;

    // Event handler regisitered to UIInput OnChange
    private void OnChangeText() {
        // Every edit goes straight to the global search keyword, and the icon changes to a clear
        // button once there is text.
        BuildingPaletteSearch.Instance.SearchKeyword = uiInput.value;

        if (BuildingPaletteSearch.Instance.SearchKeyword.Length == 0) {
            // when nothing entered, show the search icon
            deleteSprite.spriteName = "search-icon";
        }
        else {
            deleteSprite.spriteName = "X_Close";
        }
    }

    // Event handler for clicking the delete sprite
    private void OnclickDelete(GameObject obj) {
        // The focus is set before clearing, so typing can continue right away.
        uiInput.isSelected = true;  //can search right after delete even if you are not focused on the input box
        uiInput.value = "";
    }

    // Event handler registered to UIInput OnSelected
    private void OnSelected() {
        if (onSelected != null) {
            onSelected();
        }
    }

    // Search for keyword
    public void Search(string keyword) { 
        uiInput.value = keyword; 
    }

    // Search using the description of the selected part
    public void SearchAlternatives() {
        string keyword = "";
        string[] content = SelectionManager.Instance.SelectingList[0].Model.Description.Split(' ');
        for (int i = 0; i < content.Length; i++) {
            if (content[i].ToLower().StartsWith("pattern") || content[i].ToLower().StartsWith("\"") ||
                content[i].ToLower().StartsWith("'") || content[i].ToLower().StartsWith("with") ||
                content[i].ToLower().StartsWith("-")) {
                break;
            }
            keyword += content[i].Replace(",", "") + " ";
        }
        uiInput.value = keyword;
    }

    // Set focus
    public void setFocus(bool isSetFocus = true) {        
        if (isSetFocus) {
            uiInput.selectAllTextOnFocus = true;
            uiInput.isSelected = true;
        }
        else {
            uiInput.selectAllTextOnFocus = false;
            uiInput.isSelected = false;
        }
    }

    private void Start() {
        Current = this;

        textLabel = transform.Find("text").GetComponent<UILabel>();
        uiInput = textLabel.GetComponent<UIInput>();
        deleteSprite = transform.Find("Delete").GetComponent<UISprite>();

        EventDelegate.Add(uiInput.onChange, OnChangeText);
        EventDelegate.Add(uiInput.onSelected, OnSelected);
        deleteSprite.GetComponent<UIEventListener>().onClick += OnclickDelete;

        // place holder text handler
        BucketLibrary.Instance.onCurrentBucketChanged += delegate () {
            if (BucketLibrary.Instance.CurrentBucket.IsCategory) {
                uiInput.defaultText = "Search parts...";
            }
            else {
                uiInput.defaultText = "Search folder...";
            }
        };
    }
}
