#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// The 14-byte header that starts a BMP file.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct BITMAPFILEHEADER
{
    public ushort bfType;
    public uint bfSize;
    public ushort bfReserved1;
    public ushort bfReserved2;
    public uint bfOffBits;
}
