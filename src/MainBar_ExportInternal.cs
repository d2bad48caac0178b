/*
 * Main bar button that opens the internal export window on click. On start it makes sure the
 * internal new-parts folder and its fixed subfolders exist.
 */
using UnityEngine;
using System.IO;

public class MainBar_ExportInternal : MonoBehaviour
{
    void Start()
    {
        // The empty entry creates the root folder itself. Names are appended to the root path
        // directly, so that path must end in a separator.
        string[] dirnames = { "", "parts", "p", "connectivity", "collider", "parts/s", "p/48", "p/8" };
        foreach (string dirname in dirnames)
            if (!Directory.Exists(StudioPathInfoManager.NewPartsInternal + dirname))
                Directory.CreateDirectory(StudioPathInfoManager.NewPartsInternal + dirname);
    }

    void OnClick()
    {
        ExportInternalWindow.Instantiate();
    }

    void OnTooltip(bool isShow)
    {
        if (isShow)
        {
            UITooltip.Show("Export parts to __NewParts__");
        }
    }
}
