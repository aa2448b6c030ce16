#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// Asks the other side for its clipboard data in one format.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CLIPRDR_FORMAT_DATA_REQUEST
{
    public CLIPRDR_HEADER common;
    public uint requestedFormatId;
}
