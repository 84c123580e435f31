using System;
using System.Collections.Generic;
using System.Threading;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Houses the mod's own tutorial, which the game never had for its features.
/// It is driven from its own worker rather than from a game thread: once
/// Joker has stood free for a moment in a lesson's place, the lesson's
/// entries are shown through the flow, each once, and their seen flags tell
/// what is still to show.
/// </summary>
internal sealed class ModTutorial
{
    private const int SystemCategory = 4; // ScriptFlowTutorialCategory.System

    // The mod's entries sit after the vanilla ones.
    private const int FirstEntry = 15;

    // Where the tutorial table is found, and the size of each entry in it.
    private const int CategoryToTable = 26661712, TableBlock = 43357856, DataStride = 12;

    /// <summary>
    /// Show sets these three from the posted job, and Tick reads them on the worker thread, so they
    /// are volatile.
    /// </summary>
    private static volatile bool _showing;    // the panel itself is on screen
    private static volatile bool _started;    // its job has been posted and has run
    private static volatile bool _retry;      // Joker was taken mid-lesson: redo it

    // When the lesson's job was posted; one not started within DroppedMs is taken as dropped.
    private static long _postedAt;
    /// <summary>
    /// A job posted at tick 10000 that has not started by tick 15001 is taken as dropped.
    /// </summary>
    private const long DroppedMs = 5000;

    // How long Joker must have been free to move before a lesson opens.
    private const long SteadyMs = 300;

    // The pad wording of our pages, by entry and page.
    private static readonly Dictionary<(int Entry, int Page), string> PadPages = new()
    {
        [(15, 1)] = "To walk, use the left stick, and hold RT while you walk to run. The right stick turns the camera.",
        [(15, 2)] = "LT and the right stick up turns the camera to face north, and LT and the right stick left or right turn it 90 degrees to the next direction.",
        [(15, 3)] = "Push LT and the right stick up twice to lock the camera facing north, so it stays there while you walk. LT and the right stick down unlocks it again.",
        [(15, 5)] = "You also have the wall sounds (RT and B turns them on and off), and other sounds that help you while you play.",
        [(15, 7)] = "You also have the pathfinder: hold LT, then the d-pad left and right change the category, and up and down move through it. LT and Y on an action plays a beacon to guide you there.",
        [(16, 1)] = "While you walk, you hear the places you walk into. Hold LT and press B to hear the place's description, with its ways out and its actions.",
        [(17, 1)] = "You can also hold RT and click the right stick to open the map cursor. While it is open, Joker doesn't move when you press buttons: the right stick moves the cursor instead, so you can learn the place around you.",
        [(17, 2)] = "LT and A bring the cursor back to where you stand, and B closes it again.",
        [(18, 2)] = "Hold LT and RT and press Start at any time to open the mod menu, with all of the mod's settings and its help.",
        [(18, 3)] = "Hold LT and click the left stick to walk to the selected entry by yourself. It goes up to 20 meters of walking; the mod menu can turn this limit off, under General.",
    };

    // Lessons given up on for this run.
    private static readonly HashSet<Lesson> _gaveUp = [];

    /// <summary>
    /// The worker runs for the whole process. It is a background thread, so it never holds the game
    /// open at exit.
    /// </summary>
    internal ModTutorial() =>
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.ModTutorial" }.Start();

    /// <summary>
    /// Whether a tutorial entry is one of the mod's own.
    /// </summary>
    internal static bool IsOurs(int category, int entry) =>
        category == SystemCategory && entry >= FirstEntry;

    /// <summary>
    /// The pad wording of one of our tutorial pages while a pad is in use.
    /// Null when it is not ours, or no pad is in use.
    /// </summary>
    internal static string PadPage(int category, int entry, int page)
    {
        // Wording is given only when the entry is ours, a pad is in use and the page has pad
        // wording, all three together; otherwise the caller gets null.
        return IsOurs(category, entry) && KeyBindings.PadInUse
            && PadPages.TryGetValue((entry, page), out var text)
            ? PadWords.Say(text) : null;
    }

    /// <summary>
    /// Whether a tutorial entry's lines are ours to hold back. Ours are said by
    /// the panel, which reads them at its own pace rather than all at once, so
    /// the word spotter and braille must not have them too.
    /// </summary>
    internal static bool HoldsLines(int major, int minor)
    {
        var lesson = LessonAt(major, minor);
        // A given-up lesson has no unseen entries, so once it is not showing, its lines go to the
        // spotter and braille again.
        return lesson != null && (_showing || Unseen(lesson).Count > 0);
    }

    /// <summary>When Joker became free to move; the lesson opens once he has stayed so.</summary>
    private long _freeSince = -1;

    /// <summary>The lesson this visit has been given: whether it shows or not, no second try.</summary>
    private Lesson _triedThisVisit;

    private void Run()
    {
        while (true)
        {
            // At 100 ms a tick, SteadyMs means about three more ticks after the one that first
            // sees Joker free.
            Thread.Sleep(100);
            try { Tick(); }
            catch (Exception e)
            {
                Utils.LogError("[ModTutorial] " + e.GetType().Name + ": " + e.Message);
                // A failing tick waits five seconds more, so a fault that repeats writes to the
                // log only now and then.
                Thread.Sleep(5000);
            }
        }
    }

    private void Tick()
    {
        // One lesson per place, and no second try within the visit.
        if (!Field.TryGetCurrent(out var major, out var minor, out _) || LessonAt(major, minor) is not { } lesson)
        {
            // Leaving the lesson's place clears the visit, so coming back gives the lesson a fresh
            // try.
            _triedThisVisit = null;
            _freeSince = -1;
            return;
        }

        // Joker was taken mid-lesson: the same place is tried again.
        if (_retry) { _retry = false; _triedThisVisit = null; }

        // A posted job that never started is taken as dropped, and the lesson is tried again.
        if (_triedThisVisit == lesson && !_started && !_showing && _postedAt > 0 &&
            Environment.TickCount64 - _postedAt > DroppedMs)
        {
            _postedAt = 0;
            _triedThisVisit = null;
            Utils.Log("[ModTutorial] the lesson's job never started: again");
        }

        // While a lesson is on screen, nothing new is posted, even in another place.
        if (_triedThisVisit == lesson || _showing)
            return;

        // Only once Joker has been free to move, with no dialogue on screen, for SteadyMs.
        if (!Field.JokerCanMove() || DialogueReader.DialogueOnScreen)
        {
            _freeSince = -1;
            return;
        }
        var now = Environment.TickCount64;
        if (_freeSince < 0)
        {
            // The first free tick only starts the clock.
            _freeSince = now;
            return;
        }
        if (now - _freeSince < SteadyMs)
            return;

        var open = Unseen(lesson);
        // The visit is marked before the all-seen return, so a finished lesson is not looked up
        // again every tick while Joker stays in the place.
        _triedThisVisit = lesson;
        if (open.Count == 0) return; // all seen, or this run has given up on the lesson already

        var posted = now;
        // Cleared before posting, so the drop watch waits on this job and not on one that ran
        // before.
        _started = false;
        _postedAt = posted;

        // The lesson runs on the flow; one that cannot be posted is tried again.
        if (!Flow.TryPostQuiet(f => Show(f, lesson, open)))
        {
            // The post failed, so the drop watch has nothing to wait on.
            _postedAt = 0;
            _triedThisVisit = null;
        }
    }

    private static void Show(p5rpc.lib.interfaces.IFlowCaller f, Lesson lesson, List<(int Entry, uint Flag)> entries)
    {
        _started = true;
        _showing = true;
        _postedAt = 0; // its job ran: the drop watch stands down
        var locking = false;
        try
        {
            foreach (var (entry, flag) in entries)
            {
                // Checked again because the flag can be set between Unseen and the job running.
                if (GameFlags.IsSet(flag) == true) continue; // already seen

                // Returning here still runs the finally block, which lets go of the lock and
                // clears _showing.
                if (!Field.JokerCanMove())
                {
                    _retry = true;
                    Utils.Log($"[ModTutorial] Joker taken before tutorial {entry}: again when he is free");
                    return;
                }
                // The lock is taken only when it reads as unlocked (an unreadable state does not
                // count) and only once. The finally block then lets go of only a lock this job
                // took.
                if (!locking && Field.MoveLocked() == false)
                {
                    f.FLD_SET_MOVE_LOCK(1);
                    locking = true;
                }

                Utils.Log($"[ModTutorial] CALL_TUTORIAL({SystemCategory}, {entry})");
                f.CALL_TUTORIAL(SystemCategory, entry);
                // The flow is settled before the seen flag is read, so the flag reflects the entry
                // that just closed.
                Flow.Settle();
                var seen = GameFlags.IsSet(flag);
                if (seen == true) Utils.Log($"[ModTutorial] {entry} closed; seen flag set");
                else
                {
                    // The show returned but its flag is unset: the lesson is given
                    // up for this run rather than played again.
                    GiveUp(lesson);
                    Utils.LogError($"[ModTutorial] {entry} closed but its seen flag {flag:#x} reads " +
                        $"{seen?.ToString() ?? "unreadable"}");
                    return;
                }
            }
        }
        catch
        {
            // Any failure gives up the lesson for this run. The exception still goes back to the
            // flow's caller.
            GiveUp(lesson);
            throw;
        }
        finally
        {
            // The move lock is let go even when a show fails.
            if (locking)
            {
                try { f.FLD_SET_MOVE_LOCK(0); }
                catch (Exception e) { Utils.LogError("[ModTutorial] the move lock was not let go: " + e.GetType().Name + ": " + e.Message); }
            }
            // Cleared last, after the lock is let go, so Tick cannot post the next lesson while
            // this one still holds Joker.
            _showing = false;
        }
    }

    private static void GiveUp(Lesson lesson)
    {
        // Both threads use the set, the job through GiveUp and the worker through Unseen, so every
        // access takes the lock.
        lock (_gaveUp) _gaveUp.Add(lesson);
    }

    /// <summary>
    /// The places where the mod's own tutorial entries are shown, and the entries
    /// each one shows.
    /// </summary>
    private static readonly Lesson[] Lessons =
    [
        new(150, 2, [15]),
        new(150, 3, [16, 17]),
        new(9, 2, [18]),
    ];

    /// <summary>The lesson at a place, or null.</summary>
    private static Lesson LessonAt(int major, int minor)
    {
        foreach (var lesson in Lessons)
            if (lesson.Major == major && lesson.Minor == minor) return lesson;
        return null;
    }

    /// <summary>
    /// Its entries not already seen, each with its flag. Empty once a lesson has been
    /// given up on for this run.
    /// </summary>
    private static List<(int Entry, uint Flag)> Unseen(Lesson lesson)
    {
        var result = new List<(int, uint)>();
        lock (_gaveUp) if (_gaveUp.Contains(lesson)) return result;
        // An entry whose flag cannot be read is left out, as is one whose flag is already set.
        // IsSet == false also rejects a null read.
        foreach (var entry in lesson.Entries)
            if (SeenFlag(entry) is { } flag && GameFlags.IsSet(flag) == false)
                result.Add((entry, flag));
        return result;
    }

    /// <summary>
    /// The seen flag of one of our entries, read from the tutorial table; null
    /// where it cannot be read or is not set.
    /// </summary>
    private static unsafe uint? SeenFlag(int entry)
    {
        uint slot = 0;
        // A slot of 64 or more is treated as unreadable.
        if (!Utils.TryReadRaw(Utils.BaseAddress + CategoryToTable + 16, &slot, 4) || slot >= 64)
            return null;
        // Each slot has 8 bytes in the block, so slot 3 is read at TableBlock + 24.
        var data = FtdTable.EntryAddress(Utils.BaseAddress + TableBlock + (nint)slot * 8, (uint)entry, DataStride);
        uint flag = 0;
        // A flag of zero counts as no flag.
        return data != 0 && Utils.TryReadRaw(data, &flag, 4) && flag != 0 ? flag : null;
    }

    /// <summary>
    /// A record compares an array by reference, so equal lessons are the very instances in Lessons.
    /// _gaveUp and _triedThisVisit depend on LessonAt returning those same instances.
    /// </summary>
    private sealed record Lesson(int Major, int Minor, int[] Entries);
}
