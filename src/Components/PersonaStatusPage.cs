using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The Persona status page. Every place that opens it goes through one draw
/// task, whose work block names the member shown.
/// </summary>
internal static class PersonaStatusPage
{
    // Set when the page is drawn in its background layout.
    private const uint BackgroundFlag = 1u << 27;

    /// <summary>
    /// Carries the myth message slot from one lookup into the next, and stays -1 until a slot is
    /// found.
    /// </summary>
    private static int _mythSlot = -1;

    internal static IntPtr Work =>
        TaskRegistry.WorkOf(TaskRegistry.FindNode("shdPersonaStatusDraw"));

    /// <summary>The Persona's trait line, when it has one.</summary>
    internal static unsafe string Trait(IntPtr status, uint flags)
    {
        ushort trait = 0;
        // An unregistered page never gets a trait line, even when the two bytes at +68 can be
        // read.
        return !Unregistered(flags) && Utils.TryReadRaw(status + 68, &trait, 2)
            ? PersonaData.TraitLine(trait)
            : null;
    }

    /// <summary>The flag word of a page being shown, or null.</summary>
    internal static unsafe uint? ShownFlags(IntPtr status)
    {
        uint flags = 0;
        // A zero pointer gives null before any read. Otherwise bit 1 must be set and bit 25 clear
        // for the page to count as shown.
        return status != 0 && Utils.TryReadRaw(status, &flags, 4) && (flags & 2) != 0
            && (flags & (1u << 25)) == 0 ? flags : null;
    }

    /// <summary>The party member the page shows, one when it cannot be read.</summary>
    internal static unsafe int Member(IntPtr status)
    {
        ushort member = 0;
        // An unreadable value, or one outside 2 to 12, falls back to 1.
        return status == 0 || !Utils.TryReadRaw(status + 64, &member, 2)
               || member < 2 || member > 12
            ? 1
            : member;
    }

    /// <summary>The distinct figures read off the status work.</summary>
    internal static unsafe (int id, int level, int[] stats, uint nextExp, List<int> Learning, int Focus)? Fields(
        IntPtr status)
    {
        // One 16-byte read from +64 covers the Persona id at +2, the level at +7 and the five
        // bytes at +10 to +14 that Read speaks as the stats.
        var buffer = stackalloc byte[16];
        if (status == 0 || !Utils.TryReadRaw(status + 64, buffer, 16))
            return null;
        var persona = *(ushort*)(buffer + 2);
        var level = buffer[7];
        if (persona <= 0 || level is < 1 or > 99)
            return null;
        var stats = new[]
        {
            (int)buffer[10], (int)buffer[11], (int)buffer[12],
            (int)buffer[13], (int)buffer[14]
        };
        uint nextExp = 0;
        Utils.TryReadRaw(status + 172, &nextExp, 4);
        // Uses the same bound as the experience line in Read, so any figure of ten million or more
        // counts as none.
        if (nextExp >= 10_000_000) nextExp = 0;

        var learning = new List<int>();
        ushort active = 0;
        // A count above 8 drops the whole list. Skill records sit 12 bytes apart from +306, so the
        // third one is read at +330.
        if (Utils.TryReadRaw(status + 400, &active, 2) && active <= 8)
            for (var got = 0; got < active; got++)
            {
                ushort skill = 0;
                if (Utils.TryReadRaw(status + 306 + got * 12, &skill, 2) && skill > 0)
                    learning.Add(skill);
            }

        ushort focus = 0;
        // If this read fails, focus stays 0.
        Utils.TryReadRaw(status + 862, &focus, 2);
        return (persona, level, stats, nextExp, learning, focus);
    }

    /// <summary>The affinity grades of the ten elements, five bits each.</summary>
    internal static unsafe int[] Affinities(IntPtr status)
    {
        var affinity = stackalloc uint[10];
        if (status == 0 || !Utils.TryReadRaw(status + 104, affinity, 40))
            return null;
        var page = new int[10];
        for (var element = 0; element < 10; element++)
            page[element] = (int)(affinity[element] >> 24 & 0x1F);
        return page;
    }

    /// <summary>The flat boosts when present, both columns checked to agree.</summary>
    internal static unsafe int[] StatBonus(IntPtr status)
    {
        var buffer = stackalloc byte[15];
        if (status == 0 || !Utils.TryReadRaw(status + 74, buffer, 15))
            return null;
        var boost = new int[5];
        var set = false;
        for (var stat = 0; stat < 5; stat++)
        {
            // The first column must equal the second plus the third, as in 12 = 10 + 2, which
            // gives a boost of 2. A single mismatch makes the whole result null.
            if (buffer[stat] != buffer[5 + stat] + buffer[10 + stat])
                return null;
            boost[stat] = buffer[10 + stat];
            set |= boost[stat] > 0;
        }
        // Null when every boost is zero, so the stat words then carry no "up".
        return set ? boost : null;
    }

    /// <summary>
    /// The skill changes the combine menu has staged for the Persona on this
    /// page, as id pairs.
    /// </summary>
    internal static unsafe List<(int Result, int Consumed)> SkillChanges(IntPtr status)
    {
        var changes = new List<(int Result, int Consumed)>();
        var combine = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCombine"));
        IntPtr ranks = 0;
        int uploaded = 0;
        short count = 0;
        ushort pages = 0, slots = 0;
        // Any failed check yields an empty list, never null. The value at +8 must be 3, the
        // pointer at least 65536, the row count 1 to 8, and the combine's page count nonzero and
        // equal to this page's value at +66.
        if (status == 0 || combine == 0 || !Utils.TryReadRaw(status + 8, &uploaded, 4)
            || uploaded != 3 || !Utils.TryReadRaw(combine + 40, &ranks, 8)
            || ranks < 65536 || !Utils.TryReadRaw(ranks + 1968, &count, 2)
            || count < 1 || count > 8
            || !Utils.TryReadRaw(ranks + 34, &pages, 2)
            || !Utils.TryReadRaw(status + 66, &slots, 2)
            || pages == 0 || pages != slots)
            return changes;

        var staged = stackalloc ushort[8];
        var keep = stackalloc ushort[8];
        // Two parallel tables of eight ushort rows each, 16 bytes apart.
        if (!Utils.TryReadRaw(ranks + 1986, staged, 16)
            || !Utils.TryReadRaw(ranks + 2002, keep, 16))
            return changes;
        for (var row = 0; row < count; row++)
        {
            var result = staged[row];
            // Ids of 0 or 1100 and up are skipped, on either side of a pair.
            if (result is 0 or >= 1100)
                continue;
            var consumed = keep[row];
            if (consumed is 0 or >= 1100)
                continue;
            changes.Add((staged[row], keep[row]));
        }

        return changes;
    }

    /// <summary>
    /// How a skill on this page's list carries its change, from the pairs
    /// the menu staged and the list itself.
    /// </summary>
    internal static string ChangeMark(int skill,
        List<(int Result, int Consumed)> changes, ICollection<int> onPage)
    {
        foreach (var (result, consumed) in changes)
        {
            // The first pair that matches decides the mark. The consumed id already on the list is
            // called new, while the result is shown in red only while the consumed id is absent.
            if (skill == consumed && onPage.Contains(consumed))
                return $"new, changed from {ItemText.Name(1, result) ?? "another skill"}";
            if (skill == result && !onPage.Contains(consumed))
                return "in red, will change";
        }

        return null;
    }

    /// <summary>Each staged change against the page's list, used once.</summary>
    internal static IEnumerable<string> ChangeNotes(
        List<(int Result, int Consumed)> changes, ICollection<int> onPage)
    {
        foreach (var (result, consumed) in changes)
        {
            var made = ItemText.Name(1, result) ?? "a skill";
            var kept = ItemText.Name(1, consumed) ?? "another skill";
            // Each pair gives at most one note, and a pair with neither id on the list gives none.
            if (onPage.Contains(consumed))
                yield return $"{made} changed to {kept}";
            else if (onPage.Contains(result))
                yield return $"{made} will change";
        }
    }

    /// <summary>The stat with its run bonus: "Strength 8 up 2".</summary>
    internal static string StatWord(string name, int value, int boost) =>
        boost > 0 ? $"{name} {value} up {boost}" : $"{name} {value}";

    /// <summary>
    /// The page drawn in its background layout, keyed by the member it shows
    /// and whether a myth text was read.
    /// </summary>
    internal static unsafe (int Slot, string Text)? Background()
    {
        var status = Work;
        ushort member = 0;
        uint flags;
        // Needs a shown page with the background bit set and a readable member at +66.
        if (ShownFlags(status) is { } draw && (draw & BackgroundFlag) != 0
            && Utils.TryReadRaw(status + 66, &member, 2))
            flags = draw;
        else
            return null;

        var read = Read(status, flags, "", null, false);
        if (read is not { } outcome)
            return null;
        // The slot is the member times two, plus one when myth text was read. For member 3 that
        // gives 7 with lore and 6 without.
        return (member * 2 + (outcome.Label.EndsWith("|lore") ? 1 : 0), outcome.Text);
    }

    internal static bool Unregistered(uint flags) => (flags & (1u << 28)) != 0;

    /// <summary>
    /// A description for a flag word the page was drawn from. <paramref name="afterNext"/>
    /// adds a line after the experience figure.
    /// </summary>
    internal static unsafe (string Label, string Text)? Read(IntPtr status, uint flags,
        string head = "", Func<uint, string> afterNext = null, bool accessory = false)
    {
        var buffer = stackalloc byte[16];
        if (!Utils.TryReadRaw(status + 64, buffer, 16))
            return null;
        var persona = *(ushort*)(buffer + 2);
        var level = buffer[7];
        var name = ItemText.Name(4, persona);
        // Null when the Persona's name cannot be found or the level falls outside 1 to 99.
        if (name == null || level is < 1 or > 99)
            return null;

        var unregistered = Unregistered(flags);
        if (unregistered) name = "Unregistered Persona";
        var arcana = PersonaData.Arcana(persona);
        var arcanaPart = arcana != null ? ", " + arcana : "";
        if ((flags & BackgroundFlag) != 0)
        {
            // The background layout carries no level; a registered Persona
            // adds its myth text.
            var myth = "";
            if (!unregistered)
            {
                _mythSlot = VelvetData.FindMessageSlot("myth_000", 0, _mythSlot);
                if (_mythSlot >= 0 && MessagePanel.ReadMessage(_mythSlot, persona) is { } mythText)
                    myth = " " + mythText;
            }
            // Background relies on the "|lore" suffix of this label to tell a page with myth text
            // from one without.
            return ($"background|{persona}|{unregistered}{(myth.Length > 0 ? "|lore" : "")}",
                $"Background. {name}{arcanaPart}.{myth}");
        }

        var parts = new List<string>
        {
            $"{(head.Length > 0 ? head + ": " : "")}{name}{arcanaPart}, level {level}",
        };
        if (!unregistered)
        {
            ushort trait = 0;
            if (Utils.TryReadRaw(status + 68, &trait, 2) && PersonaData.TraitLine(trait) is { } traitLine)
                parts.Add(traitLine.TrimEnd('.'));
        }

        uint exp = 0;
        // An unregistered page never reads the figure, so afterNext then receives 0.
        if (!unregistered && Utils.TryReadRaw(status + 172, &exp, 4) && exp > 0 && exp < 10_000_000)
            parts.Add($"Next level in {exp:N0} EXP");
        var later = afterNext != null ? afterNext(exp) : null;
        if (later != null)
            parts.Add(later);

        if (VelvetData.Affinities(status + 104) is { } affinities)
            parts.Add(affinities);

        ushort skillBonus = 0;
        if (accessory && Utils.TryReadRaw(status + 862, &skillBonus, 2)
                      && skillBonus > 0
                      && ItemText.Name(1, skillBonus) is { } skillName)
            parts.Add($"Accessory skill: {skillName}");

        var learned = new List<string>();
        var learnedIds = new List<int>();
        ushort count = 0;
        if (Utils.TryReadRaw(status + 400, &count, 2) && count <= 8)
            for (var got = 0; got < count; got++)
            {
                ushort skill = 0;
                // A skill whose name cannot be found is left out of both lists, so each name stays
                // at the same index as its id.
                if (Utils.TryReadRaw(status + 306 + got * 12, &skill, 2) && ItemText.Name(1, skill) is { } learnedName)
                {
                    learned.Add(learnedName);
                    learnedIds.Add(skill);
                }
            }

        // A staged combine marks the skill it brings in and the one it replaces.
        var changes = SkillChanges(status);
        if (changes.Count > 0)
            for (var shown = 0; shown < learned.Count; shown++)
                if (ChangeMark(learnedIds[shown], changes, learnedIds) is { } mark)
                    learned[shown] += $" ({mark})";

        if (learned.Count > 0)
            parts.Add("Skills: " + string.Join(", ", learned));

        // The next skill is looked up for the member the page shows.
        if (!unregistered && PersonaData.NextSkill(persona, level, Member(status)) is { } next)
            parts.Add($"Next skill at level {next.Item1}: {next.Item2}");

        string[] statNames = { "Strength", "Magic", "Endurance", "Agility", "Luck" };
        var boost = StatBonus(status);
        // With no boost array, every stat is spoken without "up".
        parts.Add(string.Join(", ", Enumerable.Range(0, 5)
            .Select(i => StatWord(statNames[i], buffer[10 + i], boost?[i] ?? 0))));
        // The label changes with the Persona, level, skill ids or registration, so callers that
        // compare labels speak again on any of these.
        return ($"{persona}|{level}|{string.Join(",", learnedIds)}|{unregistered}",
            string.Join(". ", parts) + ".");
    }
}
