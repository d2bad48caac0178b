/*
 * On button click, shows a native open-file dialog and loads the first chosen file into the output
 * Text through a coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SFB;

[RequireComponent(typeof(Button))]
public class CanvasSampleOpenFileText : MonoBehaviour, IPointerDownHandler
{
    public string Title = "";
    public string FileName = "";
    public string Directory = "";
    public string Extension = "";
    public bool Multiselect = false;
    public Text output;

    public void OnPointerDown(PointerEventData eventData)
    {

    }

    void Start()
    {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        var paths = StandaloneFileBrowser.OpenFilePanel(Title, Directory, Extension, Multiselect);
        // An empty array means the dialog was cancelled; with Multiselect on, only the first path
        // is read.
        if (paths.Length > 0) {
            // WWW loads by URL, so the local path is turned into an absolute file URI first.
            StartCoroutine(OutputRoutine(new System.Uri(paths[0]).AbsoluteUri));
        }
        
    }

    private IEnumerator OutputRoutine(string url)
    {
	    var loader = new WWW(url);
		yield return loader;
		output.text = loader.text;
    }
}
