/* Stand-in for Foundation's NSRunLoop: the main thread. */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Foundation;

/// <summary>
/// The main run loop: a background thread running queued actions in order.
/// </summary>
public class NSRunLoop : NSObject
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly Thread Loop = Start();

    private NSRunLoop()
    {
    }

    /// <summary>
    /// The run loop of the main thread.
    /// </summary>
    public static NSRunLoop Main { get; } = new();

    internal static bool IsMainThread => Thread.CurrentThread == Loop;

    internal static void Post(Action action) => Queue.Add(action);

    private static Thread Start()
    {
        var thread = new Thread(() =>
        {
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        })
        { IsBackground = true, Name = "main" };
        thread.Start();
        return thread;
    }
}
