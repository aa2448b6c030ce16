/*
 * Tests a PasteboardCliprdr end to end, moving the clipboard both ways between the macOS general
 * pasteboard and a simulated remote session. Each test builds a Harness, copies on one side, then
 * pastes on the other and checks the converted bytes and the failures raised through
 * Harness.Failures. The private helpers build the test data by hand: UTF-8 and UTF-16 text, a
 * plist file list, and DIBs assembled byte by byte. All tests share the one general pasteboard, so
 * each test sets up its own contents before it asserts anything.
 */
#nullable enable

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Daldevel.NativeSessions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Daldevel.Rdp.Native.Tests;

/// <summary>
/// One test a job, then the rules the jobs rest on.
/// </summary>
public class PasteboardCliprdrTests
{
    /// <summary>
    /// FileListType data is a plist array of absolute path strings, the form FileList builds.
    /// </summary>
    private const string Utf8Type = "public.utf8-plain-text";
    private const string FileListType = "NSFilenamesPboardType";

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    private static byte[] Utf16(string text) => Encoding.Unicode.GetBytes(text);

    private static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// For two paths this gives plist, then array, then two string elements; XElement escapes any
    /// markup characters in the paths, and no XML declaration is written.
    /// </summary>
    private static byte[] FileList(params string[] paths) =>
        Utf8(new XElement("plist", new XElement("array", paths.Select(path => new XElement("string", path)))).ToString());

    [Fact]
    public void Connect_ExchangesCapabilitiesAndAnnouncesThePasteboard()
    {
        // The pasteboard is filled before the harness connects, so the first format list already
        // describes it, and UTF-8 text is announced only as CF_UNICODETEXT.
        using var harness = new Harness(items: [(Utf8Type, Utf8("hi"))]);
        // 0x2E sets long format names (0x02), file streaming (0x04), no file paths (0x08) and huge
        // file support (0x20); the client echoes the server's flags.
        Assert.Equal(0x2Eu, harness.Session.ClientGeneralFlags);
        Assert.Equal(["CF_UNICODETEXT"], harness.Session.ClientFormats);
    }

    [Fact]
    public void LocalText_IsPastedRemotelyWithCrlfAndNul()
    {
        using var harness = new Harness();
        // Each LF becomes CRLF and a UTF-16 NUL is appended, so the three characters "a\nb" arrive
        // as five UTF-16 units.
        harness.LocalCopy((Utf8Type, Utf8("a\nb")));
        Assert.Equal(Utf16("a\r\nb\0"), harness.Session.Paste("CF_UNICODETEXT"));
    }

    [Fact]
    public void LocalText_DropsALeadingByteOrderMarkAndEndsCfTextWithNul()
    {
        using var harness = new Harness();
        harness.LocalCopy(("public.utf16-external-plain-text", Utf16("\uFEFFx\ny")));
        Assert.Equal(Utf16("x\r\ny\0"), harness.Session.Paste("CF_UNICODETEXT"));
        // CF_TEXT gets the UTF-8 bytes with the same CRLF and NUL treatment.
        harness.LocalCopy((Utf8Type, Utf8("a\nb")));
        Assert.Equal(Utf8("a\r\nb\0"), harness.Session.Paste("CF_TEXT"));
    }

    [Fact]
    public void RemoteText_AndANamedFormat_ArePastedLocally()
    {
        using var harness = new Harness();
        // The named format passes through unchanged, including its inner zero byte, while the text
        // loses its CR and trailing NUL and is stored as UTF-8.
        harness.RemoteCopy(("Custom Format", [1, 0, 2]), ("CF_UNICODETEXT", Utf16("a\r\nb\0")));
        Assert.Equal(Utf8("a\nb"), Harness.Paste(Utf8Type));
        Assert.Equal([1, 0, 2], Harness.Paste("Custom Format"));
    }

    [Fact]
    public void RichText_GoesBothWays()
    {
        using var harness = new Harness();
        harness.LocalCopy(("public.rtf", Utf8(@"{\rtf1 a}")));
        // RTF gains a NUL on the way out, and the remote NUL is kept on the way in.
        Assert.Equal(Utf8("{\\rtf1 a}\0"), harness.Session.Paste("Rich Text Format"));
        harness.RemoteCopy(("Rich Text Format", Utf8("{\\rtf1 b}\0")));
        Assert.Equal(Utf8("{\\rtf1 b}\0"), Harness.Paste("public.rtf"));
    }

    [Fact]
    public void Html_GoesBothWays()
    {
        using var harness = new Harness();
        harness.LocalCopy(("public.html", Utf8("<b>é</b>")));
        var cfHtml = harness.Session.Paste("HTML Format")!;
        var text = Encoding.UTF8.GetString(cfHtml);
        // Reads the ten digits after "Name:". The offsets slice the byte array rather than the
        // decoded string because é takes two UTF-8 bytes, so byte and character positions differ
        // after it.
        int Offset(string name) => int.Parse(text.Split(name + ":")[1][..10]);
        Assert.Equal(0, cfHtml[^1]);
        Assert.Equal("<b>é</b>", Encoding.UTF8.GetString(cfHtml[Offset("StartFragment")..Offset("EndFragment")]));
        Assert.Equal("<html><body><!--StartFragment--><b>é</b><!--EndFragment--></body></html>", Encoding.UTF8.GetString(cfHtml[Offset("StartHTML")..Offset("EndHTML")]));

        var html = "<html><body>x\r\ny</body></html>";
        // The header is 13 + 22 + 20 = 55 bytes, so StartHTML points just past it and EndHTML is
        // 55 + 30 = 85. The trailing comment lies beyond EndHTML, so it must be dropped, while
        // CRLF becomes LF and a NUL ends the result.
        var header = $"Version:0.9\r\nStartHTML:{55:D10}\r\nEndHTML:{55 + html.Length:D10}\r\n";
        harness.RemoteCopy(("HTML Format", Utf8(header + html + "<!-- after -->\0")));
        Assert.Equal(Utf8("<html><body>x\ny</body></html>\0"), Harness.Paste("public.html"));
    }

    [Fact]
    public void CfHtml_WithoutOffsets_GivesNothing()
    {
        using var harness = new Harness();
        // Without StartHTML and EndHTML there is no range to cut, so nothing is pasted and a
        // failure is reported.
        harness.RemoteCopy(("HTML Format", Utf8("Version:0.9\r\n<html><body>x</body></html>\0")));
        Assert.Null(Harness.Paste("public.html"));
        Assert.Contains("ClientPaste ConversionFailed", harness.Failures);
    }

    [Fact]
    public void Images_GoBothWays()
    {
        using var image = new Image<Rgba32>(2, 1);
        image[0, 0] = new Rgba32(255, 0, 0);
        image[1, 0] = new Rgba32(0, 0, 255);
        using var tiff = new MemoryStream();
        image.SaveAsTiff(tiff);
        using var harness = new Harness();
        harness.LocalCopy(("public.tiff", tiff.ToArray()));
        var dib = harness.Session.Paste("CF_DIB")!;
        // The header has biSize 40, width 2, height 1 and 32 bits per pixel, and no table, so
        // pixel data starts at byte 40.
        Assert.Equal([40, 2, 1, 32], new[] { BitConverter.ToInt32(dib, 0), BitConverter.ToInt32(dib, 4), BitConverter.ToInt32(dib, 8), BitConverter.ToInt16(dib, 14) });
        // The bytes are blue, green, red, alpha: 0,0,255,255 is opaque red and 255,0,0,255 is
        // opaque blue. With a height of 1, row order cannot affect the result.
        Assert.Equal([0, 0, 255, 255, 255, 0, 0, 255], dib[40..48]);

        harness.RemoteCopy(("CF_DIB", dib));
        using var pasted = Image.Load<Rgba32>(Harness.Paste("public.tiff"));
        Assert.Equal([image[0, 0], image[1, 0]], new[] { pasted[0, 0], pasted[1, 0] });
    }

    /// <summary>
    /// 2x1 DIBs with a 40-byte header, whose pixels are green then red: 8 bpp with a palette, and
    /// 32 bpp with red, green and blue masks.
    /// </summary>
    private static readonly byte[] PaletteDib = Dib(8, 0, [.. new byte[4], 0, 0, 255, 0, 0, 255, 0, 0, .. new byte[1012]], [2, 1, 0, 0]);
    /// <summary>
    /// Compression 3 is BI_BITFIELDS. The masks read little-endian as red 0x00FF0000, green
    /// 0x0000FF00 and blue 0x000000FF, so pixel 0x0000FF00 is green and 0x00FF0000 is red.
    /// </summary>
    private static readonly byte[] BitfieldsDib = Dib(32, 3, [0, 0, 255, 0, 0, 255, 0, 0, 255, 0, 0, 0], [0, 255, 0, 0, 0, 0, 255, 0]);

    /// <summary>
    /// PaletteDib's table holds 256 entries of four bytes (1024 bytes), since biClrUsed stays zero.
    /// Entry 1 (0,0,255) is red and entry 2 (0,255,0) is green, so the pixel bytes 2,1 give green
    /// then red, and two zero bytes pad the row to four bytes.
    /// </summary>
    public static TheoryData<byte[]> Dibs => [PaletteDib, BitfieldsDib];

    /// <summary>
    /// Only biSize, width 2, height 1, planes, bit count and compression are written; the size,
    /// resolution and colour-count fields stay zero. BitConverter uses the machine's byte order,
    /// which is little-endian on macOS hardware, as DIB needs.
    /// </summary>
    private static byte[] Dib(short bitCount, int compression, byte[] table, byte[] pixels)
    {
        var header = new byte[40];
        BitConverter.GetBytes(40).CopyTo(header, 0);
        BitConverter.GetBytes(2).CopyTo(header, 4);
        BitConverter.GetBytes(1).CopyTo(header, 8);
        BitConverter.GetBytes((short)1).CopyTo(header, 12);
        BitConverter.GetBytes(bitCount).CopyTo(header, 14);
        BitConverter.GetBytes(compression).CopyTo(header, 16);
        return [.. header, .. table, .. pixels];
    }

    [Theory]
    [MemberData(nameof(Dibs))]
    public void RemoteDib_PaletteAndBitfields_GiveTheRightPixels(byte[] dib)
    {
        using var harness = new Harness();
        harness.RemoteCopy(("CF_DIB", dib));
        using var pasted = Image.Load<Rgba32>(Harness.Paste("public.tiff"));
        Assert.Equal([new Rgba32(0, 255, 0), new Rgba32(255, 0, 0)], new[] { pasted[0, 0], pasted[1, 0] });
    }

    /// <summary>
    /// Shorter than the header, a biSize larger than the data, and pixels past the end.
    /// </summary>
    public static TheoryData<byte[]> BadDibs => [PaletteDib[..39], [.. BitConverter.GetBytes(200), .. BitfieldsDib[4..]], PaletteDib[..100]];

    /// <summary>
    /// The cases have 39 bytes, a biSize of 200 in 60 bytes, and a header plus 60 table bytes where
    /// 1024 plus pixels are needed.
    /// </summary>
    [Theory]
    [MemberData(nameof(BadDibs))]
    public void RemoteDib_ShortOrPastTheEnd_IsRefusedBeforeDecoding(byte[] dib)
    {
        using var harness = new Harness();
        harness.RemoteCopy(("CF_DIB", dib));
        // Standard error is captured so the test can check that no bitmap construction was
        // attempted. The finally block restores it so later tests write to the real stream.
        var log = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(log);
        try
        {
            Assert.Null(Harness.Paste("public.tiff"));
        }
        finally
        {
            Console.SetError(standardError);
        }
        Assert.Contains("ClientPaste ConversionFailed", harness.Failures);
        Assert.DoesNotContain("could not build a bitmap", log.ToString());
    }

    [Fact]
    public void LocalFilesAndFolders_ArePastedRemotely()
    {
        var source = NewFolder();
        // This is 1,572,864 bytes cycling 0 to 255, so a wrong offset in any multi-part transfer
        // would show up as a content mismatch.
        var big = Enumerable.Range(0, 1536 * 1024).Select(i => (byte)i).ToArray();
        File.WriteAllText(Path.Combine(source, "a.txt"), "hello");
        Directory.CreateDirectory(Path.Combine(source, "d", "e"));
        File.WriteAllBytes(Path.Combine(source, "d", "b.bin"), big);
        // CON is a reserved Windows device name, so this file must not be sent; it is absent from
        // the expected list.
        File.WriteAllText(Path.Combine(source, "d", "CON.txt"), "left out");
        using var harness = new Harness();
        harness.LocalCopy((FileListType, FileList(Path.Combine(source, "a.txt"), Path.Combine(source, "d"))));
        Assert.Contains("FileContents", harness.Session.ClientFormats);

        var target = NewFolder();
        var written = harness.Session.PasteFiles(target)!;
        // The empty folder d/e is still sent; the written paths are sorted because their order is
        // not fixed.
        Assert.Equal(["a.txt", "d", Path.Combine("d", "b.bin"), Path.Combine("d", "e")], written.Select(path => Path.GetRelativePath(target, path)).Order());
        Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(target, "d", "b.bin")));
    }

    [Fact]
    public void FileContentsRequest_OutOfRange_GetsAnError()
    {
        var source = NewFolder();
        File.WriteAllText(Path.Combine(source, "a.txt"), "hello");
        using var harness = new Harness();
        harness.LocalCopy((FileListType, FileList(Path.Combine(source, "a.txt"))));
        Assert.NotNull(harness.Session.Paste("FileGroupDescriptorW"));
        // Returns the 8-byte little-endian size 5 of "hello". The next request differs only in its
        // first argument, which is out of range for a one-file list.
        Assert.Equal(BitConverter.GetBytes(5L), harness.Session.RequestFileContents(0, 1, 0, 0));
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Null(harness.Session.RequestFileContents(1, 1, 0, 0));
        // The error must come back promptly instead of the request waiting out a timeout.
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData(0x2E, 1)]
    [InlineData(0x0E, 0)]
    public void LargeFiles_AreOfferedOnlyWithHugeFileSupport(uint serverGeneralFlags, int descriptors)
    {
        var path = Path.Combine(NewFolder(), "big.bin");
        using (var file = File.Create(path))
        {
            // SetLength gives the file its size without writing the data.
            file.SetLength(Cliprdr.MAX_FILE_SIZE);
        }
        using var harness = new Harness(serverGeneralFlags: serverGeneralFlags);
        harness.LocalCopy((FileListType, FileList(path)));
        // The first four bytes of FileGroupDescriptorW are the item count: the file is offered
        // with flag 0x20 and left out without it.
        Assert.Equal(descriptors, BitConverter.ToInt32(harness.Session.Paste("FileGroupDescriptorW")));
        File.Delete(path);
    }

    [Fact]
    public void RemoteFilesAndFolders_AreFetchedAndTheirPathsPasted()
    {
        var source = NewFolder();
        Directory.CreateDirectory(Path.Combine(source, "d"));
        var big = Enumerable.Range(0, 1536 * 1024).Select(i => (byte)(i / 7)).ToArray();
        File.WriteAllBytes(Path.Combine(source, "d", "b.bin"), big);
        File.WriteAllText(Path.Combine(source, "a.txt"), "hello");
        using var harness = new Harness();
        // The change count is taken before the copy so the test can wait for the pasteboard to
        // move.
        var changeCount = Harness.Pasteboard.ChangeCount;
        harness.Session.CopyFiles(Path.Combine(source, "a.txt"), Path.Combine(source, "d"));
        Assert.True(SpinWait.SpinUntil(() => Harness.Pasteboard.ChangeCount != changeCount, 5000));

        var plist = XElement.Parse(Encoding.UTF8.GetString(Harness.Paste(Harness.Pasteboard.Types.Single())!));
        var paths = plist.Descendants("string").Select(x => x.Value).ToArray();
        Assert.Equal(["a.txt", "d"], paths.Select(Path.GetFileName));
        // Folder contents arrive after the paths are pasted, so the test polls until b.bin is
        // complete; the i/7 pattern differs from the local-copy test.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(paths[1], "b.bin")) && File.ReadAllBytes(Path.Combine(paths[1], "b.bin")).SequenceEqual(big), 5000));
        Assert.Equal("hello", File.ReadAllText(paths[0]));
    }

    [Fact]
    public void RemoteDescriptor_NamingParentFolder_IsRefused()
    {
        // A count of 1 is followed by one 592-byte FILEDESCRIPTORW; offset 36 is the attributes
        // field (0x80, normal), and the name starts at offset 72.
        var descriptor = new byte[4 + 592];
        descriptor[0] = 1;
        descriptor[4 + 36] = 0x80;
        Utf16(@"..\x.txt").CopyTo(descriptor, 4 + 72);
        using var harness = new Harness();
        harness.RemoteCopy(("FileGroupDescriptorW", descriptor), ("FileContents", []));
        Assert.True(SpinWait.SpinUntil(() => harness.Failures.Contains("ClientPaste ConversionFailed"), 5000));
    }

    [Fact]
    public void Failures_AreReported()
    {
        using var harness = new Harness();
        // The harness connects with an empty pasteboard, so there is nothing to announce.
        Assert.Contains("ClientCopy NoData", harness.Failures);
        harness.LocalCopy((Utf8Type, Utf8("text")));
        // Only text was offered, so a DIB request has no conversion.
        Assert.Null(harness.Session.Paste("CF_DIB"));
        Assert.Contains("ServerPaste NoConversion", harness.Failures);
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(600, "ClientPaste Timeout")]
    public void SlowRender_TimesOutSilentlyOnlyWhenAutomated(int pasteAfterMs, string failure)
    {
        // Both pastes meet a 600 ms answer against 200 ms timeouts. The test expects no
        // ClientPaste failure right after the copy, and a Timeout when the paste comes 600 ms
        // later.
        var settings = new CliprdrSettings { RenderTimeout = TimeSpan.FromMilliseconds(200), AutomatedRenderTimeout = TimeSpan.FromMilliseconds(200) };
        using var harness = new Harness(settings);
        harness.RemoteCopy(("CF_UNICODETEXT", Utf16("late\0")));
        Thread.Sleep(pasteAfterMs);
        harness.Session.Latency = TimeSpan.FromMilliseconds(600);
        Assert.Null(Harness.Paste(Utf8Type));
        Assert.Equal(failure, string.Join(",", harness.Failures.Where(x => x.StartsWith("ClientPaste"))));
    }

    [Fact]
    public void Dispose_WithdrawsTheRemoteCopyAndStopsSendingLocalCopies()
    {
        using var harness = new Harness();
        harness.RemoteCopy(("CF_UNICODETEXT", Utf16("x\0")));
        var formatLists = harness.Session.FormatListsReceived;
        harness.Cliprdr.Dispose();
        // Running an empty block on the main thread lets the withdrawal queued there finish before
        // the pasteboard is checked.
        MainThread.InvokeOnMainThread(() => { });
        Assert.Empty(Harness.Pasteboard.Types);
        using var nsData = Foundation.NSData.FromArray(Utf8("local"));
        Harness.Pasteboard.ClearContents();
        Harness.Pasteboard.SetDataForType(nsData, Utf8Type);
        // This waits long enough for a change to be seen; no new format list may be sent.
        Thread.Sleep(600);
        Assert.Equal(formatLists, harness.Session.FormatListsReceived);
    }

    [Fact]
    public void Dispose_KeepsALaterLocalCopy()
    {
        // No using statement here, because Dispose is called by hand as the step under test. The
        // later local copy owns the pasteboard, so Dispose must leave it in place.
        var harness = new Harness();
        harness.RemoteCopy(("CF_UNICODETEXT", Utf16("x\0")));
        harness.LocalCopy((Utf8Type, Utf8("local")));
        harness.Dispose();
        Assert.Equal(Utf8("local"), Harness.Paste(Utf8Type));
    }
}
