#nullable enable

using System;

namespace Daldevel.NativeSessions;

public static class Extensions
{
    /// <summary>
    /// The text before the first NUL character.
    /// </summary>
    public static string TrimFromZero(this string value)
    {
        var end = value.IndexOf('\0');
        return end < 0 ? value : value[..end];
    }

    /// <summary>
    /// Copies count bytes from source to destination, which holds destinationSize bytes.
    /// </summary>
    public static unsafe void CopyTo(this nint source, nint destination, int destinationSize, int count)
    {
        Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), destinationSize, count);
    }
}
