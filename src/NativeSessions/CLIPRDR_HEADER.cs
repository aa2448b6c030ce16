#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// The header that starts every channel message.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CLIPRDR_HEADER
{
    public ushort msgType;
    public ushort msgFlags;
    public uint dataLen;
}
