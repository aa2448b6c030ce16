#nullable enable

namespace Daldevel.NativeSessions;

/// <summary>
/// The side that copies or pastes: the client is the local pasteboard, the server the remote
/// session.
/// </summary>
public enum ClipboardOperation
{
    ClientCopy,
    ClientPaste,
    ServerCopy,
    ServerPaste,
}
