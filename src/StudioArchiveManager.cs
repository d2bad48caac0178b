/*
 * Serves file reads from the stud.io.dat zip in the app folder when that file exists, and from the
 * plain file system otherwise. The constructor indexes each file entry by its lowercased full path
 * and groups those paths by directory, so lookups ignore case. A null pathToEntry means no archive
 * was found, and each method then calls System.IO directly.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using Ionic.Zip;
using System.Text;
using System.Linq;

public class StudioArchiveManager
{
    private static StudioArchiveManager _instance = null;
    private static object syncRoot = new object();

    public static StudioArchiveManager Instance
    {
        get
        {
            lock (syncRoot)
            {
                if (_instance == null)
                {
                    _instance = new StudioArchiveManager();
                }
            }

            return _instance;
        }
    }

    private ZipFile archiveFile;
    private Dictionary<string, ZipEntry> pathToEntry;
    private Dictionary<string, HashSet<string>> pathToSubFiles;

    private StudioArchiveManager()
    {
        // With no archive the constructor returns here and pathToEntry stays null; every public
        // method tests that null to choose disk access.
        string path = StudioPathInfoManager.AppFolderPath + "stud.io.dat";
        if (!File.Exists(path))
            return;

        archiveFile = new ZipFile(path);

        pathToEntry = new Dictionary<string, ZipEntry>();
        pathToSubFiles = new Dictionary<string, HashSet<string>>();

        var folder = StudioPathInfoManager.AppFolderPath.ToLower();

        foreach (var entry in archiveFile.Entries)
        {
            if (entry.IsDirectory)
                continue;

            var fullpath = folder + entry.FileName.ToLower();
            var directory = Path.GetDirectoryName(fullpath).ToLower();
            HashSet<string> pathes;

            if (!pathToSubFiles.TryGetValue(directory, out pathes))
            {
                pathes = new HashSet<string>();
                pathToSubFiles.Add(directory, pathes);
            }

            pathes.Add(fullpath);
            // Add throws on a duplicate key, so two entries that differ only in case make
            // construction fail.
            pathToEntry.Add(fullpath, entry);
        }
    }

    public string ReadAllText(string path)
    {
        if (pathToEntry == null)
            return File.ReadAllText(path);

        var content = ReadAllBytes(path);
        // A path missing from the archive gives null here instead of an exception, unlike the disk
        // fallback.
        if (content == null)
            return null;

        return Encoding.UTF8.GetString(content);
    }

    public string[] ReadAllLines(string path)
    {
        if (pathToEntry == null)
            return File.ReadAllLines(path);

        string text = ReadAllText(path);
        if (text == null)
            return null;

        // Carriage returns are removed before splitting, so CRLF and LF text split the same way; a
        // trailing newline leaves an empty last element.
        text = text.Replace("\r", "");

        return text.Split('\n');
    }

    public byte[] ReadAllBytes(string path)
    {
        if (pathToEntry == null)
            return File.ReadAllBytes(path);

        ZipEntry entry;
        if (!pathToEntry.TryGetValue(path.ToLower(), out entry))
            return null;

        MemoryStream decompressedStream = new MemoryStream();
        // Extraction runs under syncRoot, so only one entry is decompressed at a time.
        lock (syncRoot)
        {
            entry.Extract(decompressedStream);
        }
        byte[] result = decompressedStream.ToArray();
        decompressedStream.Close();
        return result;
    }

    public Stream Stream(string path, FileMode mode)
    {
        if (pathToEntry == null)
            return File.Open(path, mode, FileAccess.Read);

        ZipEntry entry;
        if (!pathToEntry.TryGetValue(path.ToLower(), out entry))
            return null;

        MemoryStream decompressedStream = new MemoryStream();
        lock (syncRoot)
        { 
            entry.Extract(decompressedStream);
        }
        // Rewound so the caller reads from the start. The whole entry is already in memory, and
        // mode has no effect on archive reads.
        decompressedStream.Position = 0;
        return decompressedStream;
    }

    public bool ExistsDirectory(string path)
    {
        if (pathToEntry == null)
            return System.IO.Directory.Exists(path);

        return pathToSubFiles.ContainsKey(path.ToLower());
    }

    public bool Exists(string path)
    {
        if (pathToEntry == null)
            return System.IO.File.Exists(path);

        return pathToEntry.ContainsKey(path.ToLower());
    }

    public ICollection<string> GetFiles(string path)
    {
        if (pathToEntry == null)
            return System.IO.Directory.GetFiles(path);

        // The indexer throws KeyNotFoundException for a directory with no archived files, so
        // callers can check ExistsDirectory first. The set returned is the manager's own.
        return pathToSubFiles[path.ToLower()];
    }
}
