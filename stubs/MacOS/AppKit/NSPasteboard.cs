/* Stand-in for AppKit's NSPasteboard: an in-process pasteboard behind one lock. */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Foundation;

namespace AppKit;

/// <summary>
/// A thread-safe pasteboard holding items and a change count.
/// </summary>
public class NSPasteboard : NSObject
{
    private readonly Lock gate = new();
    private readonly List<NSPasteboardItem> items = [];
    private nint changeCount;

    /// <summary>
    /// The pasteboard of the process.
    /// </summary>
    public static NSPasteboard GeneralPasteboard { get; } = new();

    /// <summary>
    /// How many times the contents were started anew.
    /// </summary>
    public nint ChangeCount => Locked(() => changeCount);

    /// <summary>
    /// Types of all items, in order, without repeats.
    /// </summary>
    public string[] Types => Locked(() => items.SelectMany(item => item.Types).Distinct().ToArray());

    /// <summary>
    /// A snapshot of the items.
    /// </summary>
    public NSPasteboardItem[] PasteboardItems => Locked(() => items.ToArray());

    /// <summary>
    /// Removes all items and returns the new change count.
    /// </summary>
    public nint ClearContents() => DeclareTypes([], null);

    /// <summary>
    /// Replaces the items with one declaring the types; returns the new change count.
    /// </summary>
    public nint DeclareTypes(string[] newTypes, NSObject? newOwner)
    {
        var item = new NSPasteboardItem();
        item.Declare(newTypes);
        lock (gate)
        {
            items.Clear();
            if (newTypes.Length > 0)
            {
                items.Add(item);
            }
            return ++changeCount;
        }
    }

    /// <summary>
    /// Appends the items; the change count stays.
    /// </summary>
    public bool WriteObjects(NSPasteboardItem[] objects) => Locked(() =>
    {
        items.AddRange(objects);
        return true;
    });

    /// <summary>
    /// Puts a copy of the data under the type on the first item.
    /// </summary>
    public bool SetDataForType(NSData data, string dataType) => Locked(() =>
    {
        if (items.Count == 0)
        {
            items.Add(new NSPasteboardItem());
        }
        return items[0].SetDataForType(data, dataType);
    });

    /// <summary>
    /// Returns a copy of the type's data, first asking its provider on the main thread if only promised.
    /// </summary>
    public NSData? GetDataForType(string dataType)
    {
        NSPasteboardItem? item;
        NSPasteboardItemDataProvider? provider;
        lock (gate)
        {
            item = items.Find(candidate => candidate.Types.Contains(dataType));
            (var data, provider) = item?.Lookup(dataType) ?? default;
            if (data is not null || item is null || provider is null)
            {
                return data;
            }
        }
        NSRunLoop.Main.InvokeOnMainThread(() => provider.ProvideDataForType(this, item, dataType));
        return item.Lookup(dataType).Copy;
    }

    private T Locked<T>(Func<T> action)
    {
        lock (gate)
        {
            return action();
        }
    }
}
