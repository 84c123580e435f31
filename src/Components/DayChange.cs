using p5r.accessibility.Input;
using p5r.accessibility.Native;
using System;
using System.Linq;
using System.Threading;

namespace p5r.accessibility.Components;

/// <summary>
/// The calendar on day change. Once the "cldDayChange" worker reaches its ready state, the
/// date line is spoken, and the scene's look follows it. On the card day the calling card is
/// added to the date line. The time change effect speaks the move from one time of day to
/// the next, and a change of weather with it. Changed mission goals are spoken while the
/// player can move. A hotkey reads the date and the goals on demand.
/// </summary>
internal class DayChange
{
    /// <summary>
    /// The worker's work holds its state at +0 and the day it drew at +0x58; the date is spoken
    /// once the state reaches PanelReady or higher.
    /// </summary>
    private const string TaskName = "cldDayChange";
    private const int DayChangeFunction = 0xb99fb0;
    private const int PanelReady = 2;

    // The card day: the worker's mode byte reads 5 and the card field holds the calling card.
    private const int OffMode = 0x9963;
    private const int OffCard = 0x9980;
    private const int CardMode = 5;
    private const int CallingCard = 194;
    private const string Look = "The calendar: a grey city seen from above, clouds drifting " +
        "over it, the week's dates floating across it in big hand-cut numbers, Sunday in red " +
        "and Saturday in blue; the view slides from yesterday to today.";
    private const string CardLook = "On this day a red calling card slaps down at a " +
        "tilt over today's date: black and red rings round the Phantom Thieves' red top hat " +
        "with its white grinning mask, and along its edge, Take Your Heart.";
    private readonly Thread _thread;

    /// <summary>
    /// The current goals, sorted and joined by newlines. Null means none have been seen since the
    /// last load or title screen, so the next set is taken silently.
    /// </summary>
    private static string _goalsSeen;

    /// <summary>
    /// Counts each distinct goal set recorded, the silent first one included.
    /// </summary>
    internal static int GoalsSeen { get; private set; }

    // The time change effect keeps the day it drew at task + 8 and the slot it came from at
    // task + 10.
    private const string TimeChangeTask = "Time Change Effect";
    private const int TimeChangeFunction = 0xbab380;
    /// <summary>
    /// Set from the first poll that finds the effect until a poll finds it gone, so one effect is
    /// spoken at most once.
    /// </summary>
    private static bool _timeChangeUp;

    // How long the look waits for the page reader before speaking anyway.
    private const int NoPollMs = 2500;
    private const int MaxWaitMs = 5000;

    internal DayChange()
    {
        Hotkeys.Register("today", 190, () =>
        {
            // The hotkey reads only while Joker can move or dialogue is on screen.
            if (Field.JokerCanMove() || DialogueReader.DialogueOnScreen)
            {
                Today();
            }
        }, false, false, Hotkeys.KeyMode.Field, false, null);
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.DayChange" };
        _thread.Start();
    }

    private static void Today()
    {
        string line = GameCalendar.Line() ?? "Date not available.";

        var banner = MissionBanner.Line();
        if (banner != null)
        {
            line += " " + banner;
        }

        Speech.SayAsync(line, true);
    }

    private static void WatchGoals()
    {
        // Loading and the title screen forget the goals, so the first set afterwards becomes the
        // baseline instead of being spoken as an update.
        if (TaskRegistry.FindNode("load") != 0 || TaskRegistry.FindNode("TITLE_DRAW") != 0)
        {
            _goalsSeen = null;
            return;
        }
        if (!Field.JokerCanMove())
        {
            return;
        }
        var goals = MissionBanner.Goals();
        if (goals == null || goals.Count == 0)
        {
            return;
        }
        // Sorting makes the key ignore order: goals "B, A" then "A, B" give the same key, and
        // nothing is spoken.
        var seen = string.Join("\n", goals.Order());
        if (seen == _goalsSeen)
        {
            return;
        }
        var first = _goalsSeen == null;
        _goalsSeen = seen;
        GoalsSeen++;
        Utils.LogDebug($"[Day] goals: {string.Join(" | ", goals)}"
            + (first ? " (first seen)" : ""));
        if (first)
        {
            return;
        }
        // For example, one goal "Reach the top" gives "Goal updated: Reach the top." A period is
        // added only when the line lacks end punctuation.
        var said = goals.Count == 1
            ? $"Goal updated: {goals[0]}"
            : $"Goals updated: {string.Join(", ", goals)}";
        Speech.SayEventAsync(said.EndsWith('.') || said.EndsWith('!') || said.EndsWith('?')
            ? said : said + ".");
    }

    // Speaks once per time change effect, and only when its drawn day is today's, the calendar
    // itself is not up, and the day is 8 or later: before it the date is hidden, and
    // GameCalendar.Line gives no time of day either.
    private static unsafe void WatchTimeChange()
    {
        var node = TaskRegistry.FindNode(TimeChangeTask, TimeChangeFunction);
        var work = TaskRegistry.WorkOf(node);
        if (work == 0)
        {
            _timeChangeUp = false;
            return;
        }

        if (_timeChangeUp)
        {
            return;
        }
        // Set before the reads, so a failed read or a skipped day still uses up this effect.
        _timeChangeUp = true;

        ushort drawn = 0, drawnSlot = 0;
        var calendar = GameCalendar.Now();
        if (calendar == null || !Utils.TryReadRaw(work + 8, &drawn, 2)
            || !Utils.TryReadRaw(work + 10, &drawnSlot, 2))
        {
            return;
        }
        Utils.LogDebug($"[Day] time change: drawn day {drawn} slot {drawnSlot}, calendar {calendar.Value.day} slot {calendar.Value.slot}");
        // Skips when the drawn day is not today's, or while the day change worker runs, since the
        // date line covers that case.
        if (drawn != calendar.Value.day || TaskRegistry.FindNode(TaskName, DayChangeFunction) != 0)
        {
            return;
        }
        if (calendar.Value.day < 8)
        {
            return;
        }

        var slot = GameCalendar.SlotText(calendar.Value.day, calendar.Value.slot);
        // A drawn slot above 6 is not looked up, and the line falls back to the current slot
        // alone, e.g. "{slot}.".
        var from = drawnSlot <= 6 ? GameCalendar.SlotText(calendar.Value.day, drawnSlot) : slot;
        var line = from == slot ? $"{slot}." : $"{from} to {slot}.";
        var weather = GameCalendar.WeatherText(calendar.Value.day, calendar.Value.slot);
        // Weather is added only when it differs from the drawn slot's. Its first letter is raised
        // because it starts a new sentence.
        if (weather != null && drawnSlot <= 6)
        {
            var before = GameCalendar.WeatherText(calendar.Value.day, drawnSlot);
            if (before != null && before != weather)
            {
                line += $" {char.ToUpperInvariant(weather[0])}{weather[1..]}.";
            }
        }
        Speech.SayAsync(line, true);
    }

    /// <summary>
    /// Polls every 40 ms on a background thread. An exception is logged, then the loop pauses one
    /// second and goes on.
    /// </summary>
    private unsafe void Poll()
    {
        nint last = 0;
        var spoken = false;
        var look = Look;
        var ready = 0;
        long readyTick = 0;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                {
                    continue;
                }
                WatchGoals();
                // The look waits for the page reader to settle, or for its time limit.
                if (spoken)
                {
                    var waited = Environment.TickCount64 - readyTick;
                    // The look is spoken when the page reader's settled count moves from its value
                    // at the date line, or after 2500 ms with no reader on screen, or after 5000
                    // ms in any case.
                    if (PhanSitePoll.Settled != ready
                        || ((!PhanSitePoll.OnScreen && waited >= NoPollMs) || waited >= MaxWaitMs))
                    {
                        spoken = false;
                        Speech.SayEventAsync(look);
                    }
                }
                WatchTimeChange();

                var node = TaskRegistry.FindNode(TaskName, DayChangeFunction);
                var work = TaskRegistry.WorkOf(node);
                if (work == 0)
                {
                    // Clearing this lets a later worker at the same address be spoken again.
                    last = 0;
                    continue;
                }
                // Each worker speaks once. The address is kept only once the state is ready, so an
                // earlier state retries on the next poll.
                if (work == last)
                {
                    continue;
                }
                var state = 0;
                if (!Utils.TryReadRaw(work, &state, 4) || state < PanelReady)
                {
                    continue;
                }
                last = work;
                var drawn = -1;
                // Only logged; stays -1 when the read fails.
                Utils.TryReadRaw(work + 0x58, &drawn, 4);

                var calendar = GameCalendar.Now();
                Utils.LogDebug($"[Day] change: panel day {drawn}, calendar {calendar?.day} slot {calendar?.slot}");

                byte mode = 0;
                var card = 0;
                // Both reads must succeed, with mode 5 and card 194. A failed read counts as an
                // ordinary day.
                var isCard = Utils.TryReadRaw(work + OffMode, &mode, 1)
                    && Utils.TryReadRaw(work + OffCard, &card, 4)
                    && mode == CardMode && card == CallingCard;

                var line = GameCalendar.Line() ?? "A new day.";
                if (isCard)
                {
                    // The card goes after the date's first sentence.
                    var split = line.IndexOf(". ", StringComparison.Ordinal);
                    // The card goes after the first ". ". For example, "Day one. Evening." becomes
                    // "Day one. Calling card: Take Your Heart. Evening."
                    line = split >= 0
                        ? line[..(split + 1)] + " Calling card: Take Your Heart." + line[(split + 1)..]
                        : line + " Calling card: Take Your Heart.";
                    Utils.LogDebug($"[Day] the calling card's day (mode {mode}, card 0x{card:X})");
                }
                Speech.SayAsync(line, true);

                // The look is queued only when Looks.Take returns true. The settled count and tick
                // taken here start the wait above.
                if (Looks.Take(isCard ? "day.change.card" : "day.change"))
                {
                    spoken = true;
                    look = isCard ? $"{Look} {CardLook}" : Look;
                    ready = PhanSitePoll.Settled;
                    readyTick = Environment.TickCount64;
                }
            }
            catch (Exception e)
            {
                Utils.LogError($"[Day] poll failed: {e.GetType().Name}: {e.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
