using System;
using System.Collections.Generic;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;
using static p5r.accessibility.Native.TaskRegistry;

namespace p5r.accessibility.Components;

/// <summary>The look descriptions: lines keyed by model name, matched to game Persona and enemy
/// ids through a model table ("persona 12 model" / "enemy 40 model").</summary>
internal sealed class PersonaLooks
{
    internal int Skipped { get; private set; }

    internal static PersonaLooks Parse(string looks, string models)
    {
        var look = new PersonaLooks();
        foreach (var raw in models.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A model line must be exactly "persona|enemy id model". A later line for the same id
            // replaces the earlier one.
            if (words.Length != 3 || !int.TryParse(words[1], out var id) || words[0] is not ("persona" or "enemy"))
            {
                look.Skipped++;
                continue;
            }
            (words[0] == "persona" ? look._persona : look._enemy)[id] = words[2];
        }
        foreach (var raw in looks.Split('\n'))
        {
            // Look lines are "model<TAB>text". CRLF endings are stripped, and '#' marks a comment
            // only as the very first character.
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0 || line[0] == '#') continue;
            var tab = line.IndexOf('\t');
            // A missing tab or an empty model name gives empty text, so the line is counted as
            // skipped. That also keeps line[..tab] below from running with tab <= 0.
            var text = tab > 0 ? line[(tab + 1)..].Trim() : "";
            if (text.Length == 0) { look.Skipped++; continue; }
            look._text[line[..tab].Trim()] = text;
        }
        return look;
    }

    private readonly Dictionary<int, string> _persona = new(); // game Persona id -> model
    private readonly Dictionary<int, string> _enemy = new(); // game enemy id -> model
    /// <summary>
    /// Model names match across the two files regardless of case. A later line for the same model
    /// wins.
    /// </summary>
    private readonly Dictionary<string, string> _text = new(StringComparer.OrdinalIgnoreCase); // model -> full line

    /// <summary>The Persona's line, or null without a match.</summary>
    internal string Persona(int id) => _persona.TryGetValue(id, out var m) && _text.TryGetValue(m, out var t) ? t : null;
    /// <summary>The enemy's line, or null without a match.</summary>
    internal string Enemy(int id) => _enemy.TryGetValue(id, out var m) && _text.TryGetValue(m, out var t) ? t : null;

    /// <summary>A row's line with the look behind the game's own — a line that already closed its
    /// sentence is kept whole.</summary>
    internal static string After(string line, string look)
    {
        if (look is not { Length: > 0 }) return line;
        var end = line.TrimEnd();
        // quoted and bracketed endings: the mark before the closing quote or bracket decides
        var last = end.Length - 1;
        while (last >= 0 && end[last] is '"' or '\'' or ')' or ']' or '’' or '”') last--;
        // A line of closing marks only also gets a period. An empty line gets none, and the result
        // starts with "Description.".
        if (end.Length > 0 && (last < 0 || end[last] is not '.' and not '!' and not '?' and not '…')) end += ".";
        return end.Length > 0 ? $"{end} Description. {look}" : "Description. " + look;
    }

    /// <summary>The look split into sentences for the description row: a sentence ends at a
    /// period followed by a space and a capital letter.</summary>
    internal static List<string> Sentences(string look)
    {
        var lines = new List<string>();
        if (string.IsNullOrWhiteSpace(look)) return lines;
        var start = 0;
        // The bound makes sure the capital letter exists. "A bird. It flies." splits into "A
        // bird." and "It flies.".
        for (var i = 0; i + 2 < look.Length; i++)
            if (look[i] == '.' && look[i + 1] == ' ' && char.IsUpper(look[i + 2]))
                { lines.Add(look[start..(i + 1)].Trim()); start = i + 2; }
        var tail = look[start..].Trim();
        if (tail.Length > 0) lines.Add(tail);
        return lines;
    }
}

/// <summary>The skill under the cursor on the Persona status page: the learned rows, the next
/// skill, the accessory skill and a new skill, each with its change mark, cost and description.
/// The same lines go to the menu panel for reviewing.</summary>
internal class PersonaSkillCursor
{
    private readonly Thread _thread; // keeps polling the status page
    // True while this reader's page is in the menu panel.
    internal static volatile bool Active;
    /// <summary>
    /// Each entry is read from 2 bytes before skill * 48: a kind byte (1 HP, 2 SP), then another
    /// byte, then a ushort amount. Skill 10 reads at base + 0x2310C08 + 478.
    /// </summary>
    private const int CostTable = 0x2310C08; // per-skill cost entries, 48 bytes each, below skill 800

    // The owner's maximum HP is asked for once per page and member, and asked again a few times
    // while it does not arrive.
    private static (nint status, int member) _hpPage;
    private static long _hpFirstAt, _hpAskedAt, _hpSeenAt;
    private static int _hpAsks;

    /// <summary>How long an HP-cost skill waits for the maximum HP before it is spoken as a
    /// percentage.</summary>
    private const long MaxHpWaitMs = 400;
    /// <summary>A page unseen this long counts as a new one and is asked for again.</summary>
    private const long PageGapMs = 1000;
    private const long ReaskMs = 1000;
    private const int MaxAsks = 3;

    private static readonly object PanelOwner = new(); // this reader's page in the menu panel
    private static readonly object HpLock = new();

    /// <summary>Takes this reader's page out of the menu panel.</summary>
    private static void EndPanel()
    {
        if (!Active) return;
        Active = false;
        MenuPanel.Clear(PanelOwner);
    }

    internal PersonaSkillCursor()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.PersonaSkillCursor" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        var last = (-1, -1); // (cursor, skill id)
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                // While the game is unfocused nothing is read and last is kept, so returning does
                // not repeat the line.
                if (!Utils.GameHasFocus()) continue;
                var status = WorkOf(FindNode("shdPersonaStatusDraw"));
                if (status == nint.Zero)
                {
                    last = (-1, -1);
                    EndPanel();
                    continue;
                }
                uint flags = 0;
                byte mode = 0;
                if (!Utils.TryReadRaw(status, &flags, 4) || !Utils.TryReadRaw(status + 0x2D2C, &mode, 1)) continue;
                // The reader only runs with one of these flags (bit 0x200000, bit 0x2000000) set
                // or a skill swap running, and mode bit 4 clear.
                var angel = (flags & 0x200000) != 0;
                var swapping = FindNode("skill_swap_seq") != nint.Zero;
                var result = (flags & 0x2000000) != 0;
                // The stock-full prompt silences the page unless the result flag is set.
                if (!result && FindNode("BTL_PERSONA_STOCK_FULL") != nint.Zero)
                {
                    last = (-1, -1);
                    EndPanel();
                    continue;
                }
                if ((!angel && !swapping && !result) || (mode & 4) != 0) { last = (-1, -1); EndPanel(); continue; }
                short current = 0;
                ushort total = 0;
                // A page has at most 8 learned rows, so a larger total is not used.
                if (!Utils.TryReadRaw(status + 0x128, &current, 2) || !Utils.TryReadRaw(status + 0x190, &total, 2) || total > 8) continue;
                // Learned rows are 12 bytes apart: row 3 reads at 0x132 + 36 = 0x156.
                var source = current switch
                {
                    >= 0 and < 8 when current < total => 0x132 + current * 12, // learned rows
                    8 => 0x196,                                                // next skill
                    9 => 0x35E,                                                // accessory skill
                    10 when angel => 0x3950,                                   // new skill
                    _ => -1
                };
                if (source < 0) { last = (-1, -1); EndPanel(); continue; }
                ushort skill = 0;
                if (!Utils.TryReadRaw(status + source, &skill, 2)) continue;
                // 0 and ids above 1100 are taken as no skill.
                if (skill == 0 || skill > 1100) { last = (-1, -1); EndPanel(); continue; }
                if (last == (current, skill)) continue;
                var maxHp = OwnerMaxHp(status, out var waiting);
                // last is not set here, so the next poll tries again until the HP arrives or the
                // 400 ms wait runs out.
                if (maxHp == null && waiting && CostsHp(skill)) continue; // the owner's maximum HP is still on its way
                last = (current, skill);
                var name = ItemText.Name(1, skill);
                // last is already set, so an unnamed skill is not retried until the cursor or
                // skill changes.
                if (name is null) { EndPanel(); continue; }
                var line = current switch
                {
                    8 => "Next skill: " + name,
                    9 => "Accessory skill: " + name,
                    10 => "New skill: " + name,
                    _ => $"{name}, {current + 1} of {total}"
                };
                string change = null;
                if (current is >= 0 and < 8)
                {
                    var changes = PersonaStatusPage.SkillChanges(status);
                    if (changes is { Count: > 0 } && PersonaStatusPage.Fields(status) is { } fields)
                        change = PersonaStatusPage.ChangeMark(skill, changes, fields.Item5);
                }
                if (change != null) line += ", " + change;
                var cost = Cost(skill, maxHp);
                if (cost != null) line += ", " + cost;
                var message = MessagePanel.ReadMessage(8, skill);
                Speech.SayAsync(message == null ? line + "." : line + ". " + message);
                var parts = new List<string> { name };
                if (change != null) parts.Add(change);
                if (cost != null) parts.Add(cost);
                var rows = new List<PanelCursor.Row> { new PanelCursor.Row(string.Join(", ", parts) + ".", parts) };
                if (message != null) rows.Add(new PanelCursor.Row(message, new List<string> { message }));
                MenuPanel.Set(PanelOwner, $"skill|{current}|{skill}", rows, null, false);
                Active = true;
            }
            catch (System.Exception ex)
            {
                Utils.LogError($"[SkillCursor] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>The page owner's maximum HP, or null while it has not arrived; waiting tells
    /// whether it is still worth holding the line for it.</summary>
    internal static int? OwnerMaxHp(nint status, out bool waiting)
    {
        var member = PersonaStatusPage.Member(status);
        var now = Environment.TickCount64;
        long firstAt;
        int? maxHp;
        lock (HpLock)
        {
            // A new page is a changed status address or member, or one unseen for over 1000 ms. It
            // is asked for at once.
            if (_hpPage != (status, member) || now - _hpSeenAt > PageGapMs)
            {
                (_hpPage, _hpFirstAt, _hpAskedAt, _hpAsks) = ((status, member), now, now, 1);
                PartyMaxHp.Ask(member);
            }
            _hpSeenAt = now;
            firstAt = _hpFirstAt;
            maxHp = PartyMaxHp.Since(member, firstAt);
            // At most 3 asks in all, at least 1000 ms apart.
            if (maxHp == null && _hpAsks < MaxAsks && now - _hpAskedAt >= ReaskMs)
            {
                (_hpAskedAt, _hpAsks) = (now, _hpAsks + 1);
                PartyMaxHp.Ask(member);
            }
        }
        // Holding ends 400 ms after the first ask; after that the cost is spoken as a percentage,
        // and asks may still go out.
        waiting = maxHp == null && now - firstAt < MaxHpWaitMs;
        return maxHp;
    }

    /// <summary>Whether the skill's cost is paid in HP.</summary>
    private static unsafe bool CostsHp(int skill)
    {
        byte kind = 0;
        // Skills 800 and above are outside the table and never count as HP costs.
        return skill < 800 && Utils.TryReadRaw(Utils.BaseAddress + CostTable + skill * 48 - 2, &kind, 1) && kind == 1;
    }

    /// <summary>"12 SP", "25 HP" with the owner's maximum HP, "8% HP" without it; null when the
    /// skill costs nothing or the table can't be read.</summary>
    internal static unsafe string Cost(int skill, int? maxHp = null)
    {
        byte* entry = stackalloc byte[4];
        if (skill >= 800 || !Utils.TryReadRaw(Utils.BaseAddress + CostTable + skill * 48 - 2, entry, 4)) return null;
        var amount = *(ushort*)(entry + 2);
        return entry[0] switch
        {
            1 when amount > 0 && maxHp is > 0 => $"{(int)Math.Ceiling(maxHp.Value * amount / 100d)} HP",
            1 when amount > 0 => $"{amount}% HP",
            2 when amount > 0 => $"{amount} SP",
            _ => null
        };
    }
}
