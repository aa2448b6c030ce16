#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Daldevel.NativeSessions;

/// <summary>
/// The conversions between format ids, kept in registration order.
/// </summary>
public class ClipboardFormatters
{
    private readonly List<(ClipboardFormatterKey Key, ConversionFunction Function)> conversions = [];

    /// <summary>
    /// Registers function for from to to, replacing an earlier one for the same pair.
    /// </summary>
    public void SetConversionFunction(uint from, uint to, ConversionFunction function)
    {
        var key = new ClipboardFormatterKey(from, to);
        var index = conversions.FindIndex(x => x.Key == key);
        if (index >= 0)
        {
            conversions[index] = (key, function);
        }
        else
        {
            conversions.Add((key, function));
        }
    }

    public IEnumerable<ClipboardFormatterKey> GetConversions() => conversions.Select(x => x.Key);

    /// <summary>
    /// The targets that from converts to.
    /// </summary>
    public IEnumerable<uint> GetConversionsFrom(uint from) => GetConversions().Where(x => x.From == from).Select(x => x.To);

    /// <summary>
    /// The sources that convert to to.
    /// </summary>
    public IEnumerable<uint> GetConversionsTo(uint to) => GetConversions().Where(x => x.To == to).Select(x => x.From);

    public bool TryGetConversionFunction(uint from, uint to, [NotNullWhen(true)] out ConversionFunction? function)
    {
        function = conversions.FirstOrDefault(x => x.Key == new ClipboardFormatterKey(from, to)).Function;
        return function is not null;
    }

    /// <summary>
    /// Runs function on size bytes at data; a null result or an exception, which is logged, gives
    /// an empty buffer.
    /// </summary>
    public ClipboardBuffer InvokeConversionFunction(uint from, nint data, uint size, ConversionFunction function)
    {
        try
        {
            return function(from, data, size) ?? ClipboardBuffer.Empty();
        }
        catch (Exception e)
        {
            NativeRdp.WLog_ERR(nameof(ClipboardFormatters), $"conversion from {from} failed: {e}");
            return ClipboardBuffer.Empty();
        }
    }
}
