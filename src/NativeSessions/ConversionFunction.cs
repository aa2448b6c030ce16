#nullable enable

namespace Daldevel.NativeSessions;

/// <summary>
/// Converts size bytes at srcData, given in the format from, into a new buffer.
/// </summary>
public delegate ClipboardBuffer? ConversionFunction(uint from, nint srcData, uint size);
