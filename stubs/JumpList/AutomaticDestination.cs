// Stand-in for the JumpList library (not served by NuGet), with only the members the custom title plug-in calls:
// reads the DestList stream of a Windows *.automaticDestinations-ms jump list, a compound file.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic;

/// <summary>A used file of a jump list, with the time it was last used (UTC).</summary>
public record DestListEntry(string Path, DateTime LastModified);

public class AutomaticDestination
{
    // The DestList stream is a 32-byte header (format version, entry count, ...) followed by the entries.
    // An entry holds the last-use FILETIME at offset 100 and, before the UTF-16 path, the path's length in characters:
    // at offset 112 in format version 1, at offset 128 (with 4 bytes after the path) in the later versions.
    private const int HeaderSize = 32;
    private const int LastModifiedOffset = 100;

    public AutomaticDestination(string sourceFile)
    {
        using var root = RootStorage.OpenRead(sourceFile);
        using var stream = root.OpenStream("DestList");
        var data = new byte[stream.Length];
        stream.ReadExactly(data);

        var version = BitConverter.ToInt32(data, 0);
        var entryCount = BitConverter.ToInt32(data, 4);
        var pathOffset = version == 1 ? 114 : 130;
        var trailerSize = version == 1 ? 0 : 4;

        var entries = new List<DestListEntry>();
        for (int i = 0, offset = HeaderSize; i < entryCount; i++)
        {
            var lastModified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, offset + LastModifiedOffset));
            var pathLength = BitConverter.ToUInt16(data, offset + pathOffset - 2) * 2;
            entries.Add(new DestListEntry(Encoding.Unicode.GetString(data, offset + pathOffset, pathLength), lastModified));
            offset += pathOffset + pathLength + trailerSize;
        }

        DestListEntries = entries;
    }

    public IReadOnlyList<DestListEntry> DestListEntries { get; }
}
