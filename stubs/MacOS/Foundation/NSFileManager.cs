/* Stand-in for Foundation's NSFileManager: file queries on System.IO. */
#nullable enable
using System;
using System.IO;

namespace Foundation;

/// <summary>
/// Answers questions about files and folders.
/// </summary>
public class NSFileManager : NSObject
{
    /// <summary>
    /// The shared instance; disposing it leaves it usable.
    /// </summary>
    public static NSFileManager DefaultManager { get; } = new();

    /// <summary>
    /// Tells whether a file or folder exists, and if it is a folder.
    /// </summary>
    public bool FileExists(string path, ref bool isDirectory)
    {
        isDirectory = Directory.Exists(path);
        return isDirectory || File.Exists(path);
    }

    /// <summary>
    /// Returns size and last write time, or null and an error.
    /// </summary>
    public NSFileAttributes? GetAttributes(string path, out NSError? error)
    {
        error = null;
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists)
            {
                throw new FileNotFoundException($"No such file or directory: {path}");
            }
            return new NSFileAttributes
            {
                Size = info is FileInfo file ? (ulong)file.Length : 0,
                ModificationDate = (NSDate)info.LastWriteTimeUtc,
            };
        }
        catch (SystemException e)
        {
            error = new NSError(e.Message);
            return null;
        }
    }
}
