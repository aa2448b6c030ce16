#nullable enable

using System;
using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// One entry of a format list: its id and a UTF-8 copy of its name that the entry owns, 0 when the
/// format is unnamed.
/// </summary>
public sealed class CLIPRDR_FORMAT : IDisposable
{
    public uint FormatId { get; }
    public nint FormatName { get; private set; }

    /// <summary>
    /// Copies the NUL-terminated name at formatName, when there is one.
    /// </summary>
    public CLIPRDR_FORMAT(uint formatId, nint formatName)
    {
        FormatId = formatId;
        var name = Marshal.PtrToStringUTF8(formatName);
        if (!string.IsNullOrEmpty(name))
        {
            FormatName = Marshal.StringToCoTaskMemUTF8(name);
        }
    }

    /// <summary>
    /// Frees the name.
    /// </summary>
    public void Dispose()
    {
        Marshal.FreeCoTaskMem(FormatName);
        FormatName = 0;
    }
}
