using System.Buffers.Binary;
using System.Text;

namespace p5r.accessibility.Tests.Support;

/// <summary>
/// Writes a small CRI CPK archive: a "CPK " chunk whose @UTF table gives TocOffset, then a "TOC " chunk whose
/// @UTF table has a row per file (DirName, FileName, FileSize, ExtractSize, FileOffset from the TOC chunk),
/// then the files, stored plain.
/// </summary>
internal static class CpkWriter
{
    internal static void Write(string path, params (string Dir, string Name, byte[] Data)[] files)
    {
        byte[] Toc(long start) => Chunk("TOC ", Utf("CpkTocInfo", [("DirName", 0xA), ("FileName", 0xA), ("FileSize", 4), ("ExtractSize", 4), ("FileOffset", 6)],
            files.Select((f, i) => new object[] { f.Dir, f.Name, f.Data.Length, f.Data.Length, start + files.Take(i).Sum(g => (long)g.Data.Length) }).ToArray()));
        var header = Chunk("CPK ", Utf("CpkHeader", [("TocOffset", 6)], [[0L]]));
        header = Chunk("CPK ", Utf("CpkHeader", [("TocOffset", 6)], [[(long)header.Length]]));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [.. header, .. Toc(Toc(0).Length), .. files.SelectMany(f => f.Data)]);
    }

    private static byte[] Chunk(string tag, byte[] utf)
    {
        var c = new byte[16 + utf.Length];
        Encoding.ASCII.GetBytes(tag, c);
        c[4] = 0xFF;
        BinaryPrimitives.WriteInt64LittleEndian(c.AsSpan(8), utf.Length);
        utf.CopyTo(c, 16);
        return c;
    }

    // Every column's value is in the rows; type 0xA is a string, 4 a u32, 6 a u64.
    private static byte[] Utf(string table, (string Name, int Type)[] cols, object[][] rows)
    {
        var pool = new List<byte>();
        int Str(string s) { var o = pool.Count; pool.AddRange(Encoding.UTF8.GetBytes(s + "\0")); return o; }
        Str(table);
        int width = cols.Sum(c => c.Type == 6 ? 8 : 4), rowsAt = 32 + 5 * cols.Length, stringsAt = rowsAt + width * rows.Length;
        var t = new byte[stringsAt];
        var o = 32;
        foreach (var (name, type) in cols) { t[o] = (byte)(0x50 | type); BinaryPrimitives.WriteInt32BigEndian(t.AsSpan(o + 1), Str(name)); o += 5; }
        foreach (var row in rows)
            for (var c = 0; c < cols.Length; c++)
                if (cols[c].Type == 6) { BinaryPrimitives.WriteInt64BigEndian(t.AsSpan(o), Convert.ToInt64(row[c])); o += 8; }
                else { BinaryPrimitives.WriteInt32BigEndian(t.AsSpan(o), row[c] is string s ? Str(s) : Convert.ToInt32(row[c])); o += 4; }
        t = [.. t, .. pool];
        Encoding.ASCII.GetBytes("@UTF", t);
        BinaryPrimitives.WriteInt32BigEndian(t.AsSpan(4), t.Length - 8);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(10), (ushort)(rowsAt - 8));
        BinaryPrimitives.WriteInt32BigEndian(t.AsSpan(12), stringsAt - 8);
        BinaryPrimitives.WriteInt32BigEndian(t.AsSpan(16), t.Length - 8);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(24), (ushort)cols.Length);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(26), (ushort)width);
        BinaryPrimitives.WriteInt32BigEndian(t.AsSpan(28), rows.Length);
        return t;
    }
}
