using System.Buffers.Binary;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Loot spots of a Metaverse field, read from the extracted hit table (.HTB), object list (.OBL)
/// and field data (.FBN): hit records with the loot prompt and subtype whose check name is known
/// and whose object is placed in the field. The list is cached per field.
/// </summary>
internal static class LootSpots
{
    internal const int PromptLoot = 2;
    internal const int SubTypeLoot = 6;
    internal const int TakenSlot = 3;

    /// <summary>A hitbox is the spot's when its centre lies this near the object, as near as a chest's prompt reaches.</summary>
    internal const float ReachCm = 120f;

    internal sealed record Spot(string Name, float X, float Y, float Z, uint[] Flags, int ObjectId)
    {
        /// <summary>Whether a point on the ground lies within <see cref="ReachCm"/> of the object.</summary>
        internal bool In(float x, float z) => (x - X) * (x - X) + (z - Z) * (z - Z) < ReachCm * ReachCm;
    }
    private static readonly object _lock = new();
    /// <summary>
    /// No field has these numbers, so the first call always loads.
    /// </summary>
    private static (int Major, int Minor, int Div) _key = (-1, -1, -1);
    private static IReadOnlyList<Spot> _spots = [];

    internal static IReadOnlyList<Spot> For(int major, int minor, int div)
    {
        lock (_lock)
        {
            if (_key != (major, minor, div))
            {
                // On failure an empty list is cached for this key, so a broken field is not
                // retried until the field changes.
                try { _spots = Load(major, minor, div); }
                catch (Exception ex) { Utils.LogError($"[Loot] F{major:D3}_{minor:D3}: {ex.GetType().Name}: {ex.Message}"); _spots = []; }
                _key = (major, minor, div);
            }
            return _spots;
        }
    }

    /// <summary>
    /// Whether the spot can still be looted: every used flag could be read, the used ones before
    /// <see cref="TakenSlot"/> are set and the used ones from it on are unset.
    /// </summary>
    internal static bool Available(Spot s)
    {
        for (var i = 0; i < 6; i++)
        {
            if (!FieldTargets.IsUsed(s.Flags[i])) continue;
            var v = GameFlags.IsSet(s.Flags[i]);
            // An unreadable flag makes the spot unavailable.
            if (v == null || (i < TakenSlot ? v == false : v == true))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the field's loot records and places each at the position of the object its flag
    /// word maps to. Fields outside the Metaverse or without extracted data have none.
    /// </summary>
    private static IReadOnlyList<Spot> Load(int major, int minor, int div)
    {
        if (!Field.IsMetaverse(major)) return [];
        var placed = Path.Combine(Utils.Config.ExtractedDataRoot, "BASE", "FIELD");
        var stem = $"F{major:D3}_{minor:D3}";
        var htb = Path.Combine(placed, "OBJECT_HIT", $"{stem}.HTB");
        var obl = Path.Combine(placed, "OBJECT", $"{stem}.OBL");
        var fbn = Path.Combine(placed, "DATA", $"{stem}_{div:D2}.FBN");
        if (!File.Exists(htb) || !File.Exists(obl) || !File.Exists(fbn)) return [];

        var oblBytes = File.ReadAllBytes(obl);
        var taken = new Dictionary<uint, int>();
        // The count is big-endian at 0x48, and records of 12 bytes start at 0x50. The loop also
        // stops at the end of the file, whatever the count says.
        var count = oblBytes.Length >= 0x4C ? BinaryPrimitives.ReadInt32BigEndian(oblBytes.AsSpan(0x48)) : 0;
        for (var i = 0; i < count && 0x50 + (i + 1) * 12 <= oblBytes.Length; i++)
        {
            var rec = 0x50 + i * 12;
            // Maps the word at rec+4 to the object id at rec. TryAdd keeps the first record for a
            // repeated word.
            taken.TryAdd(BinaryPrimitives.ReadUInt32BigEndian(oblBytes.AsSpan(rec + 4)), (int)BinaryPrimitives.ReadUInt16BigEndian(oblBytes.AsSpan(rec)));
        }
        var objects = new Dictionary<int, (float, float, float)>();
        // Position is big-endian floats at 8, 12 and 16, and the id is at 40; the first entry for
        // an id wins.
        foreach (var o in FieldTargets.List(File.ReadAllBytes(fbn), 18, 44))
            objects.TryAdd(BinaryPrimitives.ReadUInt16BigEndian(o.AsSpan(40)),
                (BinaryPrimitives.ReadSingleBigEndian(o.AsSpan(8)),
                 BinaryPrimitives.ReadSingleBigEndian(o.AsSpan(12)),
                 BinaryPrimitives.ReadSingleBigEndian(o.AsSpan(16))));
        var fbx = FieldTargets.Names("FLDDNGCHECKNAME.FTD");

        var spots = new List<Spot>();
        var loot = 0;
        foreach (var r in FieldTargets.List(File.ReadAllBytes(htb), 5, 60))
        {
            if (r[25] != PromptLoot || r[30] != SubTypeLoot) continue;
            loot++;
            var flags = new uint[6];
            // HTB flag words are little-endian, unlike the OBL and FBN fields.
            for (var i = 0; i < 6; i++) flags[i] = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(i * 4));
            var mi = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(0x1A));
            // Index 0 and indexes past the name table give no name.
            var name = mi > 0 && mi < fbx.Length ? fbx[mi] : "";
            if (name == "" || name == "NULL") continue;
            // The fourth flag word, at TakenSlot, is the key into the OBL map.
            if (!taken.TryGetValue(flags[3], out var o) || !objects.TryGetValue(o, out var p)) continue;
            spots.Add(new(name, p.Item1, p.Item2, p.Item3, flags, o));
        }
        Utils.Log($"[Loot] {stem}_{div:D2}: {spots.Count} loot spots of {loot} ({loot - spots.Count} without a name or a placed object)");
        return spots;
    }
}
