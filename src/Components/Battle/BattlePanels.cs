/*
 * A background thread checks battle state every 40 ms and picks one panel in priority order: an
 * enemy card, a persona status page or its background view, the item or skill being chosen, the
 * challenge result board, the aimed target, or dialogue. It builds that panel's rows and hands
 * them to the shared static PanelCursor under a key. Four hotkeys step the same cursor by row or
 * by item and speak what it returns. Per-panel key strings and timestamps keep unchanged panels
 * from being rebuilt, while panels that stay up are re-read on a throttle. EnemyRows and
 * PersonaRows build the cards, and AffinityWord and AffinitySummary turn affinity flags into
 * grouped words.
 */
using System.Runtime.InteropServices;
using p5r.accessibility.Audio;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

/// <summary>Navigable panels for battle: enemy and persona cards, the skill and item lists while one is
/// being chosen, target selection, challenge results and dialogue.</summary>
internal class BattlePanels
{
    /// <summary>Rows of a panel that stays up are re-read at most this often.</summary>
    private const long RowsEveryMs = 500;
    /// <summary>
    /// Shared by the poll thread and the hotkey callbacks. Each panel is passed in with a key, and
    /// in the enemy and persona cases the poller speaks the first row only when Set returns true.
    /// </summary>
    private static readonly PanelCursor Cursor = new();
    private readonly Thread _thread;


    internal BattlePanels()
    {
        // Registered unconditionally, like battle's own keys, so they only sound while their panel is up.
        static void Listener(short last, bool edge)
        {
            // Every registered call passes false for edge, so the edge sound plays only when the
            // cursor itself reports one.
            Say(Cursor.Move(last, out var itemEdge), itemEdge || edge);
        }
        static void Stepper(short step, bool edge)
        {
            Say(Cursor.Step(step, out var itemEdge), itemEdge || edge);
        }
        // Row keys go through Move with -1 or 1 and item keys through Step, so rows and the items
        // inside a row are walked separately.
        Hotkeys.Register("panel row up", 73, () => Listener(-1, false), null, true);
        Hotkeys.Register("panel row down", 75, () => Listener(1, false), null, true);
        Hotkeys.Register("panel item left", 74, () => Stepper(-1, false), null, true);
        Hotkeys.Register("panel item right", 76, () => Stepper(1, false), null, true);

        // A background thread, so this endless loop does not keep the process alive at exit.
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.BattlePanels" };
        _thread.Start();
    }

    /// <summary>
    /// A null line means the cursor had nothing to read, so neither the sound nor speech happens.
    /// </summary>
    private static void Say(string? line, bool edge = false)
    {
        if (line is null) return;
        if (edge) UiSounds.Edge?.Play();
        Speech.SayAsync(line);
    }


    /// <summary>
    /// Branches are checked in priority order and each match ends with continue, so a lower panel
    /// is never considered while a higher one is up. `last` and `lastRow` serve the item, skill,
    /// result, target and dialogue panels; the enemy and persona panels keep their own key and
    /// time.
    /// </summary>
    private unsafe void Poll()
    {
        var last = "";
        long lastRow = 0;
        string enemyKey = "", backgroundKey = "";
        long enemyAt = 0, backgroundAt = 0;
        while (true)
        {
            Thread.Sleep(40);

            try
            {
                // Losing focus leaves every key as it is, so coming back to the same panel does
                // not announce it again.
                if (!Utils.GameHasFocus()) continue;

                // Leaving battle clears the cursor and `last`, so the first panel of the next
                // battle is always set fresh.
                if (!BattleState.InBattle)
                {
                    Cursor.Clear();
                    last = "";
                    continue;
                }

                if (BattleState.EnemyPanel() is var (enemy, enemyIndex, enemyCount))
                {
                    // Reset so that any lower panel is set again once the enemy card closes.
                    last = "";
                    var key = $"enemy|{enemy.Participate}";
                    long now = Environment.TickCount64;
                    // The same enemy is rebuilt at most every 500 ms. Set decides whether it is
                    // spoken, for example rows[0] followed by "2 of 3." for enemyIndex 1 of
                    // enemyCount 3.
                    if (key == enemyKey && now - enemyAt < RowsEveryMs) continue;

                    enemyKey = key;
                    enemyAt = now;
                    var rows = EnemyRows(enemy);

                    if (Cursor.Set(key, rows))
                        Speech.SayAsync(
                            PersonaLooks.After($"{rows[0].Text} {enemyIndex + 1} of {enemyCount}.",
                                PersonaDescriptions.Enemy(enemy.Id)));
                    continue;
                }

                // Cleared so that reopening the card on the same enemy is rebuilt at once instead
                // of waiting for the throttle.
                enemyKey = "";
                var status = PersonaStatusPage.Work;
                uint flags = 0;

                // The status page is used only when its address is nonzero, a 4-byte flag read
                // succeeds with bit value 2 set, menu mode is 5 or a level-up sequence is running,
                // and neither named task node exists.
                if (status != 0 && Utils.TryReadRaw(status, &flags, 4) && (flags & 2) != 0
                    && (BattleState.MenuMode() == 5 || PersonaLevelUp.Sequence != 0)
                    && TaskRegistry.FindNode("BTL_ENEMY_ANALYZE") == 0
                    && TaskRegistry.FindNode("BTL_PERSONA_STOCK_FULL") == 0)
                {
                    // The background view takes precedence over the persona fields and is
                    // announced once per change of dish. While it stays the same, nothing is
                    // re-read.
                    if (PersonaStatusPage.Background() is var (dish, backgroundName))
                    {
                        var backgroundActual = $"background|{dish}";

                        if (backgroundActual != backgroundKey)
                        {
                            backgroundKey = backgroundActual;
                            backgroundAt = Environment.TickCount64;
                            last = "";
                            Cursor.Set(backgroundActual, new List<PanelCursor.Row>
                            {
                                new(backgroundName, new[] { backgroundName })
                            });
                            Speech.SayAsync(backgroundName);
                        }
                        continue;
                    }

                    var identity = PersonaStatusPage.Fields(status);
                    // Keyed on persona, level and skill count, so a level-up or a learned skill
                    // changes the key. Unreadable fields give "persona|||".
                    var key = $"persona|{identity?.Item1}|{identity?.Item2}|{identity?.Item5.Count}";
                    long now = Environment.TickCount64;
                    if (key == backgroundKey && now - backgroundAt < RowsEveryMs) continue;

                    // Null rows fall through to the item and skill checks below, with
                    // backgroundKey cleared.
                    var rows = PersonaRows(status, flags);
                    if (rows is not null)
                    {
                        last = "";
                        backgroundKey = key;
                        backgroundAt = now;
                        // No announcement while a level-up sequence runs, although the cursor is
                        // still updated.
                        if (Cursor.Set(key, rows) && PersonaLevelUp.Sequence == 0)
                            Speech.SayAsync(PersonaLooks.After(rows[0].Text,
                                PersonaDescriptions.OnPage(status, flags)));
                        continue;
                    }
                }

                backgroundKey = "";
                // The item list counts only when the command phase's first value is 6; the skill
                // list below needs 3.
                if (BattleText.ListItem is { } item
                    && BattleState.CommandPhase(BattleState.Gui(BattleState.Package)).Item1 == 6)
                {
                    var key = $"item|{item.Item}|{item.Index}";

                    if (key != last)
                    {
                        var itemName = ItemText.ItemName(item.Item);

                        // An unresolved name clears the panel and leaves `last` empty, so the same
                        // item is tried again on the next poll.
                        if (itemName is null)
                        {
                            Cursor.Clear();
                            last = "";
                            continue;
                        }

                        if (key != last)
                        {
                            if (itemName is { } name)
                            {
                                // With Owned 3, Index 0 and Count 5 this gives the row "Name ×3, 1
                                // of 5." and three separate items.
                                var parts = new List<string> { name, $"{item.Owned} owned", $"{item.Index + 1} of {item.Count}" };
                                var rows = new List<PanelCursor.Row>
                                {
                                    new($"{name} ×{item.Owned}, {item.Index + 1} of {item.Count}.", parts)
                                };
                                // A description row is added only when the text is non-empty, so
                                // the card has one or two rows.
                                if (ItemText.ItemDescription(item.Item) is { Length: > 0 } detail)
                                {
                                    var spoken = BattleText.Spoken(detail);
                                    rows.Add(new PanelCursor.Row(spoken, new[] { spoken }));
                                }
                                Cursor.Set(key, rows);
                                last = key;
                            }
                        }
                    }
                    continue;
                }
                if (BattleText.ListSkill is { } skill
                    && BattleState.CommandPhase(BattleState.Gui(BattleState.Package)).Item1 == 3)
                {
                    var key = "skill|" + skill.Key;

                    if (key != last)
                    {
                        // The first row joins the skill's parts, and each optional help or persona
                        // row carries its text as a single item.
                        var rows = new List<PanelCursor.Row> { new(string.Join(", ", skill.Parts) + ".", skill.Parts.ToArray()) };
                        if (skill.Help is { Length: > 0 } help) rows.Add(new PanelCursor.Row(help, new[] { help }));
                        if (skill.Persona is { Length: > 0 } persona) rows.Add(new PanelCursor.Row($"Persona: {persona}.", new[] { persona }));
                        Cursor.Set(key, rows);
                        last = key;
                    }
                    continue;
                }
                if (BattleState.ChallengeEnded(BattleState.Package))
                {
                    // The outcome board, re-read while it stays up.
                    long now = Environment.TickCount64;
                    // Read on arrival and then every 500 ms. An empty board clears the cursor but
                    // still records `last` and the time, so the retry waits for the interval.
                    if (last != "clgresult" || now - lastRow >= RowsEveryMs)
                    {
                        var rows = BattleText.ChallengeResultRows();
                        if (rows is { Count: > 0 })
                            Cursor.Set("clgresult", rows);
                        else
                            Cursor.Clear();
                        last = "clgresult";
                        lastRow = now;
                    }
                    continue;
                }
                if (BattleText.Aimed is { } aimed)
                {
                    // Skill and weapon are part of the key, so a change of action re-reads the target
                    // even though the cursor has not moved.
                    var key = $"target|{aimed.Participate}|{aimed.Skill}|{aimed.Gun}|{aimed.Melee}";
                    long now = Environment.TickCount64;

                    // Rebuilt every 250 ms even when unchanged. If the unit lookup fails, `last`
                    // is not updated and the next poll tries again.
                    if (key != last || now - lastRow >= 250)
                    {
                        if (BattleState.UnitOf(aimed.Participate) is { } unit)
                        {
                            Cursor.Set(key, BattleText.Rows(unit,
                                BattleText.Mark(unit, aimed.Skill, aimed.Gun, aimed.Melee, false)));
                            last = key;
                            lastRow = now;
                        }
                    }
                    continue;
                }
                if (DialogueReader.DialogueOnScreen && DialogueReader.Current is { } line)
                {
                    // Keyed on the line's serial, so each new dialogue line replaces the panel
                    // once.
                    var key = $"dialogue|{line.Serial}";
                    if (key != last)
                    {
                        var rows = DialoguePanel.Rows(line);
                        Cursor.Set(key, rows, DialoguePanel.TextRow(rows), true);
                        last = key;
                    }
                    continue;
                }

                // Nothing matched, so the cursor is cleared and the hotkeys have nothing to read.
                last = "";
                Cursor.Clear();
            }
            catch (Exception ex)
            {
                // The sleep keeps a persistent failure from flooding the log.
                Utils.LogError($"[BattlePanels] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }


    /// <summary>An enemy's card: name and, when the game shows them, race, level and stats from its
    /// record, then affinities, skills and drops.</summary>
    private static List<PanelCursor.Row> EnemyRows(BattleState.Unit enemy)
    {
        // Without a readable name the card reads "Unknown".
        var name = BattleState.Name(enemy) ?? "Unknown";
        var rows = new List<PanelCursor.Row>();

        // Challenge battles have no enemy record.
        var record = !BattleState.IsChallenge ? BattleState.EnemyRecord(enemy.Id) : null;
        var hidden = BattleState.StatsHidden(enemy);

        // Race and level, then max HP and SP, appear only with a record and unhidden stats;
        // otherwise the first row is just the name.
        if (record is { } profile && !hidden)
        {
            var identity = new List<string>();
            if (ItemText.Name(0, profile.Item1) is { } race) identity.Add(race);
            identity.Add($"level {profile.Item2}");
            rows.Add(new PanelCursor.Row($"{name}. {string.Join(", ", identity)}.", identity));

            var stats = new List<string> { $"max HP {profile.Item3}", $"max SP {profile.Item4}" };
            rows.Add(new PanelCursor.Row($"{Capital(string.Join(", ", stats))}.", stats));
        }
        else rows.Add(new PanelCursor.Row($"{name}.", new[] { name }));

        // The affinity readings and their word groups, in elemental table order.
        var affinityParts = new List<string>();
        var groups = new Dictionary<string, List<string>>();
        // Ten elements, indexed into VelvetData.Elements. A null affinity reads "unknown", and
        // "normal" is left out of the summary groups.
        for (var e = 0; e < 10; e++)
        {
            string word = BattleState.EnemyAffinity(enemy, e) is { } flags ? AffinityWord(flags) : "unknown";
            affinityParts.Add($"{VelvetData.Elements[e]}, {word}");
            if (word != "normal")
            {
                if (!groups.TryGetValue(word, out var list)) list = groups[word] = [];
                list.Add(VelvetData.Elements[e]);
            }
        }
        rows.Add(new PanelCursor.Row(AffinitySummary(groups), affinityParts));

        // The game's per-panel hide flags (bit 1 skills, bit 2 drops); both hidden when unavailable.
        var hides = BattleState.PanelHides() ?? 0b110;

        // Needs a record, unhidden stats, skill bit 2 clear and at least one skill. The row speaks
        // only names, while each item adds cost and description.
        if (record is { } data && !hidden && (hides & 2) == 0 && data.Item5.Count > 0)
        {
            var names = data.Item5.Select(s => ItemText.Name(1, s) ?? $"Skill {s}").ToList();
            var detail = new List<string>();
            for (var i = 0; i < data.Item5.Count; i++)
            {
                var text = names[i];
                if (PersonaSkillCursor.Cost(data.Item5[i]) is { } mp) text += $", {mp}";
                if (MessagePanel.ReadMessage(8, data.Item5[i]) is { } blurb) text += ". " + BattleText.Spoken(blurb);
                detail.Add(text);
            }
            rows.Add(new PanelCursor.Row($"Skills. {string.Join(", ", names)}.", detail));
        }

        // Drops need drop bit 4 clear, and an empty list reads "None". When drops are hidden but a
        // record exists and stats are shown, "Unknown" is read instead; with no record or hidden
        // stats there is no drop row.
        if (record is { } dropped && !hidden && (hides & 4) == 0)
        {
            var drops = dropped.Item6.Select(i => ItemText.ItemName(i) ?? $"item {i:X4}").ToList();
            rows.Add(new PanelCursor.Row(
                drops.Count > 0 ? $"Item drop. {string.Join(", ", drops)}." : "Item drop. None.", drops));
        }
        else if (record is not null && !hidden)
            rows.Add(new PanelCursor.Row("Item drop. Unknown.", ["unknown"]));

        // The description and goal rows are appended only when their sources return a row.
        if (PersonaDescriptions.Row(PersonaDescriptions.Enemy(enemy.Id)) is { } description) rows.Add(description);
        if (BattleGoals.Row() is { } goal) rows.Add(goal);

        return rows;
    }


    /// <summary>A persona's card for the battle's status screens, built from the page's fields. Null
    /// when the fields cannot be read.</summary>
    internal static List<PanelCursor.Row>? PersonaRows(
        nint status, uint flags, string head = "", Func<uint, string?>? extra = null, string? afterLevel = null,
        bool look = true)
    {
        // Every field comes from one read of the page; if it fails, the caller gets null.
        if (PersonaStatusPage.Fields(status) is not var (persona, level, stats, exp, skills, accessory))
            return null;

        var unregistered = PersonaStatusPage.Unregistered(flags);
        var title = !unregistered ? ItemText.Name(4, persona) ?? $"Persona {persona}" : "Unregistered Persona";
        // A head such as "X" makes the title "X: " followed by the name.
        if (head.Length > 0) title = head + ": " + title;

        var rows = new List<PanelCursor.Row>();
        var stat = new List<string>();

        var arcana = PersonaData.Arcana(persona);
        if (arcana is not null) stat.Add(arcana);

        stat.Add($"level {level}");
        if (afterLevel is not null) stat.Add(afterLevel);

        var boost = PersonaStatusPage.StatBonus(status);
        var changes = PersonaStatusPage.SkillChanges(status);
        stat.AddRange(PersonaStatusPage.ChangeNotes(changes, skills));
        // N0 groups digits by the current culture, so 1234 reads "1,234" under English settings.
        if (!unregistered && exp > 0) stat.Add($"next level in {exp:N0} EXP");
        // The extra callback receives the EXP value and may add one more part after it.
        if (extra?.Invoke(exp) is { } growth) stat.Add(growth);

        // With no arcana and exp 0 at level 12, this reads "Title. Level 12.".
        rows.Add(new PanelCursor.Row($"{title}. {Capital(string.Join(", ", stat))}.", stat));

        if (PersonaStatusPage.Trait(status, flags) is { } trait)
            rows.Add(new PanelCursor.Row(trait, new[] { trait }));

        if (PersonaStatusPage.Affinities(status) is { } bits)
        {
            var tierParts = new List<string>();
            var groups = new Dictionary<string, List<string>>();
            // The same grouping as the enemy card, but every element has bits here, so "unknown"
            // never appears.
            for (var e = 0; e < 10; e++)
            {
                var word = AffinityWord(bits[e]);
                tierParts.Add($"{VelvetData.Elements[e]}, {word}");
                if (word != "normal")
                {
                    if (!groups.TryGetValue(word, out var list)) list = groups[word] = [];
                    list.Add(VelvetData.Elements[e]);
                }
            }

            rows.Add(new PanelCursor.Row(AffinitySummary(groups), tierParts));
        }

        // The stat row, each value's boost named beside it.
        string[] names = ["Strength", "Magic", "Endurance", "Agility", "Luck"];
        // Stats are paired with names by position, and a missing boost array counts as 0 for each
        // stat.
        var statParts = stats.Select((v, i) => PersonaStatusPage.StatWord(names[i], v, boost?[i] ?? 0)).ToList();
        rows.Add(new PanelCursor.Row($"Stats. {string.Join(", ", statParts)}.", statParts));

        var parts = new List<string>();
        // The owner's max HP is passed to Cost for every skill, including the next one below.
        var maxHp = PersonaSkillCursor.OwnerMaxHp(status, out _);
        foreach (var skill in skills)
        {
            var entry = ItemText.Name(1, skill) ?? $"Skill {skill}";
            if (PersonaStatusPage.ChangeMark(skill, changes, skills) is { } gained) entry += ", " + gained;
            if (PersonaSkillCursor.Cost(skill, maxHp) is { } mp) entry += ", " + mp;
            if (MessagePanel.ReadMessage(8, skill) is { } blurb) entry += ". " + BattleText.Spoken(blurb);
            parts.Add(entry);
        }

        if (accessory > 0 && ItemText.Name(1, accessory) is { } accessorySkill)
            parts.Add($"Accessory skill: {accessorySkill}");
        // Unnamed skills are dropped from the spoken list but kept as "Skill n" items, so the two
        // can differ in length.
        var skillNames = skills.Select(s => ItemText.Name(1, s) is { } n
            ? PersonaStatusPage.ChangeMark(s, changes, skills) is { } gained ? $"{n} ({gained})" : n
            : null).Where(n => n is not null);
        rows.Add(new PanelCursor.Row($"Skills. {string.Join(", ", skillNames)}.", parts));

        if (!unregistered
            && PersonaData.NextSkill(persona, level, PersonaStatusPage.Member(status)) is var (atLevel, skillName, skillId))
        {
            var tail = PersonaSkillCursor.Cost(skillId, maxHp) is { } mp ? $", {mp}" : "";
            if (MessagePanel.ReadMessage(8, skillId) is { } blurb) tail += ". " + BattleText.Spoken(blurb);
            var next = $"Next skill at level {atLevel}: {skillName}{tail}";
            // A period is added only when the tail does not already end with one, for example when
            // the description ends a sentence.
            rows.Add(new PanelCursor.Row(next.EndsWith('.') ? next : next + ".", [$"{skillName}, at level {atLevel}{tail}"]));
        }

        if (look && !unregistered
            && PersonaDescriptions.Row(PersonaDescriptions.Persona(persona)) is { } description)
            rows.Add(description);

        return rows;
    }

    /// <summary>
    /// Bits are tested in a fixed priority, so flags 24 (8 and 16) read "weak" and never "strong".
    /// </summary>
    private static string AffinityWord(int flags)
    {
        if ((flags & 8) != 0) return "weak";
        if ((flags & 16) != 0) return "strong";
        if ((flags & 1) != 0) return "null";
        if ((flags & 2) != 0) return "repels";
        if ((flags & 4) != 0) return "drains";
        return "normal";
    }

    private static string AffinitySummary(Dictionary<string, List<string>> groups)
    {
        // Ten unknown elements and no other group collapse to a single phrase.
        if (groups.Count == 1 && groups.TryGetValue("unknown", out var all) && all.Count == 10) return "Affinities. All unknown.";

        var parts = new List<string>();

        // Groups are read in this fixed order whatever order they were added in, and "normal" is
        // never included.
        foreach (var word in new[] { "weak", "strong", "null", "repels", "drains", "unknown" })
            if (groups.TryGetValue(word, out var list))
                parts.Add($"{Capital(word)}: {string.Join(", ", list)}");

        // Groups weak:[A] and null:[B] give "Affinities. Weak: A. Null: B."; no groups at all give
        // "All normal".
        return parts.Count > 0 ? $"Affinities. {string.Join(". ", parts)}." : "Affinities. All normal.";
    }

    /// <summary>
    /// Only the first character is raised, so "max HP 10" becomes "Max HP 10"; an empty string is
    /// returned as is.
    /// </summary>
    private static string Capital(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;
}
