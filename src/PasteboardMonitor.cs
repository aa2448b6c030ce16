#nullable enable

using System;
using System.Threading;
using AppKit;

namespace Daldevel.Rdp.Native;

/// <summary>
/// Reports changes of the general pasteboard. The pasteboard sends no notification, so a timer
/// checks its change count every 250 ms on the main thread and raises OnPasteboardChanged there
/// when it differs from ChangeCount.
/// </summary>
internal class PasteboardMonitor
{
    private static readonly Lazy<PasteboardMonitor> instance = new(() => new PasteboardMonitor());

    private readonly Timer timer;

    public static PasteboardMonitor Instance => instance.Value;

    public NSPasteboard Pasteboard => NSPasteboard.GeneralPasteboard;

    /// <summary>
    /// The change count last reported; a writer that sets it keeps its own change unreported.
    /// </summary>
    public uint ChangeCount { get; set; }

    public event Action<uint>? OnPasteboardChanged;

    private PasteboardMonitor()
    {
        ChangeCount = (uint)Pasteboard.ChangeCount;
        timer = new Timer(_ => MainThread.BeginInvokeOnMainThread(Check), null, 250, 250);
    }

    private void Check()
    {
        var changeCount = (uint)Pasteboard.ChangeCount;
        if (changeCount != ChangeCount)
        {
            ChangeCount = changeCount;
            OnPasteboardChanged?.Invoke(changeCount);
        }
    }
}
