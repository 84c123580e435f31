using System.Threading;
using Reloaded.Mod.Interfaces;
using IReloadedHooks = Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

// Your own turn's item list: each row is said with its owned count, its place
// in the list and its description. Unknown ids say a hex name, and a row count
// that does not match the item array is logged once and left silent.
internal class BattleItems
{
    private readonly Thread _thread;

    internal BattleItems()
    {
        _thread = new Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.BattleItems",
        };
        _thread.Start();
    }

    private void Poll()
    {
        var spoken = "";
        var logged = "";
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                    continue;
                nint package = BattleState.InBattle ? BattleState.Package : 0;
                nint gui = BattleState.Gui(package);
                var (menu, step) = BattleState.CommandPhase(gui);
                // A character's own choices arrive as a stack of its own,
                // with its own copy of the item list; strip that stack and
                // this reads the party pouch's own list again.
                if (
                    package != 0
                    && step == 6
                    && (menu == 3 || menu == 13 || menu == 23 || menu == 33)
                )
                {
                    // Setting "back" rather than "" keeps the "Items." opener off when this list
                    // returns, yet matches no key, so the row under the cursor is said again.
                    if (spoken != "")
                        spoken = "back";
                    continue;
                }
                // Leaving the list clears spoken, so the next visit opens with "Items." again.
                if (package == 0 || step != 6)
                {
                    spoken = "";
                    BattleText.ListItem = null;
                    continue;
                }
                if (
                    VelvetData.MouseList(TaskRegistry.FindNode("battle"), 64) is not (int list, int row)
                    || BattleState.Actor(gui) is not { } actor
                )
                    continue;
                var ids = BattleState.ItemListIds(gui, list);
                // A row past the array's end is never read. Each list-and-count pair is logged
                // only once, since logged is never cleared.
                if (ids is null || row >= ids.Count)
                {
                    var status = $"{list}|{ids?.Count}";
                    if (status != logged)
                    {
                        logged = status;
                        Utils.Log(
                            $"[BattleItems] rows do not match: the list has {list} rows, the item array {ids?.Count.ToString() ?? "none"} — silent"
                        );
                    }
                    continue;
                }
                var id = ids[row];
                // Negative owned counts are said as zero.
                int count = System.Math.Max(0, ItemData.Owned(id));
                BattleText.ListItem = new BattleText.ShownItem(id, count, row, list);
                // The actor is part of the key, so the next member landing on the same row and
                // item hears it too.
                string key = $"{actor.Participate}|{row}|{id}";
                if (key == spoken)
                    continue;
                string line =
                    $"{ItemText.ItemName(id) ?? $"Item {id:X4}"} ×{count}, {row + 1} of {list}.";
                if (ItemText.ItemDescription(id) is { Length: > 0 } description)
                    line = line + " " + BattleText.Spoken(description);
                if (spoken == "")
                    line = "Items. " + line;
                spoken = key;
                Speech.SayAsync(line);
            }
            catch (System.Exception exception)
            {
                Utils.LogError($"[BattleItems] poll failed: {exception.GetType().Name}: {exception.Message}");
                // A failure that repeats is logged once a second rather than every 40 ms.
                Thread.Sleep(1000);
            }
        }
    }
}
