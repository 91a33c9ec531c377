/*
 * Lays out a DestList stream byte for byte and stores it in a compound file through OpenMcdf, so
 * AutomaticDestination can read it back.
 */
using System.Text;
using OpenMcdf;

namespace Tests;

/// <summary>Writes an automatic-destinations jump list (format version 4) whose DestList holds the given files.</summary>
public static class JumpListFile
{
    public static void Write(string path, params (string Path, DateTime LastUsedUtc)[] entries)
    {
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        // The version, the count and 24 zero bytes fill the 32-byte header.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (file, lastUsed) in entries)
        {
            // Padding puts the FILETIME at offset 100. The -1 and 16 bytes put the character count
            // at 128 and the path at 130, followed by a 4-byte trailer, as the reader expects for
            // versions after 1.
            writer.Write(new byte[100]);
            writer.Write(lastUsed.ToFileTimeUtc());
            writer.Write(-1);
            writer.Write(new byte[16]);
            writer.Write((ushort)file.Length);
            writer.Write(Encoding.Unicode.GetBytes(file));
            writer.Write(0);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }
}
