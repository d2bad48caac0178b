/*
 * Builds a 100×100 solid red PNG once in Awake. On each button click it writes those bytes to a
 * path picked in a native save dialog.
 */
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SFB;

[RequireComponent(typeof(Button))]
public class CanvasSampleSaveFileImage : MonoBehaviour, IPointerDownHandler
{
    public string Title = "";
    public string Directory = "";
    public string FileName = "";
    public string Extension = "";
    private byte[] _textureBytes;

    void Awake()
    {
        //Create a test texture
        var width = 100;
        var height = 100;
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGB24, false);

        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                texture.SetPixel(i, j, Color.red);
            }
        }
        texture.Apply();

        // Only the encoded PNG bytes are kept, so the texture is destroyed at once instead of
        // being held for the component's lifetime.
        _textureBytes = texture.EncodeToPNG();
        Object.Destroy(texture);
    }

    public void OnPointerDown(PointerEventData eventData)
    {

    }

    void Start()
    {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        string path = StandaloneFileBrowser.SaveFilePanel(Title, Directory, FileName, Extension);
        // An empty path means the dialog was cancelled, so nothing is written. A file that already
        // exists at the chosen path is overwritten.
        if (!string.IsNullOrEmpty(path))
        {
            File.WriteAllBytes(path, _textureBytes);
        }

    }
}
