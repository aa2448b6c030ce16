/*
 * A stand-in for FreeRDP 3's cliprdr client channel and the remote session's clipboard at the
 * other end of it. The client fills the Server* callbacks of the native context allocated here and
 * sends through its Client* functions; one channel thread delivers every Server* call in order,
 * and the public methods play the remote user who copies and pastes.
 */
#nullable enable

using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FreeRdp;

/// <summary>
/// Owns a native CliprdrClientContext and the remote clipboard behind it: answers the client's
/// messages from its own copy and sends server messages for the remote user.
/// </summary>
public sealed class RemoteSession : IDisposable
{
    private const int DescriptorSize = 592;
    private const uint ErrorInvalidHandle = 6;
    private const uint ResponseOk = 1 << 16, ResponseFail = 2 << 16;

    private static readonly string[] StandardNames =
    {
        "", "CF_TEXT", "CF_BITMAP", "CF_METAFILEPICT", "CF_SYLK", "CF_DIF", "CF_TIFF", "CF_OEMTEXT",
        "CF_DIB", "CF_PALETTE", "CF_PENDATA", "CF_RIFF", "CF_WAVE", "CF_UNICODETEXT",
        "CF_ENHMETAFILE", "CF_HDROP", "CF_LOCALE", "CF_DIBV5",
    };

    private readonly object gate = new();
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private readonly Dictionary<uint, byte[]> copied = new();
    private readonly Dictionary<string, uint> registeredIds = new();
    // Requests waiting for their response: key -1 for a paste, else the file contents stream id.
    private readonly Dictionary<long, TaskCompletionSource<byte[]?>> waiting = new();
    private GCHandle self;
    private List<(uint Id, string Name)> clientFormats = new();
    private string[] copiedFiles = Array.Empty<string>();
    private uint nextRegisteredId = 0xC000, nextStreamId, clientGeneralFlags;
    private int formatListsReceived, pending;
    private long latencyTicks;
    private bool disposed;

    /// <summary>
    /// Allocates the context, fills its handle and Client* fields, and starts the channel thread.
    /// </summary>
    public unsafe RemoteSession()
    {
        Context = Marshal.AllocHGlobal(192);
        NativeMemory.Clear((void*)Context, 192);
        self = GCHandle.Alloc(this);
        Marshal.WriteIntPtr(Context, 0, GCHandle.ToIntPtr(self));
        SetSlot(3, &OnClientCapabilities);
        SetSlot(5, &OnIgnored);
        SetSlot(6, &OnClientFormatList);
        SetSlot(8, &OnIgnored);
        SetSlot(10, &OnIgnored);
        SetSlot(12, &OnIgnored);
        SetSlot(14, &OnClientFormatDataRequest);
        SetSlot(16, &OnClientFormatDataResponse);
        SetSlot(18, &OnClientFileContentsRequest);
        SetSlot(20, &OnClientFileContentsResponse);
        thread = new Thread(Run) { IsBackground = true, Name = "cliprdr channel" };
        thread.Start();
    }

    /// <summary>
    /// The context pointer the client is created with.
    /// </summary>
    public nint Context { get; }

    /// <summary>
    /// How long each delivery on the channel thread waits first; zero by default.
    /// </summary>
    public TimeSpan Latency
    {
        get => TimeSpan.FromTicks(Interlocked.Read(ref latencyTicks));
        set => Interlocked.Exchange(ref latencyTicks, value.Ticks);
    }

    /// <summary>
    /// The general flags of the server's capabilities that Connect sends; all by default.
    /// </summary>
    public uint ServerGeneralFlags { get; set; } = 0x02 | 0x04 | 0x08 | 0x20;

    /// <summary>
    /// The general flags of the client's capabilities.
    /// </summary>
    public uint ClientGeneralFlags => Locked(() => clientGeneralFlags);

    /// <summary>
    /// How many client format lists arrived.
    /// </summary>
    public int FormatListsReceived => Locked(() => formatListsReceived);

    /// <summary>
    /// The names of the formats in the client's last format list, in its order.
    /// </summary>
    public string[] ClientFormats => Locked(() => clientFormats.ConvertAll(f => f.Name).ToArray());

    /// <summary>
    /// Delivers the server capabilities, then monitor ready, and returns once the channel queue has
    /// drained, including whatever was queued meanwhile.
    /// </summary>
    public void Connect()
    {
        Post(() => Send(2, 24, (m, alloc) =>
        {
            var set = alloc(12);
            Words(set, 1 | 12 << 16, 2, ServerGeneralFlags);
            Words(m, 7, 16, 1);
            Marshal.WriteIntPtr(m, 16, set);
        }));
        Post(() => Send(4, 8, (m, _) => Words(m, 1, 0)));
        Drain();
    }

    /// <summary>
    /// The remote user copies these formats: replaces the session's copy, sends a server format
    /// list, and returns once the channel thread has delivered it.
    /// </summary>
    public void Copy(params (string Format, byte[] Data)[] formats) => Copy(formats, Array.Empty<string>());

    /// <summary>
    /// The remote user copies files and folders as Explorer does: a FileGroupDescriptorW listing
    /// each path and, for a folder, everything below it, plus an empty FileContents format.
    /// </summary>
    public void CopyFiles(params string[] paths)
    {
        var entries = new List<(string Path, string Name)>();
        foreach (var path in paths)
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            entries.Add((full, Path.GetFileName(full)));
            if (Directory.Exists(full))
            {
                var parent = Path.GetDirectoryName(full) ?? full;
                foreach (var entry in Directory.EnumerateFileSystemEntries(
                    full, "*", SearchOption.AllDirectories))
                {
                    entries.Add((entry, Path.GetRelativePath(parent, entry).Replace('/', '\\')));
                }
            }
        }
        var data = new byte[4 + entries.Count * DescriptorSize];
        BinaryPrimitives.WriteInt32LittleEndian(data, entries.Count);
        for (var i = 0; i < entries.Count; i++)
        {
            var d = data.AsSpan(4 + i * DescriptorSize);
            var info = Directory.Exists(entries[i].Path)
                ? (FileSystemInfo)new DirectoryInfo(entries[i].Path)
                : new FileInfo(entries[i].Path);
            var size = info is FileInfo file ? file.Length : 0;
            BinaryPrimitives.WriteUInt32LittleEndian(d, 0x4064);
            BinaryPrimitives.WriteUInt32LittleEndian(d[36..], info is FileInfo ? 0x80u : 0x10u);
            BinaryPrimitives.WriteInt64LittleEndian(d[56..], info.LastWriteTimeUtc.ToFileTimeUtc());
            BinaryPrimitives.WriteUInt32LittleEndian(d[64..], (uint)(size >> 32));
            BinaryPrimitives.WriteUInt32LittleEndian(d[68..], (uint)size);
            var name = Encoding.Unicode.GetBytes(entries[i].Name);
            name.AsSpan(0, Math.Min(name.Length, 518)).CopyTo(d[72..]);
        }
        Copy(
            new[] { ("FileGroupDescriptorW", data), ("FileContents", Array.Empty<byte>()) },
            entries.ConvertAll(e => e.Path).ToArray());
    }

    /// <summary>
    /// The remote user pastes the named format: requests it from the client and returns its bytes,
    /// or null when the client does not offer it, answers with a failure, or times out after 10 s.
    /// </summary>
    public byte[]? Paste(string format)
    {
        var id = Locked(() => clientFormats.Find(f => f.Name == format).Id);
        id = id != 0 ? id : (uint)Math.Max(Array.IndexOf(StandardNames, format), 0);
        return id == 0 ? null : Request(-1, 15, 12, m => Words(m, 4, 4, id));
    }

    /// <summary>
    /// The remote user pastes the client's files into the folder: reads the FileGroupDescriptorW,
    /// creates its folders, fetches each file by size and range requests, and returns the paths
    /// written in descriptor order, or null when the client offers no file list.
    /// </summary>
    public List<string>? PasteFiles(string folder)
    {
        var data = Paste("FileGroupDescriptorW");
        if (data is null || data.Length < 4)
        {
            return null;
        }
        var written = new List<string>();
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data);
        for (var i = 0u; i < count && 4 + (i + 1) * DescriptorSize <= data.Length; i++)
        {
            var d = data.AsSpan((int)(4 + i * DescriptorSize), DescriptorSize);
            var name = Encoding.Unicode.GetString(d.Slice(72, 520)).Split('\0')[0];
            var parts = Array.FindAll(name.Split('\\', '/'), p => p.Length > 0 && p != "." && p != "..");
            var path = Path.Combine(folder, Path.Combine(parts));
            if (parts.Length > 0 && (BinaryPrimitives.ReadUInt32LittleEndian(d[36..]) & 0x10) != 0)
            {
                Directory.CreateDirectory(path);
                written.Add(path);
            }
            else if (parts.Length > 0 && FetchFile(i, path))
            {
                written.Add(path);
            }
        }
        return written;
    }

    /// <summary>
    /// Stops the channel thread and frees the GCHandle and the context.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            queue.CompleteAdding();
            foreach (var tcs in waiting.Values)
            {
                tcs.TrySetResult(null);
            }
            Monitor.PulseAll(gate);
        }
        if (Thread.CurrentThread != thread)
        {
            thread.Join();
        }
        Marshal.WriteIntPtr(Context, 0, 0);
        self.Free();
        Marshal.FreeHGlobal(Context);
    }

    private void Copy((string Format, byte[] Data)[] formats, string[] files)
    {
        var list = new List<(uint Id, string? Name)>();
        lock (gate)
        {
            copied.Clear();
            copiedFiles = files;
            foreach (var (format, bytes) in formats)
            {
                var id = (uint)Math.Max(Array.IndexOf(StandardNames, format), 0);
                if (id == 0 && !registeredIds.TryGetValue(format, out id))
                {
                    registeredIds[format] = id = nextRegisteredId++;
                }
                if (copied.TryAdd(id, bytes))
                {
                    list.Add((id, id < 0xC000 ? null : format));
                }
                copied[id] = (byte[])bytes.Clone();
            }
        }
        Post(() => Send(7, 24, (m, alloc) =>
        {
            var array = alloc(16 * list.Count);
            for (var i = 0; i < list.Count; i++)
            {
                Words(array + 16 * i, list[i].Id);
                if (list[i].Name is { } name)
                {
                    var utf8 = Encoding.UTF8.GetBytes(name + "\0");
                    Marshal.Copy(utf8, 0, Point(array + 16 * i + 8, alloc(utf8.Length)), utf8.Length);
                }
            }
            Words(m, 2, 0, (uint)list.Count);
            Marshal.WriteIntPtr(m, 16, array);
        }));
        Drain();
    }

    private bool FetchFile(uint index, string path)
    {
        var size = RequestFileContents(index, 1, 0, 8);
        if (size is null || size.Length < 8)
        {
            return false;
        }
        var length = BinaryPrimitives.ReadInt64LittleEndian(size);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using (var stream = File.Create(path))
        {
            while (stream.Length < length)
            {
                var chunk = RequestFileContents(index, 2, stream.Length, (uint)Math.Min(1 << 20, length - stream.Length));
                if (chunk is null || chunk.Length == 0)
                {
                    break;
                }
                stream.Write(chunk);
            }
            if (stream.Length >= length)
            {
                return true;
            }
        }
        File.Delete(path);
        return false;
    }

    /// <summary>
    /// The remote user reads the client's file at index: its size as 8 bytes (flags 1) or count
    /// bytes from position (flags 2); null on a failure or after 10 s.
    /// </summary>
    public byte[]? RequestFileContents(uint index, uint flags, long position, uint count)
    {
        var id = Locked(() => ++nextStreamId);
        return Request(id, 19, 40, m =>
            Words(m, 8, 24, id, index, flags, (uint)position, (uint)(position >> 32), count));
    }

    private byte[]? Request(long key, int slot, int size, Action<nint> fill)
    {
        var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            if (disposed)
            {
                return null;
            }
            waiting.GetValueOrDefault(key)?.TrySetResult(null);
            waiting[key] = tcs;
        }
        Post(() => Send(slot, size, (m, _) => fill(m)));
        var result = tcs.Task.Wait(TimeSpan.FromSeconds(10)) ? tcs.Task.Result : null;
        lock (gate)
        {
            ((ICollection<KeyValuePair<long, TaskCompletionSource<byte[]?>>>)waiting).Remove(new(key, tcs));
        }
        return result;
    }

    private void Post(Action action)
    {
        lock (gate)
        {
            if (!disposed)
            {
                pending++;
                queue.Add(action);
            }
        }
    }

    private void Drain()
    {
        lock (gate)
        {
            while (pending > 0 && !disposed && Thread.CurrentThread != thread)
            {
                Monitor.Wait(gate);
            }
        }
    }

    private void Run()
    {
        foreach (var action in queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"cliprdr channel: {e}");
            }
            lock (gate)
            {
                pending--;
                Monitor.PulseAll(gate);
            }
        }
    }

    private unsafe void Send(int slot, int size, Action<nint, Func<int, nint>> fill)
    {
        var allocations = new List<nint>();
        nint Alloc(int n)
        {
            allocations.Add(Marshal.AllocHGlobal(Math.Max(n, 1)));
            NativeMemory.Clear((void*)allocations[^1], (nuint)Math.Max(n, 1));
            return allocations[^1];
        }
        try
        {
            fill(Alloc(size), Alloc);
            Thread.Sleep(Latency);
            var function = (delegate* unmanaged[Cdecl]<nint, nint, uint>)
                Marshal.ReadIntPtr(Context, slot * 8);
            if (function != null)
            {
                function(Context, allocations[0]);
            }
        }
        finally
        {
            allocations.ForEach(Marshal.FreeHGlobal);
        }
    }

    private void SendData(int slot, uint type, int size, byte[]? data, uint? streamId = null) =>
        Send(slot, size, (m, alloc) =>
        {
            var length = (uint)(data?.Length ?? 0);
            Words(m, type | (data is null ? ResponseFail : ResponseOk), length);
            if (streamId is { } id)
            {
                Words(m + 8, id, length);
            }
            if (data is not null)
            {
                Marshal.Copy(data, 0, Point(m + size - 8, alloc(data.Length)), data.Length);
            }
        });

    private T Locked<T>(Func<T> read)
    {
        lock (gate)
        {
            return read();
        }
    }

    private unsafe void SetSlot(int slot, delegate* unmanaged[Cdecl]<nint, nint, uint> function) =>
        Marshal.WriteIntPtr(Context, slot * 8, (nint)function);

    private static void Words(nint p, params uint[] words)
    {
        for (var i = 0; i < words.Length; i++)
        {
            Marshal.WriteInt32(p, 4 * i, (int)words[i]);
        }
    }

    private static nint Point(nint at, nint target)
    {
        Marshal.WriteIntPtr(at, target);
        return target;
    }

    private static uint R32(nint p, int offset) => (uint)Marshal.ReadInt32(p, offset);

    private static uint Dispatch(nint context, nint message, Action<RemoteSession, nint> receive)
    {
        var handle = context == 0 ? 0 : Marshal.ReadIntPtr(context, 0);
        if (handle == 0 || GCHandle.FromIntPtr(handle).Target is not RemoteSession session)
        {
            return ErrorInvalidHandle;
        }
        receive(session, message);
        return 0;
    }

    private void ReceiveCapabilities(nint m)
    {
        var set = Marshal.ReadIntPtr(m, 16);
        for (var i = 0u; i < R32(m, 8) && set != 0; i++, set += (nint)(R32(set, 0) >> 16))
        {
            if ((R32(set, 0) & 0xFFFF) == 1)
            {
                lock (gate)
                {
                    clientGeneralFlags = R32(set, 8);
                }
            }
        }
    }

    private void ReceiveFormatList(nint m)
    {
        var list = new List<(uint Id, string Name)>();
        var formats = Marshal.ReadIntPtr(m, 16);
        for (var i = 0; i < R32(m, 8) && formats != 0; i++)
        {
            var id = R32(formats, 16 * i);
            var name = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(formats, 16 * i + 8));
            var standard = id < StandardNames.Length ? StandardNames[id] : $"0x{id:X4}";
            list.Add((id, string.IsNullOrEmpty(name) ? standard : name));
        }
        lock (gate)
        {
            clientFormats = list;
            formatListsReceived++;
        }
        Post(() => Send(9, 8, (msg, _) => Words(msg, 3 | ResponseOk, 0)));
    }

    private void ReceiveFormatDataRequest(nint m)
    {
        var data = Locked(() => copied.GetValueOrDefault(R32(m, 8)));
        Post(() => SendData(17, 5, 16, data));
    }

    private void ReceiveFileContentsRequest(nint m)
    {
        var (streamId, index, flags, count) = (R32(m, 8), R32(m, 12), R32(m, 16), R32(m, 28));
        var position = (long)((ulong)R32(m, 24) << 32 | R32(m, 20));
        var path = Locked(() => index < copiedFiles.Length ? copiedFiles[index] : null);
        Post(() =>
            SendData(21, 9, 24, path is null ? null : ReadContents(path, flags, position, count), streamId));
    }

    private static byte[]? ReadContents(string path, uint flags, long position, uint count)
    {
        try
        {
            using var stream = File.OpenRead(path);
            if ((flags & 1) != 0)
            {
                return BitConverter.GetBytes(stream.Length);
            }
            var data = new byte[Math.Clamp(stream.Length - position, 0, count)];
            stream.Position = position;
            return (flags & 2) != 0 ? data[..stream.ReadAtLeast(data, data.Length, false)] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void ReceiveData(nint m, long key, uint length, int offset)
    {
        byte[]? data = null;
        if ((R32(m, 0) & ResponseOk) != 0)
        {
            data = new byte[length];
            if (length > 0 && Marshal.ReadIntPtr(m, offset) != 0)
            {
                Marshal.Copy(Marshal.ReadIntPtr(m, offset), data, 0, (int)length);
            }
        }
        Locked(() => waiting.Remove(key, out var tcs) ? tcs : null)?.TrySetResult(data);
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static uint OnIgnored(nint context, nint message) =>
        Dispatch(context, message, static (_, _) => { });

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static uint OnClientCapabilities(nint context, nint message) =>
        Dispatch(context, message, static (s, m) => s.ReceiveCapabilities(m));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static uint OnClientFormatList(nint context, nint message) =>
        Dispatch(context, message, static (s, m) => s.ReceiveFormatList(m));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static uint OnClientFormatDataRequest(nint context, nint message) =>
        Dispatch(context, message, static (s, m) => s.ReceiveFormatDataRequest(m));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static uint OnClientFormatDataResponse(nint context, nint message) =>
        Dispatch(context, message, static (s, m) => s.ReceiveData(m, -1, R32(m, 4), 8));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static uint OnClientFileContentsRequest(nint context, nint message) =>
        Dispatch(context, message, static (s, m) => s.ReceiveFileContentsRequest(m));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static uint OnClientFileContentsResponse(nint context, nint message) =>
        Dispatch(context, message, static (s, m) => s.ReceiveData(m, R32(m, 8), R32(m, 12), 16));
}
