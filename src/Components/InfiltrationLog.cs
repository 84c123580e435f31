/*
 * Announces the Infiltration Log once for each dungeon result task. A thread polls every 60 ms.
 * When a new task appears, it reads the palace id and a list of message indexes from the task, and
 * reads each message's text through MessagePanel. It then speaks a summary and posts the summary
 * plus one row per entry in a panel owned by this instance; that panel is cleared when the task
 * goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The Infiltration Log: which palace, and its entries, read out of the message list the dungeon result task holds.
/// </summary>
internal class InfiltrationLog
{
    private readonly Thread _thread;

    internal InfiltrationLog()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.InfiltrationLog" };
        _thread.Start();
    }

    /// <summary>Palace names by the game's palace id.</summary>
    private static readonly Dictionary<int, string> Palaces = new()
    {
        [1] = "Kamoshida's Palace", [2] = "Madarame's Palace", [3] = "Kaneshiro's Palace",
        [4] = "Futaba's Palace", [5] = "Okumura's Palace", [6] = "Niijima's Palace",
        [7] = "Shido's Palace", [10] = "Maruki's Palace",
    };

    private unsafe void Poll()
    {
        // Holds the task that was last announced, so each task is read out only once.
        nint lastTask = 0;
        while (true)
        {
            Thread.Sleep(60);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                var task = TaskRegistry.WorkOf(TaskRegistry.FindNode("dungeon result"));
                if (task == 0)
                {
                    // The log closing dismisses the task, with its panel still on the screen.
                    if (lastTask != 0) MenuPanel.Clear(this);
                    lastTask = 0;
                    continue;
                }
                if (task == lastTask) continue;

                // Palace id at +296, entry count at +2480, index list at +2488, model at +264.
                if (!Utils.TryReadRaw(task + 296, out int palace)) continue;
                if (!Utils.TryReadRaw(task + 2480, out int count)) continue;
                if (!Utils.TryReadRaw(task + 2488, out nint list)) continue;
                if (!Utils.TryReadRaw(task + 264, out nint model)) continue;
                // Between 1 and 64 entries are accepted, and both pointers must look valid.
                if (count is <= 0 or > 64 || list < 0x10000 || model < 0x10000) continue;

                // The low word is the message index; a high word of zero marks the entry as new.
                var entries = new List<(string Text, bool IsNew)>();
                for (int i = 0; i < count; i++)
                {
                    // Only the low 32 bits are used as the index, and they must be at most 100;
                    // the first bad word ends the list but keeps the entries read so far.
                    if (!Utils.TryReadRaw(list + i * 8, out ulong word) || (uint)word > 100) break;
                    var text = MessagePanel.ReadMessageAt(model, (int)word);
                    // Trailing exclamation marks and spaces are trimmed, and empty texts are
                    // dropped.
                    if (text != null && text.Length > 0) entries.Add((text.TrimEnd('!', ' '), word >> 32 == 0));
                }
                if (entries.Count == 0) continue;
                // Set only once there are entries, so an empty read is retried on the next pass.
                lastTask = task;

                // An unknown palace id falls back to the plain word "Palace".
                string where = Palaces.TryGetValue(palace, out var name) ? name : $"Palace";
                int unseen = entries.Count(e => e.IsNew);
                string entry = entries.Count == 1 ? "1 entry" : $"{entries.Count} entries";
                // Three entries with one new give ", 1 new"; with all three new they give ", all
                // new".
                string fresh = unseen == 0 ? "" : unseen == entries.Count ? ", all new" : $", {unseen} new";
                var summary = $"Infiltration Log, {where}. {entry}, newest first{fresh}.";
                // The first row carries the summary and its parts; the new count loses its leading
                // comma there.
                var rows = new List<PanelCursor.Row> { new(summary, ["Infiltration Log", where, entry, "newest first", .. unseen > 0 ? new[] { fresh.TrimStart(',', ' ') } : Array.Empty<string>()]) };
                foreach (var (text, isNew) in entries) rows.Add(new(isNew ? text + ", new." : text + ".", isNew ? [text, "new"] : [text]));
                MenuPanel.Set(this, $"infiltration.{task:X}", rows);
                Speech.SayAsync(summary);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[InfiltrationLog] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
