using System.Globalization;
using System.Numerics;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Input;
using p5r.accessibility.Native;
using p5rpc.lib.interfaces;

namespace p5r.accessibility.Components;

/// <summary>
/// Test runner. With the event_test setting on, F9 (in the field or in battle) plays battle_test.txt
/// from the mod folder, one command per line, # starting a comment. Each line is spoken, run through
/// the flow caller and logged; a line with a bad number or an unknown command is skipped.
///
/// Commands: event, eventbattle, battle, field, kfevent, goto, hp, sp, tv, personalv, confidant,
/// chat, movie, crossword, batting, dartslist, jobs, stampshop, fishing, friend, mementosshop,
/// vintageshop, calendar, moneypanel, moneypaneloff, partyin, partyout, bookread, tutorial, item,
/// count, camera, bit and bitoff. Numbers may be written in hex with 0x.
///
/// field waits for the field to load, and when more lines follow, for Joker to move again; field and
/// goto only run where Joker can move. fishing sets bit 106 around the call.
/// </summary>
internal sealed class BattleTest
{
    /// <summary>
    /// Written on the hotkey thread and cleared in Play's finally on the flow's thread, so both
    /// flags are volatile.
    /// </summary>
    private static volatile bool _running;

    /// <summary>True once the posted run began. Until then a set <see cref="_running"/> may belong
    /// to a post the flow never served.</summary>
    private static volatile bool _started;

    internal BattleTest()
    {
        Hotkeys.Register("run battle test", 0x78, Run); // F9
        Hotkeys.Register("run battle test (battle)", 0x78, Run, battle: true);
    }

    private static void Run()
    {
        if (!ModSettings.GetBool("event_test")) { return; }

        // A post that was accepted but never served would leave _running set for good, so every
        // later F9 would only say "Busy."; an idle flow with no start marks it stale.
        if (_running && !_started && Flow.IsIdle) { _running = false; } // the last run's hand-off went unserved

        if (_running) { Speech.SayAsync("Busy."); return; }
        // _running is set before posting so a second press in between is refused, and _started is
        // reset so the stale check above applies to this post.
        _running = true;
        _started = false;
        // A refused post never runs Play, so nothing else would clear _running.
        if (!Flow.TryPost(Play)) { _running = false; Speech.SayAsync("Busy."); }
    }

    private static void Play(IFlowCaller f)
    {
        // Set first so that a set _running is no longer taken as an unserved post once this run is
        // underway.
        _started = true;
        try
        {
            var path = Path.Combine(Utils.ModDir, "battle_test.txt");
            // A missing file gives no lines and ends in "No battle test." Text after # and blank
            // lines are dropped, e.g. "hp 1 0x10 # top up" becomes "hp 1 0x10".
            var lines = (File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
                .Select(raw => raw.Split('#')[0].Trim()).Where(l => l.Length > 0).ToArray();
            var ran = 0;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var more = i + 1 < lines.Length; // another line follows: wait for Joker to move again
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Every word after the command must parse; a single bad word skips the whole line.
                var n = words.Skip(1).Select(Number).ToArray();
                if (n.Any(x => x == null)) { Speech.SayAsync("Bad test line: " + line + "."); continue; }
                int arg(int i) => i < n.Length ? n[i]!.Value : 0;

                Speech.SayAsync("Test: " + line + ".");
                Utils.Log("[BattleTest] " + line);
                // Each case needs an exact argument count, so "hp 1" falls to default and is
                // reported as unknown, not as bad.
                switch (words[0].ToLowerInvariant())
                {
                    case "event" when n.Length == 2: f.CALL_EVENT(arg(0), arg(1)); break;
                    case "eventbattle" when n.Length == 3: f.CALL_EVENTBATTLE(arg(0), arg(1), arg(2)); break;
                    case "battle" when n.Length == 1: f.CALL_BATTLE(arg(0)); break;
                    case "field" when n.Length == 4:
                        // return ends the whole run, not just this line; finally still clears
                        // _running.
                        if (!Field.JokerCanMove()) { Speech.SayAsync("Field: only where Joker can move. Test stopped."); return; }
                        f.CALL_FIELD(arg(0), arg(1), arg(2), arg(3));
                        if (!WaitForField(arg(0), arg(1), more)) { Speech.SayAsync("Test stopped."); return; }
                        break;
                    case "kfevent" when n.Length == 4:
                        f.PREPARE_CALL_KF_EVENT(arg(0), arg(1), arg(2), arg(3));
                        // Polls every 250 ms for up to 60 s until the field event matches the
                        // first two arguments.
                        if (!WaitUntil(60, () => Field.TryGetFieldEvent(out var ff, out var ee) && ff == arg(0) && ee == arg(1)))
                        { Speech.SayAsync("Field event not reached. Test stopped."); return; }
                        break;
                    case "goto" when n.Length == 3:
                        if (!Field.JokerCanMove() || !Field.TryGetCurrent(out var gf, out var gr, out _))
                        { Speech.SayAsync("Goto: only where Joker can move."); return; }
                        var want = new Vector3(arg(0), arg(1), arg(2));
                        var walk = WalkMap.For(gf, gr);
                        if (walk != null) { want = walk.SafeNear(want); } // a stray coordinate would walk into a wall
                        var joker = f.FLD_PC_GET_RESHND(0);
                        Flow.Settle();
                        f.FLD_MODEL_SET_TRANSLATE(joker, want.X, want.Y, want.Z, 0);
                        Flow.Settle();
                        Utils.Log($"[BattleTest] goto ({want.X:F0}, {want.Y:F0}, {want.Z:F0})");
                        break;
                    case "hp" when n.Length == 2: f.SET_HP(arg(0), arg(1)); break;
                    case "sp" when n.Length == 2: f.SET_SP(arg(0), arg(1)); break;
                    case "tv" when n.Length == 0: f.CALL_TV_PROGRAM(); f.TV_PROGRAM_ENDSYNC(); break;
                    case "personalv" when n.Length == 3: f.SET_PERSONA_LV(arg(0), arg(1), arg(2)); break;
                    case "confidant" when n.Length == 2: f.CMM_OPEN(arg(0)); f.CMM_SET_LV(arg(0), arg(1)); break;
                    case "chat" when n.Length == 1: f.CALL_CHAT_DIRECT(arg(0)); break;
                    case "movie" when n.Length == 1: f.MOVIE_PLAY(arg(0)); break;
                    case "crossword" when n.Length == 1: f.CROSSWORD_START(arg(0)); f.CROSSWORD_ENDSYNC(); break;
                    case "batting" when n.Length == 0: f.CALL_BATTING_CENTER(); break;
                    case "dartslist" when n.Length == 0: Utils.Log($"[BattleTest] partner: {f.CALL_DARTS_MEMB_LIST()}"); break;
                    case "jobs" when n.Length == 0: f.CALL_ARBEIT_BOOK(0); break;
                    case "stampshop" when n.Length == 0: f.CALL_STAMP_SHOP(); break;
                    case "fishing" when n.Length == 0: f.BIT_ON(106); f.CALL_FISHING_POND(); f.BIT_OFF(106); break;
                    case "friend" when n.Length == 1: Utils.Log($"[BattleTest] friend: {f.SELECT_FRIEND(arg(0), 0, 0)}"); break;
                    case "mementosshop" when n.Length == 0: f.CALL_MEMENTOS_SHOP(); break;
                    case "vintageshop" when n.Length == 0: Utils.Log($"[BattleTest] vintage: {f.CALL_VINTAGE_SHOP()}"); break;
                    case "calendar" when n.Length == 0: f.CALL_CALENDAR(); break;
                    case "moneypanel" when n.Length == 0: f.CALL_GLOBAL_MONEY_PANEL(); break;
                    case "moneypaneloff" when n.Length == 0: f.DEL_GLOBAL_MONEY_PANEL(); break;
                    case "partyin" when n.Length == 1: f.FLD_PARTY_IN(arg(0)); break;
                    case "partyout" when n.Length == 1: f.FLD_PARTY_OUT(arg(0)); break;
                    case "bookread" when n.Length == 1: f.CALL_BOOK_READ(arg(0)); break;
                    case "tutorial" when n.Length == 2: f.CALL_TUTORIAL(arg(0), arg(1)); break;
                    case "item" when n.Length == 2: f.SET_ITEM_NUM(arg(0), arg(1)); break;
                    case "count" when n.Length == 2: f.SET_COUNT(arg(0), arg(1)); break;
                    case "camera" when n.Length == 1: Camera.Hold(-1); f.FLD_ROT_WORLD_CAMERA(arg(0), 0); Flow.Settle(); break;
                    case "bit" when n.Length == 1: f.BIT_ON(arg(0)); break;
                    case "bitoff" when n.Length == 1: f.BIT_OFF(arg(0)); break;
                    // continue skips the settle and the ran count, so unknown lines are not
                    // counted as run.
                    default: Speech.SayAsync("Unknown test line: " + line + "."); continue;
                }
                Flow.Settle();
                ran++;
                Utils.Log("[BattleTest] done: " + line);
            }
            // Also spoken when every line was bad or unknown, not only for an empty file.
            if (ran == 0) { Speech.SayAsync("No battle test."); }
        }
        finally { _running = false; }
    }

    /// <summary>Waits for the field (and optionally a working Joker) instead of running blind.</summary>
    private static bool WaitForField(int major, int minor, bool more)
    {
        if (!WaitUntil(60, () =>
            Field.TryGetCurrent(out int f, out int r, out _) && f == major && r == minor))
        {
            Speech.SayAsync("Field not reached."); return false;
        }
        // Only waits when another line follows, for up to 600 s; the last line returns once the
        // field matches.
        if (more && !WaitUntil(600, Field.JokerCanMove)) { Speech.SayAsync("Joker still cannot move."); return false; }
        return true;
    }

    /// <summary>Waits up to <paramref name="seconds"/>, stopping early once <paramref name="done"/>.</summary>
    private static bool WaitUntil(int seconds, Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Sleeps before the first check, so a condition that is already true still costs 250 ms.
        while (DateTime.UtcNow < deadline) { Thread.Sleep(250); if (done()) { return true; } }
        return false;
    }

    /// <summary>
    /// Hex takes up to eight digits as a 32-bit pattern, so "0x1F" is 31 and "0xFFFFFFFF" is -1. A
    /// sign before 0x fails both parses.
    /// </summary>
    private static int? Number(string s) =>
        s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? (int.TryParse(s[2..], NumberStyles.HexNumber, null, out var h) ? h : (int?)null)
            : (int.TryParse(s, out var d) ? d : (int?)null);
}
