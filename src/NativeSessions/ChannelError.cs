#nullable enable

namespace Daldevel.NativeSessions;

/// <summary>
/// Channel result codes, as the native channel returns them.
/// </summary>
public enum ChannelError : uint
{
    Ok = 0,
    NotConnected = 4,
    NoMemory = 12,
    InternalError = 1359,
}
