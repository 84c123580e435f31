using p5r.accessibility.Components;

namespace p5r.accessibility.Native;

/// <summary>Personas: the currently equipped one and the player's whole stock.</summary>
internal static class PersonaData
{
    /// <summary>
    /// Skills holds only non-zero ids in cell order. Stats holds the five stat bytes.
    /// </summary>
    internal record struct Entry(int Id, string Name, string? Arcana, int Level, int[] Skills, int[] Stats);

    private const int InUse = 0x2851D70;
    private const int Stock = 0x2851D74;
    /// <summary>
    /// Each cell is 48 bytes, so cell n is at Stock + n * 48 and the whole stock is 1536 bytes.
    /// </summary>
    private const int StockSize = 48;
    private const int MaxStock = 32;
    private const int BaseTable = 0x2361AB0;
    /// <summary>
    /// In each 14-byte base record, byte 2 is the arcana id and byte 3 is the base level.
    /// </summary>
    private const int BaseSize = 14;
    private const int SectionArcana = 0;
    private const int Registry = 0x2855E40;
    private const uint TraitsOpen = 0x856;
    private const int TraitHelpSlot = 20;
    private const int TraitKind = 3;
    /// <summary>
    /// A trait whose name reads as this placeholder is treated as no trait.
    /// </summary>
    private const string TraitBlank = "RESERVE";

    /// <summary>The stock cell the equipped persona occupies, or -1 when it cannot be read.</summary>
    internal static unsafe int SlotInUse()
    {
        uint slot = 0;
        // A value of 32 or more is treated as unreadable, because it would not name a cell.
        return Utils.TryReadRaw(Utils.BaseAddress + InUse, &slot, 4) && slot < MaxStock ? (int)slot : -1;
    }

    /// <summary>One stock cell, by index. Null for a cell that is empty or cannot be read.</summary>
    internal static Entry? Get(int slot) => slot is < 0 or >= MaxStock ? null : At(Utils.BaseAddress + Stock + (slot * StockSize));

    /// <summary>
    /// Whether a stock cell is flagged as in lockdown.
    /// </summary>
    internal static bool InLockdown(int slot) => slot is >= 0 and < MaxStock && InLockdownAt(Utils.BaseAddress + Stock + (slot * StockSize));

    /// <summary>
    /// Whether the game's registry marks this persona, from the low bit of its record's first byte.
    /// </summary>
    internal static unsafe bool Registered(int personaId)
    {
        byte flags = 0;
        // Ids run from 1 to 463. The registry records use the same 48-byte stride as the stock.
        return personaId is > 0 and < 464
            && Utils.TryReadRaw(Utils.BaseAddress + Registry + (personaId * StockSize), &flags, 1)
            && (flags & 1) != 0;
    }

    /// <summary>
    /// The persona's base level, from the game's persona table.
    /// </summary>
    internal static unsafe int? BaseLevel(int personaId)
    {
        byte level = 0;

        // A base level of 0 or 100 and above gives null.
        return personaId > 0
            && Utils.TryReadRaw(Utils.BaseAddress + BaseTable + (personaId * BaseSize) + 3, &level, 1)
            && level is > 0 and < 100
            ? (int)level
                : null;
    }

    /// <summary>
    /// The stock as persona id to level, empty cells left out.
    /// </summary>
    internal static unsafe Dictionary<int, int> StockLevels()
    {
        var result = new Dictionary<int, int>();
        // The whole stock comes in one 1536-byte read instead of 32 small ones.
        var stock = new byte[StockSize * MaxStock];
        fixed (byte* raw = stock)
        {
            if (!Utils.TryReadRaw(Utils.BaseAddress + Stock, raw, stock.Length))
            {
                return result;
            }
        }

        for (var slot = 0; slot < MaxStock; slot++)
        {
            // The id is at byte 2 and the level at byte 4 of each cell, the same layout At reads.
            var id = BitConverter.ToUInt16(stock, (slot * StockSize) + 2);
            var level = BitConverter.ToUInt16(stock, (slot * StockSize) + 4);
            if (id != 0 && level is >= 1 and <= 99)
            {
                // If the same persona id appears twice, the first cell's level is kept.
                result.TryAdd(id, level);
            }
        }

        return result;
    }

    /// <summary>Whether the stock carries a persona at all, whatever its level.</summary>
    internal static bool InStock(int personaId) => StockLevels().ContainsKey(personaId);

    /// <summary>Whether a stock entry is flagged as a lockdown persona.</summary>
    internal static unsafe bool InLockdownAt(nint entry)
    {
        ushort flags = 0;
        // The lockdown mark is bit 0x200 of the cell's first ushort.
        return Utils.TryReadRaw(entry, &flags, 2) && (flags & 0x200) != 0;
    }

    /// <summary>The persona in one stock cell, or null when the cell is unused or cannot be read.</summary>
    internal static unsafe Entry? At(nint entry)
    {
        byte* e = stackalloc byte[StockSize];
        if (!Utils.TryReadRaw(entry, e, StockSize))
        {
            return null;
        }

        int personaId = *(ushort*)(e + 2), level = *(ushort*)(e + 4);
        if (personaId == 0 || level is < 1 or > 99)
        {
            return null;
        }

        // A persona with no name text is treated the same as an empty cell.
        var name = ItemText.Name(4, personaId);
        if (name is null)
        {
            return null;
        }

        var skills = new List<int>();
        // Eight skill ushorts sit at bytes 12 to 27. Zero entries are skipped, so the array length
        // varies.
        for (var s = 0; s < 8; s++)
        {
            var skill = *(ushort*)(e + 12 + (s * 2));
            if (skill > 0)
            {
                skills.Add(skill);
            }
        }

        var stats = new int[5];
        for (var i = 0; i < 5; i++)
        {
            // Strength, Magic, Endurance, Agility, Luck.
            stats[i] = e[28 + i];
        }

        return new Entry(personaId, name, Arcana(personaId), level, [.. skills], stats);
    }

    /// <summary>The arcana name for a persona id, from the game's persona table.</summary>
    internal static unsafe string? Arcana(int personaId)
    {
        byte id = 0;
        // The arcana byte is an index into text section SectionArcana.
        return personaId > 0 && Utils.TryReadRaw(Utils.BaseAddress + BaseTable + (personaId * BaseSize) + 2, &id, 1)
            ? ItemText.Name(SectionArcana, id)
                : null;
    }

    /// <summary>
    /// The spoken trait line: its name, then its help text when the game has one. Null when the game
    /// gave no name.
    /// </summary>
    internal static string? TraitLine(int trait) =>
        TraitOfId(trait) is not var (name, help) ? null : help is null ? $"Trait: {name}." : $"Trait: {name}. {help}";

    /// <summary>
    /// Trait id to its name and help line, both read from the game's own text. Null when the game
    /// gave no name or the traits flag is not set.
    /// </summary>
    internal static (string Name, string? Help)? TraitOfId(int trait) =>
        trait <= 0 || !GameFlags.IsSet(TraitsOpen).GetValueOrDefault()
        || ItemText.Name(5, trait) is not { Length: > 0 } name || name == TraitBlank
            ? null
            : (name, MessagePanel.MessageCount(TraitHelpSlot) > trait
                && MessagePanel.ReadMessage(TraitHelpSlot, trait)?.Trim() is { Length: > 0 } help ? help : null);

    /// <summary>
    /// The trait in a persona's learnset: the protagonist's from the persona table, a party member's
    /// from the party table. 0 when there is none or it cannot be read.
    /// </summary>
    internal static unsafe int TraitOf(int personaId, int member = 1)
    {
        if (member == 1)
        {
            // A protagonist learnset is 70 bytes: a 6-byte header, then 16 four-byte entries. In
            // each entry, byte 0 is the level, byte 1 the kind and bytes 2 and 3 the id. The first
            // trait entry wins.
            byte* cell = stackalloc byte[70];
            if (!Utils.TryReadRaw(Utils.BaseAddress + 0x2363410 + (personaId * 70), cell, 70))
            {
                return 0;
            }

            for (var slot = 0; slot < 16; slot++)
            {
                if (cell[6 + (slot * 4) + 1] == TraitKind)
                {
                    return *(ushort*)(cell + 6 + (slot * 4) + 2);
                }
            }

            return 0;
        }

        // Only members 2 to 10 have rows here, and member 9 is excluded.
        if (member is < 2 or > 10 or 9)
        {
            return 0;
        }

        // Each 622-byte party entry starts with its member id. Only the first 64 entries are
        // searched.
        byte* entry = stackalloc byte[622];
        for (var cell = 0; cell < 64; cell++)
        {
            if (!Utils.TryReadRaw(Utils.BaseAddress + 0x236B2F0 + (cell * 622), entry, 622))
            {
                return 0;
            }

            if (*(ushort*)entry != member)
            {
                continue;
            }

            // 32 entries starting at byte 4 end at byte 131.
            for (var slot = 0; slot < MaxStock; slot++)
            {
                if (entry[4 + (slot * 4) + 1] == TraitKind)
                {
                    return *(ushort*)(entry + 4 + (slot * 4) + 2);
                }
            }

            return 0;
        }

        return 0;
    }

    /// <summary>
    /// The next skill a persona learns above the given level: the level it comes at, its name and id.
    /// </summary>
    internal static unsafe (int Level, string Name, int Id)? NextSkill(int personaId, int level, int member = 1)
    {
        // Entries of kind 1 are skills.
        if (member == 1)
        {
            var cell = stackalloc byte[70];
            byte start = 0;
            if (!Utils.TryReadRaw(Utils.BaseAddress + BaseTable + (personaId * BaseSize) + 3, &start, 1)
                || !Utils.TryReadRaw(Utils.BaseAddress + 0x2363410 + (personaId * 70), cell, 70))
            {
                return null;
            }

            for (var slot = 0; slot < 16; slot++)
            {
                var entry = cell + 6 + (slot * 4);
                // Protagonist learn levels are offsets from the base level, so base 20 with offset
                // 3 is learned at 23.
                var learnLevel = start + *entry;
                if (entry[1] == 1 && learnLevel > level)
                {
                    var skillId = *(ushort*)(entry + 2);
                    if (skillId > 0)
                    {
                        var skillName = ItemText.Name(1, skillId);
                        // A skill with no name ends the search; later skills are not tried.
                        return skillName is null ? null : (learnLevel, skillName, skillId);
                    }
                }
            }

            return null;
        }

        if (member is < 2 or > 10
            || member == 9)
        {
            return null;
        }

        // Reading 132 bytes covers the id word plus 32 four-byte entries, 4 + 128.
        var row = stackalloc byte[132];
        for (var cell = 0; cell < 49; cell++)
        {
            if (!Utils.TryReadRaw(Utils.BaseAddress + 0x236B2F0 + (cell * 622), row, 132))
            {
                return null;
            }

            if (*(ushort*)row != member)
            {
                continue;
            }

            for (var slot = 0; slot < MaxStock; slot++)
            {
                var e = row + 4 + (slot * 4);
                // Party learnset levels are absolute, with no base level added.
                int lvl = *e;
                if (e[1] == 1 && lvl > level)
                {
                    var skillId = *(ushort*)(e + 2);
                    if (skillId > 0)
                    {
                        var skillName = ItemText.Name(1, skillId);
                        return skillName is null ? null : (lvl, skillName, skillId);
                    }
                }
            }

            return null;
        }

        return null;
    }

    /// <summary>The five stats with their names, in stock order.</summary>
    internal static string StatLine(int[] stats) =>
        string.Join(", ", stats.Select((v, i) => $"{StatNames[i]} {v}")) + ".";

    /// <summary>The skill names for a persona, in stock order.</summary>
    internal static string SkillLine(int[] skills) =>
        "Skills: " + string.Join(", ", skills.Select(s => ItemText.Name(1, s)).Where(n => n is not null)) + ".";

    /// <summary>
    /// The same order as stat bytes 28 to 32 in a stock cell.
    /// </summary>
    private static readonly string[] StatNames = ["Strength", "Magic", "Endurance", "Agility", "Luck"];
}
