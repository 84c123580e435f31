/*
 * Builds the spoken rows for the camp menu's party-member summary and social stat screen. Each row
 * pairs one full sentence with the list of its parts, so the panel cursor can read either the
 * whole row or one part at a time. MemberRows gathers its rows in a fixed order: the party
 * description, EXP, the badges from Badges, the Persona, then equipment. A row is left out when it
 * has nothing to say. SocialRows reads the stats in the order the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using p5r.accessibility.Native;
using p5r.accessibility.Components.Battle;
using static p5r.accessibility.Utils;

namespace p5r.accessibility.Components;

/// <summary>Camp menu texts: party-member summaries (Baton Pass and Showtime badges, Persona, equipment) and the social stats.</summary>
internal static class CampText
{
    /// <summary>
    /// Base index into the game's flag counters: member id 1 reads counter 288 and id 3 reads 290.
    /// </summary>
    private const int BatonCounts = 288;

    /// <summary>
    /// The Baton Pass badge comes first, then one badge per Showtime pair whose unlock flag is set.
    /// A flag read that is not exactly true counts as locked.
    /// </summary>
    internal static List<string> Badges(int id)
    {
        List<string> badges = new();
        if (BatonRank(id) is { } rank)
        {
            badges.Add($"Baton Pass rank {rank}");
        }
        foreach (var pair in Showtimes.Of(id).Where(p => GameFlags.IsSet(Showtimes.UnlockBit(p.Skill)) is true))
        {
            badges.Add("Showtime: " + pair.Names);
        }
        return badges;
    }

    private static int? BatonRank(int id)
    {
        // Only stored counts 0 to 2 are accepted, and each is shifted by one, so 0 is spoken as
        // rank 1 and 2 as rank 3. Any other count, or an id outside 1 to 10, gives no badge.
        return id is >= 1 and <= 10 && GameFlags.Count(BatonCounts + id - 1) is int count and >= 0 and < 3
            ? count + 1
            : null;
    }

    /// <summary>
    /// One row per summary line.
    /// </summary>
    internal static List<PanelCursor.Row> MemberRows(int id)
    {
        List<PanelCursor.Row> rows = new();
        // Without a description the member is treated as absent, and no other row is built even if
        // other data could be read.
        string? describe = Party.Describe(id);
        if (describe is null)
        {
            return rows;
        }
        // The parts are split on ", " so the cursor can step through them one at a time.
        List<string> fields = describe.Split(", ").ToList();
        rows.Add(new PanelCursor.Row(describe + ".", fields));
        List<string> exp = [];
        // The total is added whenever the EXP pair reads; "next level" is added only when the
        // remaining amount is known. With invariant "N0" formatting, 12345 is spoken as 12,345.
        if (Party.Exp(id) is var (value, until))
        {
            if (until is { } remaining)
            {
                exp.Add("Next level in " + remaining.ToString("N0", CultureInfo.InvariantCulture) + " EXP");
            }
            exp.Add("Total EXP " + value.ToString("N0", CultureInfo.InvariantCulture));
        }
        if (exp.Count > 0)
        {
            rows.Add(new PanelCursor.Row(string.Join(". ", exp) + ".", exp));
        }
        List<string> badges = Badges(id);
        if (badges is not null && badges.Count > 0)
        {
            rows.Add(new PanelCursor.Row(string.Join(". ", badges) + ".", badges));
        }
        // Id 1 takes the Persona slot in use. Other ids read fixed-size records 672 bytes apart,
        // at offset 68 within each; id 2 reads the first record.
        var persona = id == 1
            ? PersonaData.Get(PersonaData.SlotInUse())
            : PersonaData.At(BaseAddress + 0x2851D30 + (nint)(id - 1) * 672 + 68);
        if (persona is { } entry)
        {
            List<string> bits = new() { entry.Name };
            if (entry.Arcana is not null)
            {
                bits.Add(entry.Arcana);
            }
            bits.Add("level " + entry.Level);
            rows.Add(new PanelCursor.Row("Persona: " + string.Join(", ", bits) + ".", bits));
        }
        List<string> gear = new();
        for (int slot = 0; slot < Party.SlotNames.Length; slot++)
        {
            int itemId = Party.Equipped(id, slot);
            // Slots with no item (id 0 or below) or an unnamed item are skipped, so the equipment
            // row lists only filled slots.
            if (itemId <= 0 || ItemText.ItemName(itemId) is not string itemName)
            {
                continue;
            }
            // Each stat is spoken as its name and value, and the pairs are joined with commas. The
            // effect text, if any, is added after the stats.
            string stats = string.Join(", ", ItemData.Stats(itemId).Select(st => $"{st.Item1} {st.Item2}"));
            string effect = ItemData.Effect(itemId) is string e ? ", " + e : "";
            gear.Add($"{Party.SlotNames[slot]}: {itemName}{(stats.Length > 0 ? ", " + stats : "")}{effect}");
        }
        if (gear.Count > 0)
        {
            rows.Add(new PanelCursor.Row("Equipment. " + string.Join(". ", gear) + ".", gear));
        }
        return rows;
    }

    /// <summary>
    /// The social stat screen, one row per social stat. Returns empty when the block reads as unloaded.
    /// </summary>
    internal static List<PanelCursor.Row> SocialRows(int[] order)
    {
        List<PanelCursor.Row> rows = [];
        foreach (int index in order)
        {
            // Stats that do not read are skipped. If none of them read, the result is empty.
            if (SocialStats.Get(index) is var (rank, stage))
            {
                List<string> fields = [$"{SocialStats.Name(index)} rank {rank}"];
                if (stage is not null)
                {
                    fields.Add(stage);
                }
                rows.Add(new PanelCursor.Row(string.Join(", ", fields) + ".", fields));
            }
        }
        return rows;
    }
}
