/*
 * Carries what Cliprdr.RaiseOnClipboardOperationFailed logs and hands to
 * OnClipboardOperationFailed handlers; both values are set at construction and never change.
 */
#nullable enable

using System;

namespace Daldevel.NativeSessions;

/// <summary>
/// Tells which clipboard operation failed and why.
/// </summary>
public class ClipboardFailureEventArgs(ClipboardOperation operation, ClipboardFailureEventArgs.FailureReason reason) : EventArgs
{
    public enum FailureReason
    {
        Unknown,
        NoData,
        NoConversion,
        ConversionFailed,
        ResponseFailed,
        ChannelError,
        Timeout,
    }

    /// <summary>
    /// Which side's copy or paste failed, as ClipboardOperation names them.
    /// </summary>
    public ClipboardOperation Operation { get; } = operation;
    public FailureReason Reason { get; } = reason;
}
