/*
 * Keeps up to MAX recently opened model files, each with a path, a thumbnail texture and a flag,
 * stored through the KeyValuePreferences base under numbered keys such as "path0" and "tex0". The
 * constructor reads the slots in order. AddFile and the remove methods change only the in-memory
 * lists, and Flush writes them back, so changes persist only after Flush. The three lists are
 * parallel: index i in each describes the same entry, which is why removals go through RemoveAt.
 * onChanged fires after public changes so listeners can redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;

/// <summary>
/// 최근 연 파일을 기록하는 파일.
/// </summary>
public class RecentlyOpenedModels : KeyValuePreferences
{
    public delegate void VoidDelegate();
    public VoidDelegate onChanged;

    private const int MAX = 10; //20.09.01 최근 연 파일 Max를 4개에서 10개로 변경
    private const string KEY_PATH = "path";
    private const string KEY_IMG = "tex";
    private const string KEY_BY_OPEN_CUSTOM_PART_WINDOW = "cus";

    /// <summary>
    /// The oldest entry sits at index 0 and the newest at the end, because AddFile appends and
    /// trims from the front.
    /// </summary>
    private List<string> m_pathList;
    private List<Texture2D> m_texList;
    private List<bool> m_byOpenCustomPartWindowList;


    public RecentlyOpenedModels()
        : base("RecentModels")
    {
        m_pathList = new List<string>();
        m_texList = new List<Texture2D>();
        m_byOpenCustomPartWindowList = new List<bool>();
        for (int i = 0; i < MAX; ++i)
        {
            string path = GetPlayerPrefString(KEY_PATH + i.ToString(), "");
            string encoded = GetPlayerPrefString(KEY_IMG + i.ToString(), "");
            bool byOpenCustomPartWindow = GetPlayerPrefBool(KEY_BY_OPEN_CUSTOM_PART_WINDOW + i.ToString(), false);

            // Loading stops at the first slot that is missing its path or its image, so later
            // slots are ignored even if they are filled.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(encoded))
            {
                break;
            }
            else
            {
                // LoadImage resizes the texture to the decoded PNG, so the 2x2 size is only a
                // starting value.
                Texture2D tex = new Texture2D(2, 2);
                tex.LoadImage(Convert.FromBase64String(encoded));

                // Stored paths may use '/'. Normalizing them here lets RemoveModel match them
                // against paths that AddFile normalizes the same way.
                path = path.Replace("/", Path.DirectorySeparatorChar.ToString());
                m_pathList.Add(path);
                m_texList.Add(tex);
                m_byOpenCustomPartWindowList.Add(byOpenCustomPartWindow);
            }
        }
    }


    public void Flush()
    {
        for (int i = 0; i < MAX; ++i)
        {
            if (i < m_pathList.Count)
            {
                SetPlayerPrefString(KEY_PATH + i.ToString(), m_pathList[i]);
                SetPlayerPrefString(KEY_IMG + i.ToString(), Convert.ToBase64String(m_texList[i].EncodeToPNG()));
                SetPlayerPrefBool(KEY_BY_OPEN_CUSTOM_PART_WINDOW + i.ToString(), m_byOpenCustomPartWindowList[i]);
            }
            else
            {
                // Slots past the current count are blanked so that entries from an earlier, longer
                // list do not reload.
                SetPlayerPrefString(KEY_PATH + i.ToString(), "");
                SetPlayerPrefString(KEY_IMG + i.ToString(), "");
                SetPlayerPrefBool(KEY_BY_OPEN_CUSTOM_PART_WINDOW + i.ToString(), false);
            }
        }
    }

    public int Count
    {
        get { return m_pathList.Count; }
    }

    public string GetPath(int i)
    {
        if (i < 0 || m_pathList.Count <= i)
        {
            return null;
        }

        return m_pathList[i];
    }

    public Texture2D GetTexture(int i)
    {
        if (i < 0 || m_texList.Count <= i)
        {
            return null;
        }

        return m_texList[i];
    }

    public bool ByOpenCustomPartWindow(int i)
    {
        if (i < 0 || m_byOpenCustomPartWindowList.Count <= i)
        {
            return false;
        }

        return m_byOpenCustomPartWindowList[i];
    }

    /// <summary>
    /// Render and return Texture.
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    private Texture2D GetRecentModelTexture(PEFile file)
    {
        // The thumbnail is rendered at 118 by 94 from a copy of the active model.
        RenderTexture drawBoard_1st = RenderTextureGenerator.generateRenderTexture(118, 94, 8); //20.10.01 렌더 해상도 수정

        return RenderTextureWorld.current.RenderToTexture(file.ActiveModel.Copy(), drawBoard_1st);
    }

    /// <summary>
    /// 지정된 PEFile (null 인 경우 현재 BLeditor가 보고있는 모델) 를 등록함.
    /// 만약 PEFile 로드시점에 추가하고 싶은 경우 path 인자에 pefile.path 를 삽입해줄 것.
    /// </summary>
    public void AddFile(PEFile file = null, string path = null, bool byOpenCustomPartWindow = false)
    {
        if (file == null)
        {
            file = BLPartEditor.Instance.LoadedPEFile;
        }

        string filePath = path;
        if (String.IsNullOrEmpty(filePath))
        {
            filePath = file.Path;
        }

        Texture2D texture = GetRecentModelTexture(file);

        // A true argument wins; otherwise the file's own flag is used.
        if (!byOpenCustomPartWindow)
            byOpenCustomPartWindow = file.ByOpenCustomPartWindow;

        filePath = filePath.Replace("/", Path.DirectorySeparatorChar.ToString());
        // Removing an equal path first moves a reopened file to the newest position instead of
        // listing it twice.
        RemoveModel(filePath);

        m_pathList.Add(filePath);
        m_texList.Add(texture);
        m_byOpenCustomPartWindowList.Add(byOpenCustomPartWindow);
        // Each call adds one entry, so at most one can be over the limit, and dropping index 0
        // discards the oldest.
        if (m_pathList.Count > MAX)
        {
            RemoveAt(0);
        }

        if (onChanged != null)
        {
            onChanged();
        }
    }

    /// <summary>
    /// Paths are compared exactly, without the separator normalization AddFile applies, so callers
    /// pass paths in their stored form.
    /// </summary>
    public void RemoveModels(List<string> modelList)
    {
        foreach (string modelPath in modelList)
        {
            RemoveModel(modelPath);
        }

        if (onChanged != null)
        {
            onChanged();
        }
    }

    private void RemoveModel(string modelPath)
    {
        if (m_pathList.Contains(modelPath))
        {
            int index = m_pathList.IndexOf(modelPath);
            RemoveAt(index);
        }
    }

    private void RemoveAt(int index)
    {
        if (index < 0 || index >= m_pathList.Count)
        {
            return;
        }

        m_pathList.RemoveAt(index);
        m_texList.RemoveAt(index);
        m_byOpenCustomPartWindowList.RemoveAt(index);
    }

    public void Refresh()
    {
        bool was_edited = false; //하나 이상 파일이 제거되었는 지 체크
        List<string> _listOfModelPath = new List<string>(m_pathList);

        // count is the current entry's index in the shrinking live list, while i walks the
        // unchanged copy. Example: in [a, b, c] with b missing, a raises count to 1, b is removed
        // at index 1, and c, now at live index 1, raises count to 2.
        int count = 0;
        for (int i = 0; i < _listOfModelPath.Count; ++i)
        {
            if (!File.Exists(_listOfModelPath[i]))
            {
                was_edited = true;
                RemoveAt(count);
                continue;
            }
            count++; //파일을 지우지 않은 경우, 인덱스 증가
        }

        if (was_edited && onChanged != null) //파일이 지워진 경우 + event delegate 가 존재함 ->  call
        {
            onChanged();
        }
    }

    public void Clear()
    {
        m_pathList.Clear();
        m_texList.Clear();
        m_byOpenCustomPartWindowList.Clear();

        if (onChanged != null)
        {
            onChanged();
        }
    }
}
