#nullable enable

using System;
using Foundation;

namespace Daldevel.Rdp.Native;

/// <summary>
/// Runs work on the main thread, where the pasteboard is used.
/// </summary>
internal static class MainThread
{
    /// <summary>
    /// Runs action on the main thread and returns after it ran; inline when called there.
    /// </summary>
    public static void InvokeOnMainThread(Action action) => NSRunLoop.Main.InvokeOnMainThread(action);

    /// <summary>
    /// Queues action on the main thread and returns at once.
    /// </summary>
    public static void BeginInvokeOnMainThread(Action action) => NSRunLoop.Main.BeginInvokeOnMainThread(action);
}
