#nullable enable

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Daldevel.NativeSessions;

/// <summary>
/// The CF_HTML clipboard format: a header of byte offsets followed by the HTML. An instance holds
/// the StartHTML and EndHTML offsets read from a header.
/// </summary>
public readonly partial record struct CfHtmlFormat(int StartHtml, int EndHtml)
{
    private const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    private const string StartMarker = "<!--StartFragment-->";
    private const string EndMarker = "<!--EndFragment-->";

    /// <summary>
    /// CF_HTML text with html as the fragment, inside &lt;html&gt;&lt;body&gt; unless it has its
    /// own body; the offsets count UTF-8 bytes.
    /// </summary>
    public static string Create(string html)
    {
        var body = Body().Match(html);
        if (!body.Success)
        {
            html = $"<html><body>{html}</body></html>";
            body = Body().Match(html);
        }
        var bodyStart = body.Groups[1].Index + body.Groups[1].Length;
        var document = html[..bodyStart] + StartMarker + body.Groups[2].Value + EndMarker + html[body.Groups[3].Index..];
        var startHtml = string.Format(Header, 0, 0, 0, 0).Length;
        var startFragment = startHtml + Encoding.UTF8.GetByteCount(document[..(bodyStart + StartMarker.Length)]);
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(body.Groups[2].Value);
        var endHtml = startHtml + Encoding.UTF8.GetByteCount(document);
        return string.Format(Header, startHtml, endHtml, startFragment, endFragment) + document;
    }

    /// <summary>
    /// Reads StartHTML and EndHTML from the header of size bytes of CF_HTML at data; false when
    /// either is missing.
    /// </summary>
    public static unsafe bool TryFromBytes(nint data, uint size, out CfHtmlFormat fragment)
    {
        var text = Encoding.UTF8.GetString(new ReadOnlySpan<byte>(data.ToPointer(), (int)size));
        var headerEnd = text.IndexOf('<');
        var offsets = new Dictionary<string, int>();
        foreach (Match match in Offset().Matches(headerEnd < 0 ? text : text[..headerEnd]))
        {
            offsets[match.Groups[1].Value] = int.TryParse(match.Groups[2].Value, out var offset) ? offset : -1;
        }
        fragment = new CfHtmlFormat(offsets.GetValueOrDefault("StartHTML", -1), offsets.GetValueOrDefault("EndHTML", -1));
        return fragment.StartHtml >= 0 && fragment.EndHtml >= 0;
    }

    [GeneratedRegex(@"(<body[^>]*>)(.*)(</body>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Body();

    [GeneratedRegex(@"^(\w+):(-?\d+)\r?$", RegexOptions.Multiline)]
    private static partial Regex Offset();
}
