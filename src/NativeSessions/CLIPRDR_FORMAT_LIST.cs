#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// The formats that one side offers: numFormats native CLIPRDR_FORMAT entries at formats, each a
/// 32-bit id followed by a pointer to its UTF-8 name.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CLIPRDR_FORMAT_LIST
{
    public CLIPRDR_HEADER common;
    public uint numFormats;
    public nint formats;

    /// <summary>
    /// Copies the entries while the native list is still valid; each entry owns its name.
    /// </summary>
    public readonly CLIPRDR_FORMAT[] ToArray()
    {
        var result = new CLIPRDR_FORMAT[numFormats];
        var entrySize = 2 * nint.Size;
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = new CLIPRDR_FORMAT(
                (uint)Marshal.ReadInt32(formats, i * entrySize),
                Marshal.ReadIntPtr(formats, i * entrySize + nint.Size));
        }
        return result;
    }
}
