using p5r.accessibility.Components;

namespace p5r.accessibility.Native;

/// <summary>Item-table field reads. Sections and offsets come from ItemTable.cs.</summary>
internal static class ItemData
{
    internal const int TypeMelee = 0;
    internal const int TypeArmor = 1;
    internal const int TypeAccessory = 2;
    internal const int TypeOutfit = 7;
    internal const int TypeRanged = 8;
    private const int TypeConsumable = 3;

    // ---- tables ------------------------------------------------------------
    // Per-type row pointer slots and count slots, with each type's row stride.
    // Every read below re-checks the index against the type's count.
    //
    //                                  item+      count+     row+
    private static readonly (int ItemSlot, int CountSlot, int Stride)[] Tables =
    [
        (0x028DF2E8, 0x028DF2F0,  48),   // 0 Melee
        (0x028DF2B8, 0x028DF2C0,  48),   // 1 Armor
        (0x028DF2B0, 0x028DF2AC,  64),   // 2 Accessory
        (0x028DF2C8, 0x028DF2C4,  48),   // 3 Consumable
        (0x028DF2D0, 0x028DF2D8,  12),   // 4 Key items
        (0x028DF2E0, 0x028DF2DC,  44),   // 5 Valuables
        (0x028DF300, 0x028DF308,  24),   // 6 Unknown
        (0x028DF2F8, 0x028DF2F4,  32),   // 7 Clothing
        (0x028DF310, 0x028DF30C, 132),   // 8 Firearms
    ];

    private const int EffectHelpSlot = 5;            // q_sys_help.bf
    private const int PartsAt = 50;
    private const int PartSize = 10;
    private const int PartCount = 8;
    private const int PartsHelpSlot = 18;
    private const int RecentItems = 0x02855184;
    private const int RecentCount = 30;

    private static readonly nint FittedParts = unchecked((nint)0x142869770L);
    private static readonly nint PartNames = unchecked((nint)0x142900100L);

    /// Owned counts, one byte per item, by type: Melee 0x400, Armor 0x400,
    /// Accessory 0x200, Consumable 0x400, Key items 0x100, Valuables 0x400,
    /// unknown 0x400, Outfit 0x200, Firearms 0x400.
    private static readonly (int Slot, int Width)[] OwnedCounts =
    [
        (0x02853784, 1024),
        (0x02853B84, 1024),
        (0x02853F84, 512),
        (0x02854184, 1024),
        (0x02854584, 256),
        (0x02854684, 1024),
        (0x02854A84, 1024),
        (0x02854E84, 512),
        (0x02855084, 1024),
    ];

    /// Price field offset by type; Key items have none.
    private static readonly int[] PriceOffsets = [36, 36, 32, 16, -1, 12, 16, 20, 40];

    /// Reads the first bytes of an item's row, rejecting reads past the row
    /// stride and indices past the type's count.
    private static unsafe bool Record(int itemId, byte* rec, int want)
    {
        // Bits 12 to 15 of an item id give the type and the low 12 bits give the row. For example,
        // 0x8005 is Firearms row 5.
        int type = itemId >> 12 & 15;
        if (type >= Tables.Length) return false;
        var (itemSlot, countSlot, stride) = Tables[type];
        // Reads longer than the stride would run into the next row, so they are refused. Key
        // items, with a 12-byte stride, therefore fail any read over 12 bytes.
        if (want > stride) return false;
        nint rows = 0;
        ushort count = 0;
        // Row pointers below 0x10000 are treated as unset.
        if (!Utils.TryReadRaw(Utils.BaseAddress + itemSlot, &rows, 8) || rows < 0x10000) return false;
        if (!Utils.TryReadRaw(Utils.BaseAddress + countSlot, &count, 2) || (itemId & 0xFFF) >= count) return false;
        // Example: Armor row 3 starts at rows + 3 * 48 = rows + 144.
        return Utils.TryReadRaw(rows + (nint)(itemId & 0xFFF) * stride, rec, want);
    }

    // ---- stat rows -----------------------------------------------------------
    // Melee reads [item+16]/[18].
    // Firearms read [item+16]/[18]/[20], or the fitted part's band when one
    // is fitted.
    // Armor reads [item+14]/[16].

    /// Bonus field names, in the game's own order.
    private static readonly string[] BonusNames = ["Strength", "Magic", "Endurance", "Agility", "Luck"];

    internal static unsafe List<(string name, int value)> Stats(int itemId)
    {
        var stats = new List<(string, int)>();
        byte* r = stackalloc byte[0x20];
        // Types whose stride is under 32 bytes (Key items, type 6) fail here and get no stats.
        if (!Record(itemId, r, 0x20)) return stats;
        int type = (itemId >> 12) & 15;
        switch (type)
        {
            case 0:   // Melee (+16/+18)
                stats.Add(("Attack", *(ushort*)(r + 16)));
                stats.Add(("Accuracy", *(ushort*)(r + 18)));
                break;
            case 8:   // Firearms: [item+16/+18/+20] unfitted, the parts band fitted
                int part = FittedPart(itemId);
                byte* p;
                byte* pr = stackalloc byte[0x84];
                // Eight 10-byte part entries start at +50, and the stats begin 2 bytes into each.
                // Part 2 reads from 50 + 20 + 2 = 72. If the 132-byte read fails, the unfitted
                // stats at +16 are used.
                int off = part >= 0 && Record(itemId, pr, 0x84) ? 50 + part * 10 + 2 : -1;
                p = off >= 0 ? pr + off : r + 16;
                stats.Add(("Attack", *(ushort*)(p)));
                stats.Add(("Accuracy", *(ushort*)(p + 2)));
                stats.Add(("Rounds", *(ushort*)(p + 4)));
                break;
            case 1:   // Armor (+14 Def, +16 Eva)
                stats.Add(("Defense", *(ushort*)(r + 14)));
                stats.Add(("Evasion", *(ushort*)(r + 16)));
                break;
        }
        return stats;
    }

    /// Bonus field start and effect-id offset by type.
    private static (int Flag, int Help) EffectFields(int type) => type switch
    {
        0 => (20, 26),
        8 => (22, 28),
        1 => (18, 24),
        2 => (14, -1),
        _ => (-1, -1),
    };

    internal static unsafe string? Effect(int itemId)
    {
        byte* r = stackalloc byte[0x20];
        if (!Record(itemId, r, 0x20)) return null;
        int type = (itemId >> 12) & 15, part = type == 8 ? FittedPart(itemId) : -1;
        var parts = new List<string>();
        var (flags, help) = EffectFields(type);
        // Five bonus bytes follow the start offset, and zero bytes are left out. Melee reads bytes
        // 20 to 24.
        if (flags >= 0) for (int i = 0; i < 5; i++) if (r[flags + i] != 0) parts.Add($"{BonusNames[i]} +{r[flags + i]}");
        // Accessories carry no effect id; the other types read it from their
        // record, Firearms from the fitted part when one is fitted.
        int effect = help < 0 ? 0 : *(ushort*)(r + help);
        // A fitted part's effect replaces the record's own effect.
        if (type == 8 && part >= 0 && PartResult(itemId, part) is { } result) effect = result.Effect;
        if (EffectName(effect) is { } name) parts.Add(name);
        if (type == 2)
        {
            // Accessories name their skill at +20.
            ushort skill = *(ushort*)(r + 20);
            if (skill > 0 && ItemText.Name(ItemText.SectionSkill, skill) is { } skillName)
                parts.Add($"Skill: {skillName}");
        }
        // Null when there are no bonuses, no effect name and no skill.
        return parts.Count != 0 ? string.Join(", ", parts) : null;
    }

    /// The trimmed name from the effect message bank (msg/common/eff_list.bmd);
    /// "None" is nothing.
    internal static string? EffectName(int effectId) =>
        effectId > 0 && p5r.accessibility.Components.MessagePanel.ReadMessage(EffectHelpSlot, effectId) is { Length: > 0 } name
            ? name.Trim() is var t && t != "None" ? t : null
            : null;

    /// The item's fitted part (1..8 in the game, 0..7 here), -1 when none.
    internal static unsafe int FittedPart(int itemId)
    {
        byte p = 0;
        if ((itemId >> 12 & 15) != 8 || !Utils.TryReadRaw(FittedParts + (itemId & 0xFFF), &p, 1)) return -1;
        // The game stores 1 to 8. Zero or anything above 8 means no part is fitted.
        return p is < 1 or > 8 ? -1 : p - 1;
    }

    /// One Firearms part's attack, accuracy, rounds and effect.
    internal static unsafe (int Attack, int Accuracy, int Rounds, int Effect)? PartResult(int itemId, int part)
    {
        if ((itemId >> 12 & 15) != 8 || part is < 0 or > 7) return null;
        byte* r = stackalloc byte[0x84];
        if (!Record(itemId, r, 0x84)) return null;
        // Word 0 of each part entry is not read. Words 1 to 4 are attack, accuracy, rounds and
        // effect, matching the +2 offset used in Stats.
        var s = (ushort*)(r + 50 + part * 10);
        return (s[1], s[2], s[3], s[4]);
    }

    /// The selected firearm's fitted part name.
    internal static string? PartName(int part) => part is < 0 or > 7 ? null : FtdTable.Text(PartNames, (uint)part, 48);

    /// The part description from its help slot, read only when the slot
    /// holds all eight parts.
    internal static string? PartDescription(int part) =>
        part is >= 0 and < 8 && MessagePanel.MessageCount(PartsHelpSlot) == 8
            ? MessagePanel.ReadMessage(PartsHelpSlot, part) : null;

    /// Accessory [item+20] skill id, bounded to < 0x44c. 0 when not an
    /// accessory or when the raw read fails.
    internal static unsafe int AccessorySkill(int itemId)
    {
        byte* r = stackalloc byte[0x20];
        // Only ids 1 to 1099 are returned.
        return (itemId >> 12 & 15) == 2 && Record(itemId, r, 0x20)
            && *(ushort*)(r + 20) is > 0 and < 1100 ? *(ushort*)(r + 20) : 0;
    }

    /// The record's flag dword: owned, new, bag place/visibility bits
    /// (Consumables bits 30–31 at FUN_140080f80/FUN_140081190; Valuables
    /// bits 30–31 at FUN_14007e190/FUN_14007e240), place/bag/category/name
    /// for Firearms at FUN_140064b50 @ 140064be8, and the reference's
    /// null-item predicate mask revealed&~used for Melee/Accessory/Outfit/
    /// Shields (FUN_140061e30 @ 140061f8c).
    internal static unsafe uint? Flags(int itemId)
    {
        byte* r = stackalloc byte[4];
        return Record(itemId, r, 4) ? *(uint*)(r + 0) : null;
    }

    /// Equipped mask by character at +8 for Melee, Armor, Accessory, Outfit
    /// and Firearms.
    internal static unsafe uint? EquipMask(int itemId)
    {
        int type = itemId >> 12 & 15;
        if (type is not (0 or 1 or 2 or 7 or 8)) return null;
        byte* r = stackalloc byte[12];
        return Record(itemId, r, 12) ? *(uint*)(r + 8) : null;
    }

    /// Consumable [item+12] — the Damage getter FUN_1400804b0 @ 140080cfb.
    internal static unsafe int Skill(int itemId)
    {
        byte* r = stackalloc byte[16];
        // Only ids 1 to 999 are returned.
        return (itemId >> 12 & 15) == 3 && Record(itemId, r, 16) && *(ushort*)(r + 12) is > 0 and < 1000
            ? *(ushort*)(r + 12) : 0;
    }

    /// The owned count of an item, -1 when out of range or unreadable.
    internal static unsafe int Owned(int itemId)
    {
        int type = itemId >> 12 & 15;
        int index = itemId & 0xFFF;
        byte o = 0;
        // The width bounds the index. Accessory index 0x250 (592) is at least 512, so it returns
        // -1.
        return type >= OwnedCounts.Length || index >= OwnedCounts[type].Width ||
            !Utils.TryReadRaw(Utils.BaseAddress + OwnedCounts[type].Slot + index, &o, 1) ? -1 : o;
    }
    // ---- world ids (p5_allitemdata.json §3) ---------------------------------

    /// The record's price field; Key items have none and read 0.
    internal static unsafe int Price(int itemId)
    {
        int type = itemId >> 12 & 15;
        if (type >= PriceOffsets.Length || PriceOffsets[type] < 0) return 0;
        byte* r = stackalloc byte[0x30];
        // The read covers the four price bytes. Firearms need 40 + 4 = 44 bytes, which fits both
        // the 132-byte stride and the 48-byte buffer.
        int off = PriceOffsets[type] + 4;
        return !Record(itemId, r, off) ? 0 : *(int*)(r + PriceOffsets[type]);
    }

    /// Save-cell bits used in place of a selling price: bit 23 always;
    /// otherwise Consumables with bit 29, without bit 22, and with any of
    /// bits 3, 8 or 9 in the half-word at +10, bar a few fixed ids.
    internal static unsafe bool SoldOutAsBought(int itemId)
    {
        byte* r = stackalloc byte[0x40];
        // Twelve bytes cover the flag dword and the half-word at +10.
        if (!Record(itemId, r, 12)) return false;
        uint flags = *(uint*)r;
        if ((flags & (1u << 23)) != 0) return true;
        if ((flags & (1u << 22)) != 0 || (flags & (1u << 29)) == 0 || (itemId >> 12 & 15) != 3) return false;
        // 0x308 is bits 3, 8 and 9. The unsigned subtraction excludes only ids 0x3047 to 0x3049,
        // because ids below 0x3047 wrap to large values.
        return (*(ushort*)(r + 10) & 0x308) != 0 && (ushort)(itemId - 0x3047) >= 3 &&
            itemId != 0x30F7 && itemId != 0x32AD;
    }

    /// The recently-received queue, 30 slots of dword [15:0] item id + [16]
    /// flag, compacted newest-first on every receive path.
    internal static unsafe bool IsNew(int itemId)
    {
        uint* queue = stackalloc uint[RecentCount];
        // 120 bytes is 30 dwords.
        if (!Utils.TryReadRaw(Utils.BaseAddress + RecentItems, queue, 120)) return false;
        // The first matching entry decides. If its bit 16 is clear, false is returned without
        // scanning later entries.
        for (int i = 0; i < RecentCount; i++) if ((int)(queue[i] & 0xFFFF) == itemId) return (queue[i] & 0x10000) != 0;
        return false;
    }
}
