/* Stand-in for Foundation's NSFileAttributes: the size and modification date of a file. */
#nullable enable

namespace Foundation;

/// <summary>
/// Attributes of a file or folder.
/// </summary>
public class NSFileAttributes
{
    /// <summary>
    /// Size in bytes; 0 for a folder.
    /// </summary>
    public ulong? Size { get; set; }

    /// <summary>
    /// Time of the last write.
    /// </summary>
    public NSDate? ModificationDate { get; set; }
}
