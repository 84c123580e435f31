using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Native;
using static p5r.accessibility.Native.TaskRegistry;

namespace p5r.accessibility.Components;

/// <summary>Level-ups. While the level-up sequence (shdPersonaLvUpSeq) runs, each new Persona
/// and level on the status page is spoken once: its name with its owner, the level, the stats
/// that rose, the skills the sequence's record lists, and the EXP to the next level. Outside a
/// sequence, during and shortly after a battle, stock Personas whose level rises are spoken once
/// the level has settled, unless the page already spoke that level.</summary>
internal sealed class PersonaLevelUp
{
    private readonly Thread _thread; // keeps polling the sequence and the page

    internal PersonaLevelUp()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.PersonaLevelUp" };
        _thread.Start();
    }

    /// <summary>The level-up sequence's work there is right now, zero when none.</summary>
    internal static nint Sequence => WorkOf(FindNode("shdPersonaLvUpSeq"));

    private static readonly string[] StatNames = ["Strength", "Magic", "Endurance", "Agility", "Luck"];
    private const int JokerStock = 14; // the stock cells watched
    private const long SettleMs = 800; // a rise is spoken once the level has not moved this long
    private long _watchUntil; // until then the stock is watched; past it all is forgotten
    private readonly Dictionary<int, PersonaData.Entry> _stock = [];
    // Stock cells seen rising outside any sequence: the rise is held, and spoken only once it
    // stops moving (SettleMs of quiet): (the entry before the rise, the entry last seen, when it
    // last moved).
    private readonly Dictionary<int, (PersonaData.Entry was, PersonaData.Entry now, long since)> _rises = [];

    /// <summary>Each "id|level" the page spoke, so a settled stock rise to the same level is
    /// not spoken again.</summary>
    private readonly HashSet<string> _pageSaid = [];

    private void Poll()
    {
        var last = ""; // the last page reading, spoken once per change
        while (true)
        {
            Thread.Sleep(60); // a once-per-gesture event: cheap, no need for the fast poll
            try
            {
                var seq = Sequence;
                WatchStock(seq != nint.Zero);
                // The page is only read while a sequence runs. With no sequence, status is zero
                // and last is cleared, so the next sequence speaks its first page.
                var status = seq == nint.Zero ? nint.Zero : PersonaStatusPage.Work;
                if (status != nint.Zero && PersonaStatusPage.ShownFlags(status) is { } flags
                    && PersonaStatusPage.Fields(status) is { } fields)
                {
                    // Keyed on id and level, so the same reading polled again stays quiet, while
                    // the next Persona or a further level speaks.
                    var tag = $"{fields.id}|{fields.level}";
                    if (tag != last)
                    {
                        last = tag;
                        // Recorded so WatchStock does not repeat a level the page already spoke.
                        _pageSaid.Add(tag);
                        Speech.SayAsync(Line(seq, status, fields.id, fields.level, fields.stats, fields.nextExp));
                    }
                }
                else if (seq == nint.Zero) last = "";
            }
            catch (System.Exception ex)
            {
                Utils.LogError($"[PersonaLevelUp] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Walks the stock cells while a battle is on, shortly after it, and while rises are
    /// pending. A cell whose Persona stayed the same and whose level grew is held as a rise;
    /// empty cells are forgotten. With no sequence running, rises quiet for SettleMs are spoken,
    /// unless the page already spoke one of the new levels.</summary>
    private unsafe void WatchStock(bool sequence)
    {
        var now = Environment.TickCount64;
        // The watch runs through battle and 8000 ms past its end.
        if (BattleState.InBattle) _watchUntil = now + 8000; // keep watching after the fight ends
        // A pending rise keeps the watch open at least until it can settle and be spoken.
        if (_rises.Count > 0) _watchUntil = Math.Max(_watchUntil, now + SettleMs);
        // Past the window everything is forgotten. The next battle starts from a fresh baseline,
        // since a rise needs an earlier reading of the same cell.
        if (now > _watchUntil) { _stock.Clear(); _pageSaid.Clear(); _rises.Clear(); return; }
        for (var index = 0; index < JokerStock; index++)
        {
            if (PersonaData.Get(index) is not { } current) { _stock.Remove(index); _rises.Remove(index); continue; }
            // Only the same Persona at a higher level is a rise; a different Persona in the cell
            // just becomes the new baseline.
            if (_stock.TryGetValue(index, out var was) && was.Id == current.Id && current.Level > was.Level)
                _rises[index] = _rises.TryGetValue(index, out var r) && r.now.Id == current.Id
                    ? (r.was, current, now) : (was, current, now);
            _stock[index] = current;
        }
        // During a sequence rises are still tracked and settled, but not spoken.
        if (sequence) return; // the cutscene reports its own cells; the rises keep their level watch
        // Copied to a list because matching rises are removed from the dictionary inside the loop.
        foreach (var (index, (was, current, _)) in _rises.Where(kv => now - kv.Value.since >= SettleMs).ToList())
        {
            _rises.Remove(index);
            // Every new level is checked: 20 to 23 looks for "id|21", "id|22" and "id|23".
            if (!Enumerable.Range(was.Level + 1, current.Level - was.Level).Any(level => _pageSaid.Contains($"{current.Id}|{level}")))
            { var line = SilentLine(was, current); Speech.SayEventAsync(line); Utils.Log($"[PersonaLevelUp] no new skill: {line}"); }
        }
    }

    /// <summary>The silent-level line: the Persona's name, the level, and whichever stats grew
    /// (small rises only).</summary>
    private static string SilentLine(PersonaData.Entry was, PersonaData.Entry now)
    {
        var parts = new List<string> { $"{now.Name}, level {now.Level}" };
        for (var stat = 0; stat < 5; stat++)
        {
            var delta = now.Stats[stat] - was.Stats[stat];
            // Only gains from 1 to 19 are spoken; anything else is left out.
            if (delta is > 0 and < 20) parts.Add($"{StatNames[stat]} {now.Stats[stat]}, up {delta}");
        }
        return string.Join(". ", parts) + ".";
    }

    /// <summary>"Zeus, level 25. Strength 30, up 1."</summary>
    private static unsafe string Line(nint seq, nint status, int id, int level, int[] stats, uint next)
    {
        ushort member = 0;
        Utils.TryReadRaw(status + 0x40, &member, 2);
        var name = ItemText.Name(4, id) is { } pname ? pname : "Persona";
        // Only members 2 to 12 with a known name get the owner prefix, as in "Ann's Carmen".
        if (member is >= 2 and <= 12 && Party.Name(member) is { } owner) name = $"{owner}'s {name}";
        var sentences = new List<string> { $"{name}, level {level}" };
        byte* gain = stackalloc byte[5];
        // The gains come from the page bytes at 0x63, while the totals come from the parsed
        // fields.
        if (Utils.TryReadRaw(status + 0x63, gain, 5))
            for (var stat = 0; stat < 5; stat++)
                if (gain[stat] is > 0 and < 20) sentences.Add($"{StatNames[stat]} {stats[stat]}, up {gain[stat]}");
        var learned = Learned(seq);
        if (learned.Count == 1) sentences.Add("New skill: " + learned[0]);
        else if (learned.Count > 1) sentences.Add("New skills: " + string.Join(", ", learned.Take(learned.Count - 1)) + " and " + learned[^1]);
        if (next > 0) sentences.Add($"Next level in {next:N0} EXP");
        return string.Join(". ", sentences) + ".";
    }

    /// <summary>The skills the sequence's record lists, up to 32 and ending at the first zero: a
    /// failed read gives none. An id of 1000 or above, or one without a name, is left out.</summary>
    private static unsafe List<string> Learned(nint seq)
    {
        var skills = new List<string>();
        nint record = 0;
        ushort* ids = stackalloc ushort[32];
        // A record value below 0x10000 is not followed as a pointer.
        if (!Utils.TryReadRaw(seq + 0x38, &record, 8) || record < 0x10000
            || !Utils.TryReadRaw(record + 2, ids, 64)) return skills;
        for (var slot = 0; slot < 32; slot++)
        {
            if (ids[slot] == 0) break;
            if (ids[slot] < 1000 && ItemText.Name(1, ids[slot]) is { } skill) skills.Add(skill);
        }
        return skills;
    }
}
