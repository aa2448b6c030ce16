/* Stand-in for Foundation's NSFileHandle: reads a file through a FileStream. */
#nullable enable
using System;
using System.IO;

namespace Foundation;

/// <summary>
/// An open file to seek in and read from.
/// </summary>
public class NSFileHandle : NSObject
{
    private readonly FileStream stream;

    private NSFileHandle(FileStream stream) => this.stream = stream;

    /// <summary>
    /// Opens the file for reading, or returns null.
    /// </summary>
    public static NSFileHandle? OpenRead(string path)
    {
        try
        {
            return new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves to the offset; error is set when that fails.
    /// </summary>
    public void Seek(ulong offset, out NSError? error)
    {
        error = null;
        try
        {
            stream.Seek(checked((long)offset), SeekOrigin.Begin);
        }
        catch (SystemException e)
        {
            error = new NSError(e.Message);
        }
    }

    /// <summary>
    /// Reads up to length bytes; on failure sets error and returns empty data.
    /// </summary>
    public NSData Read(nuint length, ref NSError? error)
    {
        try
        {
            var buffer = new byte[length];
            var count = stream.ReadAtLeast(buffer, buffer.Length, false);
            error = null;
            return NSData.FromArray(buffer[..count]);
        }
        catch (SystemException e)
        {
            error = new NSError(e.Message);
            return new NSData();
        }
    }

    /// <summary>
    /// Closes the file.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            stream.Dispose();
        }
        base.Dispose(disposing);
    }
}
