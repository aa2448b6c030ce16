#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// Answers a file contents request with cbRequested bytes at requestedData.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CLIPRDR_FILE_CONTENTS_RESPONSE
{
    public CLIPRDR_HEADER common;
    public uint streamId;
    public uint cbRequested;
    public nint requestedData;
}
