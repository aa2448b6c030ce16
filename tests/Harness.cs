#nullable enable

using System;
using System.Collections.Concurrent;
using System.Threading;
using AppKit;
using Daldevel.NativeSessions;
using Daldevel.Rdp.Native;
using FreeRdp;
using Foundation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daldevel.Rdp.Native.Tests;

/// <summary>
/// A remote session joined to the general pasteboard by PasteboardCliprdr, as the example joins
/// them, with the failures it raised.
/// </summary>
internal sealed class Harness : IDisposable
{
    public RemoteSession Session { get; } = new();
    public PasteboardCliprdr Cliprdr { get; }
    public ConcurrentQueue<string> Failures { get; } = new();

    public static NSPasteboard Pasteboard => NSPasteboard.GeneralPasteboard;

    /// <summary>
    /// Puts items on the pasteboard, lets the monitor see them, then connects.
    /// </summary>
    public Harness(CliprdrSettings? settings = null, uint serverGeneralFlags = 0x2E, params (string Type, byte[] Data)[] items)
    {
        MainThread.InvokeOnMainThread(() => Write(items));
        SpinWait.SpinUntil(() => PasteboardMonitor.Instance.ChangeCount == (uint)Pasteboard.ChangeCount, 2000);
        Cliprdr = new PasteboardCliprdr(Session.Context, settings ?? new CliprdrSettings());
        Cliprdr.OnClipboardOperationFailed += (_, e) => Failures.Enqueue($"{e.Operation} {e.Reason}");
        Session.ServerGeneralFlags = serverGeneralFlags;
        Session.Connect();
    }

    /// <summary>
    /// A local app copies the items; returns once the remote session got the format list.
    /// </summary>
    public void LocalCopy(params (string Type, byte[] Data)[] items)
    {
        var formatLists = Session.FormatListsReceived;
        MainThread.InvokeOnMainThread(() => Write(items));
        Assert.True(SpinWait.SpinUntil(() => Session.FormatListsReceived > formatLists, 2000));
    }

    /// <summary>
    /// The remote user copies the formats; returns once the pasteboard holds them and the monitor
    /// has reported that change.
    /// </summary>
    public void RemoteCopy(params (string Format, byte[] Data)[] formats)
    {
        Session.Copy(formats);
        MainThread.InvokeOnMainThread(() => { });
        SpinWait.SpinUntil(() => PasteboardMonitor.Instance.ChangeCount == (uint)Pasteboard.ChangeCount, 2000);
        MainThread.InvokeOnMainThread(() => { });
    }

    /// <summary>
    /// A local app pastes the type.
    /// </summary>
    public static byte[]? Paste(string type) => Pasteboard.GetDataForType(type)?.ToArray();

    private static void Write((string Type, byte[] Data)[] items)
    {
        Pasteboard.ClearContents();
        foreach (var (type, data) in items)
        {
            using var nsData = NSData.FromArray(data);
            Pasteboard.SetDataForType(nsData, type);
        }
    }

    public void Dispose()
    {
        Cliprdr.Dispose();
        MainThread.InvokeOnMainThread(() => { });
        Session.Dispose();
    }
}
