#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// Asks for the size (dwFlags 1) or a byte range (dwFlags 2) of the file at listIndex.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CLIPRDR_FILE_CONTENTS_REQUEST
{
    public CLIPRDR_HEADER common;
    public uint streamId;
    public uint listIndex;
    public uint dwFlags;
    public uint nPositionLow;
    public uint nPositionHigh;
    public uint cbRequested;
    public int haveClipDataId;
    public uint clipDataId;
}
