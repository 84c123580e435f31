/*
 * Watches the cldGoodGauge task's work from a background thread every 60 ms and announces a change
 * in the poll figure, while a hotkey reads the figure and comment on demand. The step int at work
 * +12 runs through the gauge's phases: 3 appearing, 4 moving, 6 leaving, and OnScreen is true from
 * 3 to 6. The local settled value holds the work address already handled, so each appearance is
 * handled once, and it resets when the task is gone or the step falls below 3. Figures are tenths
 * of a percent from 0 to 1000.
 */
using System.Text;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The Phan-Site poll gauge: announces its figure when it moves, and reads
/// the figure and comment on a hotkey while the gauge is on screen.
/// </summary>
internal sealed class PhanSitePoll
{
    private const string Task = "cldGoodGauge";
    /// <summary>
    /// Byte offsets into the gauge's work: the old and new figures, the flag word and the pointer
    /// to the comment message table.
    /// </summary>
    private const int From = 6704, To = 6708, Flags = 6732, Comments = 6792;
    private const int StepAt = 12;
    private const int Appearing = 3, Moving = 4, Leaving = 6;
    private const uint NoFigure = 1, EventGauge = 64;
    private const int CommentShown = 5, CommentAppearing = 3, CommentLeaving = 9;

    /// <summary>The two comment slots in the gauge's work.</summary>
    private static readonly int[] CommentLines = { 508, 536 };

    /// <summary>
    /// Written by the poll thread and read by the hotkey's Read, hence volatile.
    /// </summary>
    internal static volatile bool OnScreen;
    /// <summary>
    /// Counts the gauge work handled past its appearing step; Settled reads it with Volatile.Read.
    /// </summary>
    private static int _settled;
    internal static int Settled => Volatile.Read(ref _settled);

    internal PhanSitePoll()
    {
        Hotkeys.Register("Phan-Site poll", 188, Read,
            true, false, Hotkeys.KeyMode.Field);
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.PhanSitePoll" }.Start();
    }

    private unsafe void Poll()
    {
        var settled = IntPtr.Zero;
        while (true)
        {
            Thread.Sleep(60);
            try
            {
                var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(Task));
                var step = 0;
                if (work == 0 || !Utils.TryReadRaw(work + StepAt, &step, 4))
                {
                    OnScreen = false;
                    settled = 0;
                    continue;
                }
                OnScreen = step is >= Appearing and <= Leaving;
                // Clearing here lets a work address that is reused for the next gauge be handled
                // again.
                if (step < Appearing) settled = 0;
                if (step <= Appearing || work == settled) continue;
                // Skipping without marking the work as settled means the move is still announced
                // if focus returns while the step is 4.
                if (step == Moving && !Utils.GameHasFocus()) continue;
                settled = work;
                // For example, from 523 to 547 says "Phan-Site poll up, from 52.3 to 54.7
                // percent"; the event gauge or an unchanged figure is not announced.
                if (step == Moving && Values(work) is (var from, var to, var eventGauge)
                    && !eventGauge && from != to)
                {
                    Speech.SayEventAsync(
                        $"Phan-Site poll {(to > from ? "up" : "down")}, from "
                        + $"{Percent(from)} to {Percent(to)} percent.");
                    Utils.LogDebug($"[Poll] moved {from} -> {to}");
                }
                Interlocked.Increment(ref _settled);
            }
            catch (Exception exception)
            {
                Utils.LogError($"[Poll] poll failed: {exception.GetType().Name}: "
                               + exception.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Says the current figures and the comment shown.</summary>
    internal static void Read()
    {
        var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(Task));
        if (!OnScreen || work == 0)
        {
            // The "No poll on screen" reply is spoken only while Joker cannot move and no dialogue
            // is on screen; otherwise the key press stays silent.
            if (!Field.JokerCanMove() && !DialogueReader.DialogueOnScreen)
                Speech.SayAsync("No poll on screen.", true);
            return;
        }

        var line = new StringBuilder("Phan-Site poll");
        if (Values(work) is (var from, var to, var eventGauge))
        {
            // The new figure is given as the current one, with the direction and old figure added
            // only for a non-event change.
            line.Append($": Yes, {Percent(to)} percent");
            if (!eventGauge && from != to)
                line.Append($", {(to > from ? "up" : "down")} from {Percent(from)}");
        }

        line.Append('.');
        var comment = Comment(work);
        if (comment is { Length: > 0 })
            line.Append(' ').Append(comment);
        Speech.SayAsync(line.ToString(), true);
    }

    /// <summary>From, to, and the gauge's event flag, or null when not read.</summary>
    private static unsafe (int From, int To, bool Event)? Values(IntPtr work)
    {
        int from = 0, to = 0;
        uint flags = 0;
        // Any failed read, the NoFigure bit set, or a figure outside 0 to 1000 gives null.
        if (!Utils.TryReadRaw(work + From, &from, 4) || !Utils.TryReadRaw(work + To, &to, 4)
            || !Utils.TryReadRaw(work + Flags, &flags, 4) || (flags & NoFigure) != 0
            || from is < 0 or > 1000 || to is < 0 or > 1000)
            return null;
        return (from, to, (flags & EventGauge) != 0);
    }

    /// <summary>
    /// Splits tenths into whole and decimal parts: 547 gives "54.7" and 5 gives "0.5".
    /// </summary>
    private static string Percent(int tenths) => $"{tenths / 10}.{tenths % 10}";

    /// <summary>
    /// The comment for the current question off the work's message list,
    /// preferring one fully shown over one appearing or leaving.
    /// </summary>
    private static unsafe string Comment(IntPtr work)
    {
        // Strict greater-than keeps the first slot on a tie, and a slot whose state is not one of
        // the three ranked states never wins.
        var pick = -1;
        var best = 0;
        foreach (var line in CommentLines)
        {
            int page = 0, state = 0;
            if (!Utils.TryReadRaw(work + line, &page, 4) || !Utils.TryReadRaw(work + line + 4, &state, 4))
                continue;
            var rank = state switch
            {
                CommentShown => 3,
                CommentAppearing => 2,
                CommentLeaving => 1,
                _ => 0
            };
            if (rank > best)
            {
                best = rank;
                pick = page;
            }
        }

        IntPtr table = 0;
        ushort count = 0;
        uint text = 0;
        // The table pointer must be at least 65536, the picked page below the count at table +14,
        // and its 4-byte offset from table +16 nonzero and at most 1 << 20.
        if (pick < 0 || !Utils.TryReadRaw(work + Comments, &table, 8) || table < 65536
            || !Utils.TryReadRaw(table + 14, &count, 2) || pick >= count
            || !Utils.TryReadRaw(table + 16 + pick * 4, &text, 4) || text is > (1u << 20) or 0)
            return null;
        var bytes = stackalloc byte[128];
        var span = 128;
        // A failed read is retried at 64 and then 32 bytes, so text lying near the end of readable
        // memory can still be read; below 32 bytes it gives up.
        while (span >= 32 && !Utils.TryReadRaw(table + (IntPtr)text + 4, bytes, span))
            span /= 2;
        if (span < 32) return null;
        var end = 0;
        while (end < span && bytes[end] != 0) end++;
        return end > 0 ? GameText.Decode(new ReadOnlySpan<byte>(bytes, end)).Trim() : null;
    }
}
