#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// The format registry: ids 1 to 17 are the Windows standard formats under their names, and any
/// other name gets the next id from 0xC000. Safe to use from any thread.
/// </summary>
public class Clipboard : IDisposable
{
    private static readonly string[] StandardFormats =
    [
        "CF_TEXT", "CF_BITMAP", "CF_METAFILEPICT", "CF_SYLK", "CF_DIF", "CF_TIFF", "CF_OEMTEXT",
        "CF_DIB", "CF_PALETTE", "CF_PENDATA", "CF_RIFF", "CF_WAVE", "CF_UNICODETEXT",
        "CF_ENHMETAFILE", "CF_HDROP", "CF_LOCALE", "CF_DIBV5",
    ];

    private readonly Dictionary<string, uint> ids = [];
    private readonly Dictionary<uint, string> names = [];
    private readonly Dictionary<uint, nint> namePtrs = [];
    private uint nextId = 0xC000;

    public Clipboard()
    {
        for (var i = 0; i < StandardFormats.Length; i++)
        {
            ids[StandardFormats[i]] = (uint)i + 1;
            names[(uint)i + 1] = StandardFormats[i];
        }
    }

    /// <summary>
    /// The id of name, registering it when it is new; 0 for an empty name.
    /// </summary>
    public uint RegisterFormat(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 0;
        }
        lock (ids)
        {
            if (!ids.TryGetValue(name, out var id))
            {
                id = nextId++;
                ids[name] = id;
                names[id] = name;
            }
            return id;
        }
    }

    /// <summary>
    /// RegisterFormat for a NUL-terminated UTF-8 name.
    /// </summary>
    public uint RegisterFormat(nint utf8Name) => RegisterFormat(Marshal.PtrToStringUTF8(utf8Name) ?? "");

    /// <summary>
    /// The id of name, or 0 when it is not registered.
    /// </summary>
    public uint GetFormatId(string name)
    {
        lock (ids)
        {
            return ids.GetValueOrDefault(name);
        }
    }

    /// <summary>
    /// The name of id, or null when it is not registered.
    /// </summary>
    public string? GetFormatName(uint id)
    {
        lock (ids)
        {
            return names.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// A UTF-8 copy of the name of id, kept until Dispose; 0 when the id is not registered.
    /// </summary>
    public nint GetFormatNamePtr(uint id)
    {
        lock (ids)
        {
            if (!namePtrs.TryGetValue(id, out var ptr) && names.TryGetValue(id, out var name))
            {
                ptr = Marshal.StringToCoTaskMemUTF8(name);
                namePtrs[id] = ptr;
            }
            return ptr;
        }
    }

    /// <summary>
    /// Frees the name copies handed out by GetFormatNamePtr.
    /// </summary>
    public void Dispose()
    {
        lock (ids)
        {
            foreach (var ptr in namePtrs.Values)
            {
                Marshal.FreeCoTaskMem(ptr);
            }
            namePtrs.Clear();
        }
        GC.SuppressFinalize(this);
    }
}
