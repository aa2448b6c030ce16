#nullable enable

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Daldevel.NativeSessions;

namespace Daldevel.Rdp.Native;

/// <summary>
/// The local side of a remote file list: a new folder that receives the remote files, and as
/// bytes an XML property list of the local paths of its top-level entries.
/// </summary>
internal class ClipboardBufferFileRequest : ClipboardBuffer
{
    /// <summary>
    /// The requests that fetch the remote files into the folder.
    /// </summary>
    public PasteboardFileRequestContainer FileRequestContainer { get; }

    private ClipboardBufferFileRequest(byte[] bytes, PasteboardFileRequestContainer container) : base((uint)bytes.Length)
    {
        Marshal.Copy(bytes, 0, Handle, bytes.Length);
        FileRequestContainer = container;
    }

    /// <summary>
    /// Parses size bytes of FileGroupDescriptorW at data, makes a new folder under the temp path
    /// with the folders it names and one request per file. False when the data is short or a name
    /// component is not a valid file name; '\' and '/' separate folders.
    /// </summary>
    public static bool TryFromFileGroupDescriptor(nint data, uint size, Cliprdr owner, [NotNullWhen(true)] out ClipboardBufferFileRequest? fileRequest)
    {
        fileRequest = null;
        var descriptorSize = Marshal.SizeOf<CLIPRDR_FILEDESCRIPTOR>();
        if (size < sizeof(uint) || size < sizeof(uint) + (ulong)(uint)Marshal.ReadInt32(data) * (ulong)descriptorSize)
        {
            return false;
        }
        var descriptors = Enumerable.Range(0, Marshal.ReadInt32(data))
            .Select(i => Marshal.PtrToStructure<CLIPRDR_FILEDESCRIPTOR>(data + sizeof(uint) + i * descriptorSize))
            .Select(descriptor => (descriptor, Names: Encoding.Unicode.GetString(descriptor.fileName).TrimFromZero().Split('\\', '/')))
            .ToList();
        if (!descriptors.All(x => x.Names.All(Utilities.IsValidFileNameComponent)))
        {
            return false;
        }
        var folder = Directory.CreateTempSubdirectory().FullName;
        var container = new PasteboardFileRequestContainer(owner);
        var topLevel = new List<string>();
        for (var i = 0; i < descriptors.Count; i++)
        {
            var (descriptor, names) = descriptors[i];
            var path = Path.Combine([folder, .. names]);
            if ((descriptor.fileAttributes & 0x10) != 0) // FILE_ATTRIBUTE_DIRECTORY
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                container.Add((uint)i, path, Utilities.MakeULONG(descriptor.fileSizeLow, descriptor.fileSizeHigh));
            }
            if (names.Length == 1)
            {
                topLevel.Add(path);
            }
        }
        var plist = new XElement("plist", new XAttribute("version", "1.0"), new XElement("array", topLevel.Select(path => new XElement("string", path))));
        fileRequest = new ClipboardBufferFileRequest(Encoding.UTF8.GetBytes(plist.ToString(SaveOptions.DisableFormatting)), container);
        return true;
    }
}
