/*
 * Reads a battle challenge's data straight from process memory at fixed addresses, with each value
 * range-checked and turned into 0 or null when it fails. Record finds a challenge's 164-byte block
 * under the table base, and Rewards, Bonuses, Rounds, ActionGoal and Level decode fields at
 * offsets inside that block. The live id, round and score, the saved high scores and the result
 * bits are read from their own fixed addresses. Title combines the mode stored in ModeOf with the
 * record's level.
 */
using System.Runtime.CompilerServices;

namespace p5r.accessibility.Native;

/// <summary>The battle challenge: one 164-byte record per challenge id, read for the title,
/// rewards, bonuses and rounds, with the high score and result bits kept per id.</summary>
internal static unsafe class ChallengeData
{
    private static readonly nint BattleTable = (nint)0x1428DF2A0, EncounterTable = (nint)0x1428DF290;
    private static readonly nint Records = (nint)0x142869AF4;
    private static readonly nint CurrentId = (nint)0x142855D18, RoundAt = (nint)0x142855D14, ScoreAt = (nint)0x142855D20;

    private static readonly string[] Elements =
        ["Physical", "Gun", "Fire", "Ice", "Electricity", "Wind", "Psychokinesis",
         "Nuclear", "Bless", "Curse", "Almighty"];

    /// <summary>The table modes in entry order.</summary>
    internal static readonly string[] Modes =
        ["Trial", "Chain", "Technical", "Survival", "Trickster", "Full Moon", "Foggy Day"];
    /// <summary>The mode each challenge id belongs with, as far as it has been seen.</summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<int, int> ModeOf = new();

    /// <summary>The record of challenge ids 1–200; 0 when the table is not loaded.</summary>
    internal static nint Record(int id)
    {
        nint basep = 0;
        // Bases below 0x10000 are treated as not loaded; id 5 gives base plus 820.
        return id is > 0 and <= 200 && Utils.TryReadRaw(BattleTable, &basep, 8) && basep >= 0x10000
            ? basep + id * 164 : 0;
    }

    internal static int Current
    {
        get
        {
            int id = 0;
            return Utils.TryReadRaw(CurrentId, &id, 4) && id is > 0 and <= 200 ? id : 0;
        }
    }

    internal static int? Round
    {
        get
        {
            int n = 0;
            // Only rounds from 1 to 19 are accepted, and anything else reads as null.
            return Utils.TryReadRaw(RoundAt, &n, 4) && n is > 0 and < 20 ? n : null;
        }
    }

    internal static uint? Score
    {
        get
        {
            uint s = 0;
            return Utils.TryReadRaw(ScoreAt, &s, 4) && s < 100_000_000 ? s : null;
        }
    }

    /// <summary>
    /// When ModeOf has no valid entry the word Challenge is used, and an unreadable level shows as
    /// 0; mode 1 with level 12 reads "Chain level 12".
    /// </summary>
    internal static string Title(int id) => (ModeOf.TryGetValue(id, out int m) && (uint)m < Modes.Length
        ? Modes[m] : "Challenge") + $" level {Level(Record(id))}";

    internal static int Level(nint record)
    {
        int l = 0;
        return record != 0 && Utils.TryReadRaw(record + 0x78, &l, 4) && l is > 0 and < 100 ? l : 0;
    }

    internal static uint? HighScore(int id)
    {
        uint s = 0;
        // The saved entries are 8 bytes per id with the score first, and only ids 1 to 63 are
        // read, so higher ids give null.
        return id is > 0 and < 64
            && Utils.TryReadRaw(Records + id * 8, &s, 4) && s < 100_000_000 ? s : null;
    }

    internal static bool Won(int id, int index)
    {
        uint r = 0;
        // The result bits sit in the upper half of the entry's second word, with reward index i at
        // bit 16 plus i; for example, 0x00030000 marks indices 0 and 1 as won.
        return id is > 0 and < 64
            && Utils.TryReadRaw(Records + id * 8 + 4, &r, 4) && ((int)(r >> 16) & (1 << index)) != 0;
    }

    internal static List<Reward> Rewards(int id)
    {
        List<Reward> all = [];
        nint record = Record(id);
        for (int i = 0; record != 0 && i < 3; i++)
        {
            uint score = 0;
            ushort item = 0;
            // Three 12-byte slots hold a score at 0x80 and an item at 0x88. A slot whose item is 0
            // is skipped, so the list can have gaps in Index.
            if (Utils.TryReadRaw(record + 0x80 + i * 12, &score, 4)
                && Utils.TryReadRaw(record + 0x88 + i * 12, &item, 2) && item != 0)
                all.Add(new(i, ItemText.ItemName(item) ?? $"item {item:X4}", score, Won(id, i)));
        }
        return all;
    }

    /// <summary>
    /// N0 adds the culture's group separator, giving for example "X, required score 12,000, done".
    /// </summary>
    internal static string Words(Reward r) => $"{r.Item}, required score {r.Score:N0}{(r.Won ? ", done" : "")}";

    /// <summary>The optional action goal: its count and the count stored beside it.</summary>
    internal static (int Actions, uint Reward)? ActionGoal(int id)
    {
        nint record = Record(id);
        uint actions = 0, got = 0;
        // Only action counts from 1 to 999 give a result, and the stored count beside it is
        // returned unchecked.
        return record != 0 && Utils.TryReadRaw(record + 0xC, &actions, 4) && Utils.TryReadRaw(record + 0x10, &got, 4)
               && actions is > 0 and < 1000
            ? ((int)actions, got) : null;
    }

    /// <summary>The bonus list: up to six conditions, each with its multiplier.</summary>
    internal static List<string> Bonuses(int id)
    {
        List<string> rows = [];
        nint record = Record(id);
        for (int i = 0; record != 0 && i < 6; i++)
        {
            int kind = 0, param = 0;
            float mult = 0f;
            // Six 12-byte slots hold a kind, a parameter and a float multiplier. The list stops at
            // the first kind of 0 or the first failed read.
            if (!Utils.TryReadRaw(record + 0x14 + i * 12, &kind, 4) || kind == 0
                || !Utils.TryReadRaw(record + 0x18 + i * 12, &param, 4)
                || !Utils.TryReadRaw(record + 0x1C + i * 12, &mult, 4)) break;
            // The parameter is formatted both as an element and as a party member, and the
            // condition below picks whichever its kind uses.
            string element = param is >= 0 and < 11 ? Elements[param] : $"element {param}";
            string owner = Party.Name(param) ?? $"member {param}";
            string condition = kind switch
            {
                1 => $"{element} Attack Score",
                2 => $"{element} Takedown Score",
                3 => "Tech. Attack Score",
                4 => "Tech. Takedown Score",
                5 => $"{owner} Attack Score",
                6 => $"{owner} Takedown Score",
                8 => "Attack after Baton Pass",
                9 => "Defeat after Baton Pass",
                _ => null,
            };
            // An unknown kind is logged and skipped, and the scan carries on to the next slot.
            if (condition == null) { Utils.Log($"[Challenge] battle {id}: unknown bonus type {kind}, param {param}, x{mult}"); continue; }
            // The multiplier is shown with at most one decimal, so 1.5 reads "times 1.5" and 2
            // reads "times 2".
            rows.Add($"{condition}, times {mult:0.#}");
        }
        return rows;
    }

    internal static List<string> Rounds(int id)
    {
        List<string> rounds = [];
        nint record = Record(id);
        nint encounters = 0;
        if (record == 0 || !Utils.TryReadRaw(EncounterTable, &encounters, 8) || encounters < 0x10000) return rounds;
        Span<ushort> slots = stackalloc ushort[5];
        for (int r = 0; r < 8; r++)
        {
            uint index = 0;
            // Up to eight encounter indices sit 4 bytes apart from 0x50, and a 0, one above 1000
            // or a failed read ends the list. Each encounter is 44 bytes with five 2-byte enemy
            // ids at offset 8, so index 7 reads from the encounter base plus 316.
            if (!Utils.TryReadRaw(record + 0x50 + r * 4, &index, 4)
                || index is 0 or > 1000
                || !Utils.TryReadRaw(encounters + (nint)index * 44 + 8,
                    Unsafe.AsPointer(ref slots[0]), 10)) break;
            List<string> shadows = [];
            for (int s = 0; s < 5; s++)
                if (slots[s] != 0 && ItemText.Name(3, slots[s]) is { } n) shadows.Add(n);
            // A round whose enemy slots give no names still appears, as "Round 1: ".
            rounds.Add($"Round {r + 1}: {string.Join(", ", shadows)}");
        }
        return rounds;
    }


    /// <summary>Actions used this bout, from the package's slot at 0x2BC.</summary>
    internal static int? ActionsUsed(nint package)
    {
        int n = 0;
        // Counts outside 0 to 9999, or a zero package, give null.
        return package != 0 && Utils.TryReadRaw(package + 0x2BC, &n, 4) && n is >= 0 and < 10000
            ? n : null;
    }

    /// <summary>The next unachieved reward, lowest score first.</summary>
    internal static Reward? NextReward(int id, uint score) =>
        Rewards(id).Where(r => !r.Won && r.Score > score).OrderBy(r => r.Score)
                   .Cast<Reward?>().FirstOrDefault();

    /// <summary>
    /// Index is the slot from 0 to 2, so Won and the skipped empty slots stay aligned; NextReward
    /// casts to the nullable form so that no match gives null instead of a zeroed struct.
    /// </summary>
    internal readonly record struct Reward(int Index, string Item, uint Score, bool Won);
}
