/*
 * Shows a post-export message window with the part name placed in its label, an OK and a close
 * button, and a don't-show-again checkbox. Instantiate sets the name and places the window on the
 * overlay, and Start wires the controls and fills the text. The checkbox flips the
 * ShowExportSuccess preference, which the export dialog reads before opening this window. A helper
 * launches an external application, or brings it to the front, with platform-specific steps.
 */
using UnityEngine;
using System.Diagnostics;
using System;
using System.IO;

public class ExportSuccessWindow : MonoBehaviour
{
    /// <summary>
    /// The label's prefab text must contain this marker for the name to appear.
    /// </summary>
    private const string PartNamePlaceHolder = "___";
    private const int MaxPartNameLength = 13;
    private string m_partName;

    private UISprite m_dontShowAgain;

    public static ExportSuccessWindow Instantiate(string partName)
    {
        GameObject exportStudio = Instantiate(Resources.Load("Prefabs/Windows/Export/ExportSuccessWindow")) as GameObject;

        ExportSuccessWindow exportStudioWindow = exportStudio.GetComponent<ExportSuccessWindow>();

        exportStudioWindow.m_partName = partName;

        GameObject panelForOberlay = GameObject.Find("PanelForOverlay");
        if (panelForOberlay != null)
        {
            exportStudio.transform.SetParent(panelForOberlay.transform);
        }
        exportStudio.transform.localScale = Vector3.one;
        exportStudio.transform.localPosition = Vector3.zero;

        UIDragObject dragObj = exportStudio.GetComponent<UIDragObject>();
        dragObj.restrictWithinPanel = true;
        dragObj.contentRect = exportStudio.GetComponent<UIWidget>();
        dragObj.panelRegion = UIRoot.list[0].GetComponent<UIPanel>();

        PanelForOverlay.ShowShadow();

        return exportStudioWindow;
    }

    void OnClickOkay()
    {
        Close();
    }

    /// <summary>
    /// Launches only when no process of that name runs. On macOS the executable is the first file
    /// in the bundle's Contents/MacOS. On Windows the main exe is tried before the 32-bit one, and
    /// it is started through the shell with the "runas" verb, which requests elevation. Returns
    /// false when no executable is found.
    /// </summary>
    bool OpenStudio()
    {
        Process[] studioProcessList = Process.GetProcessesByName("Studio");
        if (studioProcessList == null || studioProcessList.Length == 0)
        {
            string studioAppPath = StudioPathInfoManager.StudioAppPath;
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                // In players, the working directory becomes the application folder before launch.
                Directory.SetCurrentDirectory(studioAppPath);
            }

            Process p = new Process();
            p.StartInfo.CreateNoWindow = false;

            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {
                string[] files = Directory.GetDirectories(studioAppPath, "Studio.app");
                if (files == null || files.Length == 0)
                {
                    // Mac - Studio.app was not found ...
                    return false;
                }

                studioAppPath = files[0];

                studioAppPath += "/Contents/MacOS";
                studioAppPath = Directory.GetFiles(studioAppPath)[0];
                p.StartInfo.UseShellExecute = false;
            }
            else if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                if (File.Exists(studioAppPath + "Studio.exe"))
                {
                    studioAppPath += "Studio.exe";
                }
                else if (File.Exists(studioAppPath + "Studio_32.exe"))
                {
                    studioAppPath += "Studio_32.exe";
                }
                else
                {
                    // Win - Studio.exe was not found ...
                    return false;
                }

                p.StartInfo.UseShellExecute = true;
                p.StartInfo.Verb = "runas";

            }

            p.StartInfo.FileName = studioAppPath;
            p.StartInfo.Arguments = "-custom";
            p.Start();
        }

        // On macOS, AppleScript through osascript makes the process frontmost, whether it was just
        // started or already running.
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            // move Studio to the top
            string commandText = "tell application \"System Events\"\n" +
                                "\t\t\t\t\t\t\t\t\ttell process \"Studio\"\n" +
                                 "\t\t\t\t\t\t\t\t\t\tset frontmost to true\n" +
                                "\t\t\t\t\t\t\t\t\tend tell\n" +
                                "\t\t\t\t\t\t\t\tend tell";
            Process p = new Process(); ;
            p.StartInfo.FileName = "/usr/bin/osascript";
            p.StartInfo.Arguments = "-e '" + commandText + "'";

            p.Start();
        }
        return true;
    }

    void Close()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// The checkbox is the inverse of the preference: on means the window will not show again.
    /// </summary>
    private void UpdateDontShowAgain()
    {
        if (m_dontShowAgain == null)
        {
            return;
        }

        if (Preferences.Instance.BLPartEditorConfig.ShowExportSuccess)
        {
            m_dontShowAgain.spriteName = "checkbox-off";
        }
        else
        {
            m_dontShowAgain.spriteName = "checkbox-on";
        }
    }

    /// <summary>
    /// Undoes the tag filter added in Start and the shadow shown in Instantiate.
    /// </summary>
    void OnDestroy()
    {
        // make child UIInput interactable
        UICamera.filterEventNotifyByTag.Remove("PopUpMessage");
        PanelForOverlay.HideShadow();
    }


    // Use this for initialization
    void Start()
    {
        UICamera.filterEventNotifyByTag.Add("PopUpMessage");
        Transform panel = transform.Find("Panel");

        // okay button
        UIButton okayBtn = panel.Find("Okay").GetComponent<UIButton>();
        EventDelegate.Add(okayBtn.onClick, OnClickOkay);

        // close button
        panel.Find("Title").Find("Close").GetComponent<UIEventListener>().onClick += (GameObject obj) =>
        {
            Close();
        };

        m_dontShowAgain = panel.Find("DontShow").Find("Value").GetComponent<UISprite>();

        m_dontShowAgain.transform.GetComponent<UIEventListener>().onClick += (GameObject item) =>
        {
            Preferences.Instance.BLPartEditorConfig.ShowExportSuccess = !Preferences.Instance.BLPartEditorConfig.ShowExportSuccess;
            UpdateDontShowAgain();
        };

        // set part name
        if (m_partName.Length > MaxPartNameLength)
        {
            m_partName = m_partName.Substring(0, 10);
            m_partName += "...";
        }

        var msgLabel = panel.Find("Msg").GetComponent<UILabel>();
        string desc = msgLabel.text;
        desc = desc.Replace(PartNamePlaceHolder, m_partName);
        msgLabel.text = desc;
    }
}
