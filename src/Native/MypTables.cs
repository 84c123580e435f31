using System.Buffers.Binary;
using System.Text;

namespace p5r.accessibility.Native;

/// <summary>
/// The game's own data for its master tables, read out of MYPTABLE.BIN: a table's name, its packed
/// records, and its sort order. Every packed table is the same shape: ASCII name, NUL, then a wTD0
/// header whose record data size and count are u32 big-endian at +32/+36, with the packed records
/// from +44.
/// </summary>
internal static class MypTables
{
    /// <summary>Each record (records packed at <c>size / count</c> bytes) decoded as game text,
    /// trimmed.</summary>
    internal static string[] Names(string table)
    {
        lock (_names)
        {
            // A table that is missing or malformed is cached as an empty array, so it is not
            // searched for again.
            if (_names.TryGetValue(table, out string[]? hit)) return hit;
            string[] names = [];
            // The stride is size / count, and any remainder bytes past the last record are never
            // read. For example, size 100 and count 3 give a stride of 33, leaving the last byte
            // unused.
            if (Data(table, out int at, out int size, out int count) && count > 0 && size / count >= 1)
            {
                int stride = size / count;
                names = new string[count];
                for (int i = 0; i < count; i++)
                    names[i] = GameText.Decode(Pack().AsSpan(at + i * stride, stride)).Trim();
            }
            return _names[table] = names;
        }
    }

    /// <summary>The table's sort order — the first count big-endian u16 values of its record data.
    /// Indices into the packed records.</summary>
    internal static ushort[] Sort(string table)
    {
        lock (_sorts)
        {
            if (_sorts.TryGetValue(table, out ushort[]? hit)) return hit;
            ushort[] sort = [];
            // The sort order is read from the start of the record data, so count u16 values must
            // fit within size.
            if (Data(table, out int at, out int size, out int count) && count > 0 && count * 2 <= size)
            {
                sort = new ushort[count];
                for (int i = 0; i < count; i++)
                    sort[i] = BinaryPrimitives.ReadUInt16BigEndian(Pack().AsSpan(at + i * 2));
            }
            return _sorts[table] = sort;
        }
    }

    /// <summary>
    /// The raw records, each copied out.
    /// </summary>
    internal static byte[][] Rows(string table)
    {
        lock (_rows)
        {
            if (_rows.TryGetValue(table, out byte[][]? hit)) return hit;
            byte[][] rows = [];
            if (Data(table, out int at, out int size, out int count) && count > 0 && size / count >= 1)
            {
                int stride = size / count;
                rows = new byte[count][];
                for (int i = 0; i < count; i++)
                    rows[i] = Pack().AsSpan(at + i * stride, stride).ToArray();
            }
            return _rows[table] = rows;
        }
    }

    /// <summary>table's record data: at, size (bytes of records), count — from the first wTD0
    /// header after the table's NUL-terminated name.</summary>
    private static bool Data(string table, out int at, out int size, out int count)
    {
        at = size = count = 0;
        byte[] b = Pack();
        byte[] key = Encoding.ASCII.GetBytes(table + "\0");
        int name = b.AsSpan().IndexOf(key);
        if (name < 0) return false;
        // The header is searched from the name onward, so it is the first wTD0 after the name, not
        // any earlier one.
        int header = b.AsSpan(name).IndexOf("wTD0"u8);
        if (header < 0) return false;
        header += name;
        if (header + 44 > b.Length) return false;
        size = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(header + 32));
        count = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(header + 36));
        at = header + 44;
        // Count is not checked here; each caller rejects a count that is zero or negative.
        return size > 0 && at + size <= b.Length;
    }

    private static byte[]? _pack;

    private static byte[] Pack()
    {
        if (_pack is not null) return _pack;
        string path = Utils.DataPath("MYPTABLE.BIN", "gamedata");
        // A missing or unreadable file leaves an empty pack. It is non-null, so it is never
        // reloaded, and every table reads as empty.
        try { _pack = File.Exists(path) ? File.ReadAllBytes(path) : []; }
        catch (Exception e) { Utils.LogError($"[MypTables] {e.Message}"); _pack = []; }
        if (_pack.Length == 0)
            Utils.Log("[MypTables] MYPTABLE.BIN missing — the Thieves Den's names unknown");
        return _pack;
    }

    private static readonly Dictionary<string, string[]> _names = [];
    private static readonly Dictionary<string, ushort[]> _sorts = [];
    private static readonly Dictionary<string, byte[][]> _rows = [];
}
