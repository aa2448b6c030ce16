/* Stand-in for AppKit's NSPasteboardItem: one pasteboard entry. */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using Foundation;

namespace AppKit;

/// <summary>
/// A pasteboard entry: types with data, or promised by a data provider.
/// </summary>
public class NSPasteboardItem : NSObject
{
    private readonly List<string> types = [];
    private readonly Dictionary<string, NSData> data = [];
    private readonly Dictionary<string, NSPasteboardItemDataProvider> providers = [];

    /// <summary>
    /// Promised and held types, in the order first added.
    /// </summary>
    public string[] Types
    {
        get
        {
            lock (types)
            {
                return [.. types];
            }
        }
    }

    /// <summary>
    /// Promises the types, to be provided lazily by the provider.
    /// </summary>
    public bool SetDataProviderForTypes(NSPasteboardItemDataProvider dataProvider, string[] types)
    {
        lock (this.types)
        {
            Declare(types);
            foreach (var type in types)
            {
                providers[type] = dataProvider;
            }
        }
        return true;
    }

    /// <summary>
    /// Stores a copy of the data under the type.
    /// </summary>
    public bool SetDataForType(NSData data, string type)
    {
        lock (types)
        {
            Declare([type]);
            this.data.GetValueOrDefault(type)?.Dispose();
            this.data[type] = NSData.FromBytes(data.Bytes, data.Length);
        }
        return true;
    }

    internal void Declare(string[] newTypes)
    {
        lock (types)
        {
            types.AddRange(newTypes.Except(types).ToArray());
        }
    }

    internal (NSData? Copy, NSPasteboardItemDataProvider? Provider) Lookup(string type)
    {
        lock (types)
        {
            var held = data.GetValueOrDefault(type);
            return (held is null ? null : NSData.FromBytes(held.Bytes, held.Length), providers.GetValueOrDefault(type));
        }
    }
}
