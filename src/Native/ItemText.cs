using System.Numerics;
using System.Text;
using Vector4 = System.Numerics.Vector4;
using p5r.accessibility.Components;

namespace p5r.accessibility.Native;

/// <summary>Section-table string reads. Sections and offsets come from ItemTable.cs.</summary>
internal static class ItemText
{
    // Section table: id table slot, 2-byte id count slot, string section slot.
    private static readonly (int ItemSection, int CountSlot, int NameSection)[] Sections =
    [
        (0x028E7A28, 0x028E7A38, 0x028E7A30),
        (0x028E7A40, 0x028E7A3C, 0x028E7A48),
        (0x028E7A50, 0x028E7A60, 0x028E7A58),
        (0x028E7A68, 0x028E7A64, 0x028E7A70),
        (0x028E7A78, 0x028E7A88, 0x028E7A80),
        (0x028E7AA0, 0x028E7AB0, 0x028E7AA8),
        (0x028E7AB8, 0x028E7AB4, 0x028E7AC0),
        (0x028E7AC8, 0x028E7AD8, 0x028E7AD0),
        (0x028E7AE0, 0x028E7ADC, 0x028E7AE8),
        (0x028E7AF0, 0x028E7B00, 0x028E7AF8),
        (0x028E7B08, 0x028E7B04, 0x028E7B10),
        (0x028E7B18, 0x028E7B28, 0x028E7B20),
        (0x028E7A98, 0x028E7A8C, 0x028E7A90),
        (0x028E7B30, 0x028E7B2C, 0x028E7B38),
        (0x028E7B40, 0x028E7B50, 0x028E7B48),
        (0x028E7B58, 0x028E7B54, 0x028E7B60),
        (0x028E7B68, 0x028E7B78, 0x028E7B70),
        (0x028E7B80, 0x028E7B7C, 0x028E7B88),
        (0x028E7B90, 0x028E7BA0, 0x028E7B98),
    ];

    // Name getter per section — FUN_1409dafb0 cases 10–16 (p5_allitemdata.json §5).
    internal const int SectionSkill = 1;   // FUN_1409dc7f0 (Melee slot)
    internal const int SectionPersona = 4; // FUN_1409df0b0 (Key Item… slot)
    internal const int SectionTrait = 5;   // FUN_1409e25c0 (Consumable slot)
    internal const int SectionPartyGiven = 15; // FUN_1409becb0 → DAT_1409de210 (party-given, item+16)

    internal static unsafe string? Name(int section, int index)
    {
        // The unsigned cast also rejects negative sections.
        if ((uint)section >= (uint)Sections.Length || index < 0) return null;
        var (idTable, cnt, nameSection) = Sections[section];
        ushort count = 0, offset = 0;
        nint id2Sec = 0, strSec = 0;
        if (!Utils.TryReadRaw(Utils.BaseAddress + cnt, &count, 2) || index >= count) return null;
        // Pointer slots hold the table bases; both must look like real pointers.
        if (!Utils.TryReadRaw(Utils.BaseAddress + idTable, &id2Sec, 8) || id2Sec < 0x10000) return null;
        if (!Utils.TryReadRaw(Utils.BaseAddress + nameSection, &strSec, 8) || strSec < 0x10000) return null;
        // The id table holds 2-byte offsets into the string section. The name is decoded from the
        // string section base plus that offset, up to 64 bytes.
        if (!Utils.TryReadRaw(id2Sec + index * 2, &offset, 2)) return null;
        return Decode(strSec + offset, 64);
    }

    private static unsafe int SectionCount(int section)
    {
        ushort count = 0;
        return (uint)section < (uint)Sections.Length &&
            Utils.TryReadRaw(Utils.BaseAddress + Sections[section].CountSlot, &count, 2)
                ? count : -1;
    }

    /// <summary>Item name from its section table (Get Entry Name, FUN_14040bbb0).</summary>
    internal static string? ItemName(int itemId)
    {
        if (itemId <= 0) return null;
        int section = itemId >> 12 & 15;
        // Types 9 to 15 have no section and give null.
        string? name = section < TypeSection.Length ? Name(TypeSection[section], itemId & 0xFFF) : null;
        // Placeholder entries whose names start with "BLANK" give null.
        return name is not null && name.StartsWith("BLANK", StringComparison.Ordinal) ? null : name;
    }

    /// <summary>Item type → section for ItemName (FUN_14040bbb0 / FUN_14040baa0 switches).</summary>
    private static readonly int[] TypeSection = [11, 7, 6, 8, 9, 10, 14, 13, 18];
    /// <summary>Item type → q_sys_help.bf slot for ItemDescription (ret_msginfo_ptr at job 3).</summary>
    private static readonly int[] TypeHelpSlot = [1, 3, 4, 6, 7, 9, 11, 12, 2];

    /// <summary>
    /// Item description from q_sys_help.bf, read only when the help slot holds
    /// one message per entry of the item's section.
    /// </summary>
    internal static string? ItemDescription(int itemId)
    {
        int section = itemId >> 12 & 15;
        if (section >= TypeSection.Length) return null;
        int slot = TypeHelpSlot[section];
        // A count mismatch, including an unreadable section count of -1, gives null instead of a
        // message from the wrong row.
        if (MessagePanel.MessageCount(slot) != SectionCount(TypeSection[section])) return null;
        string? text = MessagePanel.ReadMessage(slot, itemId & 0xFFF);
        // Untranslated entries ship with CJK text; they are not read out.
        return text is not null && text.Any(static c => c is >= '\u4E00' and <= '\u9FFF' or >= '\u3040' and <= '\u30FF')
            ? null : text;
    }

    /// Bytes below 0x80 are ASCII; any other byte starts a two-byte game glyph.
    internal static unsafe string? Decode(nint addr, int max)
    {
        byte* b = stackalloc byte[0x80];
        // Caps max at the 0x80-byte stack buffer.
        if (max > 0x80) max = 0x80;
        if (!Utils.TryReadRaw(addr, b, max)) return null;
        var s = new StringBuilder();
        for (int i = 0; i < max && b[i] != 0;)
        {
            byte c = b[i];
            if (c < 0x80) { s.Append((char)c); i++; continue; }
            // A lead byte in the last position has no second byte and is dropped.
            if (i + 1 < max) s.Append(GameText.Glyph(c, b[i + 1]));
            i += 2;
        }
        string t = s.ToString().Trim();
        // A string that is empty or only whitespace gives null.
        return t.Length == 0 ? null : t;
    }
}
