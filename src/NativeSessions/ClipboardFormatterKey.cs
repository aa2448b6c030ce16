#nullable enable

namespace Daldevel.NativeSessions;

/// <summary>
/// A pair of format ids: a conversion's source and target, or a remote id and its local id.
/// </summary>
public record struct ClipboardFormatterKey(uint From, uint To);
