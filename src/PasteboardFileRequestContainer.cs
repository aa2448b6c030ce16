#nullable enable

using System;
using System.Collections.Generic;
using Daldevel.NativeSessions;

namespace Daldevel.Rdp.Native;

/// <summary>
/// Fetches the files of a remote file list one after another, each in ranges of at most 1 MiB.
/// </summary>
internal class PasteboardFileRequestContainer(Cliprdr owner) : IDisposable
{
    private readonly List<PasteboardFileRequest> requests = [];
    private int next;
    private bool disposed;

    public IReadOnlyList<PasteboardFileRequest> Requests => requests;

    internal Cliprdr Owner => owner;

    /// <summary>
    /// Adds a request for the file at listIndex of the remote list, written to path.
    /// </summary>
    internal void Add(uint listIndex, string path, ulong size) => requests.Add(new PasteboardFileRequest(this, listIndex, path, size));

    /// <summary>
    /// Starts the fetch with the first file.
    /// </summary>
    public void Init() => StartNext();

    /// <summary>
    /// Starts the next file, unless all are done or the container is disposed.
    /// </summary>
    internal void StartNext()
    {
        PasteboardFileRequest request;
        lock (requests)
        {
            if (disposed || next >= requests.Count)
            {
                return;
            }
            request = requests[next++];
        }
        request.Start();
    }

    internal bool IsDisposed
    {
        get
        {
            lock (requests)
            {
                return disposed;
            }
        }
    }

    /// <summary>
    /// Stops the fetch; what was written stays.
    /// </summary>
    public void Dispose()
    {
        lock (requests)
        {
            disposed = true;
        }
    }
}
