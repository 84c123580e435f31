/*
 * Runs a background thread that every 60 ms looks up the game task for the Network's Activity Log
 * and reads its work block once the first four bytes hold the Shown value. It announces each block
 * only once: it builds a row per category in ScreenOrder, plus an average-level row, then speaks
 * them with the calendar date and hands the same rows to MenuPanel. The announced block is
 * remembered in a local, and it is reset and the panel cleared when the task disappears, so
 * reopening the log is announced again. All panel calls use PanelOwner as their key.
 */
using System.Collections.Generic;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Network's Activity Log: everyone's activities by category, and the names in each.
/// </summary>
internal sealed class ActivityLog
{
    private const string Task = "drawVoiceThiefProc";
    /// <summary>
    /// The state value the first four bytes of the work block must hold before the block is read.
    /// </summary>
    private const int Shown = 3;

    /// <summary>
    /// Offsets into the work block: one int for the level, three consecutive ints of percentages,
    /// and a table of 8-byte text pointers with PerCategory slots per category.
    /// </summary>
    private const int Level = 0x1C, Percents = 0x17D4, Activities = 0x3460;
    private const int PerCategory = 10;

    /// <summary>
    /// Indexed by the category number used for both the percentage array and the pointer table.
    /// </summary>
    private static readonly string[] Categories = { "Thievery", "Confidants", "Daily Life" };

    private const string Look =
        "Three black boxes burst across the screen: Daily Life in yellow at the top, Thievery in red on the right, "
        + "Confidants in blue below, each with its big percentage and the activities under it; the date beside the "
        + "title, and everyone's average level at the bottom right.";

    internal ActivityLog() => new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.ActivityLog" }.Start();

    /// <summary>
    /// The order the categories are read in: Daily Life, then Thievery, then Confidants.
    /// </summary>
    private static readonly int[] ScreenOrder = { 2, 0, 1 };

    /// <summary>
    /// Key passed to both MenuPanel.Set and MenuPanel.Clear, so Clear only removes the panel this
    /// class set.
    /// </summary>
    private static readonly object PanelOwner = new();

    private unsafe void Poll()
    {
        // The work block already announced, or 0 when none is.
        nint open = 0;
        while (true)
        {
            System.Threading.Thread.Sleep(60);
            try
            {
                var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(Task));
                if (work == 0)
                {
                    // Clearing happens only if something was announced.
                    if (open != 0) { MenuPanel.Clear(PanelOwner); open = 0; }
                    continue;
                }
                // Focus is checked after the closed case, so closing the log still clears the
                // panel while the game is unfocused.
                if (!Utils.GameHasFocus()) continue;

                var state = 0;
                // Skips a block already announced, a failed state read, or a state other than
                // Shown.
                if (work == open || !Utils.TryReadRaw(work, &state, 4) || state != Shown) continue;
                // A null result leaves open unchanged, so the same block is tried again on the
                // next poll.
                if (Rows(work) is not { } rows) continue;

                // The block is marked announced only after its rows were built.
                open = work;
                var date = GameCalendar.Now() is var now && now != null ? GameCalendar.DateText(now.Value.Item1) : null;
                Speech.SayAsync(Looks.After($"Everyone's Activity Log{(date == null ? "" : ", " + date)}. " + string.Join(" ", System.Linq.Enumerable.Select(rows, r => r.Text)), "activity_log", Look), true);
                MenuPanel.Set(PanelOwner, "activity log", rows);
            }
            catch (System.Exception ex)
            {
                // The extra second of sleep keeps a repeating failure from logging on every poll.
                Utils.LogError("[ActivityLog] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    private static unsafe List<PanelCursor.Row>? Rows(nint work)
    {
        var percents = stackalloc int[3];
        var level = 0;
        // Twelve bytes fill the three percentage ints in category order.
        if (!Utils.TryReadRaw(work + Percents, percents, 12) || !Utils.TryReadRaw(work + Level, &level, 4)) return null;
        // Any percentage outside 0 to 100 rejects the whole block, and it is retried later.
        if (percents[0] is < 0 or > 100 || percents[1] is < 0 or > 100 || percents[2] is < 0 or > 100) return null;

        var rows = new List<PanelCursor.Row>();
        foreach (var category in ScreenOrder)
        {
            var names = new List<string>();
            for (var i = 0; i < PerCategory; i++)
            {
                nint text = 0;
                // Slot address is work + Activities + (category * 10 + i) * 8; Confidants (1),
                // slot 2 gives 0x3460 + 96 = 0x34C0. A pointer below 0x10000 is treated as an
                // empty slot.
                if (!Utils.TryReadRaw(work + Activities + (category * PerCategory + i) * 8, &text, 8) || text < 0x10000) continue;
                if (Name(text) is { Length: > 0 } n) names.Add(n);
            }
            var label = $"{Categories[category]}, {percents[category]} percent";
            // With no names the row is just "Thievery, 40 percent."; otherwise the names follow a
            // colon.
            rows.Add(new PanelCursor.Row(names.Count > 0 ? label + ": " + string.Join(", ", names) + "." : label + ".", names));
        }
        // A level outside 1 to 99 adds no row.
        if (level is > 0 and < 100) rows.Add(new PanelCursor.Row($"Everyone's average level: {level}.", System.Array.Empty<string>()));
        return rows;
    }

    private static unsafe string? Name(nint text)
    {
        var raw = stackalloc byte[64];
        if (!Utils.TryReadRaw(text, raw, 64)) return null;
        // Always reads 64 bytes from the pointer and decodes them, then spells out "w/ " as "with
        // ".
        return GameText.Decode(new ReadOnlySpan<byte>(raw, 64)).Replace("w/ ", "with ").Trim();
    }
}
