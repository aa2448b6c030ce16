/* Stand-in for AppKit's NSBitmapImageFileType: bitmap file formats. */
#nullable enable

namespace AppKit;

/// <summary>
/// File formats for NSBitmapImageRep.RepresentationUsingTypeProperties.
/// </summary>
public enum NSBitmapImageFileType
{
    /// <summary>
    /// A Windows BMP file.
    /// </summary>
    Bmp = 1,
}
