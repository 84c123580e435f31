/*
 * A background thread polls the Challenge Battle selection every 40 ms. It reads the state, mode,
 * tier and page shorts from the task's work block. It acts only in the mode-list state or the
 * info-page state, and only when the mode is valid. It looks up the battle id for the current mode
 * and tier and keeps the shared menu panel filled through Rows. It speaks only when the work block
 * address or the (state, mode, tier, page) position changes. The panel is cleared whenever the
 * data cannot be read or the state is neither of those two. LearnModes fills ChallengeData.ModeOf
 * once. Description keeps the found message slot between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Native;
using p5r.accessibility.Components.Battle;
using static p5r.accessibility.Utils;

namespace p5r.accessibility.Components;

/// <summary>
/// Reads the Challenge Battle selection: the mode list with its levels and the info pages.
/// The work block holds the state at +2, the mode at +8, the tier at +10 and the page at +12.
/// </summary>
internal class ChallengeBattle
{
    private const string TaskName = "FCL_CMB_CLG_BTL_SEL_PROC";
    /// <summary>
    /// These two state values gate everything: 10 is the mode list and 16 the info pages.
    /// </summary>
    private const int StateModes = 10;
    private const int StatePages = 16;

    /// <summary>
    /// Indexed by the page value. A page's heading is spoken only when that page is entered.
    /// </summary>
    private static readonly string[] Pages = ["Reward. You wish to know the achievement rewards?", "Bonus. You wish to confirm the Score Bonuses?", "Round. You wish to confirm your opponents?"];

    private readonly Thread _thread;

    internal ChallengeBattle()
    {
        // The panel is initialised before the thread can call it.
        MenuPanel.Init();
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ChallengeBattle" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // Holds the work block address at the last announcement. A new address means the screen
        // was entered again and gets the full entry text.
        nint last = 0;
        (int State, int Mode, int Tier, int Page) was = (-1, -1, -1, -1);
        // The panel flag, the row signature and the time of the last refresh decide when the panel
        // rows are rebuilt.
        bool panel = false;
        string row = "";
        long moved = 0;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!GameHasFocus())
                {
                    continue;
                }
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                ushort statenum = 0;
                short mode = 0, tier = 0, page = 0;
                if (work == 0
                    || !TryReadRaw(work + 2, &statenum, 2)
                    || !TryReadRaw(work + 8, &mode, 2)
                    || !TryReadRaw(work + 10, &tier, 2)
                    || !TryReadRaw(work + 12, &page, 2))
                {
                    // Position memory is reset only when the task is gone. A failed read while the
                    // screen is open therefore does not repeat the entry greeting.
                    if (work == 0)
                    {
                        last = 0;
                        was = (-1, -1, -1, -1);
                    }
                    if (panel)
                    {
                        MenuPanel.Clear(this);
                        panel = false;
                    }
                    continue;
                }
                // The unsigned compare also rejects negative modes. Recording the state makes the
                // next valid state differ from was, so it is spoken.
                if ((statenum != StateModes && statenum != StatePages)
                    || (ulong)(uint)mode >= (ulong)ChallengeData.Modes.Length)
                {
                    // Neither the mode list nor an info page: stay quiet.
                    was.State = statenum;
                    if (panel)
                    {
                        MenuPanel.Clear(this);
                        panel = false;
                    }
                    continue;
                }
                // This runs before the id lookup so the mode map exists from the first valid poll.
                LearnModes(work);
                var location = (statenum, mode, tier, page);
                int id = BattleId(work, mode, tier, out int tiers);
                if (id <= 0)
                {
                    if (panel)
                    {
                        MenuPanel.Clear(this);
                        panel = false;
                    }
                    continue;
                }
                // Refresh the panel when the selection changes, and every half second otherwise.
                string signature = $"challenge|{mode}|{tier}";
                long now = Environment.TickCount64;
                // The rows are rebuilt on a new mode or tier, and otherwise at least every 500 ms.
                // This happens even on polls that stay silent.
                if (!panel || signature != row || now - moved >= 500)
                {
                    MenuPanel.Set(this, signature, Rows(id, mode, tier, tiers), null, false);
                    panel = true;
                    row = signature;
                    moved = now;
                }
                // Speech is limited to changes; the panel refresh above still runs on polls that
                // stay silent.
                if (work == last && location == was)
                {
                    continue;
                }
                string text;
                if (statenum == StateModes)
                {
                    // For example, the third of five tiers reads "For level L, 3 of 5." followed
                    // by the high-score sentence if there is one.
                    string difficulty = $"For level {ChallengeData.Level(ChallengeData.Record(id))}, {tier + 1} of {tiers}.{High(id)}";
                    // Same mode, another level: read only the level.
                    if (work == last && was.State == StateModes && was.Mode == mode)
                    {
                        text = difficulty;
                    }
                    else
                    {
                        // The full line is the mode name and its position, the difficulty, and the
                        // mode's help text.
                        text = $"{ChallengeData.Modes[mode]}, {mode + 1} of {ChallengeData.Modes.Length}. {difficulty} {Description(mode)}";
                        if (work != last)
                        {
                            // Announce the screen on entry.
                            text = "Challenge Battle. Take your pick, Inmate! " + text;
                        }
                    }
                }
                else if ((ulong)(uint)page >= (ulong)Pages.Length)
                {
                    // A page outside the heading table is skipped, and the remembered position is
                    // not updated, so it is checked again on the next poll.
                    continue;
                }
                else
                {
                    string entry = $"{ChallengeData.Title(id)}.{High(id)} ";
                    // Page 0 lists the rewards, page 1 the bonuses, and any other valid page the
                    // rounds.
                    string content = page switch
                    {
                        0 => Sentences(ChallengeData.Rewards(id).Select(ChallengeData.Words)),
                        1 => Sentences(BonusItems(id)),
                        _ => Sentences(ChallengeData.Rounds(id)),
                    };
                    // The heading is added only when arriving from the mode list or from another
                    // page.
                    text = (was.State != StatePages || was.Page != page ? Pages[page] + " " : "") + entry + content;
                }
                last = work;
                was = location;
                Speech.SayAsync(text, interrupt: true);
            }
            catch (Exception ex)
            {
                LogError("[Challenge] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>The panel rows: the entry line, then rewards, bonuses and rounds.</summary>
    private static List<PanelCursor.Row> Rows(int id, int mode, int tier, int tiers)
    {
        List<string> entry = [ChallengeData.Modes[mode], $"Level {ChallengeData.Level(ChallengeData.Record(id))}, {tier + 1} of {tiers}"];
        string description = Description(mode);
        if (description is not null && description.Length > 0)
        {
            // The help text is placed second, after the mode name. When it is empty it is left
            // out.
            entry.Insert(1, description);
        }
        if (ChallengeData.HighScore(id) is uint score)
        {
            // Unlike High, this adds the score whenever it reads, including zero.
            entry.Add($"High score {score:N0}");
        }
        List<string> rewards = ChallengeData.Rewards(id).Select(ChallengeData.Words).ToList();
        List<string> bonuses = BonusItems(id);
        List<string> rounds = ChallengeData.Rounds(id);
        return [new((Sentences(entry)), entry), new(("Rewards. " + Sentences(rewards)), rewards), new(("Bonuses. " + Sentences(bonuses)), bonuses), new(("Rounds. " + Sentences(rounds)), rounds)];
    }

    /// <summary>The score condition and bonus list, as they fill the bonuses screen.</summary>
    private static List<string> BonusItems(int id)
    {
        List<string> items = new();
        // For example, a goal of 10 actions with 5000 extra reads "Within 10 actions, plus 5,000".
        if (ChallengeData.ActionGoal(id) is var (actions, extra))
        {
            items.Add($"Within {actions} actions, plus {extra:N0}");
        }
        items.AddRange(ChallengeData.Bonuses(id));
        return items;
    }

    /// <summary>
    /// Leads with a space so it can follow a sentence directly. It gives nothing when the score is
    /// unread or zero.
    /// </summary>
    private static string High(int id) => ChallengeData.HighScore(id) is uint score && score > 0 ? $" High score {score:N0}." : "";

    private static string Sentences(IEnumerable<string> items)
    {
        // Empty items are dropped and trailing periods are trimmed, so joining adds no doubled
        // periods. ["A.", "", "B"] becomes "A. B."; no items gives "".
        List<string> kept = items.Where(i => i.Length > 0).ToList();
        return kept.Count > 0 ? string.Join(". ", kept.Select(i => i.TrimEnd('.'))) + "." : "";
    }

    /// <summary>The battle id of a tier. Tier counts vary by mode; 0 when the arrays are not loaded.</summary>
    private static unsafe int BattleId(nint work, int mode, int tier, out int tiers)
    {
        tiers = 0;
        nint table = 0;
        int count = 0;
        short id = 0;
        // Mode records are 24 bytes apart: the tier table pointer is at +624 and the count at
        // +632. Tier records are 22 bytes, with the id short at +2. For mode 2, tier 3, the code
        // reads work+672, work+680 and table+68. Only counts of 1 to 20 and ids of 1 to 200 are
        // accepted.
        if (!TryReadRaw(work + 624 + mode * 24, &table, 8) || table < 0x10000
            || !TryReadRaw(work + 632 + mode * 24, &count, 4) || count <= 0 || count > 20
            || (uint)tier >= (uint)count
            || !TryReadRaw(table + tier * 22 + 2, &id, 2) || id <= 0 || id > 200)
        {
            return 0;
        }
        // On any failure, tiers stays 0.
        tiers = count;
        return id;
    }

    /// <summary>Maps every battle id to its mode once, walking each mode's tier table.</summary>
    private static void LearnModes(nint work)
    {
        // The walk runs only while the map is empty.
        if (ChallengeData.ModeOf.Count > 0)
        {
            return;
        }
        for (int mode = 0; mode < ChallengeData.Modes.Length; mode++)
        {
            for (int tier = 0; tier < 20; tier++)
            {
                int id = BattleId(work, mode, tier, out int tiers);
                if (id > 0)
                {
                    ChallengeData.ModeOf[id] = mode;
                }
                else if (tier >= tiers)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The last found message slot, or -1 if none has been found. It is passed back to the search
    /// as a starting hint.
    /// </summary>
    private static int _slot = -1;

    /// <summary>The mode's help text. Empty when the message is not loaded.</summary>
    private static string Description(int mode)
    {
        _slot = VelvetData.FindMessageSlot("msg_cbs_mode_help_001", 1, _slot);
        // Help messages are numbered from 1, so mode 0 reads message 1.
        return _slot >= 0 && MessagePanel.ReadMessage(_slot, mode + 1) is string text ? text : "";
    }
}
