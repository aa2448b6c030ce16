#nullable enable

using System;
using System.Linq;
using System.Text.RegularExpressions;
using Foundation;

namespace Daldevel.NativeSessions;

public static partial class Utilities
{
    /// <summary>
    /// The 64-bit value whose halves are low and high.
    /// </summary>
    public static ulong MakeULONG(uint low, uint high) => ((ulong)high << 32) | low;

    public static uint HighDWORD(ulong value) => (uint)(value >> 32);

    public static uint LowDWORD(ulong value) => (uint)value;

    /// <summary>
    /// The date as a Windows FILETIME.
    /// </summary>
    public static FILETIME ToFILETIME(NSDate date)
    {
        var time = (ulong)((DateTime)date).ToFileTimeUtc();
        return new FILETIME { dwLowDateTime = LowDWORD(time), dwHighDateTime = HighDWORD(time) };
    }

    /// <summary>
    /// False for an empty name, "." and "..", a name with / \ : * ? " &lt; &gt; | or a control
    /// character, one ending in a dot or space, and the reserved device names CON, PRN, AUX, NUL,
    /// COM1-9 and LPT1-9, with or without an extension.
    /// </summary>
    public static bool IsValidFileNameComponent(string name)
    {
        return !string.IsNullOrEmpty(name)
            && name != "." && name != ".."
            && !name.Any(c => char.IsControl(c) || "/\\:*?\"<>|".Contains(c))
            && !name.EndsWith('.') && !name.EndsWith(' ')
            && !ReservedName().IsMatch(name);
    }

    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();
}
