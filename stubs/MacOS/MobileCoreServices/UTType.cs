/* Stand-in for MobileCoreServices' UTType: type identifiers. */
#nullable enable
using System;
using System.Security.Cryptography;
using System.Text;

namespace MobileCoreServices;

/// <summary>
/// Uniform type identifiers.
/// </summary>
public static class UTType
{
    /// <summary>
    /// Tag class of pasteboard type names.
    /// </summary>
    public static string TagClassNSPboardType => "com.apple.nspboard-type";

    /// <summary>
    /// The generic data type.
    /// </summary>
    public static string Data => "public.data";

    /// <summary>
    /// Returns a "dyn." identifier derived from the inputs.
    /// </summary>
    public static string CreatePreferredIdentifier(string tagClass, string tag, string conformingToUti) =>
        "dyn." + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{tagClass}\0{tag}\0{conformingToUti}")))[..32];
}
