/* Stand-in for AppKit's NSPasteboardItemDataProvider: supplies promised data. */
#nullable enable
using Foundation;

namespace AppKit;

/// <summary>
/// Supplies the data of promised types on request.
/// </summary>
public abstract class NSPasteboardItemDataProvider : NSObject
{
    /// <summary>
    /// Called on the main thread to set the type's data.
    /// </summary>
    public abstract void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type);
}
