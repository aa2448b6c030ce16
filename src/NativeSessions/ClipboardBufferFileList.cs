#nullable enable

using System.Collections;
using System.Collections.Generic;

namespace Daldevel.NativeSessions;

/// <summary>
/// A FileGroupDescriptorW buffer that also holds the local path of each descriptor, in descriptor
/// order, so that file contents requests can find their file by list index.
/// </summary>
public class ClipboardBufferFileList : ClipboardBuffer, IEnumerable<string>
{
    private readonly List<string> paths = [];

    protected ClipboardBufferFileList(uint length) : base(length)
    {
    }

    public string this[int index] => paths[index];

    public new static ClipboardBufferFileList Empty() => new(0);

    public new static ClipboardBufferFileList WithLength(uint length) => Zeroed(new ClipboardBufferFileList(length));

    public void Add(string path) => paths.Add(path);

    public IEnumerator<string> GetEnumerator() => paths.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
