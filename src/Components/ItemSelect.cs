/*
 * Announces item pickers and mirrors the current row in a panel. A thread polls every 40 ms for
 * the draw task and checks its header's kind, state and flag bits. It then reads the row count and
 * an array of 16-bit item ids from the task, and speaks the id under the cursor with its name,
 * owned count, position and description. Withdraw clears the panel through the static offered flag
 * whenever the picker stops taking input or disappears.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Pickers that choose between items. The task owns the list and its cursor, so this follows those alone, and
/// the descriptions are the game's own, shown beside the item in the panel.
/// </summary>
internal sealed class ItemSelect
{
    private const string TaskName = "GENERIC_SELECT_DRAW";
    private const int StateInput = 4;
    private const int KindItems = 3;
    private const int KindDecorations = 1;
    private const int MaxRows = 1024;
    private const string DecorationsOwner = "SEL_GENELIC_ITEM";
    /// <summary>
    /// This flag is shared between Poll and Withdraw, so Clear runs only after a Set.
    /// </summary>
    private static bool offered;

    internal ItemSelect()
    {
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ItemSelect" }.Start();
    }

    private unsafe void Poll()
    {
        var header = stackalloc byte[64];
        nint lastTask = 0;
        int lastIndex = -1;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                var task = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                if (task == 0 || !Utils.TryReadRaw(task, header, 48))
                {
                    lastTask = 0; lastIndex = -1; Withdraw();
                    continue;
                }
                // Kind 1 counts only while a task with the DecorationsOwner name also exists.
                bool decoration = *(short*)(header + 4) == KindDecorations && TaskRegistry.FindNode(DecorationsOwner) != 0;
                if (*(short*)(header + 4) != KindItems && !decoration) { Withdraw(); continue; }
                // If bit 2 of the first header word is set, or the state is not input, the picker
                // counts as closed; lastIndex is reset, but lastTask is not, so the question
                // prefix is not repeated.
                if (*(short*)(header + 2) != StateInput || ((*(ushort*)header) & 2) != 0) { lastIndex = -1; Withdraw(); continue; }

                int count = 0;
                // The cursor is the sum of the shorts at offsets 32 and 36; values of 3 and 7 give
                // row 10.
                int index = *(short*)(header + 32) + *(short*)(header + 36);
                // The row count is at +2380, and a pointer to the 16-bit id array is at +2384.
                if (!Utils.TryReadRaw(task + 2380, out count) || !Utils.TryReadRaw(task + 2384, out nint ids) || ids < 0x10000) continue;
                if (count is < 1 or > MaxRows || (uint)index >= (uint)count) continue;
                if (task == lastTask && index == lastIndex) continue;

                ushort item = 0;
                if (!Utils.TryReadRaw(ids + index * 2, out item)) continue;
                if (ItemText.ItemName(item) is not { } name) continue;
                // Decorations skip the owned count; -1 leaves out the "have" part.
                int owned = decoration ? -1 : ItemData.Owned(item);
                string? help = ItemText.ItemDescription(item);
                // This gives, for example, "Name, have 2, 4 of 10. Description".
                var body = name + (owned >= 0 ? $", have {owned}" : "") + $", {index + 1} of {count}." + (help != null ? " " + help : "");
                Speech.SayAsync(task != lastTask ? "What should I do? " + body : body);
                var rows = new List<PanelCursor.Row> { VelvetData.Row(name, owned >= 0 ? $"have {owned}" : null, $"{index + 1} of {count}") };
                if (help != null) rows.Add(VelvetData.Row(help));
                // The key includes the kind and the index, so it changes with each row.
                MenuPanel.Set(PanelOwner, $"itemselect{*(short*)(header + 4)}|{index}", rows);
                offered = true;
                // The tracking is updated only after speaking, so an id without a name is retried
                // on every pass.
                lastTask = task; lastIndex = index;
            }
            catch (Exception ex)
            {
                Withdraw();
                Utils.LogError($"[ItemSel] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>The picker has gone (this owner's panels are never cleared anywhere else), so its panel goes too.</summary>
    private static void Withdraw()
    {
        if (!offered) return;
        MenuPanel.Clear(PanelOwner);
        offered = false;
    }

    private static readonly object PanelOwner = new();
}
