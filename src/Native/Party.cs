using p5r.accessibility.Components;

namespace p5r.accessibility.Native;

/// <summary>The party roster and basic status, straight from memory.</summary>
/// <remarks>
/// <para>A slot with id 0 is empty.</para>
/// </remarks>
internal static class Party
{
    // The roster's first unit record, and the size of each record.
    private const int FirstUnit = 0x2851D30;
    /// <summary>
    /// Records sit back to back, so member n starts at FirstUnit + (n - 1) * UnitStride; member 3
    /// starts 0x540 past FirstUnit.
    /// </summary>
    private const int UnitStride = 0x2A0;

    // The highest member id the roster holds.
    private const int MaxId = 12;

    // The active party is stored as four ushort member ids, the leader first. An id of 0 is that
    // slot being empty.
    private const int LineUpAt = 0x2853770;

    /// <summary>The battle codename, falling back to the real name.</summary>
    /// <remarks>
    /// <para>The codename only comes first once the story has given it, see <see cref="CodenameKnown"/>.</para>
    /// </remarks>
    internal static string? BattleName(int id) =>
        CodenameKnown(id) ? (Codename(id) ?? Name(id)) : (Name(id) ?? Codename(id));

    /// <summary>Whether a party member's codename is known yet, going by story progress.</summary>
    /// <remarks>
    /// <para>Without a custom name on file the codename always counts.</para>
    /// </remarks>
    private static bool CodenameKnown(int id)
    {
        // With no custom name (empty, unreadable, or the default "Protagonist"), every codename
        // counts as known.
        if (PlayerName.Given is null or "Protagonist")
        {
            return true;
        }

        // Each member's reveal has its own test. Member 7 counts as known at every point except
        // when the last event is exactly 340/2. A flag that cannot be read (null) counts as set
        // for member 10.
        return id switch
        {
            1 or 2 or 3 => GameCounters.Get(0x91) is not < 30000,
            4 => GameCounters.Get(0x91) is not < 40000,
            5 => GameCounters.Get(0x92) is not < 40000,
            6 => GameCounters.Get(0x93) is not < 30000,
            7 => SequenceTracker.LastEvent is not { Major: 340, Minor: 2 },
            10 => GameFlags.IsSet(0x2E38) is not false,
            _ => true,
        };
    }

    /// <summary>The codename, or null when this member has none.</summary>
    internal static string? Codename(int id) =>
        id switch
        {
            10 when PlayerName.Given is null or "Protagonist" => "Mysterious Girl",
            _ when id >= 0 && id < Codenames.Length => Codenames[id],
            _ => null,
        };

    // Indexed by member id, so a lookup is one load rather than a switch.
    private static readonly string?[] Codenames =
    [
        null, "Joker", "Skull", "Mona", "Panther", "Fox", "Queen", "Noir", "Oracle", "Crow", "Violet",
    ];

    /// <summary>The member ids in the active slots, the first being the leader.</summary>
    internal static unsafe List<int> LineUp()
    {
        var line = new List<int>(4);
        ushort* ids = stackalloc ushort[4];
        // 8 bytes is the four ushort slots. If the read fails, the result is an empty line-up
        // rather than stale or partial ids.
        if (!Utils.TryReadRaw(Utils.BaseAddress + LineUpAt, ids, 8))
        {
            return line;
        }

        for (var slot = 0; slot < 4; slot++)
        {
            // The slots hold member ids, an empty slot is 0 and nothing past the last member means
            // the read ran off the end of the table.
            if (ids[slot] is > 0 and <= MaxId && !line.Contains(ids[slot]))
            {
                // A repeated id is kept only once. Slot order is preserved, so the leader stays
                // first.
                line.Add(ids[slot]);
            }
        }

        return line;
    }

    /// <summary>Adverse-condition bits for a member, 0 when they cannot be read.</summary>
    internal static unsafe uint Ailments(int id)
    {
        uint mask = 0;

        // The ailment word is the uint at byte 20 of the record. An id out of range or a failed
        // read gives 0, the same as having no ailments.
        if (id is < 1 or > MaxId
            || !Utils.TryReadRaw(Utils.BaseAddress + FirstUnit + ((id - 1) * UnitStride) + 20, &mask, 4))
        {
            return 0;
        }

        return mask;
    }

    /// <summary>Level, HP and SP for a member, read from the game's own copy of the roster.</summary>
    internal static unsafe (int Level, int Hp, int Sp)? Stats(int id)
    {
        if (id is < 1 or > MaxId)
        {
            return null;
        }

        // 20 uints is 80 bytes, which covers the id word at byte 8 through the level field at byte
        // 72.
        uint* record = stackalloc uint[20];
        if (!Utils.TryReadRaw(Utils.BaseAddress + FirstUnit + ((id - 1) * UnitStride), record, 80))
        {
            return null;
        }

        // Guard against reading past the end of the table: the index has to name this member.
        if ((int)record[2] != id)
        {
            return null;
        }

        // The protagonist's level is the uint at byte 24. Other members use the ushort at byte 72,
        // because ushort index 36 is 36 * 2 bytes in.
        var level = (int)(id == 1 ? record[6] : *((ushort*)record + 36));
        // A level outside 1 to 99 marks the record as unreadable. HP and SP are the uints at bytes
        // 12 and 16.
        return level is < 1 or > 99 ? null : (level, (int)record[3], (int)record[4]);
    }

    /// <summary>The experience a member is on and what the next level takes, or null where there is no next level.</summary>
    internal static unsafe (uint Current, uint? ToNext)? Exp(int id)
    {
        // Stats acts as a gate: it checks the id range and the record's id word before any
        // experience is read.
        if (Stats(id) is not var (level, _, _))
        {
            return null;
        }

        var unit = Utils.BaseAddress + FirstUnit + ((id - 1) * UnitStride);

        uint current = 0, need = 0;
        // Experience is the uint at byte 28 for the protagonist and at byte 76 for everyone else.
        if (!Utils.TryReadRaw(unit + (id == 1 ? 28 : 76), &current, 4))
        {
            return null;
        }

        // Ids above 10 have no row in the experience tables, so they never get a next level.
        if (level >= 99 || id > 10)
        {
            return (current, null);
        }

        // The experience each level needs, from the game's tables: one for the protagonist, then one
        // row per party member.
        var table = id == 1
            ? unchecked((nint)0x14234CECC) + ((level + 1) * 4)
            : unchecked((nint)0x14234E170) + ((id - 2) * 392) + ((level - 1) * 4);
        // Party rows are 392 bytes apart, starting from id 2. Id 4 at level 10 reads 2 * 392 + 9 *
        // 4 = 820 bytes in. A threshold below current gives no ToNext, so the unsigned subtraction
        // can never wrap.
        return Utils.TryReadRaw(table, &need, 4) && need >= current
            ? (current, need - current)
            : ((uint, uint?))(current, null);
    }

    /// <summary>The level a member's experience total puts them on, or null when it cannot be read.</summary>
    internal static unsafe int? LevelByExp(int id)
    {
        // Ids above 10 are excluded for the same reason as in Exp.
        if (Stats(id) is not var (level, _, _) || id > 10)
        {
            return null;
        }

        var unit = Utils.BaseAddress + FirstUnit + ((id - 1) * UnitStride);
        uint exp = 0;

        if (!Utils.TryReadRaw(unit + (id == 1 ? 28 : 76), &exp, 4))
        {
            return null;
        }

        // Counting starts from the stored level and climbs while experience reaches each
        // threshold. The result is never below the stored level and never above 99.
        for (; level < 99; level++)
        {
            // The same tables Exp reads, a zero cell ending the march.
            uint next = 0;
            var table = id == 1
                ? unchecked((nint)0x14234CECC) + ((level + 1) * 4)
                : unchecked((nint)0x14234E170) + ((id - 2) * 392) + ((level - 1) * 4);

            if (!Utils.TryReadRaw(table, &next, 4) || next == 0 || exp < next)
            {
                break;
            }
        }

        return level;
    }

    // Weapon, ranged, protector, accessory, outfit.
    /// <summary>The equipped item id in a slot: 0 melee, 1 ranged, 2 protector, 3 accessory, 4 outfit. -1 when not readable.</summary>
    internal static unsafe int Equipped(int id, int slot)
    {
        if (id is < 1 or > MaxId || slot is < 0 or >= 5)
        {
            return -1;
        }

        var unit = Utils.BaseAddress + FirstUnit + ((id - 1) * UnitStride);

        // The record's id word first: without it, another member's gear would be reported as this one's.
        uint outfit = 0;
        if (!Utils.TryReadRaw(unit + 8, &outfit, 4) || outfit != id)
        {
            return -1;
        }

        ushort item = 0;
        // The offsets are indexed by slot, not by position in the record. All of them fall inside
        // the 0x2A0 record.
        return Utils.TryReadRaw(unit + SlotOffset[slot], &item, 2) ? item : -1;
    }

    /// <summary>The effect text of the member's equipped accessory, trimmed to the skill name when it grants one.</summary>
    internal static string AccessorySkill(int id)
    {
        // The plain accessories' effect text is already a skill line, "Skill: Search.", so there is
        // nothing more to say than the effect's own.
        var item = Equipped(id, 3);
        // Item 0 is an empty slot and -1 is unreadable. Neither one looks up an effect.
        var effect = item > 0 ? ItemData.Effect(item) : null;
        // The 7 characters of "Skill: " are dropped. The leading space lets the result be appended
        // straight onto another line, and an empty string adds nothing.
        return effect is not null && effect.StartsWith("Skill: ") ? " Accessory skill: " + effect[7..] + "." : "";
    }

    /// <summary>Name, level, HP and SP for a party member, for spoken output. Null when the roster will not say.</summary>
    internal static string? Describe(int id)
    {
        var name = Name(id);
        // With no readable stats, only the name is spoken. The result is null only when there is
        // no name.
        if (name is null || Stats(id) is not var (level, hp, sp))
        {
            return name;
        }

        // OfHp and OfSp add nothing until a maximum has arrived.
        return $"{name}, level {level}, HP {hp}{PartyMaxHp.OfHp(id, hp)}, SP {sp}{PartyMaxHp.OfSp(id, sp)}";
    }

    /// <summary>The slot names for speech, in <see cref="Equipped"/>'s order.</summary>
    internal static readonly string[] SlotNames = ["Melee weapon", "Ranged weapon", "Protector", "Accessory", "Outfit"];
    /// <summary>
    /// The order is melee, ranged, protector, accessory, outfit, matching SlotNames. It is not
    /// ascending by offset.
    /// </summary>
    private static readonly int[] SlotOffset = [0x284, 0x28C, 0x286, 0x288, 0x28A];

    /// <summary>The name for a member id: the player's own for 1, the game's for the rest.</summary>
    internal static string? Name(int id) => id == 1 ? PlayerName.Given ?? ItemText.Name(15, id) : ItemText.Name(15, id);
}
