#nullable enable

namespace Daldevel.NativeSessions;

/// <summary>
/// The msgFlags of a response message.
/// </summary>
public enum MessageFlags : ushort
{
    ResponseOk = 1,
    ResponseFail = 2,
}
