#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Daldevel.NativeSessions;

/// <summary>
/// The client side of the native cliprdr channel. It keeps a GCHandle of itself in the context's
/// custom field and its callbacks in MonitorReady and the Server* fields; each callback reads the
/// message and calls the matching abstract member. The Send* members call the Client* fields.
/// </summary>
public abstract unsafe class Cliprdr : IDisposable
{
    /// <summary>
    /// The first file size that needs huge file support.
    /// </summary>
    public const uint MAX_FILE_SIZE = 0x80000000;

    private const uint CB_USE_LONG_FORMAT_NAMES = 0x02;
    private const uint CB_STREAM_FILECLIP_ENABLED = 0x04;
    private const uint CB_FILECLIP_NO_FILE_PATHS = 0x08;
    private const uint CB_HUGE_FILE_SUPPORT_ENABLED = 0x20;

    /// <summary>
    /// Indexes of the context's pointer fields.
    /// </summary>
    private enum Field
    {
        Custom = 1,
        ServerCapabilities = 2,
        ClientCapabilities = 3,
        MonitorReady = 4,
        ClientFormatList = 6,
        ServerFormatList = 7,
        ClientFormatListResponse = 8,
        ServerFormatListResponse = 9,
        ClientFormatDataRequest = 14,
        ServerFormatDataRequest = 15,
        ClientFormatDataResponse = 16,
        ServerFormatDataResponse = 17,
        ClientFileContentsRequest = 18,
        ServerFileContentsRequest = 19,
        ClientFileContentsResponse = 20,
        ServerFileContentsResponse = 21,
    }

    /// <summary>
    /// The context fields that this class serves, with their callbacks.
    /// </summary>
    private static (Field Field, nint Function)[] Callbacks =>
    [
        (Field.ServerCapabilities, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&ServerCapabilities),
        (Field.MonitorReady, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&MonitorReady),
        (Field.ServerFormatList, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&ServerFormatList),
        (Field.ServerFormatListResponse, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&ServerFormatListResponse),
        (Field.ServerFormatDataRequest, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&ServerFormatDataRequest),
        (Field.ServerFormatDataResponse, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&ServerFormatDataResponse),
        (Field.ServerFileContentsRequest, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&ServerFileContentsRequest),
        (Field.ServerFileContentsResponse, (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint>)&ServerFileContentsResponse),
    ];

    private nint context;
    private GCHandle self;
    private uint clientGeneralFlags;
    private uint serverGeneralFlags;

    public CliprdrSettings Settings { get; }

    /// <summary>
    /// The log tag of this channel.
    /// </summary>
    public string Tag => GetType().Name;

    /// <summary>
    /// Whether both the settings and the server allow streaming files.
    /// </summary>
    public bool SupportFileTransfer => Settings.SupportFileTransfer && (serverGeneralFlags & CB_STREAM_FILECLIP_ENABLED) != 0;

    /// <summary>
    /// Whether both sides announced huge file support.
    /// </summary>
    public bool SupportLargeFiles => (clientGeneralFlags & serverGeneralFlags & CB_HUGE_FILE_SUPPORT_ENABLED) != 0;

    public event EventHandler<ClipboardFailureEventArgs>? OnClipboardOperationFailed;

    protected Cliprdr(nint cliprdr, CliprdrSettings settings)
    {
        context = cliprdr;
        Settings = settings;
        self = GCHandle.Alloc(this);
        SetField(Field.Custom, GCHandle.ToIntPtr(self));
        foreach (var (field, function) in Callbacks)
        {
            SetField(field, function);
        }
    }

    protected abstract ChannelError OnMonitorReady();

    protected abstract void OnServerFormatList(CLIPRDR_FORMAT_LIST formatList);

    protected abstract void OnServerFormatListResponse(MessageFlags flags);

    protected abstract ChannelError OnServerFormatDataRequest(CLIPRDR_FORMAT_DATA_REQUEST formatDataRequest);

    protected abstract ChannelError OnServerFormatDataResponse(CLIPRDR_FORMAT_DATA_RESPONSE formatDataResponse);

    protected abstract ChannelError OnServerFileContentsRequest(CLIPRDR_FILE_CONTENTS_REQUEST fileContentsRequest);

    protected abstract ChannelError OnServerFileContentsResponse(CLIPRDR_FILE_CONTENTS_RESPONSE fileContentsResponse);

    /// <summary>
    /// Logs the failure at WARN and raises OnClipboardOperationFailed.
    /// </summary>
    protected void RaiseOnClipboardOperationFailed(ClipboardOperation operation, ClipboardFailureEventArgs.FailureReason reason)
    {
        NativeRdp.WLog_WARN(Tag, $"{operation} failed: {reason}");
        OnClipboardOperationFailed?.Invoke(this, new ClipboardFailureEventArgs(operation, reason));
    }

    /// <summary>
    /// Sends the formats; ids from 0xC000 go with the name that formatName gives.
    /// </summary>
    protected uint SendFormatList(List<uint> formats, Func<uint, nint> formatName)
    {
        var entrySize = 2 * nint.Size;
        var entries = Marshal.AllocHGlobal(Math.Max(1, formats.Count * entrySize));
        try
        {
            for (var i = 0; i < formats.Count; i++)
            {
                Marshal.WriteInt32(entries, i * entrySize, (int)formats[i]);
                Marshal.WriteIntPtr(entries, i * entrySize + nint.Size, formats[i] >= 0xC000 ? formatName(formats[i]) : 0);
            }
            return Send(Field.ClientFormatList, new CLIPRDR_FORMAT_LIST
            {
                common = { msgType = 2 },
                numFormats = (uint)formats.Count,
                formats = entries,
            });
        }
        finally
        {
            Marshal.FreeHGlobal(entries);
        }
    }

    protected uint SendFormatListResponse(bool ok)
    {
        return Send(Field.ClientFormatListResponse, new CLIPRDR_HEADER { msgType = 3, msgFlags = (ushort)(ok ? MessageFlags.ResponseOk : MessageFlags.ResponseFail) });
    }

    protected uint SendFormatDataRequest(uint formatId)
    {
        return Send(Field.ClientFormatDataRequest, new CLIPRDR_FORMAT_DATA_REQUEST { common = { msgType = 4 }, requestedFormatId = formatId });
    }

    /// <summary>
    /// Sends size bytes at data; no bytes make a CB_RESPONSE_FAIL response.
    /// </summary>
    protected uint SendFormatDataResponse(nint data, uint size)
    {
        return Send(Field.ClientFormatDataResponse, new CLIPRDR_FORMAT_DATA_RESPONSE
        {
            common = { msgType = 5, msgFlags = (ushort)(size > 0 ? MessageFlags.ResponseOk : MessageFlags.ResponseFail), dataLen = size },
            requestedFormatData = data,
        });
    }

    /// <summary>
    /// Asks for the size (flags 1) or cbRequested bytes from position (flags 2) of the server's
    /// file at listIndex.
    /// </summary>
    internal uint SendFileContentsRequest(uint streamId, uint listIndex, uint flags, ulong position, uint cbRequested)
    {
        return Send(Field.ClientFileContentsRequest, new CLIPRDR_FILE_CONTENTS_REQUEST
        {
            common = { msgType = 8, dataLen = 24 },
            streamId = streamId,
            listIndex = listIndex,
            dwFlags = flags,
            nPositionLow = Utilities.LowDWORD(position),
            nPositionHigh = Utilities.HighDWORD(position),
            cbRequested = cbRequested,
        });
    }

    protected uint SendFileContentsResponse(CLIPRDR_FILE_CONTENTS_RESPONSE response)
    {
        response.common.msgType = 9;
        response.common.dataLen = 4 + response.cbRequested;
        return Send(Field.ClientFileContentsResponse, response);
    }

    protected uint SendFileContentsResponseError(uint streamId)
    {
        return SendFileContentsResponse(new CLIPRDR_FILE_CONTENTS_RESPONSE
        {
            common = { msgFlags = (ushort)MessageFlags.ResponseFail },
            streamId = streamId,
        });
    }

    /// <summary>
    /// Sends the client's capabilities: long format names and, with file transfer, streamed
    /// files without paths and huge files.
    /// </summary>
    private uint SendCapabilities()
    {
        clientGeneralFlags = CB_USE_LONG_FORMAT_NAMES;
        if (Settings.SupportFileTransfer)
        {
            clientGeneralFlags |= CB_STREAM_FILECLIP_ENABLED | CB_FILECLIP_NO_FILE_PATHS | CB_HUGE_FILE_SUPPORT_ENABLED;
        }
        // A general set (type 1, length 12, version 2, flags) and a CLIPRDR_CAPABILITIES with the
        // header of message type 7, one set and the pointer to it.
        var set = stackalloc uint[] { 1 | (12 << 16), 2, clientGeneralFlags };
        var message = stackalloc nint[] { 7, 1, (nint)set };
        return Call(Field.ClientCapabilities, (nint)message);
    }

    private uint Send<T>(Field field, T message) where T : struct
    {
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try
        {
            Marshal.StructureToPtr(message, buffer, false);
            return Call(field, buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Calls the Client* field with message; throws ChannelException when the channel is gone or
    /// the call fails.
    /// </summary>
    private uint Call(Field field, nint message)
    {
        var function = context == 0 ? 0 : Marshal.ReadIntPtr(context, (int)field * nint.Size);
        if (function == 0)
        {
            throw new ChannelException(ChannelError.NotConnected);
        }
        var result = ((delegate* unmanaged[Cdecl]<nint, nint, uint>)function)(context, message);
        if (result != 0)
        {
            throw new ChannelException((ChannelError)result);
        }
        return result;
    }

    private void SetField(Field field, nint value)
    {
        Marshal.WriteIntPtr(context, (int)field * nint.Size, value);
    }

    /// <summary>
    /// Runs handler for the channel that owns context; an exception is logged and returned as an
    /// error.
    /// </summary>
    private static uint Dispatch(nint context, Func<Cliprdr, ChannelError> handler)
    {
        Cliprdr? owner = null;
        try
        {
            owner = (Cliprdr)GCHandle.FromIntPtr(Marshal.ReadIntPtr(context, (int)Field.Custom * nint.Size)).Target!;
            return (uint)handler(owner);
        }
        catch (Exception e)
        {
            NativeRdp.WLog_ERR(owner?.Tag ?? nameof(Cliprdr), $"channel callback failed: {e}");
            return (uint)(e is ChannelException channelException ? channelException.Error : ChannelError.InternalError);
        }
    }

    /// <summary>
    /// Keeps the general flags of the server's general capability set.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ServerCapabilities(nint context, nint message) => Dispatch(context, owner =>
    {
        var sets = Marshal.ReadIntPtr(message, 16);
        for (var i = 0; i < Marshal.ReadInt32(message, 8); i++)
        {
            if (Marshal.ReadInt16(sets) == 1)
            {
                owner.serverGeneralFlags = (uint)Marshal.ReadInt32(sets, 8);
            }
            sets += (ushort)Marshal.ReadInt16(sets, 2);
        }
        return ChannelError.Ok;
    });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint MonitorReady(nint context, nint message) => Dispatch(context, owner =>
    {
        owner.SendCapabilities();
        return owner.OnMonitorReady();
    });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ServerFormatList(nint context, nint message) => Dispatch(context, owner =>
    {
        owner.OnServerFormatList(Marshal.PtrToStructure<CLIPRDR_FORMAT_LIST>(message));
        return ChannelError.Ok;
    });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ServerFormatListResponse(nint context, nint message) => Dispatch(context, owner =>
    {
        owner.OnServerFormatListResponse((MessageFlags)Marshal.PtrToStructure<CLIPRDR_HEADER>(message).msgFlags);
        return ChannelError.Ok;
    });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ServerFormatDataRequest(nint context, nint message) =>
        Dispatch(context, owner => owner.OnServerFormatDataRequest(Marshal.PtrToStructure<CLIPRDR_FORMAT_DATA_REQUEST>(message)));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ServerFormatDataResponse(nint context, nint message) =>
        Dispatch(context, owner => owner.OnServerFormatDataResponse(Marshal.PtrToStructure<CLIPRDR_FORMAT_DATA_RESPONSE>(message)));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ServerFileContentsRequest(nint context, nint message) =>
        Dispatch(context, owner => owner.OnServerFileContentsRequest(Marshal.PtrToStructure<CLIPRDR_FILE_CONTENTS_REQUEST>(message)));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ServerFileContentsResponse(nint context, nint message) =>
        Dispatch(context, owner => owner.OnServerFileContentsResponse(Marshal.PtrToStructure<CLIPRDR_FILE_CONTENTS_RESPONSE>(message)));

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Takes the callbacks and the custom pointer out of the context and frees the handle.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (context == 0)
        {
            return;
        }
        foreach (var (field, _) in Callbacks)
        {
            SetField(field, 0);
        }
        SetField(Field.Custom, 0);
        context = 0;
        self.Free();
    }
}
