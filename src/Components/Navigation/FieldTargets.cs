using System.Buffers.Binary;
using System.Numerics;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The field's targets and the tables beside them: the block lists of the extracted .FBN and
/// .HTB files, the .FTD name tables, and the mod's own navmesh tables of warps, digit rows, kick
/// parts, door locks and dead triggers.
///
/// What src does not locate is not read: no block of an .FBN that src names holds a hit's
/// position, an NPC's placement or a field event's spots, and no table in src gives a palace
/// door's far side. Those members answer with what is known (the warp rows, empty lists) until
/// a reader for them is found.
/// </summary>
internal static class FieldTargets
{
    /// <summary>The .HTB block of 60-byte hit rows (LootSpots) and the subtype of a fog trigger
    /// (FieldNavigator.Unexplored): the flag it reveals sits in slot 3.</summary>
    private const int HitBlock = 5, HitRow = 60, FogSub = 14;

    private static readonly object _lock = new();
    private static (string Path, List<byte[]> Rows) _hits = ("", []);
    private static readonly Dictionary<string, string[]> _names = [];

    // The mod's tables. src names no file for any of them; each is named after the class that
    // parses it and ships under navmesh/. Read once for the mod folder in use, on first use.
    private sealed record Tables(string Dir, List<WarpRows.Row> Warps, List<DigitRows.Row> Digits, List<KickParts.Part> Kicks,
        Dictionary<(string Stem, int Id), DoorLocks.Bit[]> Locks, HashSet<(string Field, int Trigger)> Dead);

    private static Tables? _tables;

    private static Tables Mine()
    {
        var dir = Utils.ModDir;
        if (_tables is { } t && t.Dir == dir) return t;
        return _tables = new Tables(dir,
            Table("warp_rows.txt").Select(WarpRows.Parse).OfType<WarpRows.Row>().ToList(),
            DigitRows.Parse(Table("digit_rows.txt")), KickParts.Parse(Table("kick_parts.txt")),
            DoorLocks.Parse(Table("door_locks.txt")), DeadTriggers.Parse(Table("dead_triggers.txt")));
    }

    /// <summary>
    /// The field's targets: one per warp row of the field (its word, stand and hit), with the
    /// flags, prompt and text of its row in the field's hit table when that is extracted. A hit
    /// listed as a dead trigger is left out.
    /// </summary>
    internal static List<FieldTarget> Load(int major, int minor, int div)
    {
        var stem = $"F{major:D3}_{minor:D3}_{div:D2}";
        var rows = HitRows(stem);
        var tables = Mine();
        var targets = new List<FieldTarget>();
        foreach (var w in tables.Warps)
        {
            if (w.Field != stem || tables.Dead.Contains((stem, w.Hit))) continue;
            var t = new FieldTarget { Name = w.Word, Index = w.Hit, FieldHit = true, Warp = w, X = w.Stand.X, Y = w.Stand.Y, Z = w.Stand.Z };
            if (w.Hit >= 0 && w.Hit < rows.Count)
            {
                var r = rows[w.Hit];
                // HTB words are little-endian, as LootSpots reads them.
                for (var i = 0; i < 6; i++) t.Flags[i] = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(i * 4));
                t.PromptType = r[25];
                t.TextId = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(0x20));
            }
            t.DigitRow = tables.Digits.FindIndex(d => d.Stem == stem && d.Hit == t.Index);
            targets.Add(t);
        }
        return targets;
    }

    /// <summary>The field's NPC placements: none, since no block src names holds them.</summary>
    internal static List<(int Model, float X, float Y, float Z)> LoadNpcs(int major, int minor, int div) => [];

    /// <summary>A field event's own spots and NPC placements: none. GameDataFiles extracts the
    /// event's files (FIELD/KF_EVENT/DATA/*.FBN, HIT/*.HTB), but src names none of their blocks or records.</summary>
    internal static (List<FieldTarget> Spots, List<(int Model, float X, float Y, float Z)> FieldEvent) LoadFieldEvent(
        int eventMajor, int eventMinor, int div, IReadOnlyList<FieldTarget> targets) => ([], []);

    /// <summary>Whether a flag slot names a flag: zero and <see cref="HitRecords.NoFlag"/> do not.</summary>
    internal static bool IsUsed(uint flag) => flag != 0 && flag != HitRecords.NoFlag;

    /// <summary>An NPC's name from the talk prompt's name table, or "" when it has none.</summary>
    internal static string NpcName(int nameId) => nameId > 0 ? CheckPrompt.NameOf(CheckPrompt.TalkKind, nameId) : "";

    /// <summary>A placed prompt's text: its selector picks the check prompt's name table, as a
    /// prompt's kind does, and the text indexes it. Null when it has none.</summary>
    internal static string? PromptName(int text, int selector) =>
        text > 0 && CheckPrompt.NameOf(selector, text) is { Length: > 0 } name ? name : null;

    internal static List<DigitRows.Row> DigitRowTable() => Mine().Digits;

    internal static List<KickParts.Part> KickTable() => Mine().Kicks;

    internal static Dictionary<(string Stem, int Id), DoorLocks.Bit[]> DoorLockTable() => Mine().Locks;

    /// <summary>The palace's doors with the floors they lead to: none, since no table in src
    /// gives a door's far side.</summary>
    internal static List<PalaceGraph.Door> PalaceExits() => [];

    /// <summary>With no table of which doors of a floor reach which, every door of a floor is
    /// taken to reach the others, as PalaceGraph takes a floor with no door back.</summary>
    internal static bool DoorReaches(PalaceGraph.Door a, PalaceGraph.Door b) =>
        a.FromMajor == b.FromMajor && a.FromMinor == b.FromMinor;

    /// <summary>Where a palace floor's doors stand.</summary>
    internal static IEnumerable<Vector3> PalaceDoors(int major, int minor) =>
        PalaceExits().Where(d => d.FromMajor == major && d.FromMinor == minor).Select(d => new Vector3(d.X, d.Y, d.Z));

    /// <summary>The rows of the field's hit table that reveal a fogged area: subtype 14 with
    /// the area's flag in slot 3, as the live records are matched, less dead triggers.</summary>
    internal static IEnumerable<int> FogTriggers(string stem, uint flag)
    {
        var rows = HitRows(stem);
        var dead = Mine().Dead;
        for (var i = 0; i < rows.Count; i++)
            if (rows[i][30] == FogSub && BinaryPrimitives.ReadUInt32LittleEndian(rows[i].AsSpan(12)) == flag
                && !dead.Contains((stem, i)))
                yield return i;
    }

    /// <summary>
    /// An .FTD name table: a big-endian entry count at 12 and one offset per entry from 16; an
    /// entry holds its size at +4, its row count at +8 and its rows from +16 (FieldNames reads
    /// the same layout). Each row is a NUL-ended string in the game's encoding; the names are
    /// the rows of every entry in order. An entry with no row count is one string of its size,
    /// as the roadmap's title table is.
    /// </summary>
    internal static string[] ReadNames(string path)
    {
        var b = File.ReadAllBytes(path);
        var names = new List<string>();
        var count = b.Length >= 16 ? BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(12)) : 0;
        for (var i = 0; i < count && 16 + (i + 1) * 4 <= b.Length; i++)
        {
            var off = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16 + i * 4));
            // A broken entry keeps its place, so the names after it keep their numbers.
            if (off <= 0 || off + 16 > b.Length) { names.Add(""); continue; }
            var total = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off + 4));
            var rows = Math.Max(1, BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off + 8)));
            var size = total / rows;
            for (var j = 0; j < rows && size > 0 && off + 16 + (j + 1) * size <= b.Length; j++)
                names.Add(GameText.Decode(b.AsSpan(off + 16 + j * size, size)).Trim());
        }
        return names.ToArray();
    }

    /// <summary>An extracted field name table by file name, the English one first; none while
    /// it is not extracted. A table read is kept.</summary>
    internal static string[] Names(string ftdFileName)
    {
        var path = new[] { "EN", "BASE" }
            .Select(c => Path.Combine(Utils.Config.ExtractedDataRoot, c, "FIELD", "FTD", ftdFileName))
            .FirstOrDefault(File.Exists);
        if (path == null) return [];
        lock (_lock)
            return _names.TryGetValue(path, out var known) ? known : _names[path] = ReadNames(path);
    }

    /// <summary>
    /// The records of every block of a type in an .FBN or .HTB: blocks of a 16-byte header (the
    /// type at 0, the size with the header at +8), a big-endian record count at +16 and records
    /// from +32, as CoverParse and MementosFloor walk them. A block is read no further than its
    /// own end.
    /// </summary>
    internal static List<byte[]> List(byte[] file, int block, int recordSize)
    {
        var list = new List<byte[]>();
        var at = 0;
        while (at + 16 <= file.Length)
        {
            var type = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
            var len = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at + 8));
            if (len < 16 || at + (long)len > file.Length) break;
            if (type == block && len >= 32)
                for (int n = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at + 16)), k = 0;
                     k < n && at + 32 + (k + 1) * (long)recordSize <= at + (long)len; k++)
                    list.Add(file.AsSpan(at + 32 + k * recordSize, recordSize).ToArray());
            at += (int)len;
        }
        return list;
    }

    /// <summary>
    /// The field's hit table rows, BASE/FIELD/HIT named by major and minor as LootSpots names
    /// its OBJECT_HIT table; none while it is not extracted. The last table read is kept.
    /// </summary>
    private static List<byte[]> HitRows(string stem)
    {
        var path = Path.Combine(Utils.Config.ExtractedDataRoot, "BASE", "FIELD", "HIT", stem[..8] + ".HTB");
        lock (_lock)
        {
            if (_hits.Path == path) return _hits.Rows;
            try { _hits = (path, File.Exists(path) ? List(File.ReadAllBytes(path), HitBlock, HitRow) : []); }
            catch (Exception e) { Utils.LogError($"[Targets] {stem[..8]}.HTB: {e.GetType().Name}: {e.Message}"); _hits = (path, []); }
            return _hits.Rows;
        }
    }

    /// <summary>A navmesh table's lines; none when the file is missing or cannot be read.</summary>
    private static string[] Table(string file)
    {
        try
        {
            var path = Path.Combine(Utils.ModDir, "navmesh", file);
            if (File.Exists(path)) return File.ReadAllLines(path);
            Utils.Log($"[Targets] navmesh\\{file} missing");
        }
        catch (Exception e) { Utils.LogError($"[Targets] {file}: {e.Message}"); }
        return [];
    }
}
