#nullable enable

using System;
using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// Unmanaged clipboard bytes that the buffer owns and frees on Dispose.
/// </summary>
public class ClipboardBuffer : IDisposable
{
    public nint Handle { get; private set; }
    public uint Length { get; private set; }
    public bool HasData => Handle != 0 && Length > 0;

    protected ClipboardBuffer(uint length)
    {
        if (length > 0)
        {
            Handle = Marshal.AllocHGlobal((int)length);
            Length = length;
        }
    }

    public static ClipboardBuffer Empty() => new(0);

    /// <summary>
    /// A buffer of length zeroed bytes.
    /// </summary>
    public static ClipboardBuffer WithLength(uint length) => Zeroed(new ClipboardBuffer(length));

    /// <summary>
    /// A buffer holding a copy of size bytes at data; empty when there are none.
    /// </summary>
    public static ClipboardBuffer CopyFrom(nint data, uint size)
    {
        var result = new ClipboardBuffer(data == 0 ? 0 : size);
        result.CopyIn(data);
        return result;
    }

    /// <summary>
    /// The same copy as CopyFrom.
    /// </summary>
    public static ClipboardBuffer From(nint data, uint size) => CopyFrom(data, size);

    protected static T Zeroed<T>(T buffer) where T : ClipboardBuffer
    {
        buffer.AsSpan().Clear();
        return buffer;
    }

    /// <summary>
    /// Fills the buffer from data, which holds at least Length bytes.
    /// </summary>
    protected unsafe void CopyIn(nint data)
    {
        new Span<byte>(data.ToPointer(), (int)Length).CopyTo(AsSpan());
    }

    private unsafe Span<byte> AsSpan() => new(Handle.ToPointer(), (int)Length);

    /// <summary>
    /// Frees the bytes and leaves the buffer empty; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        Marshal.FreeHGlobal(Handle);
        Handle = 0;
        Length = 0;
    }
}
