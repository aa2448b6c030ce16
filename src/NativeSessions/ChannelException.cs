#nullable enable

using System;

namespace Daldevel.NativeSessions;

/// <summary>
/// Thrown when a message could not be sent over the channel.
/// </summary>
public class ChannelException(ChannelError error) : Exception($"channel error {error}")
{
    public ChannelError Error { get; } = error;
}
