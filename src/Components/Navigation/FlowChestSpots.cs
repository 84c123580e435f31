using System.Buffers.Binary;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>Treasure chests in a metaverse field, read from the field's d.FBN target list
/// (kind 9 records, 40-byte head) with one flag per chest from the FTD flag files and a Closed
/// test.
///
/// A chest record holds its position as big-endian floats at 4, 8 and 12, a u16 model at 32 and
/// a u16 behaviour at 34. The FTD flag file numbers the treasure objects a field owns in blocks
/// of ten, in list order.</summary>
internal static class ChestSpots
{
    // Model 300 is a Will Seed; behaviour 2 marks a locked chest.
    private const int SeedModel = 300, LockedMinor = 2, Records = 10;

    private static readonly object _lock = new();
    private static (int Major, int Minor, int Div) _key = (-1, -1, -1);
    private static IReadOnlyList<Chest> _chests = Array.Empty<Chest>();

    /// <summary>The metaverse field's chests, parsed once per field.</summary>
    internal static IReadOnlyList<Chest> For(int major, int minor, int div)
    {
        lock (_lock)
        {
            // A load that throws is cached as an empty list under the same key, so a broken field
            // logs once and is not retried until the field changes.
            if (_key != (major, minor, div))
            {
                try { _chests = Load(major, minor, div); }
                catch (Exception e)
                {
                    Utils.LogError($"[Chests] F{major:D3}_{minor:D3}: {e.GetType().Name}: {e.Message}");
                    _chests = Array.Empty<Chest>();
                }
                _key = (major, minor, div);
            }
            return _chests;
        }
    }

    /// <summary>Still closed: its flag is not set. A chest with no flag never counts as closed.</summary>
    internal static bool Closed(Chest c) => c.Flag != 0 && GameFlags.IsSet(c.Flag) == false;

    private static IReadOnlyList<Chest> Load(int major, int minor, int div)
    {
        // Only metaverse fields have chests here; any other field caches an empty list.
        if (!Field.IsMetaverse(major)) return Array.Empty<Chest>();
        var root = Path.Combine(Utils.Config.ExtractedDataRoot, "BASE", "FIELD");
        var path = Path.Combine(root, "DATA", $"F{major:D3}_{minor:D3}_{div:D2}.FBN");
        if (!File.Exists(path)) return Array.Empty<Chest>();

        var list = FieldTargets.List(File.ReadAllBytes(path), 9, 40);
        if (list.Count == 0) return Array.Empty<Chest>();

        var flags = Flags(Path.Combine(root, "FTD"), major, minor);
        var all = new List<Chest>();
        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            int model = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(32));
            int behaviour = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(34));
            // The seed model is tested first, so a Will Seed with behaviour 2 is still named a
            // Will Seed. Records past the tenth, or any record when the flag file is missing, get
            // flag 0, which Closed never counts as closed.
            all.Add(new Chest(model == SeedModel ? "Will Seed" : behaviour == LockedMinor ? "Locked Chest" : "Chest",
                BinaryPrimitives.ReadSingleBigEndian(r.AsSpan(4)),
                BinaryPrimitives.ReadSingleBigEndian(r.AsSpan(8)),
                BinaryPrimitives.ReadSingleBigEndian(r.AsSpan(12)),
                i < flags.Length ? flags[i] : 0,
                i));
        }
        Utils.Log($"[Chests] F{major:D3}_{minor:D3}_{div:D2}: {all.Count} ({string.Join(", ", all.Select(c => $"{c.Name} {c.Flag:X8}"))})");
        return all;
    }

    /// <summary>The ten treasure flags the field's block of FLDOBJFLAG.FTD carries, in d.FBN
    /// list order.</summary>
    private static uint[] Flags(string ftdDir, int major, int minor)
    {
        var packPath = Path.Combine(ftdDir, "FLDDNGPACK.FTD");
        var flagPath = Path.Combine(ftdDir, "FLDOBJFLAG.FTD");
        if (!File.Exists(packPath) || !File.Exists(flagPath)) return Array.Empty<uint>();
        var pack = File.ReadAllBytes(packPath);
        var bin = File.ReadAllBytes(flagPath);

        // FLDDNGPACK.FTD: field -> block list -> block {count at 8, record index at +2}
        int field = major - 150;
        // The pack numbers fields from major 150, with the field count at 14. For example, major
        // 151 is entry 1, and its block list offset is read at 16 + 1 * 4 = 20.
        if (field < 0 || field >= BinaryPrimitives.ReadUInt16BigEndian(pack.AsSpan(14))) return Array.Empty<uint>();
        int blocks = (int)BinaryPrimitives.ReadUInt32BigEndian(pack.AsSpan(16 + field * 4));
        // The count of minors in this field's block list sits 8 bytes in.
        if (minor >= (int)BinaryPrimitives.ReadUInt32BigEndian(pack.AsSpan(blocks + 8))) return Array.Empty<uint>();
        // Entry m is 16 bytes long at blocks + (m + 1) * 16, with the block number at +2. For
        // example, minor 0 is read at blocks + 18.
        int block = BinaryPrimitives.ReadUInt16BigEndian(pack.AsSpan(blocks + (minor + 1) * 16 + 2));

        // FLDOBJFLAG.FTD: blocks of ten 16-byte records, flag at 0
        int start = (int)BinaryPrimitives.ReadUInt32BigEndian(bin.AsSpan(16)) + 16 + block * 10 * 16;
        // Block 3 starts 3 * 10 * 16 = 480 bytes past the table base. A block that would run past
        // the file end yields no flags.
        if (start + Records * 16 > bin.Length) return Array.Empty<uint>();
        var flags = new uint[Records];
        for (int i = 0; i < Records; i++) flags[i] = BinaryPrimitives.ReadUInt32BigEndian(bin.AsSpan(start + i * 16));
        return flags;
    }

    internal sealed record Chest(string Name, float X, float Y, float Z, uint Flag, int Index);
}

/// <summary>Bearing words for a direction from the player and for the player's facing.</summary>
internal static class Compass
{
    // The eight compass words, clockwise from north.
    private static readonly string[] Winds = { "north", "north east", "east", "south east", "south", "south west", "west", "north west" };

    /// <summary>The word a destination's direction rounds to from the player.</summary>
    internal static string Toward(float dx, float dz) => Word(MathF.Atan2(dx, -dz) * 180f / MathF.PI);

    /// <summary>The word for the facing — the heading key's reading.</summary>
    internal static string Facing(float gameYawDegrees) => Word(180f - gameYawDegrees);

    private static string Word(float bearing)
    {
        // The plain remainder keeps the sign of a negative bearing, so -90 first gives -90, and
        // adding 360 makes it 270 (west).
        bearing = (bearing % 360f + 360f) % 360f;
        // A bearing of 350 rounds to 8, and % 8 folds it back to north.
        return Winds[(int)MathF.Round(bearing / 45f) % 8];
    }
}
