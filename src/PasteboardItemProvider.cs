#nullable enable

using System;
using AppKit;

namespace Daldevel.Rdp.Native;

/// <summary>
/// Provides the data of a lazily rendered pasteboard item: a paste of one of its types raises
/// OnRenderClipboard with that type, and the handler writes the data to the pasteboard.
/// </summary>
internal class PasteboardItemProvider : NSPasteboardItemDataProvider
{
    public event Action<string>? OnRenderClipboard;

    public override void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type)
    {
        OnRenderClipboard?.Invoke(type);
    }
}
