/*
 * Polls the Mementos map panel every 40 ms and speaks its floor card once the card's four fields
 * hold the same values on two polls in a row. Line turns the from and to dungeon and level pairs
 * into a sentence with an up or down direction, naming a shared path once. Looks.After adds the
 * look description to that line. Screens flagged as the overview list or another card are skipped.
 */
using p5r.accessibility.Native;
using System;
using System.Threading;

namespace p5r.accessibility.Components;

/// <summary>
/// The Mementos floor card: moving between areas shows a card naming the
/// path and the area you leave and the one you reach. It is spoken once the
/// card's fields hold still for a poll, with the look line after it.
/// </summary>
internal sealed class MementosCard
{
    /// <summary>
    /// The task is found by both its name and its function offset.
    /// </summary>
    private const string Task = "fld_panel_mementos_map";
    private const int TaskFunction = 0x1267710;
    private const int OverviewList = 4;
    private const int OtherCard = 0x100;
    private const string Look = "Mementos hangs on chains under a black-and-white city over a red sea; a card names the path and the area you leave, and a little bus drives along a red line to the next area's card.";

    internal MementosCard()
    {
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.MementosCard" }.Start();
    }

    private unsafe void Poll()
    {
        string last = null;
        string previousKey = null;
        short* w = stackalloc short[6];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(Task, TaskFunction));
                if (work == 0) { previousKey = last = null; continue; }
                if (!Utils.TryReadRaw(work, w, 12)) continue;
                // The int formed by shorts 4 and 5, bytes 8 to 11 of the work area.
                int flags = *(int*)(w + 4);
                if ((flags & (OverviewList | OtherCard)) != 0) continue;   // a settings screen on the same task
                // The key includes the work address, so the same fields on a new panel instance
                // count as a change.
                string key = $"{work:X} {w[0]} {w[1]} {w[2]} {w[3]}";
                bool settled = key == previousKey;
                previousKey = key;
                if (settled)
                {
                    string now = Line(w[0], w[1], w[2], w[3]);
                    // last also carries the work address, so an identical line is spoken again
                    // only for a new panel instance.
                    if (now != null && $"{work:X} {now}" != last)
                    {
                        last = $"{work:X} {now}";
                        Speech.SayAsync(Looks.After(now, "mementos.floor_card", Look));
                        Utils.LogDebug($"[MementosCard] {w[0]},{w[1]} -> {w[2]},{w[3]} flags {flags:X}");
                    }
                }
            }
            catch (Exception ex) { Utils.LogError("[MementosCard] poll failed: " + ex.GetType().Name + ": " + ex.Message); Thread.Sleep(1000); }
        }
    }

    private static string Line(int fromDng, int fromLevel, int toDng, int toLevel)
    {
        string to = Name(toDng, toLevel);
        if (to == null) return null;
        // Down means a higher dungeon number, or the same dungeon at a higher level.
        bool down = toDng > fromDng || (toDng == fromDng && toLevel > fromLevel);
        string from = Name(fromDng, fromLevel);
        if (from == null) return $"Mementos: {(down ? "down" : "up")} to {to}.";
        // When both names share the text before ": ", e.g. "X: Area 2" and "X: Area 3", the path
        // is named once: "Path of X: down from Area 2 to Area 3."
        int a = from.IndexOf(": "), b = to.IndexOf(": ");
        if (a > 0 && b > 0 && from[..a] == to[..b])
            return $"Path of {from[..a]}: {(down ? "down" : "up")} from {from[(a + 2)..]} to {to[(b + 2)..]}.";
        return $"Mementos: {(down ? "down" : "up")} from {from} to {to}.";
    }

    private static string Name(int dng, int level) => DungeonTable.LevelName(dng, level);
}
