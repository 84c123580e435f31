/*
 * Decodes a unit's buff and debuff state from a raw byte block and turns it into English phrases.
 * FromBytes reads a flag word and two tables of 19 four-bit slots: one of signed levels and one of
 * turns left, each split across a ulong and a ushort. Items lists the current state. Changes
 * compares two states and groups stat shifts into up, down and back-to-normal phrases, followed by
 * breaks, walls and newly set flags. Technical and DamagingKind are standalone checks against a
 * caller-supplied table and kind codes.
 */
namespace p5r.accessibility.Components.Battle;

internal readonly record struct UnitStates(uint Flags, ulong Values, ushort ValuesHigh, ulong Turns, ushort TurnsHigh) : IEquatable<UnitStates>
{
    // Positive is up, negative is down, zero is back to normal.
    internal const int Slots = 19,
        Tetrakarn = 21, Makarakarn = 22, Charge = 23, Concentrate = 24, Tetraja = 27;

    /// <summary>
    /// Slot 5 shares the name "critical rate" with slot 4, but a non-zero value in it is always
    /// phrased as "critical rate greatly up".
    /// </summary>
    private const int Revolution = 5;

    /// <summary>
    /// This array is indexed by slot. Slots above LastStat (breaks and walls) are spoken by name
    /// alone, with no direction.
    /// </summary>
    private static readonly string[] SlotNames =
        ["attack", "accuracy", "defense", "evasion", "critical rate", "critical rate", "ailment susceptibility",
         "fire break", "ice break", "wind break", "electric break", "nuclear break", "psychic break",
         "fire wall", "ice wall", "electric wall", "wind wall", "nuclear wall", "psychic wall"];

    private const int LastStat = 6; // ailment susceptibility goes both ways

    private static readonly (int, string)[] FlagWords =
        [(Charge, "charged"), (Concentrate, "focused"), (Tetrakarn, "Tetrakarn"), (Makarakarn, "Makarakarn"), (Tetraja, "Tetraja")];

    internal static UnitStates FromBytes(ReadOnlySpan<byte> dat)
    {
        // The fields sit at byte offsets 36, 44–53 and 54–63, so the span needs at least 64 bytes;
        // BitConverter reads them in machine byte order.
        uint flags = BitConverter.ToUInt32(dat[36..]);
        ulong values = BitConverter.ToUInt64(dat[44..]);
        ushort valuesHigh = BitConverter.ToUInt16(dat[52..]);
        ulong turns = BitConverter.ToUInt64(dat[54..]);
        ushort turnsHigh = BitConverter.ToUInt16(dat[62..]);
        return new(flags, values, valuesHigh, turns, turnsHigh);
    }

    /// <summary>
    /// Slots 0–15 are nibbles of the ulong, and slots 16–18 are nibbles of the ushort. For example,
    /// slot 17 is (high &gt;&gt; 4) &amp; 0xF.
    /// </summary>
    private static int Nibble(ulong low, ushort high, int slot)
        => slot < 16 ? (int)((low >> slot * 4) & 0xF) : (int)((uint)high >> (slot - 16) * 4 & 0xF);

    internal int Value(int slot)
    {
        int n = Nibble(Values, ValuesHigh, slot);
        // Nibbles 8–15 map to -7..0: 14 gives -1, 8 gives -7, and 15 gives 0, so both 0 and 15
        // read as normal.
        return n >= 8 ? n - 15 : n;
    }

    internal int TurnsLeft(int slot) => Nibble(Turns, TurnsHigh, slot);

    internal bool Has(int flag) => (Flags >> flag & 1u) != 0;

    /// <summary>
    /// This builds the full list just to test whether it is empty.
    /// </summary>
    internal bool None => Items().Count == 0;

    static string? SlotWord(int slot, int value) => value != 0
        ? slot == Revolution ? "critical rate greatly up"
            : slot > LastStat ? SlotNames[slot]
            : $"{SlotNames[slot]} {(value > 0 ? "up" : "down")}"
        : null;

    internal List<string> Items()
    {
        List<string> words = [];
        for (int slot = 0; slot < Slots; slot++)
        {
            if (SlotWord(slot, Value(slot)) is { } word)
            {
                int turns = TurnsLeft(slot);
                // For example, this yields "attack up, 2 turns", or just "attack up" when no turns
                // are stored.
                words.Add(turns > 0 ? $"{word}, {turns} {(turns == 1 ? "turn" : "turns")}" : word);
            }
        }
        foreach ((int flag, string word) in FlagWords)
        {
            if (Has(flag))
            {
                words.Add(word);
            }
        }
        return words;
    }

    // Everything this state carries, read raw. Used when there is no beginning to diff against.
    internal List<string> Words() => Changes(default, this);

    // With gainsOnly, changes that arrive already back to normal are dropped.
    internal static List<string> Changes(UnitStates before, UnitStates now, bool gainsOnly = false)
    {
        List<string> ups = [], downs = [], normals = [], other = [];
        for (int slot = 0; slot < Slots; slot++)
        {
            int old = before.Value(slot), cur = now.Value(slot);
            // With gainsOnly, a slot that changed to zero is skipped.
            if (old != cur && (!gainsOnly || cur != 0))
            {
                if (slot == Revolution)
                {
                    (cur != 0 ? other : normals).Add(cur != 0 ? SlotWord(slot, cur)! : SlotNames[slot]);
                    continue;
                }
                (slot > LastStat ? other : cur == 0 ? normals : cur > 0 ? ups : downs).Add(
                    slot > LastStat ? cur != 0 ? SlotNames[slot] : $"{SlotNames[slot]} gone" : SlotNames[slot]);
            }
        }
        foreach ((int flag, string word) in FlagWords)
        {
            // Only newly set flags are reported; cleared flags produce no phrase.
            if (now.Has(flag) && !before.Has(flag))
            {
                other.Add(word);
            }
        }
        List<string> parts = [];
        if (ups.Count > 0)
        {
            parts.Add($"{And(ups)} up");
        }
        if (downs.Count > 0)
        {
            parts.Add($"{And(downs)} down");
        }
        if (normals.Count > 0)
        {
            // Distinct merges the duplicate "critical rate" when slots 4 and 5 both return to
            // normal.
            parts.Add($"{And(normals.Distinct().ToList())} back to normal");
        }
        parts.AddRange(other);
        return parts;
    }

    /// <summary>
    /// Joins items as "a, b and c" with no serial comma. Every caller passes a non-empty list,
    /// since an empty one would throw at items[^1].
    /// </summary>
    private static string And(List<string> items)
        => items.Count == 1 ? items[0] : $"{string.Join(", ", items.Take(items.Count - 1))} and {items[^1]}";

    internal readonly record struct TechnicalEntry(uint Ailments, int Type, int[] Elements, uint Flag);

    internal static bool Technical(uint ailments, int element, bool damages, IEnumerable<TechnicalEntry> table, Func<uint, bool> flagSet)
    {
        // Returns true at the first entry whose ailment mask overlaps and whose flag is zero or
        // passes flagSet, if that entry is type 0 with the element listed and non-negative, or
        // type 1 with damages true.
        foreach ((uint hit, int type, int[] elements, uint flag) in table)
        {
            if ((ailments & hit) != 0 && (flag == 0 || flagSet(flag)))
            {
                if (type == 0 && elements.Contains(element) && element >= 0)
                {
                    return true;
                }
                if (type == 1 && damages)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// These kind codes count as damaging, and every other value does not.
    /// </summary>
    internal static bool DamagingKind(int kind) => kind is 1 or 4 or 6 or 8 or 10 or 14 or 16;
}
