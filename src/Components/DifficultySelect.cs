using System;
using System.Text;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Announces rows on the new-game difficulty list (work of the
/// "CMP_DIFFICULT_SETTING" task): the row count and the selected index are read
/// from the task's work, and the row is spoken with its description whenever it changes.
/// </summary>
internal class DifficultySelect
{
    private const string TaskName = "CMP_DIFFICULT_SETTING";

    // System message reference table.
    private static readonly IntPtr SystemMessages = (IntPtr)0x142851A48L;

    private static readonly string[] Rows = { "Safe", "Easy", "Normal", "Hard", "Merciless" };
    private static readonly string[] Help = { "system_camp_difficult_sa", "system_camp_difficult_ea",
        "system_camp_difficult_no", "system_camp_difficult_ha", "system_camp_difficult_ch" };

    internal DifficultySelect()
    {
        var t = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.Difficulty" };
        t.Start();
    }

    private unsafe void Poll()
    {
        IntPtr lastWork = 0;
        int lastRow = -1;
        while (true)
        {
            Thread.Sleep(50);
            try
            {
                IntPtr task = TaskRegistry.FindNode(TaskName);
                IntPtr work = TaskRegistry.WorkOf(task);
                short selected = 0;
                short count = 0;
                // A failed read, a row count other than five or a selection out of range resets
                // the state, so the next valid frame is spoken with the lead-in. The unsigned cast
                // also rejects a negative selection.
                if (work == 0 || !Utils.TryReadRaw(work + 4, &count, 2)
                    || !Utils.TryReadRaw(work + 6, &selected, 2)
                    || count != Rows.Length || (uint)selected >= (uint)Rows.Length)
                {
                    lastWork = 0;
                    lastRow = -1;
                    continue;
                }

                bool workChanged = work != lastWork;
                // A new work block counts as the list reopening, so it is announced even when the
                // row index is unchanged.
                if (!workChanged && selected == lastRow) continue;
                // The row and its description are read whenever the row changes,
                // with a lead-in when the list opens.
                string line = Rows[selected] + ", " + (selected + 1) + " of " + Rows.Length + ".";
                var desc = HelpText(Help[selected]);
                if (desc != null) line = line + " " + desc;
                Speech.SayAsync(workChanged ? "Select the difficulty. " + line : line, true);
                lastWork = work;
                lastRow = selected;
            }
            catch (Exception e)
            {
                Utils.LogError("[Difficulty] poll failed: " + e.GetType().Name + ": " + e.Message);
                // Back off for a second so a lasting fault does not log every 50 ms.
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Finds the system message record with the given name and reads its text.</summary>
    private static unsafe string HelpText(string name)
    {
        nint index = 0;
        uint count = 0;
        // An index below 0x10000 is treated as unset, and a count above 512 as unreadable.
        if (!Utils.TryReadRaw(SystemMessages, &index, 8) || index < 0x10000
            || !Utils.TryReadRaw(index + 24, &count, 4) || count > 512) return null;
        byte* n = stackalloc byte[24];
        for (int i = 0; i < count; i++)
        {
            // Entries are 8 bytes each, starting 32 bytes in. Entry 2 is at index + 48.
            nint entry = index + (4 + i) * 8;
            uint eName = 0, rel = 0;
            if (!Utils.TryReadRaw(entry, &eName, 4) || !Utils.TryReadRaw(entry + 4, &rel, 4)
                || eName != 0 || rel > 4 << 20 || rel == 0) continue;
            // The offset counts from its own field at entry + 4.
            nint at = entry + (nint)rel + 4;
            if (!Utils.TryReadRaw(at, n, 24)) continue;
            int j = 0;
            while (j < 24 && n[j] != 0) j++;
            if (j != name.Length || Encoding.ASCII.GetString(n, j) != name) continue;
            return MessagePanel.ReadRecord(at, 0x0, false);
        }
        return null;
    }
}
