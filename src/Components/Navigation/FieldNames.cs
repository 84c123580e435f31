using System.Buffers.Binary;

namespace p5r.accessibility.Components.Navigation;

/// <summary>Field names off the game's place-name string table (gamedata/FLDPLACENAME.FTD)
/// and the two tables mapping field numbers onto its entries (FLDPLACENO.FTD for ordinary
/// fields, FLDDNGPLACENO.FTD for dungeon fields, numbered from 150). We only answer when
/// a table has a name for the field.</summary>
internal static class FieldNames
{
    /// <summary>
    /// Each entry holds four name indices: [0] the area name, [1..3] place sub-names picked by div.
    /// </summary>
    private static Dictionary<(int, int), ushort[]>? _table;
    private static string[] _names = Array.Empty<string>();

    /// <summary>Name for a field, combining its area name with the place sub-name
    /// when both exist and differ.</summary>
    internal static string? Of(int major, int minor, int div)
    {
        Load();
        if (_table!.TryGetValue((major, minor), out var names))
        {
            var area = Name(names[0]);
            // div is clamped to 0..2, so div 5 reads names[3]; an empty slot falls back to
            // names[1].
            var place = Name(names[Math.Clamp(div, 0, 2) + 1]);
            if (place == "") place = Name(names[1]);
            return area == "" || area == place ? (place == "" ? null : place)
                : place == "" ? area : $"{area}, {place}";
        }
        // Not in either table: safe rooms, then the current dungeon level, then the entrance.
        return SafeRoom(major, minor) ?? MementosLevel(major, minor) ?? MementosEntrance(major);
    }

    private static string? MementosLevel(int major, int minor)
    {
        // Only majors 191..199, and only for the field the player stands in, since the name comes
        // from live dungeon state.
        if (major <= MementosEntranceMajor || major >= 200
            || !Native.Field.TryGetCurrent(out var curMajor, out var curMinor, out _)
            || curMajor != major || curMinor != minor
            || !Native.DungeonTable.TryPlaceHere(out var index)) return null;
        var name = Name(index);
        return name.Length > 0 ? name : null;
    }

    /// <summary>The entrance's name, when the place-name table holds it.</summary>
    private static string? MementosEntrance(int major)
    {
        if (major != MementosEntranceMajor) return null;
        return Array.IndexOf(_names, MementosEntranceName) >= 0 ? MementosEntranceName : null;
    }

    private const int MementosEntranceMajor = 190;
    private const string MementosEntranceName = "Mementos Entrance";

    /// <summary>The place sub-name of a field, without its area name.</summary>
    internal static string? PlaceOf(int major, int minor, int div = 0)
    {
        Load();
        if (_table!.TryGetValue((major, minor), out var names))
        {
            var place = Name(names[Math.Clamp(div, 0, 2) + 1]);
            if (place == "") place = Name(names[1]);
            return place == "" ? null : place;
        }
        // SafeRoom is non-null only when the safe-room name exists, so this never returns an empty
        // string.
        return SafeRoom(major, minor) == null ? null : Name(SafeRoomName);
    }

    private const int SafeRoomName = 259;

    /// <summary>Safe rooms of the dungeon fields (minors 50..59): the area's name with the
    /// safe-room name appended.</summary>
    private static string? SafeRoom(int major, int minor)
    {
        if (major < MetaverseBase || major >= MementosEntranceMajor
            || minor < 50 || minor >= 60) return null;
        var name = Name(SafeRoomName);
        if (name == "") return null;
        // The area name comes from any named entry of the same major; without one the safe-room
        // name stands alone.
        var place = _table!.Where(kv => kv.Key.Item1 == major).Select(kv => Name(kv.Value[0])).FirstOrDefault(n => n != "") ?? "";
        return place != "" ? place + ", " + name : name;
    }

    internal static string? PlaceName(int id)
    {
        Load();
        var name = Name(id);
        return name.Length > 0 ? name : null;
    }

    private static string Name(int index)
    {
        if (index <= 0 || index >= _names.Length) return "";
        var s = _names[index];
        // Placeholders ("NULL", or only digits and '?') count as no name.
        return s.Length > 0 && s != "NULL" && !s.All(c => char.IsDigit(c) || c == '?') ? s : "";
    }

    private static void Load()
    {
        // Loaded once; a failed read leaves the table empty or partial, and it is kept.
        if (_table != null) return;
        var table = new Dictionary<(int, int), ushort[]>();
        try
        {
            _names = FieldTargets.ReadNames(Utils.DataPath("FLDPLACENAME.FTD", "gamedata"));
            Read(Utils.DataPath("FLDPLACENO.FTD", "gamedata"), 0, table);
            Read(Utils.DataPath("FLDDNGPLACENO.FTD", "gamedata"), MetaverseBase, table);
            Utils.Log($"[FieldNames] {table.Count} fields named, {_names.Length} place names");
        }
        catch (Exception e) { Utils.LogError("[FieldNames] " + e.Message); }
        _table = table;
    }

    private const int MetaverseBase = 150;

    private static void Read(string path, int firstMajor, Dictionary<(int, int), ushort[]> into)
    {
        var b = File.ReadAllBytes(path);
        // Header: entry count at byte 12, then one 4-byte big-endian offset per major from byte
        // 16.
        int count = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(12));
        for (int i = 0; i < count; i++)
        {
            int off = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16 + i * 4));
            if (off <= 0 || off + 16 > b.Length) continue;
            int total = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off + 4));
            int rec = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off + 8));
            // Rows must be 8 bytes (four ushorts): total 80 over rec 10 passes.
            if (rec <= 0 || total / rec != 8) continue;
            for (int j = 0; j < rec && off + 16 + (j + 1) * 8 <= b.Length; j++)
            {
                var t = new ushort[4];
                for (int k = 0; k < 4; k++) t[k] = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off + 16 + j * 8 + k * 2));
                // All-zero rows are left out so those fields fall through to the fallbacks.
                if (t.Any(v => v != 0)) into[(firstMajor + i, j)] = t;
            }
        }
    }
}
