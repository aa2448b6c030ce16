/* Stand-in for Foundation's NSObject: main-thread dispatch and disposal. */
#nullable enable
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Foundation;

/// <summary>
/// Base of the stand-in objects.
/// </summary>
public class NSObject : IDisposable
{
    /// <summary>
    /// Runs the action on the main thread, waits, and rethrows its exception.
    /// </summary>
    public void InvokeOnMainThread(Action action)
    {
        if (NSRunLoop.IsMainThread)
        {
            action();
            return;
        }
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        NSRunLoop.Post(() =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                failure = ExceptionDispatchInfo.Capture(e);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>
    /// Queues the action on the main thread and returns at once.
    /// </summary>
    public void BeginInvokeOnMainThread(Action action) => NSRunLoop.Post(action);

    /// <summary>
    /// Releases what the object holds.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases what the object holds; nothing in NSObject.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}
