/*
 * The start: a remote session (the stand-in in stubs/FreeRdp) and the local pasteboard (the
 * stand-in in stubs/MacOS) joined by PasteboardCliprdr. Commands are read from standard input, one
 * a line, until "quit" or the end of input; README.md lists them.
 */
#nullable enable

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

using AppKit;
using Daldevel.NativeSessions;
using FreeRdp;
using Foundation;

namespace Daldevel.Rdp.Native.Example;

internal static class Program
{
    private static NSPasteboard Pasteboard => NSPasteboard.GeneralPasteboard;

    private static void Main()
    {
        using var session = new RemoteSession();
        using (var cliprdr = new PasteboardCliprdr(session.Context, new CliprdrSettings()))
        {
            cliprdr.OnClipboardOperationFailed += (_, e) => Console.WriteLine($"failed: {e.Operation} {e.Reason}");
            session.Connect();
            Console.WriteLine($"connected; the remote session sees: {string.Join(", ", session.ClientFormats)}");
            while (Console.ReadLine() is { } line && line.Trim() != "quit")
            {
                var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (parts.Length > 0)
                    {
                        Run(session, parts[0], parts.Length > 1 ? parts[1] : "");
                    }
                }
                catch (Exception e) when (e is IOException or IndexOutOfRangeException or FormatException)
                {
                    Console.WriteLine($"error: {e.Message}");
                }
            }
        }
        MainThread.InvokeOnMainThread(() => { });
        Console.WriteLine($"disconnected; types: {string.Join(", ", Pasteboard.Types)}");
    }

    private static void Run(RemoteSession session, string command, string arguments)
    {
        var words = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "copy":
                LocalCopy(session, () =>
                {
                    Pasteboard.ClearContents();
                    foreach (var (type, data) in Pairs(arguments, type => type.StartsWith("public.utf16") ? Encoding.Unicode : Encoding.UTF8, ""))
                    {
                        Pasteboard.SetDataForType(NSData.FromArray(data), type);
                    }
                });
                break;
            case "copy-files":
                var plist = new XElement("plist", new XAttribute("version", "1.0"), new XElement("array", words.Select(path => new XElement("string", Path.GetFullPath(path)))));
                LocalCopy(session, () =>
                {
                    Pasteboard.DeclareTypes(["NSFilenamesPboardType"], null);
                    Pasteboard.SetDataForType(NSData.FromArray(Encoding.UTF8.GetBytes(plist.ToString())), "NSFilenamesPboardType");
                });
                break;
            case "types":
                Console.WriteLine($"types: {string.Join(", ", Pasteboard.Types)}");
                break;
            case "paste":
                var (type, file) = SplitName(arguments);
                Show(Pasteboard.GetDataForType(type)?.ToArray(), type.StartsWith("public.utf16") ? Encoding.Unicode : Encoding.UTF8, file);
                break;
            case "remote-copy":
                session.Copy(Pairs(arguments, format => format == "CF_UNICODETEXT" ? Encoding.Unicode : Encoding.UTF8, "\0"));
                // Waits until the monitor has seen the new pasteboard, so that a local copy right
                // after it is not taken for this write.
                MainThread.InvokeOnMainThread(() => { });
                SpinWait.SpinUntil(() => PasteboardMonitor.Instance.ChangeCount == (uint)Pasteboard.ChangeCount, 2000);
                MainThread.InvokeOnMainThread(() => { });
                Console.WriteLine($"remote copy; types: {string.Join(", ", Pasteboard.Types)}");
                break;
            case "remote-copy-files":
                var changeCount = Pasteboard.ChangeCount;
                session.CopyFiles(words);
                SpinWait.SpinUntil(() => Pasteboard.ChangeCount != changeCount && Pasteboard.Types.Length > 0, 10000);
                Console.WriteLine($"remote file copy; types: {string.Join(", ", Pasteboard.Types)}");
                break;
            case "remote-formats":
                Console.WriteLine($"the remote session sees: {string.Join(", ", session.ClientFormats)}");
                break;
            case "remote-paste":
                var (format, target) = SplitName(arguments);
                Show(session.Paste(format), format == "CF_UNICODETEXT" ? Encoding.Unicode : Encoding.UTF8, target);
                break;
            case "remote-paste-files":
                var paths = session.PasteFiles(words[0]);
                Console.WriteLine(paths is null ? "nothing came" : $"written: {string.Join(", ", paths)}");
                break;
            case "delay":
                session.Latency = TimeSpan.FromMilliseconds(int.Parse(words[0]));
                Console.WriteLine($"the remote session answers after {words[0]} ms");
                break;
            default:
                Console.WriteLine($"unknown command: {command}");
                break;
        }
    }

    /// <summary>
    /// Runs a local app's copy and tells which formats the remote session is offered for it.
    /// </summary>
    private static void LocalCopy(RemoteSession session, Action copy)
    {
        var formatLists = session.FormatListsReceived;
        MainThread.InvokeOnMainThread(copy);
        var offered = SpinWait.SpinUntil(() => session.FormatListsReceived > formatLists, 2000);
        Console.WriteLine(offered ? $"copied; the remote session sees: {string.Join(", ", session.ClientFormats)}" : "copied; nothing reached the remote session");
    }

    /// <summary>
    /// Reads "TYPE VALUE" pairs separated by " | ": VALUE is text, in which \n stands for a line
    /// end, encoded with the type's encoding and terminator appended, or @PATH for a file's bytes.
    /// </summary>
    private static (string, byte[])[] Pairs(string arguments, Func<string, Encoding> encoding, string terminator)
    {
        return arguments.Split(" | ")
            .Select(SplitName)
            .Select(pair => (pair.Name, pair.Value?.StartsWith('@') == true
                ? File.ReadAllBytes(pair.Value[1..])
                : encoding(pair.Name).GetBytes((pair.Value ?? "").Replace("\\n", "\n") + terminator)))
            .ToArray();
    }

    /// <summary>
    /// Splits off the first word, or a name in double quotes such as "HTML Format"; the rest is
    /// null when nothing follows.
    /// </summary>
    private static (string Name, string? Value) SplitName(string text)
    {
        var match = Regex.Match(text.Trim(), "^(?:\"([^\"]*)\"|(\\S+)) ?(.*)$", RegexOptions.Singleline);
        var name = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        return (name, match.Groups[3].Length > 0 ? match.Groups[3].Value : null);
    }

    /// <summary>
    /// Prints the byte count and the text, or writes the bytes to file.
    /// </summary>
    private static void Show(byte[]? data, Encoding encoding, string? file)
    {
        if (data is null)
        {
            Console.WriteLine("nothing came");
        }
        else if (file is not null)
        {
            File.WriteAllBytes(file, data);
            Console.WriteLine($"{data.Length} bytes written to {file}");
        }
        else
        {
            Console.WriteLine($"{data.Length} bytes: {encoding.GetString(data).TrimEnd('\0').Replace("\r", "\\r").Replace("\n", "\\n")}");
        }
    }
}
