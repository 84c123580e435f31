using p5r.accessibility.Components;

namespace p5r.accessibility.Native;

/// <summary>Who an item's wielded effect goes to: 0 Nobody, else the wielder's unit id.
/// The game's own rule — replicated here only to READ.</summary>
internal static class ItemWielder
{
    private const int Ring = 0x01897180, RingFlags = 0x01897198, RingSize = 9;
    private const int Units = 0x02851A90, UnitStride = 0x2A0, NoFlag = -1;

    private static readonly nint StampLabels = unchecked((nint)0x1428FFDA0);

    internal static unsafe int? Of(int itemId)
    {
        // The slot is bits 12 to 15 of the id, so item 0x7123 has slot 7.
        int slot = (itemId >> 12) & 0xF;
        if (slot <= 2 || slot == 7 || slot == 8) { } // mask and wearables only
        else return 0;                               // consumables, materials, key items: nobody

        uint equipMask;
        // Null means the item can't be read, which is kept apart from 0, nobody.
        if (ItemData.EquipMask(itemId) is uint m) equipMask = m; else return null;

        ushort* rings = stackalloc ushort[RingSize];
        int* flags = stackalloc int[RingSize];
        if (!Utils.TryReadRaw(Utils.BaseAddress + Ring, rings, RingSize * 2)
            || !Utils.TryReadRaw(Utils.BaseAddress + RingFlags, flags, RingSize * 4))
            return null;

        var wearer = 1; // the priority walk starts at unit 1
        // At most RingSize + 1 units are tried, so a ring whose deputies never lead back to unit 1
        // still ends, falling through to 0.
        for (int hops = 0; hops <= RingSize; hops++)
        {
            ushort toggle = 0; uint datapath = 0;
            nint unit = Utils.BaseAddress + Units + wearer * UnitStride;
            if (!Utils.TryReadRaw(unit + 4, &toggle, 2) || !Utils.TryReadRaw(unit + 8, &datapath, 4))
                return null;

            if (toggle == 1 && ((equipMask >> (int)(datapath & 31)) & 1u) != 0) return wearer;

            int i = 0;
            // A wearer missing from the ring leaves i at 9, so the scan below starts at slot (9 +
            // 1) % 9 = 1.
            for (; i < RingSize; i++) if (rings[i] == wearer) break;
            int deputy = -1;
            // This visits the RingSize slots after the wearer, wrapping, so the wearer's own slot
            // is checked last.
            for (int step = 0; step < RingSize && deputy < 0; step++)   // Rotate, scanning past the end
            {
                i = (i + 1) % RingSize;
                // A NoFlag entry always qualifies. A flag that can't be read gives null rather
                // than a guessed deputy.
                if (flags[i] == NoFlag) deputy = i;
                else if (GameFlags.IsSet((uint)flags[i]) is bool set) { if (set) deputy = i; }
                else return null;
            }
            if (deputy < 0)                 // no deputy qualifies: nobody
                return 0;

            wearer = rings[deputy];
            if (wearer == 1) return 0;      // the deputy trail ends at the player, never past them
        }
        return 0;                            // an implausible ring: nobody
    }

    /// <summary>Whether the item has a wielder: always for the higher categories, else whether the rule
    /// names one. Null when the item or the ring can't be read.</summary>
    internal static bool? Known(int itemId)
    {
        if (ItemData.Flags(itemId) is not uint flags) return null;
        if (WielderRules.Category(flags) >= 3) return true;
        // Nobody (0) gives false; an unreadable ring stays null.
        return Of(itemId) is int wielder ? wielder != 0 : null;
    }

    /// <summary>The label for the item's wielder: a stamp label from the game's table, else the wielder's
    /// own name. Null for the higher categories or when anything can't be read.</summary>
    internal static string? Stamp(int itemId)
    {
        if (ItemData.Flags(itemId) is not uint flags || WielderRules.Category(flags) >= 4
            || ItemData.EquipMask(itemId) is not uint equipMask || Of(itemId) is not int wielder)
            return null;
        int index = WielderRules.StampIndex(equipMask, wielder);
        // A negative index means the table has no stamp for this pair.
        return index < 0 ? GivenName(wielder) : FtdTable.Text(StampLabels, (uint)index, 48);
    }

    private static string? GivenName(int unit) =>
        unit == 10 && GameFlags.IsSet(2121) == true ? ItemText.Name(15, 32) : Party.Name(unit);
}
