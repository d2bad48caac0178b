/*
 * Turns a model file path into a PEFile and hands it to the callback, picking the reader by the
 * path's lowercased extension. Zip-based .io and .mo archives yield an LDrawFile from their
 * model.ldr and thumbnail.png entries. Paths ending in .lxf or .lxfml go through the LDD converter
 * singleton, and .ldr, .mpd and .dat load directly as LDraw. Any other extension is opened as a
 * PEFile, and any LDrawFile produced is wrapped in one. Callers call set before doWork, and
 * Terminate cancels a running conversion.
 */
using System;
using System.Text;
using System.IO.Compression;
using Matrix = UnityEngine.Matrix4x4;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using System.Security.Cryptography;
using UnityEngine;
using LitJson;
using Ionic.Zip;
using System.IO;

public class PEFileLoader
{
    public delegate void StringLongLongDelegate(string text, long a, long b);
    /// <summary>
    /// Receives the converter's progress text and its two counters, forwarded unchanged from the
    /// .lxf branch of doWork; may be null.
    /// </summary>
    public PEFileLoader.StringLongLongDelegate onProgressChanged;
    private string m_path;
    public delegate void PEFileCallback(PEFile file);
    private PEFileLoader.PEFileCallback m_callback;
    /// <summary>
    /// Held so Terminate can cancel it; stays null until an .lxf or .lxfml path is loaded.
    /// </summary>
    private LDDToLDrawConverter m_lddLDrawConverter;
    /// <summary>
    /// Must run before doWork, which uses both values without null checks.
    /// </summary>
    public void set(string path, PEFileLoader.PEFileCallback callback)
    {
        m_path = path;
        m_callback = callback;
    }
    public void doWork()
    {
        LDrawFile ldrawFile = null;
        PEFile file = null;
        if (m_path.ToLower().EndsWith(".io") || m_path.ToLower().EndsWith(".mo"))
        {
            try
            {
                ZipFile zip = new ZipFile(m_path);
                // The first attempt opens the archive with a password; entries are matched by
                // exact, case-sensitive name, and a repeated name keeps the last match.
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                ZipEntry sicEntry = null, dataEntry = null;
                foreach (ZipEntry entry in zip)
                {
                    if (entry.FileName.Equals("thumbnail.png"))
                        sicEntry = entry;
                    else if (entry.FileName.Equals("model.ldr"))
                        dataEntry = entry;
                }

                // An archive missing either entry reports null and returns early, skipping the
                // wrap and final callback below.
                if (sicEntry == null || dataEntry == null)
                {
                    m_callback(null);
                    return;
                }

                MemoryStream memoryStream;
                memoryStream = new MemoryStream();
                dataEntry.Extract(memoryStream);
                ldrawFile = new LDrawFile();
                // Decoded as UTF-8 and split on '\n' only, so each line still carries any trailing
                // '\r'.
                ldrawFile.initWithLines(System.Text.Encoding.UTF8.GetString(memoryStream.ToArray()).Split('\n'));
                memoryStream.Close();

                memoryStream = new MemoryStream();
                sicEntry.Extract(memoryStream);
                ldrawFile.ThumbnailBytes = memoryStream.ToArray();
                ldrawFile.FilePath = m_path;
                memoryStream.Close();
                zip.Dispose();
            }
            catch(Exception exception)
            {
                // Any failure in the first attempt retries the same read without a password; if
                // that fails too, ldrawFile is null and the callback receives null.
                try
                {
                    ZipFile zip = new ZipFile(m_path);
                    ZipEntry sicEntry = null, dataEntry = null;
                    foreach (ZipEntry entry in zip)
                    {
                        if (entry.FileName.Equals("thumbnail.png"))
                            sicEntry = entry;
                        else if (entry.FileName.Equals("model.ldr"))
                            dataEntry = entry;
                    }

                    if (sicEntry == null || dataEntry == null)
                    {
                        m_callback(null);
                        return;
                    }

                    MemoryStream memoryStream;
                    memoryStream = new MemoryStream();
                    dataEntry.Extract(memoryStream);
                    ldrawFile = new LDrawFile();
                    ldrawFile.initWithLines(System.Text.Encoding.UTF8.GetString(memoryStream.ToArray()).Split('\n'));
                    memoryStream.Close();

                    memoryStream = new MemoryStream();
                    sicEntry.Extract(memoryStream);
                    ldrawFile.ThumbnailBytes = memoryStream.ToArray();
                    ldrawFile.FilePath = m_path;
                    memoryStream.Close();
                    zip.Dispose();
                }
                catch (Exception exception2)
                {
                    ldrawFile = null;
                }
            }
        }
        else
        if (m_path.ToLower().EndsWith(".lxf") || 
            m_path.ToLower().EndsWith(".lxfml"))
        {
            m_lddLDrawConverter = LDDToLDrawConverter.Instacne;
            // Relays converter progress to this loader's subscribers, checking for a listener on
            // each call.
            m_lddLDrawConverter.onProgressChanged += (string text, long c, long t) =>
            {
                if (onProgressChanged != null)
                {
                    onProgressChanged(text, c, t);
                }
            };
            // No try block here, so a converter exception leaves doWork before the callback runs.
            string ldrStr = m_lddLDrawConverter.convertLxfToLdr(m_path);
            ldrawFile = new LDrawFile();
            ldrawFile.initWithLines(ldrStr.Split('\n'));
            ldrawFile.FilePath = m_path;
        }
        else if (m_path.ToLower().EndsWith(".ldr") ||
            m_path.ToLower().EndsWith(".mpd") ||
            m_path.ToLower().EndsWith(".dat"))
            ldrawFile = new LDrawFile(m_path);
        else
        {
            try
            {
                // A failing constructor is swallowed and reported as a null file.
                file = new PEFile(m_path);
            }
            catch(Exception exception)
            {
                file = null;
            }
        }
        // Only the LDraw branches set ldrawFile and only the last branch sets file, so at most one
        // is non-null here.
        if (file == null && ldrawFile != null)
        {
            file = new PEFile(ldrawFile);
        }
        m_callback(file);
    }

    public void Terminate()
    {
        if (m_lddLDrawConverter != null)
        {
            m_lddLDrawConverter.Cancel();
        }
    }

}
