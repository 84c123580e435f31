using System.Runtime.InteropServices;

namespace p5r.accessibility.Native;

internal static class ConfidantAbility
{
    // The function table holds one 120-byte row per confidant, each with up
    // to ten 12-byte entries: rank at +2, ability at +4. A negative rank ends
    // the row. Row 0 is skipped.
    static internal unsafe bool? Active(int ability)
    {
        // Counts outside 1..100 are taken as unreadable. A count of 1 holds only row 0, so the
        // loop is skipped and the result is false.
        if (!Table(FunctionTable, out var table, out var count) || count is < 1 or > 100) return null;

        for (var row = 1; row < count; row++)
        {
            // Rows are 120 bytes apart, so row 3 starts 360 bytes into the data.
            var entries = table + (nint)row * 120;

            for (var lp = 0; lp < 10; lp++)
            {
                short rank = 0;
                short id = 0;

                // Entry 2 of row 3 reads its rank at 360 + 24 + 2 = 386.
                if (!Utils.TryReadRaw(entries + (lp * 12) + 2, &rank, 2) ||
                    !Utils.TryReadRaw(entries + (lp * 12) + 4, &id, 2)) return null;

                if (rank < 0) break;

                // The first matching entry decides, and no later row is searched.
                if (id == ability) return Check(ability, table, row, lp);
            }
        }

        // False only when no row lists the ability. Null comes only from a failed read.
        return false;
    }

    static readonly nint FunctionTable = (nint)0x1428c43d8;
    static readonly nint States = (nint)0x1428c4248;
    static readonly nint Blocks = (nint)0x1428c43e0;
    static readonly nint Swaps = (nint)0x142407570;
    static readonly nint Overrides = (nint)0x1428c43e8;

    internal const int ShadowCalculus = 21;
    internal const int ShadowFactorization = 30;
    internal const int InstaKill = 80;
    internal const int KomaSabaki = 171;
    internal const int TogoSystem = 180;

    // Runs an entry through the same gates the game does: the confidant's
    // slot (or its swap partner's), the slot's mode against the entry type,
    // the override flags, the block flag, the rank and the entry's own flag.
    // Null when memory can't be read or the entry has further conditions.
    static unsafe bool? Check(int ability, nint table, int row, int i)
    {
        var confidant = ConfidantId(row);

        if (confidant == 0) return false;

        var slot = Slot(confidant);

        if (slot == 0)
        {
            // The swap partner's slot stands in while this one is missing.
            var master = FixedPartner(confidant);
            // With neither this slot nor the partner's slot, the ability is not available.
            if (master == 0 || (slot = Slot(master)) == 0) return false;
        }

        // The entry is read from the resolved confidant's row, at the same column the scan found.
        var entry = table + (confidant * 120) + (i * 12);
        byte type = 0;
        short rank = 0;
        int flag = 0;
        ushort ownRank = 0;

        if (!Utils.TryReadRaw(entry, &type, 1) ||
            !Utils.TryReadRaw(entry + 2, &rank, 2) ||
            !Utils.TryReadRaw(entry + 8, &flag, 4) ||
            !Utils.TryReadRaw(slot + 8, &ownRank, 2)) return null;

        // This looks up the confidant's own slot again. It is zero when the partner's slot stood
        // in, and then the mode gate is skipped.
        var primary = Slot(confidant);

        if (primary != 0)
        {
            ushort mode = 0;

            if (!Utils.TryReadRaw(primary + 4, &mode, 2)) return null;

            // Bit 0 or bit 1 of the slot's mode disables entries of type bit 1.
            if (((mode & 1) != 0 && (type & 2) != 0) ||
                (mode & 2) != 0 && (type & 2) != 0) return false;
        }

        // Overrides are 8-byte records, with the ability id at +0 and the flag at +4, read up to
        // 512 of them.
        if (!Table(Overrides, out var overrides, out var overrideCount)) return null;

        for (var lp = 0; lp < overrideCount && lp < 512; lp++)
        {
            short what = 0;
            uint flg = 0;

            if (!Utils.TryReadRaw(overrides + (lp * 8), &what, 2) ||
                !Utils.TryReadRaw(overrides + (lp * 8) + 4, &flg, 4)) return null;

            if (what != ability) continue;

            // A set override grants the ability before the block and rank gates are checked, so
            // this order matters.
            if (GameFlags.IsSet(flg) == true) return true;
        }

        if (!Table(Blocks, out var blocks, out _)) return null;

        int blocked = 0;

        // Block flags are 8 bytes per ability id, at +4. Ability 80 is read at 4 + 640 = 644.
        if (!Utils.TryReadRaw(blocks + 4 + ((nint)ability * 8), &blocked, 4)) return null;

        // A zero flag means no block.
        if (blocked != 0 && GameFlags.IsSet((uint)blocked) == true) return false;

        // The rank is compared with the slot in use, which may be the partner's slot.
        if (rank > ownRank) return false;

        // A flag that can't be read counts as not set.
        if (flag != 0 && GameFlags.IsSet((uint)flag) != true) return false;

        // Type bit 2 marks further conditions, and those are left undecided.
        if ((type & 4) == 0) return true;

        return null;
    }

    /// <summary>
    /// The pointer at `at` leads to a block. Its data starts 16 + offset bytes in, and the count
    /// sits 8 bytes into the data. An offset of 0x20 puts the data at +0x30 and the count at +0x38.
    /// A pointer below 0x10000 is taken as not loaded.
    /// </summary>
    static unsafe bool Table(nint at, out nint data, out int count)
    {
        data = 0;
        count = 0;
        nint address = 0;
        uint offset = 0;
        int number = 0;

        if (!Utils.TryReadRaw(at, &address, 8) ||
            address < 0x10000 ||
            !Utils.TryReadRaw(address + 16, &offset, 4) ||
            !Utils.TryReadRaw(address + 16 + (nint)offset + 8, &number, 4)) return false;

        data = address + 16 + (nint)offset;
        count = number;
        return true;
    }

    /// <summary>
    /// Scans 24 slots, 16 bytes each, matching the id at +6. Returns the slot's address, or 0 when
    /// the id is not found or the state can't be read.
    /// </summary>
    static unsafe nint Slot(int cid)
    {
        if (cid == 0) return 0;

        nint state = 0;

        if (!Utils.TryReadRaw(States, &state, 8) || state < 0x10000) return 0;

        for (int lp = 0; lp < 24; lp++)
        {
            ushort id = 0;

            if (!Utils.TryReadRaw(state + (lp * 16) + 6, &id, 2)) return 0;

            if (id == cid) return state + (lp * 16);
        }

        return 0;
    }

    // A row is the confidant it codes while that one has a slot; otherwise
    // the first swap target, via the swap table and then the fixed pairs,
    // that has one.
    static int ConfidantId(int row)
    {
        if (Slot(row) != 0) return row;

        var target = TablePartner(row);

        if (target != row)
        {
            if (target != 0 && Slot(target) != 0) return target;

            var master = FixedPartner(target);

            if (master != target && master != 0 && Slot(master) != 0) return master;
        }

        target = FixedPartner(row);

        if (target != row)
        {
            if (target != 0 && Slot(target) != 0) return target;

            var second = TablePartner(target);

            if (second != target)
            {
                if (second != 0 && Slot(second) != 0) return second;

                var master = FixedPartner(second);

                if (master != second && master != 0 && Slot(master) != 0) return master;
            }
        }

        // With no slot found, the row itself is returned, and Check then stops at the slot lookup.
        return row;
    }

    /// <summary>
    /// Fixed pairs in both directions, for example 3 and 23. Unlisted ids map to themselves.
    /// </summary>
    internal static int FixedPartner(int id)
    {
        return id switch
        {
            3 => 23,
            4 => 24,
            7 => 25,
            10 => 26,
            11 => 27,
            14 => 28,
            15 => 29,
            16 => 30,
            18 => 31,
            21 => 32,
            23 => 3,
            24 => 4,
            25 => 7,
            26 => 10,
            27 => 11,
            28 => 14,
            29 => 15,
            30 => 16,
            31 => 18,
            32 => 21,
            33 => 34,
            34 => 33,
            36 => 37,
            37 => 36,
            _ => id,
        };
    }

    // The swap table's two pairs: the first half maps to the second while
    // the pair's flag is set, the second maps back while it is clear.
    static unsafe int TablePartner(int id)
    {
        for (int lp = 0; lp < 2; lp++)
        {
            ushort a = 0;
            ushort b = 0;
            uint flag = 0;

            // An unreadable pair leaves the id unchanged.
            if (!Utils.TryReadRaw(Swaps + (lp * 8), &a, 2) ||
                !Utils.TryReadRaw(Swaps + (lp * 8) + 2, &b, 2) ||
                !Utils.TryReadRaw(Swaps + (lp * 8) + 4, &flag, 4)) return id;

            if (a == id && GameFlags.IsSet(flag) == true) return b;
            // A flag that can't be read matches neither branch.
            if (b == id && GameFlags.IsSet(flag) == false) return a;
        }

        return id;
    }
}
