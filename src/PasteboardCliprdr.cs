/*
 * Mirrors the clipboard both ways between the local pasteboard and the remote session's clipboard
 * channel. A local change reported by the shared PasteboardMonitor becomes a format list sent to
 * the server. A server data request is answered by reading the pasteboard and, when needed,
 * running a conversion registered in RegisterFormatters. A server format list becomes a lazily
 * rendered pasteboard item whose provider callback asks the server for data and blocks on
 * DataReadyEvent, which OnServerFormatDataResponse sets after storing renderData; remote file
 * lists are instead fetched at once. A publicationVersion counter, bumped for every server format
 * list and on dispose, lets queued main-thread and background work drop out once it is superseded.
 */
#nullable enable

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using AppKit;
using Daldevel.NativeSessions;
using Foundation;
using MobileCoreServices;

namespace Daldevel.Rdp.Native;

/// <summary>
/// Channel handlers reach the pasteboard through MainThread.InvokeOnMainThread or
/// BeginInvokeOnMainThread, while the provider render callback writes to the pasteboard directly.
/// </summary>
internal class PasteboardCliprdr : Cliprdr
{
    /// <summary>
    /// A dynamic UTI created from the legacy filenames pasteboard type and conforming to
    /// UTType.Data; remote file lists are published under it, and it is also accepted as a source
    /// of local file lists.
    /// </summary>
    private readonly string dynamicFileList = UTType.CreatePreferredIdentifier(
        UTType.TagClassNSPboardType,
        NSFilenamesPboardType,
        UTType.Data
    );

    /// <summary>
    /// Remote format names; each is registered with Clipboard and paired with a local UTI in
    /// RegisterFormatters.
    /// </summary>
    private const string DIB_FORMAT = "CF_DIB";

    private const string CF_TEXT = "CF_TEXT";
    private const string CF_UNICODETEXT = "CF_UNICODETEXT";
    private const string HTML_FORMAT = "HTML Format";
    private const string RICH_TEXT_FORMAT = "Rich Text Format";
    private const string FileGroupDescriptorW = "FileGroupDescriptorW";
    private const string FileContents = "FileContents";

    /// <summary>
    /// Local pasteboard UTIs that the remote formats convert to and from.
    /// </summary>
    private const string public_html = "public.html";
    private const string public_rtf = "public.rtf";
    private const string public_tiff = "public.tiff";
    private const string public_utf8 = "public.utf8-plain-text";
    private const string public_utf16 = "public.utf16-plain-text";
    private const string public_utf16_external = "public.utf16-external-plain-text";
    private const string public_file_url = "public.file-url";

    private const string NSFilenamesPboardType = "NSFilenamesPboardType";

    /// <summary>
    /// Pseudo-format added as a custom UTI to a publication that holds a file list,
    /// "com.daldevel.rdp.dev-serverfilelist"; when SendFormatList later maps it back to
    /// "DEV_SERVERFILELIST", it knows the pasteboard holds a remote file list.
    /// </summary>
    private const string ServerFileListSentinel = "DEV_SERVERFILELIST";

    /// <summary>
    /// Set by OnServerFormatDataResponse and on dispose, reset before each format data request, and
    /// waited on with a timeout by both render paths.
    /// </summary>
    private readonly ManualResetEventSlim dataReadyEvent = new();

    /// <summary>
    /// Format ids found on the local pasteboard at the last SendFormatList;
    /// OnServerFormatDataRequest only serves requests that resolve to one of these.
    /// </summary>
    private readonly List<uint> clientFormats = [];

    /// <summary>
    /// Converted answer to the last server data request, together with CurrentClientClipFormat; it
    /// is reused for a repeated request, and a file list kept here serves later file contents
    /// requests.
    /// </summary>
    private ClipboardBuffer currentClientClipBuffer = ClipboardBuffer.Empty();

    private ClipboardFormatters formatters = new();

    /// <summary>
    /// Pasteboard change count right after our item was written, or -1 when there is no provider;
    /// ReleaseProvider compares against it so that it only clears content this instance wrote.
    /// </summary>
    private nint providerChangeCount = -1;
    /// <summary>
    /// Raw bytes of the latest successful server data response; the code that consumes them
    /// disposes them.
    /// </summary>
    private ClipboardBuffer renderData = ClipboardBuffer.Empty();
    /// <summary>
    /// Pairs of (remote id, local id) from the last server format list that reached the main
    /// thread; the render callback picks its source format from these.
    /// </summary>
    private ClipboardFormatterKey[] serverFormats = [];

    private readonly Clipboard clipboard;
    /// <summary>
    /// Last pasteboard change count seen; UpdateClipboard sends a new format list only when the
    /// count moves away from it.
    /// </summary>
    private uint changeCount;
    private PasteboardFileRequestContainer? currentServerFiles;
    /// <summary>
    /// Set just before this instance writes the pasteboard, so that the resulting monitor event is
    /// not echoed back to the server as a local copy.
    /// </summary>
    private bool ignoreNextUpdate;
    private PasteboardItemProvider? provider;
    /// <summary>
    /// Publication version that the current provider serves; a render request for an older version
    /// returns without doing anything.
    /// </summary>
    private int providerPublicationVersion;
    /// <summary>
    /// 0 while live and 1 once disposed; Dispose changes it through Interlocked.Exchange so its
    /// cleanup runs only once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Incremented for each server format list and once on dispose; deferred work captures the
    /// value and compares it through IsCurrentPublication.
    /// </summary>
    private int publicationVersion;
    // Uptime in ms (Environment.TickCount64), used to detect automated renders.
    private long pasteboardWrittenAt;
    /// <summary>
    /// Uptime of the last automated render that timed out; renders within the threshold after it
    /// also get the short timeout.
    /// </summary>
    private long lastAutomatedTimeoutAt;

    /// <summary>
    /// Ids 0 to 17 count as standard formats: they travel by id, and on the pasteboard they appear
    /// under a custom UTI built from their name.
    /// </summary>
    private bool IsCfStandardFormat(uint formatId)
    {
        return (formatId < 18);
    }

    /// <summary>
    /// Recognises the UTIs built by UtiString, which carry a standard format name.
    /// </summary>
    private bool IsCustomUti(string uti)
    {
        return uti.StartsWith("com.daldevel.rdp.");
    }

    /// <summary>
    /// Takes the part after the last dot, turns dashes into underscores and uppercases it, so
    /// "com.daldevel.rdp.cf-unicodetext" gives "CF_UNICODETEXT".
    /// </summary>
    private string CfFormatStringForUti(string uti)
    {
        return uti.Substring(uti.LastIndexOf(".") + 1).Replace("-", "_").ToUpper();
    }

    /// <summary>
    /// Inverse of CfFormatStringForUti: "CF_DIB" becomes "com.daldevel.rdp.cf-dib"; the round trip
    /// holds only for names without a dot.
    /// </summary>
    private string UtiStringForCfFormat(string cfFormat)
    {
        return UtiString(cfFormat.Replace("_", "-").ToLower());
    }

    private string UtiString(string format)
    {
        return $"com.daldevel.rdp.{format}";
    }

    /// <summary>
    /// Each call registers one direction of a conversion, and a pair is only added when its setting
    /// is on. A single function may serve both directions and choose its work from the source id,
    /// which is why ToRichText and ToHtml appear twice.
    /// </summary>
    private void RegisterFormatters(CliprdrSettings settings)
    {
        if (settings.SupportPlainText)
        {
            RegisterFormatter(CF_TEXT, public_utf8, ToUtf8);
            RegisterFormatter(public_utf8, CF_TEXT, ToCfText);
        }
        if (settings.SupportUnicodeText)
        {
            RegisterFormatter(CF_TEXT, public_utf16, ToUtf16);
            RegisterFormatter(CF_UNICODETEXT, public_utf8, ToUtf8);
            RegisterFormatter(CF_UNICODETEXT, public_utf16, ToUtf16);
            RegisterFormatter(public_utf8, CF_UNICODETEXT, ToCfUnicodeText);
            RegisterFormatter(public_utf16_external, CF_UNICODETEXT, ToCfUnicodeText);
        }
        if (settings.SupportRichText)
        {
            RegisterFormatter(public_rtf, RICH_TEXT_FORMAT, ToRichText);
            RegisterFormatter(RICH_TEXT_FORMAT, public_rtf, ToRichText);
        }
        if (settings.SupportHtml)
        {
            RegisterFormatter(HTML_FORMAT, public_html, ToHtml);
            RegisterFormatter(public_html, HTML_FORMAT, ToHtml);
        }
        if (settings.SupportBitmap)
        {
            RegisterFormatter(DIB_FORMAT, public_tiff, ToTiff);
            // CF_DIBV5 is registered by id because there is no name for it here; ToTiff accepts
            // both 8 and 17 as sources.
            RegisterFormatter(17, public_tiff, ToTiff); // CF_DIBV5
            RegisterFormatter(public_tiff, DIB_FORMAT, ToDib);
        }
        if (settings.SupportFileTransfer)
        {
            // Remote descriptors become file lists under both the legacy type and the dynamic UTI,
            // and a local list from either type becomes descriptors.
            RegisterFormatter(FileGroupDescriptorW, NSFilenamesPboardType, ToFilenames);
            RegisterFormatter(FileGroupDescriptorW, dynamicFileList, ToFilenames);
            RegisterFormatter(NSFilenamesPboardType, FileGroupDescriptorW, ToFileGroupDescriptor);
            RegisterFormatter(dynamicFileList, FileGroupDescriptorW, ToFileGroupDescriptor);
        }
    }

    /// <summary>
    /// Both names are looked up or registered; the pair is skipped when either id comes back as 0.
    /// </summary>
    private void RegisterFormatter(string from, string to, ConversionFunction formatter)
    {
        var formatId = Clipboard.RegisterFormat(from);
        var toId = Clipboard.RegisterFormat(to);
        if (formatId > 0 && toId > 0)
        {
            formatters.SetConversionFunction(formatId, toId, formatter);
        }
    }

    private void RegisterFormatter(uint fromId, string to, ConversionFunction formatter)
    {
        var toId = Clipboard.RegisterFormat(to);
        if (fromId > 0 && toId > 0)
        {
            formatters.SetConversionFunction(fromId, toId, formatter);
        }
    }

    /// <summary>
    /// CF_UNICODETEXT is decoded as UTF-16LE and CF_TEXT as UTF-8, each passed through
    /// TrimFromZero; line ends become LF and no terminator is written. Any other source leaves the
    /// empty buffer. Example: "a\r\nb" gives the 3 bytes 61 0A 62.
    /// </summary>
    private unsafe ClipboardBuffer? ToUtf8(uint from, nint srcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        // The span covers unmanaged memory of size bytes, so srcData must stay valid for the whole
        // call.
        var bytes = new Span<byte>(srcData.ToPointer(), (int)size);
        string? str = null;
        if (from == 13) // CF_UNICODETEXT
        {
            str = Encoding.Unicode.GetString(bytes).TrimFromZero();
        }
        else if (from == 1) // CF_TEXT
        {
            str = Encoding.UTF8.GetString(bytes).TrimFromZero();
        }
        if (str is not null)
        {
            str = str.Replace("\r\n", "\n");
            var byteCount = Encoding.UTF8.GetByteCount(str);
            result = ClipboardBuffer.WithLength((uint)byteCount);
            Marshal.Copy(Encoding.UTF8.GetBytes(str), 0, result.Handle, byteCount);
        }
        return result;
    }

    /// <summary>
    /// Same decoding as ToUtf8, but the output is UTF-16LE without a byte order mark, since
    /// Encoding.Unicode.GetBytes emits none; "a\r\nb" gives 6 bytes.
    /// </summary>
    private unsafe ClipboardBuffer? ToUtf16(uint from, nint srcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        var bytes = new Span<byte>(srcData.ToPointer(), (int)size);
        string? str = null;
        if (from == 13) // CF_UNICODETEXT
        {
            str = Encoding.Unicode.GetString(bytes).TrimFromZero();
        }
        else if (from == 1) // CF_TEXT
        {
            str = Encoding.UTF8.GetString(bytes).TrimFromZero();
        }
        if (str is not null)
        {
            str = str.Replace("\r\n", "\n");
            var byteCount = Encoding.Unicode.GetByteCount(str);
            result = ClipboardBuffer.WithLength((uint)byteCount);
            Marshal.Copy(Encoding.Unicode.GetBytes(str), 0, result.Handle, byteCount);
        }
        return result;
    }

    /// <summary>
    /// Only public.utf8 is accepted as a source. LF becomes CRLF and a single NUL is appended:
    /// "a\nb" becomes "a\r\nb", 4 bytes plus the terminator, so 5 bytes.
    /// </summary>
    private unsafe ClipboardBuffer? ToCfText(uint from, nint srcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        var bytes = new Span<byte>(srcData.ToPointer(), (int)size);
        string? str = null;
        if (from == Clipboard.GetFormatId(public_utf8))
        {
            str = Encoding.UTF8.GetString(bytes).TrimFromZero();
        }
        if (str is not null)
        {
            str = str.Replace("\n", "\r\n");
            var byteCount = Encoding.UTF8.GetByteCount(str);
            result = ClipboardBuffer.WithLength((uint)(byteCount + 1));
            Marshal.Copy(Encoding.UTF8.GetBytes(str), 0, result.Handle, byteCount);
            Marshal.WriteByte(result.Handle, byteCount, 0);
        }
        return result;
    }

    /// <summary>
    /// Accepts public.utf16-external or public.utf8 and writes UTF-16LE, line ends as CRLF, with a
    /// two-byte NUL terminator: "hi" takes 4 bytes plus 2.
    /// </summary>
    private unsafe ClipboardBuffer? ToCfUnicodeText(uint from, nint srcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        var bytes = new Span<byte>(srcData.ToPointer(), (int)size);
        string? str = null;
        if (from == Clipboard.GetFormatId(public_utf16_external))
        {
            str = Encoding.Unicode.GetString(bytes).TrimFromZero();
        }
        if (from == Clipboard.GetFormatId(public_utf8))
        {
            str = Encoding.UTF8.GetString(bytes).TrimFromZero();
        }
        if (str is not null)
        {
            str = str.Replace("\n", "\r\n");
            var utf16Bytes = Encoding.Unicode.GetBytes(str);
            var bomOffset = 0;
            // A leading FF FE only appears when the decoded text itself starts with U+FEFF; it is
            // dropped so that the remote side receives plain text.
            if (utf16Bytes.Length >= 2 && utf16Bytes[0] == 0xFF && utf16Bytes[1] == 0xFE)
            {
                bomOffset = 2;
            }
            var byteCount = utf16Bytes.Length - bomOffset;
            result = ClipboardBuffer.WithLength((uint)(byteCount + 2));
            Marshal.Copy(utf16Bytes, bomOffset, result.Handle, byteCount);
            Marshal.WriteByte(result.Handle, byteCount, 0);
            Marshal.WriteByte(result.Handle, byteCount + 1, 0);
        }
        return result;
    }

    /// <summary>
    /// Passes RTF through unchanged in either direction and makes sure it ends in NUL: 100 bytes
    /// ending in '}' become 101 bytes with a 0 at offset 100, while data already ending in 0 keeps
    /// its size.
    /// </summary>
    private unsafe ClipboardBuffer? ToRichText(uint from, nint srcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        if (from == Clipboard.GetFormatId(public_rtf) || from == Clipboard.GetFormatId(RICH_TEXT_FORMAT))
        {
            var bytes = new Span<byte>(srcData.ToPointer(), (int)size);
            var length = size;
            if (bytes[(int)size - 1] != 0)
            {
                length += 1;
            }
            result = ClipboardBuffer.WithLength(length);
            srcData.CopyTo(result.Handle, (int)size, (int)size);
            Marshal.WriteByte(result.Handle, (int)length - 1, 0);
        }
        return result;
    }

    /// <summary>
    /// Remote CF_HTML is cut down to its HTML slice, and local HTML is wrapped by
    /// CfHtmlFormat.Create; either output ends with a NUL byte.
    /// </summary>
    private unsafe ClipboardBuffer? ToHtml(uint from, nint srcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        var bytes = new Span<byte>(srcData.ToPointer(), (int)size);
        if (from == Clipboard.GetFormatId(HTML_FORMAT))
        {
            // CF_HTML is a metadata header plus a fragment slice; the receiver
            // (browser, Word, ...) expects just the slice as public.html data.
            if (CfHtmlFormat.TryFromBytes(srcData, size, out var fragment)
                && fragment.StartHtml >= 0
                && fragment.StartHtml <= fragment.EndHtml
                && fragment.EndHtml <= size)
            {
                // The slice runs from StartHtml to EndHtml, with both offsets checked against size
                // above; for example offsets 105 and 205 yield 100 bytes.
                var htmlBytes = new Span<byte>(IntPtr.Add(srcData, fragment.StartHtml).ToPointer(), fragment.EndHtml - fragment.StartHtml);
                var html = Encoding.UTF8.GetString(htmlBytes).Replace("\r\n", "\n");
                var byteCount = Encoding.UTF8.GetByteCount(html);
                result = ClipboardBuffer.WithLength((uint)(byteCount + 1));
                Marshal.Copy(Encoding.UTF8.GetBytes(html), 0, result.Handle, byteCount);
                Marshal.WriteByte(result.Handle, byteCount, 0);
            }
        }
        else if (from == Clipboard.GetFormatId(public_html))
        {
            // The CF_HTML header offsets are computed by CfHtmlFormat.Create from the decoded
            // text.
            var html = CfHtmlFormat.Create(Encoding.UTF8.GetString(bytes).TrimFromZero());
            var byteCount = Encoding.UTF8.GetByteCount(html);
            result = ClipboardBuffer.WithLength((uint)(byteCount + 1));
            Marshal.Copy(Encoding.UTF8.GetBytes(html), 0, result.Handle, byteCount);
            Marshal.WriteByte(result.Handle, byteCount, 0);
        }
        return result;
    }

    /// <summary>
    /// The source is an XML property list whose //array/string nodes each hold a path. The output
    /// starts with a 32-bit count followed by one CLIPRDR_FILEDESCRIPTOR per entry, and the paths
    /// are kept in the same order in the ClipboardBufferFileList so that a later file contents
    /// request can map its listIndex to a file. With two entries the buffer is 4 + 2 ×
    /// sizeof(CLIPRDR_FILEDESCRIPTOR) bytes.
    /// </summary>
    private unsafe ClipboardBuffer? ToFileGroupDescriptor(uint from, nint pSrcData, uint size)
    {
        var result = ClipboardBufferFileList.Empty();
        if (!SupportFileTransfer)
        {
            NativeRdp.WLog_DBG(Tag, "file transfer is not enabled by either client or server");
            return result;
        }
        if (from != Clipboard.GetFormatId(NSFilenamesPboardType) && from != Clipboard.GetFormatId(dynamicFileList))
        {
            return result;
        }
        var fileDropList = new List<string>();
        try
        {
            var data = new Span<byte>(pSrcData.ToPointer(), (int)size);
            var xmlString = Encoding.UTF8.GetString(data);
            var doc = new XmlDocument();
            doc.LoadXml(xmlString);
            // Any parse failure falls through to the catch below and returns the empty file list
            // buffer.
            fileDropList.AddRange(doc.SelectNodes("//array/string")!.Cast<XmlNode>().Select(node => node.InnerText));
        }
        catch (Exception e)
        {
            NativeRdp.WLog_DBG(Tag, $"failed to parse file list {e}");
            return result;
        }

        // Directories are expanded here, so the count can exceed the number of XML entries.
        var fileDescriptors = ProcessFileDropList(fileDropList);

        result = ClipboardBufferFileList.WithLength((uint)(Marshal.SizeOf<uint>() + Marshal.SizeOf<CLIPRDR_FILEDESCRIPTOR>() * fileDescriptors.Count));
        Marshal.WriteInt32(result.Handle, fileDescriptors.Count);
        foreach (var fileDescriptor in fileDescriptors)
        {
            result.Add(fileDescriptor.Path);
            // Descriptor i is written at 4 + i × sizeof(CLIPRDR_FILEDESCRIPTOR), directly after
            // the count.
            var offset = Marshal.SizeOf<uint>() + fileDescriptors.IndexOf(fileDescriptor) * Marshal.SizeOf<CLIPRDR_FILEDESCRIPTOR>();
            Marshal.StructureToPtr(fileDescriptor.Item, IntPtr.Add(result.Handle, offset), false);
        }
        return result;
    }

    /// <summary>
    /// The descriptor list is parsed by ClipboardBufferFileRequest, which receives this instance,
    /// and the resulting request buffer is returned. The file list path in OnServerFormatList puts
    /// that buffer's bytes on the pasteboard and keeps its FileRequestContainer.
    /// </summary>
    private ClipboardBuffer? ToFilenames(uint from, nint pSrcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        if (!SupportFileTransfer)
        {
            NativeRdp.WLog_DBG(Tag, "file transfer is not enabled by either client or server");
            return result;
        }
        if (from != Clipboard.GetFormatId(FileGroupDescriptorW))
        {
            return result;
        }
        if (!ClipboardBufferFileRequest.TryFromFileGroupDescriptor(pSrcData, size, this, out var fileRequest))
        {
            NativeRdp.WLog_DBG(Tag, "failed to create clipboard buffer from FileGroupDescriptorW");
            return result;
        }
        return fileRequest;
    }

    /// <summary>
    /// Decodes the TIFF and re-encodes it as BMP on the main thread. result is read after
    /// InvokeOnMainThread returns, so that call has to run the closure before it returns.
    /// </summary>
    private ClipboardBuffer? ToDib(uint from, nint pSrcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        if (from == Clipboard.GetFormatId(public_tiff))
        {
            // The NSData wraps the caller's memory without taking ownership, so pSrcData must
            // outlive tiffData.
            using var tiffData = NSData.FromBytesNoCopy(
                pSrcData,
                size,
                false
            );
            MainThread.InvokeOnMainThread(() =>
            {
                using var bitmap = new NSBitmapImageRep(tiffData);
                using var bmpData = bitmap.RepresentationUsingTypeProperties(NSBitmapImageFileType.Bmp);
                // CF_DIB is a packed DIB; skip the 14-byte file header that the
                // BMP writer prepends.
                if ((int)bmpData.Length < Marshal.SizeOf<BITMAPFILEHEADER>())
                {
                    return;
                }
                result = ClipboardBuffer.CopyFrom(
                    bmpData.Bytes + Marshal.SizeOf<BITMAPFILEHEADER>(),
                    (uint)bmpData.Length - (uint)Marshal.SizeOf<BITMAPFILEHEADER>()
                );
            });
        }
        return result;
    }

    /// <summary>
    /// Turns a packed DIB into a BMP file by prepending a BITMAPFILEHEADER whose bfOffBits points
    /// past the header and color table, then lets NSBitmapImageRep decode it and produce TIFF.
    /// </summary>
    private ClipboardBuffer ToTiff(uint from, nint pSrcData, uint size)
    {
        var result = ClipboardBuffer.Empty();
        if (from == 8 || from == 17) // CF_DIB, CF_DIBV5
        {
            // A full basic info header is needed before any field can be read.
            if (size < Marshal.SizeOf(typeof(BITMAPINFOHEADER)))
            {
                // Corrupt data
                return ClipboardBuffer.Empty();
            }
            var header = Marshal.PtrToStructure<BITMAPINFOHEADER>(pSrcData);
            // Larger headers such as V4 and V5 pass this check, but biSize must not exceed the
            // data.
            if (header.biSize < Marshal.SizeOf(typeof(BITMAPINFOHEADER))
                || header.biSize > size)
            {
                // Unsupported or invalid BMP header
                NativeRdp.WLog_WARN(
                    Tag,
                    $"DIB->TIFF: unsupported/invalid header size {header.biSize} (data {size} bytes)"
                );
                return ClipboardBuffer.Empty();
            }
            var pixelsOffset = (int)header.biSize;
            // Pixel data mustn't start at the end of the header but after the
            // color table.
            pixelsOffset += GetPixelOffsetForPackedDib(header);
            // Example: a 40-byte header at 8 bpp with biClrUsed 0 has a 1024-byte palette, giving
            // bfOffBits = 40 + 1024 + 14 = 1078, while bfSize is the DIB size plus 14.
            var imageSize = size + (uint)Marshal.SizeOf<BITMAPFILEHEADER>();
            pixelsOffset += Marshal.SizeOf<BITMAPFILEHEADER>();
            var fileHeader = new BITMAPFILEHEADER
            {
                bfType = 0x4d42, // "BM"
                bfSize = imageSize,
                bfOffBits = (uint)pixelsOffset
            };
            NativeRdp.WLog_DBG(
                Tag,
                $"DIB({from})->TIFF: dataLen={size} biSize={header.biSize} " +
                $"dimensions={header.biWidth}x{header.biHeight} planes={header.biPlanes} " +
                $"bpp={header.biBitCount} compression={header.biCompression} " +
                $"sizeImage={header.biSizeImage} clrUsed={header.biClrUsed} " +
                $"bfOffBits={fileHeader.bfOffBits} bmpFileSize={imageSize}"
            );
            // An offset past the end would make the decoder read outside the buffer, so such input
            // is rejected.
            if (fileHeader.bfOffBits > imageSize)
            {
                NativeRdp.WLog_WARN(
                    Tag,
                    $"DIB->TIFF: computed pixel offset {fileHeader.bfOffBits} exceeds bitmap size {imageSize}"
                );
                return ClipboardBuffer.Empty();
            }
            // fileData and image only wrap this memory; their using declarations end with the try
            // block, before the finally frees it.
            var pBitmap = Marshal.AllocHGlobal((int)imageSize);
            try
            {
                Marshal.StructureToPtr(fileHeader, pBitmap, false);
                pSrcData.CopyTo(IntPtr.Add(
                        pBitmap, Marshal.SizeOf<BITMAPFILEHEADER>()),
                    (int)size,
                    (int)size
                );
                using var fileData = NSData.FromBytesNoCopy(
                    pBitmap,
                    imageSize,
                    false
                );
                using var image = new NSBitmapImageRep(fileData);
                using var tiffFileData = image.TiffRepresentation;
                if (tiffFileData == null || tiffFileData.Length == 0)
                {
                    NativeRdp.WLog_WARN(Tag, "CF_DIB->TIFF: NSBitmapImageRep produced no TIFF representation");
                    return ClipboardBuffer.Empty();
                }
                // The TIFF bytes are copied out because tiffFileData is disposed when the block
                // ends.
                result = ClipboardBuffer.CopyFrom(tiffFileData.Bytes, (uint)tiffFileData.Length);
            }
            catch (Exception ex)
            {
                NativeRdp.WLog_WARN(
                    Tag,
                    $"CF_DIB->TIFF: could not build a bitmap from the DIB " +
                    $"(biSize={header.biSize} {header.biWidth}x{header.biHeight} " +
                    $"bpp={header.biBitCount} compression={header.biCompression} " +
                    $"bfOffBits={fileHeader.bfOffBits}): {ex.Message}"
                );
                return ClipboardBuffer.Empty();
            }
            finally
            {
                Marshal.FreeHGlobal(pBitmap);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the bytes between the end of the info header and the start of the pixels. Bit masks
    /// are counted only after a 40-byte header, since larger headers hold them inside the header.
    /// Examples: 32 bpp BI_BITFIELDS with biClrUsed 0 gives 12; 4 bpp with biClrUsed 0 gives 4
    /// &lt;&lt; 4 = 64; 24 bpp with biClrUsed 0 gives 0.
    /// </summary>
    private int GetPixelOffsetForPackedDib(BITMAPINFOHEADER header)
    {
        var pixelOffset = 0;
        if (
            header.biSize == Marshal.SizeOf(header) &&
            header.biBitCount > 8)
        {
            if (header.biCompression == 3) // BI_BITFIELDS
            {
                pixelOffset += 3 * Marshal.SizeOf(typeof(RGBQUAD)); // 3 RGBQUAD only
            }
            else if (header.biCompression == 6) // BI_ALPHABITFIELDS
            {
                pixelOffset += 4 * Marshal.SizeOf(typeof(RGBQUAD));
            }
        }
        // Uses number of colors in the color table
        if (header.biClrUsed > 0)
        {
            pixelOffset += ((int)header.biClrUsed) * Marshal.SizeOf(typeof(RGBQUAD));
        }
        else if (header.biBitCount <= 8)
        {
            pixelOffset += Marshal.SizeOf(typeof(RGBQUAD)) << header.biBitCount;
        }
        return pixelOffset;
    }

    /// <summary>
    /// Fills a descriptor from the file system. filename is the name the server will see, such as a
    /// base name or a relative path, and path is used instead when filename is empty. Returns false
    /// for a missing path, an attribute error, an invalid last name component or any exception.
    /// </summary>
    private bool TryCreateDescriptor(string path, string filename, out CLIPRDR_FILEDESCRIPTOR fileDescriptor)
    {
        fileDescriptor = default;
        try
        {
            NSFileAttributes? attributes;
            var isDirectory = false;
            using (var manager = NSFileManager.DefaultManager)
            {
                if (!manager.FileExists(path, ref isDirectory))
                {
                    NativeRdp.WLog_DBG(Tag, "path " + path + " does not exist");
                    return false;
                }
                attributes = manager.GetAttributes(path, out var error);
                if (error is not null)
                {
                    NativeRdp.WLog_DBG(Tag, $"failed to get attributes for {path} ({error})");
                    return false;
                }
            }
            var size = attributes!.Size ?? 0;
            var time = Utilities.ToFILETIME(attributes.ModificationDate!);
            filename = string.IsNullOrEmpty(filename) ? path : filename;
            // Only the last component of the name is checked, so relative paths with separators
            // can pass.
            if (!Utilities.IsValidFileNameComponent(Path.GetFileName(filename)))
            {
                NativeRdp.WLog_DBG(Tag, filename + " contains an invalid filename component");
                return false;
            }
            if (!SupportLargeFiles)
            {
                if (Utilities.HighDWORD(size) > 0 ||
                    Utilities.LowDWORD(size) >= MAX_FILE_SIZE)
                {
                    NativeRdp.WLog_DBG(Tag, "cliprdr does not support files over 2GB");
                    return false;
                }
            }
            // FD_SHOWPROGRESSUI | FD_WRITESTIME | FD_FILESIZE | FD_ATTRIBUTES
            fileDescriptor.flags = 0x4064;
            fileDescriptor.reserved1 = new byte[32];
            // FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL
            fileDescriptor.fileAttributes = (uint)(isDirectory ? 0x10 : 0x80);
            fileDescriptor.reserved2 = new byte[16];
            fileDescriptor.lastWriteTime = Utilities.MakeULONG(time.dwLowDateTime, time.dwHighDateTime);
            fileDescriptor.fileSizeHigh = Utilities.HighDWORD(size);
            fileDescriptor.fileSizeLow = Utilities.LowDWORD(size);
            // 520 bytes hold 260 UTF-16 units; at most 518 bytes are copied so the last two stay
            // zero as the terminator. A 300-character name, which is 600 bytes, is cut to 259
            // characters.
            fileDescriptor.fileName = new byte[520];
            Buffer.BlockCopy(Encoding.Unicode.GetBytes(filename), 0, fileDescriptor.fileName, 0, Math.Min(Encoding.Unicode.GetByteCount(filename), fileDescriptor.fileName.Length - 2));
            return true;
        }
        catch (Exception e)
        {
            NativeRdp.WLog_ERR(Tag, $"couldn't create a file descriptor for {path} ({e})");
        }
        return false;
    }

    /// <summary>
    /// Turns each dropped path into (path, descriptor). A directory first gets its own descriptor
    /// and then one for every nested entry, named relative to the directory's parent, so dropping
    /// "/a/b" that holds c.txt yields "b" and "b/c.txt". Entries that fail TryCreateDescriptor are
    /// skipped. An exception, for example from File.GetAttributes on a missing path, stops the loop
    /// and returns what was collected so far.
    /// </summary>
    private List<(string Path, CLIPRDR_FILEDESCRIPTOR Item)> ProcessFileDropList(IEnumerable<string> fileDropList)
    {
        var fileDescriptors = new List<(string Path, CLIPRDR_FILEDESCRIPTOR Item)>();
        try
        {
            foreach (var fileDrop in fileDropList)
            {
                if (File.GetAttributes(fileDrop).HasFlag(FileAttributes.Directory))
                {
                    // clipboard needs directory descriptor + recursive directory contents since we don't enumerate directory structure
                    if (TryCreateDescriptor(fileDrop, Path.GetFileName(fileDrop), out var descriptor))
                    {
                        fileDescriptors.Add((fileDrop, descriptor));
                    }
                    fileDescriptors.AddRange(
                        Directory.EnumerateFileSystemEntries(
                            fileDrop,
                            "*.*",
                            SearchOption.AllDirectories
                        )
                        .Where(file => TryCreateDescriptor(
                            file,
                            Path.GetRelativePath(
                                Directory.GetParent(fileDrop)!.FullName,
                                file
                            ),
                            out descriptor
                        ))
                        .Select(file => (file, descriptor))
                    );
                }
                else if (TryCreateDescriptor(fileDrop, Path.GetFileName(fileDrop), out var descriptor))
                {
                    fileDescriptors.Add((fileDrop, descriptor));
                }
            }
        }
        catch (Exception e)
        {
            NativeRdp.WLog_DBG(Tag, $"failed to process file drop list: {e}");
        }
        return fileDescriptors;
    }

    /// <summary>
    /// The setter disposes the previous buffer and stores an empty one for null, so the getter
    /// never returns null.
    /// </summary>
    private ClipboardBuffer CurrentClientClipBuffer
    {
        get
        {
            return currentClientClipBuffer;
        }
        set
        {
            currentClientClipBuffer?.Dispose();
            currentClientClipBuffer = value ?? ClipboardBuffer.Empty();
        }
    }

    private uint CurrentClientClipFormat { get; set; }
    internal Clipboard Clipboard => clipboard;
    internal ManualResetEventSlim DataReadyEvent => dataReadyEvent;
    internal PasteboardMonitor Monitor => PasteboardMonitor.Instance;

    /// <summary>
    /// The starting change count is taken from the monitor so that the first change event is
    /// compared against it. clipboard must exist before RegisterFormatters, because registration
    /// goes through the Clipboard property.
    /// </summary>
    public PasteboardCliprdr(nint cliprdr, CliprdrSettings settings) : base(cliprdr, settings)
    {
        changeCount = Monitor.ChangeCount;
        clipboard = new Clipboard();

        RegisterFormatters(settings);
    }

    /// <summary>
    /// Drops the cached answer, since the list describes new content, then advertises the
    /// pasteboard's standard formats plus every remote format reachable by conversion. When the
    /// pasteboard has no items, a failure is raised and an empty list is still sent.
    /// </summary>
    private void SendFormatList()
    {
        CurrentClientClipFormat = 0;
        CurrentClientClipBuffer = null!;
        clientFormats.Clear();
        IEnumerable<uint> formats = [];
        // Types is read inside the closure, but the filtering and RegisterFormat calls are lazy
        // and run during AddRange on the calling thread.
        MainThread.InvokeOnMainThread(() =>
        {
            if (!Monitor.Pasteboard.PasteboardItems.Any())
            {
                RaiseOnClipboardOperationFailed(ClipboardOperation.ClientCopy, ClipboardFailureEventArgs.FailureReason.NoData);
                return;
            }
            // Empty types and dynamic UTIs starting with "dyn" are dropped, and custom UTIs are
            // turned back into their CF names.
            var types = Monitor.Pasteboard.Types.Where(uti => !string.IsNullOrEmpty(uti) && !uti.StartsWith("dyn"));
            types = types.Select(uti => !IsCustomUti(uti) ? uti : CfFormatStringForUti(uti));
            if (types.Contains(ServerFileListSentinel))
            {
                // We never set NSFilenamesPboardType, only the dynamic UTI, so
                // don't mistakenly advertise that format.
                types = types.Where(x => x != NSFilenamesPboardType);
            }
            formats = types.Select(type => Clipboard.RegisterFormat(type))
                .Where(id => id != 0);
        });
        clientFormats.AddRange(formats);

        // Example: a pasteboard holding only public.utf8 yields CF_TEXT and CF_UNICODETEXT through
        // the registered conversions, and CF_TEXT is then removed below.
        var clientStandardFormats = clientFormats.Where(id => IsCfStandardFormat(id));
        var convertedFormats = clientFormats.SelectMany(clientFormat => formatters.GetConversionsFrom(clientFormat));
        var filteredFormats = clientStandardFormats.Concat(convertedFormats)
            .Distinct().ToList();

        // CF_UNICODETEXT (13) supersedes CF_TEXT (1)
        if (filteredFormats.Contains(13) && filteredFormats.Contains(1))
        {
            filteredFormats.Remove(1);
        }

        // FileContents is advertised together with the descriptor list, because the server uses it
        // to stream the listed files.
        if (filteredFormats.Contains(Clipboard.RegisterFormat(FileGroupDescriptorW)))
        {
            filteredFormats.Add(Clipboard.RegisterFormat(FileContents));
        }
        try
        {
            SendFormatList(filteredFormats, Clipboard.GetFormatNamePtr);
        }
        catch (ChannelException)
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientCopy, ClipboardFailureEventArgs.FailureReason.ChannelError);
        }
        catch
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientCopy, ClipboardFailureEventArgs.FailureReason.Unknown);
        }
    }

    /// <summary>
    /// Order matters: the version bump makes queued callbacks bail out, the unsubscribe stops new
    /// local copies, and Set wakes a render blocked in Wait, which then fails its version check.
    /// Provider, buffers and clipboard are released on the main thread, where they are otherwise
    /// used. base.Dispose runs on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
        {
            // Invalidate every MainThread callback: any that runs from here on fails its
            // version check and touches no Native state.
            Interlocked.Increment(ref publicationVersion);

            Monitor.OnPasteboardChanged -= Monitor_OnPasteboardChanged;

            dataReadyEvent.Set();

            // Release the pending file requests on the calling thread right away.
            currentServerFiles?.Dispose();
            currentServerFiles = null;

            NSRunLoop.Main.BeginInvokeOnMainThread(() =>
            {
                ReleaseProvider();
                CurrentClientClipFormat = 0;
                CurrentClientClipBuffer = null!;
                clipboard.Dispose();
                renderData?.Dispose();
            });
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs on the main thread. ClearContents returns the new change count, which is stored in
    /// changeCount so that UpdateClipboard does not treat our own clear as a local copy.
    /// </summary>
    private void ReleaseProvider()
    {
        if (provider is null)
        {
            return;
        }
        // Only clear the pasteboard if the data we put on it there is still current,
        // a later copy must not be wiped out.
        if (Monitor.Pasteboard.ChangeCount == providerChangeCount)
        {
            changeCount = (uint)Monitor.Pasteboard.ClearContents();
        }
        provider.OnRenderClipboard -= Provider_OnRenderClipboard;
        provider.Dispose();
        provider = null;
        providerChangeCount = -1;
    }

    /// <summary>
    /// Deferred work uses this check to stop once the instance is disposed or its publication has
    /// been superseded.
    /// </summary>
    private bool IsCurrentPublication(int version)
    {
        // Bails out of deferred publication work once the instance is disposed or a
        // newer publication has started.
        return Volatile.Read(ref disposed) == 0 &&
            Volatile.Read(ref publicationVersion) == version;
    }

    /// <summary>
    /// The initial format list goes out once the channel reports it is ready.
    /// </summary>
    protected override ChannelError OnMonitorReady()
    {
        SendFormatList();
        return ChannelError.Ok;
    }

    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription when several successful
    /// responses arrive.
    /// </summary>
    protected override void OnServerFormatListResponse(MessageFlags flags)
    {
        if (flags == MessageFlags.ResponseFail)
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientCopy, ClipboardFailureEventArgs.FailureReason.ResponseFailed);
            return;
        }
        // Register to receive copies from applications once the client has acknowledged
        // our format list.
        Monitor.OnPasteboardChanged -= Monitor_OnPasteboardChanged;
        Monitor.OnPasteboardChanged += Monitor_OnPasteboardChanged;
    }

    /// <summary>
    /// A standard id that the pasteboard advertised is read directly under its custom UTI.
    /// Otherwise the first conversion whose target is the requested id and whose source is on the
    /// pasteboard is used. Example: the server asks for 13 while the pasteboard holds only
    /// public.utf8, so the source is public.utf8's id, the type is "public.utf8-plain-text", and
    /// ToCfUnicodeText runs.
    /// </summary>
    protected override ChannelError OnServerFormatDataRequest(CLIPRDR_FORMAT_DATA_REQUEST formatDataRequest)
    {
        string? type;
        var requestedFormatId = formatDataRequest.requestedFormatId;
        uint formatId;
        if (IsCfStandardFormat(requestedFormatId) && clientFormats.Contains(requestedFormatId))
        {
            formatId = requestedFormatId;
            type = UtiStringForCfFormat(Clipboard.GetFormatName(formatId));
        }
        else
        {
            // formatId stays 0 when no conversion matches.
            formatId = formatters.GetConversions()
                .Where(x => x.To == requestedFormatId)
                .Where(x => clientFormats.Contains(x.From))
                .Select(x => x.From)
                .FirstOrDefault();
            type = Clipboard.GetFormatName(formatId);
        }

        if (string.IsNullOrEmpty(type))
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ServerPaste, ClipboardFailureEventArgs.FailureReason.NoConversion);
            // Every failure path still sends an empty response, so the server is not left waiting
            // for data.
            return (ChannelError)SendFormatDataResponse(IntPtr.Zero, 0);
        }

        // The cache is keyed on the source format id alone and is refilled only when it differs or
        // holds no data.
        if (CurrentClientClipFormat != formatId || !CurrentClientClipBuffer.HasData)
        {
            NSData? data = null;
            MainThread.InvokeOnMainThread(() => data = Monitor.Pasteboard.GetDataForType(type));
            if (data is null || data.Length == 0)
            {
                RaiseOnClipboardOperationFailed(ClipboardOperation.ServerPaste, ClipboardFailureEventArgs.FailureReason.NoData);
                return (ChannelError)SendFormatDataResponse(IntPtr.Zero, 0);
            }
            CurrentClientClipFormat = formatId;
            if (formatId == requestedFormatId)
            {
                CurrentClientClipBuffer = ClipboardBuffer.From(data.Bytes, (uint)data.Length);
            }
            else
            {
                if (formatters.TryGetConversionFunction(formatId, requestedFormatId, out var function))
                {
                    CurrentClientClipBuffer = formatters.InvokeConversionFunction(formatId, data.Bytes, (uint)data.Length, function);
                }
                else
                {
                    RaiseOnClipboardOperationFailed(ClipboardOperation.ServerPaste, ClipboardFailureEventArgs.FailureReason.NoConversion);
                    return (ChannelError)SendFormatDataResponse(IntPtr.Zero, 0);
                }
            }
        }
        try
        {
            // The buffer stays owned by CurrentClientClipBuffer after sending, which is what lets
            // later file contents requests find the file list.
            return (ChannelError)SendFormatDataResponse(CurrentClientClipBuffer.Handle, CurrentClientClipBuffer.Length);
        }
        catch (ChannelException e)
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ServerPaste, ClipboardFailureEventArgs.FailureReason.ChannelError);
            return e.Error;
        }
    }

    protected override ChannelError OnServerFormatDataResponse(CLIPRDR_FORMAT_DATA_RESPONSE formatDataResponse)
    {
        if (formatDataResponse.common.msgFlags == (ushort)MessageFlags.ResponseOk)
        {
            // The response data is copied into a buffer owned here; the waiting render path reads
            // and then disposes it.
            renderData = ClipboardBuffer.CopyFrom(
                formatDataResponse.requestedFormatData,
                formatDataResponse.common.dataLen
            );
        }
        // Release the provider thread even when the response is malformed or the operation
        // failed, otherwise it blocks until the request times out.
        DataReadyEvent.Set();
        return ChannelError.Ok;
    }

    /// <summary>
    /// Bumps the version, maps the remote formats to local ids and works out the pasteboard types
    /// to promise. Ordinary data is published as a lazily rendered item on the main thread. A file
    /// list is fetched at once on a background task and written out as file names. When nothing can
    /// be promised, the previous publication is withdrawn and a failure is raised without accepting
    /// the list.
    /// </summary>
    protected override void OnServerFormatList(CLIPRDR_FORMAT_LIST formatList)
    {
        if (Volatile.Read(ref disposed) != 0)
        {
            return;
        }
        var version = Interlocked.Increment(ref publicationVersion);
        // Release the file requests of the previous publication right away: new
        // ones are created below once the new publication reaches the pasteboard.
        currentServerFiles?.Dispose();
        currentServerFiles = null;
        var formatMapping = new List<ClipboardFormatterKey>();
        // A named format is registered locally by name and paired with its remote id. An unnamed
        // format is kept only when it is standard, with the same id on both sides; any other is
        // dropped. Each entry is disposed after use.
        foreach (var format in formatList.ToArray())
        {
            using (format)
            {
                if (format.FormatName != IntPtr.Zero)
                {
                    var serverFormatId = Clipboard.RegisterFormat(format.FormatName);
                    formatMapping.Add(new ClipboardFormatterKey(format.FormatId, serverFormatId));
                    continue;
                }
                if (IsCfStandardFormat(format.FormatId))
                {
                    formatMapping.Add(new ClipboardFormatterKey(format.FormatId, format.FormatId));
                }
            }
        }
        // Snapshot the format table handed over with this format list: the
        // deferred publication below (and every later paste of it) only runs
        // on the main thread.
        var formatSnapshot = formatMapping.ToArray();
        var serverFormatIds = formatMapping.Select(x => x.To); // e.g. [ CF_TEXT, 0xc0c1, 0xc0c2 ]
        var convertibleFormats = formatSnapshot.SelectMany(serverFormat => formatters.GetConversionsFrom(serverFormat.To)); // e.g. [ public_utf8, public_rtf ]
        // Standard ids are published under their custom UTI, for example CF_UNICODETEXT as
        // "com.daldevel.rdp.cf-unicodetext", and other ids under their registered name.
        IEnumerable<string> pasteboardFormatNames = serverFormatIds.Concat(convertibleFormats)
            .Distinct().Select(clientFormat => { return !IsCfStandardFormat(clientFormat) ? Clipboard.GetFormatName(clientFormat) : UtiStringForCfFormat(Clipboard.GetFormatName(clientFormat)); })
            .Where(x => !string.IsNullOrEmpty(x));
        // The sentinel UTI travels with the file-list types so that SendFormatList can recognise
        // this content later.
        if (pasteboardFormatNames.Any(x => x == NSFilenamesPboardType || x == dynamicFileList))
        {
            pasteboardFormatNames = pasteboardFormatNames.Append(UtiStringForCfFormat(ServerFileListSentinel));
        }
        var promisedTypes = pasteboardFormatNames.ToArray();
        // When nothing can be promised, SendFormatListResponse is never called.
        if (promisedTypes.Length == 0)
        {
            // Nothing for `version`'s publication to advertise: clear any copy
            // the previous publication still owns, so pastes of the remote copy
            // do not keep returning its stale data.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!IsCurrentPublication(version))
                {
                    return;
                }
                ReleaseProvider();
                serverFormats = formatSnapshot;
            });
            RaiseOnClipboardOperationFailed(ClipboardOperation.ServerCopy, ClipboardFailureEventArgs.FailureReason.NoConversion);
            return;
        }
        // Accept the remote format list.
        SendFormatListResponse(true);

        if (!promisedTypes.Contains(NSFilenamesPboardType) && !promisedTypes.Contains(dynamicFileList))
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!IsCurrentPublication(version))
                {
                    return;
                }
                // Clearing first moves the change count, so the check in ReleaseProvider no longer
                // matches and it only detaches the old provider.
                Monitor.Pasteboard.ClearContents();
                // Only one provider services the promised formats at a time, the
                // previous publication is superseded by this copy.
                ReleaseProvider();
                serverFormats = formatSnapshot;
                // The count after the clear is recorded, and ignoreNextUpdate then covers the
                // change caused by WriteObjects.
                changeCount = (uint)Monitor.Pasteboard.ChangeCount;
                // The next change is our own write, do not echo it back to the client.
                ignoreNextUpdate = true;
                provider = new PasteboardItemProvider();
                // The provider survives this closure: its version keeps deferred
                // render requests from serving a later publication.
                providerPublicationVersion = version;
                provider.OnRenderClipboard += Provider_OnRenderClipboard;
                // We advertise the remote formats as lazily rendered data, the item
                // hands out the data when an application pastes it.
                var pasteboardItem = new NSPasteboardItem();
                pasteboardItem.SetDataProviderForTypes(provider, promisedTypes);
                if (Settings.UseTransientPasteboardMarker)
                {
                    // org.nspasteboard.TransientType marks the copy as temporary so
                    // clipboard managers can skip it.
                    pasteboardItem.SetDataForType(new NSData(), "org.nspasteboard.TransientType");
                }
                // This timestamp starts the automated render window checked in
                // Provider_OnRenderClipboard.
                pasteboardWrittenAt = Environment.TickCount64;

                if (Monitor.Pasteboard.WriteObjects([pasteboardItem]))
                {
                    // Recording the count after our write lets ReleaseProvider later tell whether
                    // the pasteboard still holds this item.
                    providerChangeCount = Monitor.Pasteboard.ChangeCount;
                }
                else
                {
                    NativeRdp.WLog_WARN(Tag, "Failed to write remote clipboard formats to the pasteboard");
                    ReleaseProvider();
                    RaiseOnClipboardOperationFailed(ClipboardOperation.ServerCopy, ClipboardFailureEventArgs.FailureReason.Unknown);
                }
            });
        }
        else
        {
            // For a file list, the publication and the fetch run separately: the main-thread
            // closure swaps serverFormats, while the task below requests the descriptors.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!IsCurrentPublication(version))
                {
                    return;
                }
                ReleaseProvider();
                serverFormats = formatSnapshot;
            });
            // A remote file copy is not promised: pull the file descriptors now
            // and create the file requests from them.
            renderData?.Dispose();
            renderData = ClipboardBuffer.Empty();
            // Reset happens before the task sends its request, so a response that arrives quickly
            // is not lost.
            DataReadyEvent.Reset();
            // First throws when no mapping has FileGroupDescriptorW as its local id.
            var fileListFormat = formatSnapshot.First(serverFormat => serverFormat.To == clipboard.RegisterFormat(FileGroupDescriptorW));
            // The request and the wait for its response run on a background task, so this handler
            // returns without blocking.
            Task.Run(() =>
            {
                if (!IsCurrentPublication(version))
                {
                    return;
                }
                var stopWatch = Stopwatch.StartNew();
                // fileListFormat.From is the remote id, since the server is asked by its own id.
                SendFormatDataRequest(fileListFormat.From);
                if (!DataReadyEvent.Wait(Settings.RenderTimeout))
                {
                    RaiseOnClipboardOperationFailed(ClipboardOperation.ServerCopy, ClipboardFailureEventArgs.FailureReason.Timeout);
                    return;
                }
                if (!IsCurrentPublication(version))
                {
                    return;
                }
                if (!renderData.HasData)
                {
                    RaiseOnClipboardOperationFailed(ClipboardOperation.ServerCopy, ClipboardFailureEventArgs.FailureReason.NoData);
                    return;
                }
                NativeRdp.WLog_DBG(Tag, $"Got {renderData.Length} bytes in {stopWatch.ElapsedMilliseconds}ms");
                stopWatch.Restart();
                ClipboardBuffer? buffer = null;
                try
                {
                    // The descriptors become a ClipboardBufferFileRequest; only that type
                    // continues to the pasteboard.
                    buffer = ToFilenames(Clipboard.RegisterFormat(FileGroupDescriptorW), renderData.Handle, renderData.Length);
                    if (buffer is not null && buffer.HasData)
                    {
                        if (buffer is ClipboardBufferFileRequest fileRequest)
                        {
                            // The container is stored before the pasteboard is written, so file
                            // contents responses can find their requests as soon as a paste
                            // starts.
                            var previous = Interlocked.Exchange(ref currentServerFiles, fileRequest.FileRequestContainer);
                            if (!IsCurrentPublication(version))
                            {
                                // A newer publication started meanwhile: its value is put back and
                                // this container is released.
                                Interlocked.CompareExchange(ref currentServerFiles, previous, fileRequest.FileRequestContainer);
                                fileRequest.FileRequestContainer.Dispose();
                                return;
                            }
                            fileRequest.FileRequestContainer.Init();
                            MainThread.InvokeOnMainThread(() =>
                            {
                                if (!IsCurrentPublication(version))
                                {
                                    return;
                                }
                                // NSData.FromBytes copies the bytes, which matters because buffer
                                // is disposed in the finally once InvokeOnMainThread returns.
                                using var fileData = NSData.FromBytes(buffer.Handle, buffer.Length);
                                // DeclareTypes returns the new change count, which is handed to
                                // the monitor for this write.
                                Monitor.ChangeCount = (uint)Monitor.Pasteboard.DeclareTypes([dynamicFileList], null);
                                Monitor.Pasteboard.SetDataForType(fileData, dynamicFileList);
                            });
                            return;
                        }
                    }
                    // Reached when the conversion produced no data or a buffer that is not a file
                    // request.
                    RaiseOnClipboardOperationFailed(ClipboardOperation.ClientPaste, ClipboardFailureEventArgs.FailureReason.ConversionFailed);
                }
                finally
                {
                    buffer?.Dispose();
                    renderData?.Dispose();
                    stopWatch.Stop();
                    NativeRdp.WLog_DBG(Tag, $"Rendered in {stopWatch.ElapsedMilliseconds}ms");
                }
            });
        }
    }

    /// <summary>
    /// Serves a remote paste from the file list cached in CurrentClientClipBuffer, where listIndex
    /// selects the path stored at that descriptor position. A size request returns the file size as
    /// 8 bytes; a range request returns up to cbRequested bytes read from the given position.
    /// </summary>
    protected override ChannelError OnServerFileContentsRequest(CLIPRDR_FILE_CONTENTS_REQUEST fileContentsRequest)
    {
        if (CurrentClientClipBuffer is not ClipboardBufferFileList fileBuffer)
        {
            return (ChannelError)SendFileContentsResponseError(fileContentsRequest.streamId);
        }
        if (fileContentsRequest.listIndex >= fileBuffer.Count())
        {
            NativeRdp.WLog_DBG(Tag, $"Server requested file at index {fileContentsRequest.listIndex} is out-of-bounds");
            return (ChannelError)SendFileContentsResponseError(fileContentsRequest.streamId);
        }
        var fileName = fileBuffer[(int)fileContentsRequest.listIndex];
        var response = new CLIPRDR_FILE_CONTENTS_RESPONSE
        {
            common =
            {
                msgType = 9, // CB_FILECONTENTS_RESPONSE
                msgFlags = (ushort)MessageFlags.ResponseOk
            },
            streamId = fileContentsRequest.streamId
        };
        using (var manager = NSFileManager.DefaultManager)
        {
            // The FILECONTENTS_SIZE flag is defined in freerdp to be 0x00000001
            // and the FILECONTENTS_RANGE flag is defined in freerdp to be 0x00000002
            if ((fileContentsRequest.dwFlags & 1) == 1)
            {
                var attributes = manager.GetAttributes(fileName, out var error);
                if (error is not null)
                {
                    NativeRdp.WLog_DBG(Tag, $"Failed to get attributes for {fileName} ({error})");
                    return (ChannelError)SendFileContentsResponseError(fileContentsRequest.streamId);
                }
                // The 8-byte size lives in unmanaged memory that is freed once the send returns.
                var pSize = Marshal.AllocHGlobal(Marshal.SizeOf<ulong>());
                Marshal.WriteInt64(pSize, (long)(attributes.Size ?? 0));
                response.cbRequested = (uint)Marshal.SizeOf<ulong>();
                response.requestedData = pSize;
                try
                {
                    return (ChannelError)SendFileContentsResponse(response);
                }
                finally
                {
                    Marshal.FreeHGlobal(pSize);
                }
            }
            else if ((fileContentsRequest.dwFlags & 2) == 2)
            {
                using (var handle = NSFileHandle.OpenRead(fileName))
                {
                    if (handle is null)
                    {
                        NativeRdp.WLog_DBG(Tag, $"Failed to get handle for {fileName}");
                        return (ChannelError)SendFileContentsResponseError(fileContentsRequest.streamId);
                    }
                    // The request carries the position as two 32-bit halves, which are combined
                    // here.
                    var position = Utilities.MakeULONG(fileContentsRequest.nPositionLow, fileContentsRequest.nPositionHigh);
                    handle.Seek(position, out var error);
                    if (error is not null)
                    {
                        NativeRdp.WLog_WARN(Tag, $"Failed to seek handle ({error})");
                        return (ChannelError)SendFileContentsResponseError(fileContentsRequest.streamId);
                    }
                    using var data = handle.Read(fileContentsRequest.cbRequested, ref error);
                    if (error is not null)
                    {
                        NativeRdp.WLog_WARN(Tag, $"Failed to read from handle ({error})");
                        return (ChannelError)SendFileContentsResponseError(fileContentsRequest.streamId);
                    }
                    // Near the end of the file the read can return fewer bytes than requested, and
                    // cbRequested is set to the actual count; data.Bytes remains valid until data
                    // is disposed after the send.
                    response.cbRequested = (uint)data.Length;
                    response.requestedData = data.Bytes;
                    return (ChannelError)SendFileContentsResponse(response);
                }
            }
            else
            {
                return ChannelError.NoMemory;
            }
        }
    }

    /// <summary>
    /// Routes the response to the pending request with the same stream id in the current container;
    /// an unknown stream, or no container, returns NoMemory.
    /// </summary>
    protected override ChannelError OnServerFileContentsResponse(CLIPRDR_FILE_CONTENTS_RESPONSE fileContentsResponse)
    {
        var fileContentsRequest = currentServerFiles?.Requests.FirstOrDefault(x => x.StreamId == fileContentsResponse.streamId);
        if (fileContentsRequest is null)
        {
            return ChannelError.NoMemory;
        }
        return fileContentsRequest.OnFileContentsResponse(fileContentsResponse);
    }

    /// <summary>
    /// Runs when a local application pastes a promised type. It picks a remote source format,
    /// requests it, waits for OnServerFormatDataResponse, converts the data if needed and writes
    /// the result to the pasteboard under the requested type. Any file fetch still running from an
    /// earlier publication is cancelled first.
    /// </summary>
    private void Provider_OnRenderClipboard(string type)
    {
        if (!IsCurrentPublication(providerPublicationVersion))
        {
            return;
        }
        // Release the file requests of the previous publication: they may still
        // be fetching files, but the result is no longer wanted.
        currentServerFiles?.Dispose();
        currentServerFiles = null;
        renderData?.Dispose();
        renderData = ClipboardBuffer.Empty();
        // Custom UTIs are turned back into their standard names so they match the registered ids.
        if (IsCustomUti(type))
        {
            type = CfFormatStringForUti(type);
        }
        var formatId = Clipboard.GetFormatId(type);
        ClipboardFormatterKey serverFormat;
        // A direct match is preferred. Otherwise the first remote format, in server list order,
        // that converts to the requested type is used; for example public.utf8 can be served from
        // either CF_TEXT or CF_UNICODETEXT, whichever the server listed first.
        if (serverFormats.Any(serverFormat => serverFormat.To == formatId))
        {
            serverFormat = serverFormats.First(serverFormat => serverFormat.To == formatId);
        }
        else
        {
            var conversions = formatters.GetConversionsTo(formatId);
            serverFormat = serverFormats.Where(serverFormat => conversions.Contains(serverFormat.To)).FirstOrDefault();
        }
        // The default key has From 0, which means no usable source was found.
        if (serverFormat.From == 0)
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientPaste, ClipboardFailureEventArgs.FailureReason.NoConversion);
            return;
        }

        // Prepare the render wait *before* issuing the request: `SendFormatDataRequest`
        // can fire the response callback (`OnServerFormatDataResponse`, which sets
        // this event) re-entrantly and synchronously from the channel. If the
        // `Reset()` below ran later, it would then undo a `Set()` that already
        // happened, and the wait would spuriously time out.
        DataReadyEvent.Reset();

        // Don't request the data if the publication is no longer current.
        if (!IsCurrentPublication(providerPublicationVersion))
        {
            return;
        }

        var stopWatch = Stopwatch.StartNew();
        try
        {
            SendFormatDataRequest(serverFormat.From);
        }
        catch
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientPaste, ClipboardFailureEventArgs.FailureReason.NoConversion);
            return;
        }
        finally
        {
            stopWatch.Stop();
        }

        // Example with a 500 ms threshold: the pasteboard written at 10,000 and a render at 10,200
        // gives 200 < 500, so the render counts as automated and gets AutomatedRenderTimeout.
        // Neither window applies when detection is off.
        var nowMs = Environment.TickCount64;
        var renderThresholdMs = (long)Settings.AutomatedRenderThreshold.TotalMilliseconds;
        var withinPasteboardWriteWindow = Settings.AutomatedRenderDetection &&
            nowMs - pasteboardWrittenAt < renderThresholdMs;
        var withinTimeoutWindow = Settings.AutomatedRenderDetection &&
            nowMs - lastAutomatedTimeoutAt < renderThresholdMs;
        var isAutomatedRender = withinPasteboardWriteWindow || withinTimeoutWindow;
        var renderTimeout = isAutomatedRender
            ? Settings.AutomatedRenderTimeout
            : Settings.RenderTimeout;
        if (!DataReadyEvent.Wait(renderTimeout))
        {
            // An automated render that times out raises no failure; it only extends the
            // short-timeout window.
            if (isAutomatedRender)
            {
                // Remember the automated timeout so that following renders also
                // use the short timeout.
                lastAutomatedTimeoutAt = Environment.TickCount64;
                return;
            }
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientPaste, ClipboardFailureEventArgs.FailureReason.Timeout);
            return;
        }
        if (!IsCurrentPublication(providerPublicationVersion))
        {
            return;
        }

        if (!renderData.HasData)
        {
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientPaste, ClipboardFailureEventArgs.FailureReason.NoData);
            return;
        }

        NativeRdp.WLog_DBG(Tag, $"Got {renderData.Length} bytes in {stopWatch.ElapsedMilliseconds}ms");
        ClipboardBuffer? buffer = null;
        stopWatch.Restart();
        try
        {
            // When the requested id equals the local id of the source, the bytes pass through
            // unchanged; otherwise the registered conversion runs, and a missing one leaves buffer
            // null, which is reported below.
            if (formatId == serverFormat.To)
            {
                buffer = ClipboardBuffer.From(renderData.Handle, renderData.Length);
            }
            else
            {
                if (formatters.TryGetConversionFunction(serverFormat.To, formatId, out var function))
                {
                    buffer = formatters.InvokeConversionFunction(serverFormat.To, renderData.Handle, renderData.Length, function);
                }
            }
            // Standard formats are written under their custom UTI, since that is the name they
            // were promised under.
            if (IsCfStandardFormat(formatId))
            {
                type = UtiStringForCfFormat(type);
            }
            if (buffer?.HasData == true)
            {
                using var data = NSData.FromBytes(
                    buffer.Handle,
                    buffer.Length
                );
                Monitor.Pasteboard.SetDataForType(data, type);
            }
            else
            {
                RaiseOnClipboardOperationFailed(ClipboardOperation.ClientPaste, ClipboardFailureEventArgs.FailureReason.ConversionFailed);
            }
        }
        catch (Exception ex)
        {
            NativeRdp.WLog_ERR(Tag, $"Failed to render clipboard format {type}: {ex}");
            RaiseOnClipboardOperationFailed(ClipboardOperation.ClientPaste, ClipboardFailureEventArgs.FailureReason.ConversionFailed);
        }
        finally
        {
            // Both the converted buffer and the raw response are released here, so renderData
            // holds no data after every render.
            buffer?.Dispose();
            renderData?.Dispose();
            stopWatch.Stop();
            NativeRdp.WLog_DBG(Tag, $"Rendered in {stopWatch.ElapsedMilliseconds}ms");
        }
    }

    /// <summary>
    /// Sends a format list only for a change count that differs from the last one seen and is not
    /// our own write. The flag is cleared and the count stored every time, so at most one change is
    /// ever suppressed.
    /// </summary>
    private void UpdateClipboard(uint currentChangeCount)
    {
        if (currentChangeCount != changeCount && !ignoreNextUpdate)
        {
            SendFormatList();
        }
        ignoreNextUpdate = false;
        changeCount = currentChangeCount;
    }

    /// <summary>
    /// Monitor events that arrive after disposal are ignored, because the handler can still fire
    /// before the unsubscribe in Dispose takes effect.
    /// </summary>
    private void Monitor_OnPasteboardChanged(uint changeCount)
    {
        if (Volatile.Read(ref disposed) != 0)
        {
            return;
        }
        UpdateClipboard(changeCount);
    }
}
