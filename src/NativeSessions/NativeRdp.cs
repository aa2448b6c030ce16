#nullable enable

using System;

namespace Daldevel.NativeSessions;

/// <summary>
/// The log: a line to standard error for each message at or above the level that WLOG_LEVEL names
/// (TRACE, DEBUG, INFO, WARN, ERROR, FATAL, OFF; WARN when unset).
/// </summary>
public static class NativeRdp
{
    private static readonly string[] Levels = ["TRACE", "DEBUG", "INFO", "WARN", "ERROR", "FATAL", "OFF"];

    private static readonly int Threshold = Array.IndexOf(Levels, Environment.GetEnvironmentVariable("WLOG_LEVEL")?.ToUpperInvariant() ?? "WARN") is var level and >= 0 ? level : 3;

    public static void WLog_DBG(string tag, string message) => Log(1, tag, message);

    public static void WLog_WARN(string tag, string message) => Log(3, tag, message);

    public static void WLog_ERR(string tag, string message) => Log(4, tag, message);

    private static void Log(int level, string tag, string message)
    {
        if (level >= Threshold)
        {
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{Levels[level]}] [{tag}] {message}");
        }
    }
}
