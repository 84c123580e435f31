using System;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The Hideout's and the Safe Room's menu. The two are told apart by a mode word, and the menu is one cursor
/// (a2+0x14) over rows bracketed by the visible count at a2+0x34. Row labels are indexed by each row's id.
/// </summary>
internal class HideoutMenu
{
    private const string TaskName = "safety room";
    private const int MenuFunction = 0x12B0D60;
    private const int StateInput = 9;
    private const int ModeSafeRoom = 1;

    // What lies behind the menu rather than where the cursor is, standing over the rows.
    private const string Look = "The team is gathered around you; the choices are hand-cut labels stacked down the left, with a big EXIT sign under them.";

    /// <summary>The key binding actions whose keys are read out on entering the Hideout.</summary>
    private const int MenuAction = 2;
    private const int SystemAction = 19;
    private const int AssistAction = 37;
    private readonly Thread _thread;

    internal HideoutMenu()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.HideoutMenu" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // The body is laid out as state +0, mode +12, id mask +16, cursor +20, row ids from +24
        // and count +52. Seven ints fit between +24 and +52, hence the cap of 7.
        var body = stackalloc byte[56];
        nint lastTask = 0;
        int lastSelection = -1;
        bool offered = false;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                var task = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, MenuFunction));
                if (task == 0 || !Utils.TryReadRaw(task, body, 56))
                {
                    // Clearing lastTask makes the next opening count as an arrival, with the place
                    // name and keys.
                    lastTask = 0; offered = false;
                    continue;
                }
                // Leaving the input state clears offered, so on return the current row is spoken
                // even if the cursor never moved.
                if (*(int*)body != StateInput) { offered = false; continue; }

                int selection = *(int*)(body + 20);
                int count = *(int*)(body + 52);
                // The unsigned cast also rejects a negative cursor.
                if (count <= 0 || count > 7 || (uint)selection >= (uint)count) continue;

                bool call = task != lastTask;
                bool revisit = !offered;
                if (!call && !revisit && selection == lastSelection) continue;

                bool safeRoom = *(int*)(body + 12) == ModeSafeRoom;
                uint mask = *(uint*)(body + 16);
                var rows = safeRoom ? SafeRoomRows : HideoutRows;

                int visible = 0, position = 0;
                for (int i = 0; i < count; i++)
                {
                    // A row is visible when its id's bit is set in the mask. position is 1-based
                    // among visible rows and stays 0 when the selected row is masked. For example,
                    // ids 0, 1, 3, 6 with bits 0, 1 and 6 set, and the cursor on row 3, give
                    // "Exit, 3 of 3.".
                    if ((mask & (1u << ((int*)(body + 24))[i])) != 0)
                    {
                        visible++;
                        if (i == selection) position = visible;
                    }
                }

                int id = ((int*)(body + 24))[selection];
                // Ids outside 0 to 6, and null table entries, fall back to "option N" and are
                // logged below.
                string label = id is >= 0 and < 7 && rows[id] is { } row ? row : $"option {id}";
                if (label.StartsWith("option")) Utils.Log($"[Hideout] unlabelled row id {id} (mode {*(int*)(body + 12)})");
                string line = position > 0 ? label + ", " + position + " of " + visible + "." : label + ".";
                if (call)
                {
                    string place = safeRoom ? "Safe Room." : "Hideout.";
                    // Only an arrival in the Hideout adds the key list and the look. The Safe Room
                    // gets its place name alone.
                    line = safeRoom ? place + " " + line : Looks.After(place + " " + line + Keys(), "hideout", Look);
                }

                lastTask = task; lastSelection = selection; offered = true;
                Speech.SayAsync(line);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Hideout] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>The keys to open everything else the menu gathers, re-read from the keyboard's current map.</summary>
    private static string Keys()
    {
        string? menu = KeyBindings.Keys(MenuAction);
        string? quick = KeyBindings.Keys(AssistAction);
        string? system = KeyBindings.Keys(SystemAction);
        // Each part is left out when its action has no key. With no keys bound at all, the result
        // is empty.
        return $"{(menu != null ? $" {menu}: menu." : "")}{(quick != null ? $" {quick}: network." : "")}{(system != null ? $" {system}: save." : "")}";
    }

    /// <summary>
    /// Indexed by the id on each row, not by where a row draws: the cursor visits rows in draw order, and for
    /// locked rows that is not id order.
    /// </summary>
    private static readonly string[] HideoutRows =
    {
        "Send Calling Card", "Hold Meeting", "Infiltrate Palace", null, "View Requests", "Explore Mementos", "Exit"
    };

    /// <summary>The Safe Room's rows, indexed the same way.</summary>
    private static readonly string[] SafeRoomRows =
    {
        null, "Discuss", "Break Time", "Go to Other Safe Room", null, "Save", "Exit"
    };
}
