/*
 * Matches the native entry layout, so ClipboardBufferFileRequest reads each entry with
 * Marshal.PtrToStructure, stepping by the marshalled size past a leading 32-bit entry count.
 */
#nullable enable

using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// One entry of FileGroupDescriptorW: 592 bytes describing a file or folder.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CLIPRDR_FILEDESCRIPTOR
{
    public uint flags;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] reserved1;
    /// <summary>
    /// Bit 0x10 marks a folder, which gets a directory rather than a file request.
    /// </summary>
    public uint fileAttributes;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] reserved2;
    public ulong lastWriteTime;
    public uint fileSizeHigh;
    public uint fileSizeLow;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 520)]
    public byte[] fileName;
}
