#nullable enable

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Daldevel.NativeSessions;

namespace Daldevel.Rdp.Native;

/// <summary>
/// Fetches one remote file into path: range requests from the start until its size, each
/// response appended to the file.
/// </summary>
internal class PasteboardFileRequest(PasteboardFileRequestContainer container, uint listIndex, string path, ulong size)
{
    private const uint MaxRange = 1024 * 1024;

    private static int lastStreamId;

    private ulong position;

    /// <summary>
    /// Unique in the process, so that a late response of another fetch never lands here.
    /// </summary>
    public uint StreamId { get; } = (uint)Interlocked.Increment(ref lastStreamId);

    /// <summary>
    /// Creates the empty file and asks for its first range.
    /// </summary>
    internal void Start()
    {
        File.Create(path).Dispose();
        RequestNext();
    }

    /// <summary>
    /// Appends the bytes of an OK response and asks for the next range; a failure ends this file
    /// and the next one starts.
    /// </summary>
    public ChannelError OnFileContentsResponse(CLIPRDR_FILE_CONTENTS_RESPONSE response)
    {
        if (container.IsDisposed)
        {
            return ChannelError.Ok;
        }
        if (response.common.msgFlags != (ushort)MessageFlags.ResponseOk || response.cbRequested == 0)
        {
            NativeRdp.WLog_WARN(container.Owner.Tag, $"file contents request for {path} failed at {position} of {size} bytes");
            container.StartNext();
            return ChannelError.Ok;
        }
        var bytes = new byte[response.cbRequested];
        Marshal.Copy(response.requestedData, bytes, 0, bytes.Length);
        using (var stream = new FileStream(path, FileMode.Append))
        {
            stream.Write(bytes);
        }
        position += response.cbRequested;
        RequestNext();
        return ChannelError.Ok;
    }

    private void RequestNext()
    {
        if (position >= size || container.IsDisposed)
        {
            container.StartNext();
            return;
        }
        try
        {
            container.Owner.SendFileContentsRequest(StreamId, listIndex, 2, position, (uint)Math.Min(MaxRange, size - position));
        }
        catch (ChannelException e)
        {
            NativeRdp.WLog_WARN(container.Owner.Tag, $"file contents request for {path} failed ({e.Message})");
            container.StartNext();
        }
    }
}
