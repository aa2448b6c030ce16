/* Stand-in for Foundation's NSData: unmanaged bytes. */
#nullable enable
using System.Runtime.InteropServices;

namespace Foundation;

/// <summary>
/// Bytes in unmanaged memory; frees them on dispose when it owns them.
/// </summary>
public class NSData : NSObject
{
    private bool owned;

    /// <summary>
    /// Creates empty data.
    /// </summary>
    public NSData()
    {
    }

    private NSData(nint bytes, nuint length, bool owned)
    {
        Bytes = bytes;
        Length = length;
        this.owned = owned;
    }

    /// <summary>
    /// Address of the first byte; 0 when empty.
    /// </summary>
    public nint Bytes { get; private set; }

    /// <summary>
    /// Number of bytes.
    /// </summary>
    public nuint Length { get; private set; }

    /// <summary>
    /// Copies length bytes at the address into memory the data owns.
    /// </summary>
    public static NSData FromBytes(nint bytes, nuint length) => FromArray(new NSData(bytes, length, false).ToArray());

    /// <summary>
    /// Wraps the caller's memory; frees it on dispose if freeWhenDone.
    /// </summary>
    public static NSData FromBytesNoCopy(nint bytes, nuint length, bool freeWhenDone) => new(bytes, length, freeWhenDone);

    /// <summary>
    /// Copies the array into memory the data owns.
    /// </summary>
    public static NSData FromArray(byte[] buffer)
    {
        var bytes = Marshal.AllocHGlobal(buffer.Length);
        Marshal.Copy(buffer, 0, bytes, buffer.Length);
        return new(bytes, (nuint)buffer.Length, true);
    }

    /// <summary>
    /// Copies the bytes into a new array.
    /// </summary>
    public byte[] ToArray()
    {
        var buffer = new byte[Length];
        if (buffer.Length > 0)
        {
            Marshal.Copy(Bytes, buffer, 0, buffer.Length);
        }
        return buffer;
    }

    /// <summary>
    /// Frees owned memory and leaves the data empty.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (owned)
        {
            Marshal.FreeHGlobal(Bytes);
            owned = false;
        }
        Bytes = 0;
        Length = 0;
        base.Dispose(disposing);
    }
}
