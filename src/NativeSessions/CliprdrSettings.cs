#nullable enable

using System;

namespace Daldevel.NativeSessions;

/// <summary>
/// Chooses which clipboard formats the channel mirrors and how long a paste waits for the server.
/// </summary>
public class CliprdrSettings
{
    public bool SupportPlainText { get; set; } = true;
    public bool SupportUnicodeText { get; set; } = true;
    public bool SupportRichText { get; set; } = true;
    public bool SupportHtml { get; set; } = true;
    public bool SupportBitmap { get; set; } = true;
    public bool SupportFileTransfer { get; set; } = true;
    /// <summary>
    /// How long a paste waits for the server's data.
    /// </summary>
    public TimeSpan RenderTimeout { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Whether a render that comes soon after the pasteboard was written counts as automated and
    /// gets AutomatedRenderTimeout.
    /// </summary>
    public bool AutomatedRenderDetection { get; set; } = true;
    /// <summary>
    /// How soon after a pasteboard write, or an automated timeout, a render counts as automated.
    /// </summary>
    public TimeSpan AutomatedRenderThreshold { get; set; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan AutomatedRenderTimeout { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Marks remote copies as transient so that clipboard managers can skip them.
    /// </summary>
    public bool UseTransientPasteboardMarker { get; set; }
}
