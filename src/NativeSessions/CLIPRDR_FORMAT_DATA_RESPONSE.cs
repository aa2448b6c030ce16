#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// Answers a format data request with common.dataLen bytes at requestedFormatData.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CLIPRDR_FORMAT_DATA_RESPONSE
{
    public CLIPRDR_HEADER common;
    public nint requestedFormatData;
}
