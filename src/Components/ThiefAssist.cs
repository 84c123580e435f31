using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The Thief Assist pick: a line each time the cursor moves, naming the item and how many are
/// held, or Auto-Recover, with the prompt whenever the kind of pick changes.
/// </summary>
internal class ThiefAssist
{
    private const string Look =
        "Joker's masked face fills the right side; the choices fan out beside him as white spikes.";

    private readonly Thread _thread;

    /// <summary>
    /// Starts watching for the Thief Assist pick opening and its cursor moving.
    /// </summary>
    internal ThiefAssist()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ThiefAssist" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        int announced = -1;     // the row last spoken
        bool? shown = null;     // whether the prompt last spoken was Auto-Recover's

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                // SEL_HERO_PROC's work block: mode at +4 (4 while the pick is open), window start
                // at +24, cursor at +28, rows at +56, count at +64.
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode("SEL_HERO_PROC"));
                int mode = 0, windowStart = 0, cursor = 0, size = 0;
                nint rows = 0;
                if (work == 0 || !Utils.TryReadRaw(work + 4, &mode, 4) || mode != 4)
                {
                    // Only the task going away resets. A mode other than 4 keeps the last row and
                    // prompt kind, so the same row isn't spoken again.
                    if (work == 0)
                    {
                        announced = -1;
                        shown = null;
                    }
                    continue;
                }

                if (!Utils.TryReadRaw(work + 24, &windowStart, 4) || !Utils.TryReadRaw(work + 28, &cursor, 4)
                    || !Utils.TryReadRaw(work + 64, &size, 4) || !Utils.TryReadRaw(work + 56, &rows, 8)
                    || rows < 65536)
                    continue;

                // The window start plus the cursor gives the row in the full list. Start 4 and
                // cursor 2 is row 6, read "7 of" the count.
                int position = windowStart + cursor;
                // A count of 1 to 16 rows is accepted.
                if (size <= 0 || size > 16 || cursor < 0 || (uint)position >= (uint)size || position == announced)
                    continue;

                // Each row: the item id, then how many are held.
                ulong row = 0;
                // Rows are 16 bytes apart. Only the first 8 are read.
                if (!Utils.TryReadRaw(rows + (nint)position * 16, &row, 8)) continue;

                // The low 32 bits are the item id, and the high 32 bits are the number held.
                int item = (int)(uint)row;
                int have = (int)(row >> 32);
                // Item id 0 is the Auto-Recover row.
                bool auto = item == 0;
                string itemName = ItemText.ItemName(item) ?? $"item {item:X4}";
                string name = auto ? "Auto-Recover" : $"{itemName}, have {have}";

                string text = $"{name}. {position + 1} of {size}.";
                // The prompt comes on the first row and whenever the pick switches between items
                // and Auto-Recover.
                if (shown != auto)
                    text = (auto ? "Should we heal up? " : "Should we use this? ") + text;
                // The value of announced is below 0 only after the task has gone away, so this
                // heading opens each new pick.
                if (announced < 0)
                    text = Looks.After("Thief Assist. " + text, "thief.assist", Look);

                announced = position;
                shown = auto;
                Speech.SayAsync(text, true);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[ThiefAssist] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
