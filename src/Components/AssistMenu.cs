/*
 * Runs a background thread that every 40 ms, while the game has focus, finds the Assist panel's
 * task by name and function address and reads a short state from its work block. State
 * StateButtons speaks the button list and StatePage speaks the detail for the selected entry. Each
 * work block and state pair is announced once. Any other state is recorded so that coming back to
 * a spoken state speaks it again. Page reads the cursor's 24-byte entry from one of two lists,
 * then names its place through a static district table and its activity through a table found in
 * game memory.
 */
using System.Collections.Generic;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The Assist panel: its buttons, and the detail page for the entry the cursor is on.
/// </summary>
internal class AssistMenu
{
    /// <summary>
    /// Both the task name and this function value are passed to FindNode to pick the node.
    /// </summary>
    private const string TaskName = "FLD_PANEL_ASSIST";
    private const int AssistFunction = 0x011F4210;

    /// <summary>One of this menu's own pictures: its buttons, or the detail for the row the cursor is on.</summary>
    private const short StateButtons = 10, StatePage = 12;

    /// <summary>The buttons, as the game's action lists name the Assist panel's own jobs.</summary>
    private const int ActionNetwork = 38, ActionStatus = 39, ActionConfidants = 40, ActionHideout = 41;

    /// <summary>
    /// Passed to Looks.After under the key "assist" with the button text.
    /// </summary>
    private const string Look = "The field freezes in a burst of red and black around Joker, the choices fanned out beside him, each with its button.";

    private readonly System.Threading.Thread _thread;

    internal AssistMenu()
    {
        _thread = new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.AssistMenu" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // The work block and state last spoken; zeros mean nothing is open.
        nint openWork = 0;
        short openState = 0;
        while (true)
        {
            System.Threading.Thread.Sleep(40);
            try
            {
                // While unfocused nothing is updated, so the remembered pair survives until focus
                // returns.
                if (!Utils.GameHasFocus()) continue;
                var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, AssistFunction));
                var state = (short)0;
                if (work == 0 || !Utils.TryReadRaw(work + 0x0E, &state, 2))
                {
                    // Resetting when the task is gone makes the next opening speak again.
                    openWork = 0; openState = 0;
                    continue;
                }
                switch (state)
                {
                    case StateButtons:
                    case StatePage:
                        // Nothing new when this block was already spoken in this state.
                        if (work == openWork && state == openState) continue;
                        var said = state == StateButtons ? Buttons(work) : Page(work);
                        // A null result leaves the pair unrecorded, so the read is retried next
                        // poll.
                        if (said == null) continue;
                        (openWork, openState) = (work, state);
                        Speech.SayAsync(said, true);
                        break;
                    default:
                        // Recording the other state makes a later return to StateButtons or
                        // StatePage differ from openState, so it is spoken again.
                        if (work == openWork) openState = state;
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Utils.LogError("[Assist] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    /// <summary>The buttons, with what each one means, whether it can be used now, and the key for it.</summary>
    private unsafe string? Buttons(nint work)
    {
        // Bit 0x200 of the int at offset 0x08 decides whether Hideout is offered as available.
        var flags = 0U;
        if (!Utils.TryReadRaw(work + 0x08, &flags, 4)) return null;
        var hideout = (flags & 0x200U) != 0;
        // IsSet returns a nullable result: "== true" counts an unknown first flag as unset, and
        // "!= true" counts an unknown second flag as unset too.
        var canNetwork = GameFlags.IsSet(0x40000001U) == true && GameFlags.IsSet(0x400000FCU) != true;
        var items = new List<string>
        {
            Button(ActionConfidants, "Confidants, find available Confidants", true),
            Button(ActionStatus, "Status, open social stats", true),
            Button(ActionHideout, "Hideout, go to the hideout", hideout),
            Button(ActionNetwork, "Network, everyone's activity log", canNetwork),
            Button(1, "close", true),
        };
        return Looks.After("Assist. " + string.Join(" ", items), "assist", Look);
    }

    /// <summary>
    /// Example: with no keys bound for ActionHideout and hideout false, this gives "Hideout, go to
    /// the hideout, unavailable now."
    /// </summary>
    private static string Button(int action, string what, bool available) => KeyBindings.Keys(action) is { } keys
        ? $"{keys}: {what}{(available ? "" : ", unavailable now")}."
        : $"{what}{(available ? "" : ", unavailable now")}.";

    /// <summary>One of its own detail pictures: the entry the cursor is on, where it is done, and the keys to go or go back.</summary>
    private static unsafe string? Page(nint work)
    {
        var kind = (short)-1;
        var current = (short)-1;
        // The short at 0x428 picks the list (0 Confidants, 1 Status), and the short at 0x42A is
        // the cursor index.
        if (!Utils.TryReadRaw(work + 0x428, &kind, 2) || !Utils.TryReadRaw(work + 0x42A, &current, 2)) return null;
        // A negative cursor means no entry is selected, so there is nothing to say.
        if (current < 0) return null;

        byte* entry = stackalloc byte[24];
        string name, location;
        if (kind == 0)
        {
            var count = 0;
            // Confidant entries are 24 bytes from offset 0x40, with their count at 0x280 capped at
            // 24; current 2 reads from 0x40 + 48 = 0x70.
            if (!Utils.TryReadRaw(work + 0x280, &count, 4) || current >= count || count > 24) return null;
            if (!Utils.TryReadRaw(work + 0x40 + current * 24, entry, 24)) return null;
            var id = *(ushort*)entry;
            location = "Confidants.";
            name = CampConfidant.Name(id) is { } n ? n : "Confidant " + id;
        }
        else if (kind == 1)
        {
            // The Status list has three 24-byte entries from offset 0x3C0.
            if (current >= 3 || !Utils.TryReadRaw(work + 0x3C0 + current * 24, entry, 24)) return null;
            location = "Status.";
            var stat = SocialStats.Name(*(ushort*)entry) ?? "";
            var activity = Activity(*(ushort*)(entry + 2));
            if (activity == null) Utils.Log($"[Assist] status entry: stat {*(ushort*)entry}, activity {*(ushort*)(entry + 2)} has no picture");
            // Both parts give "stat: activity", one part gives that part alone, and neither gives
            // an empty name.
            name = activity == null ? stat : stat.Length > 0 ? stat + ": " + activity : activity;
        }
        else return null;
        // Both kinds keep two ints at entry offsets 8 and 12 for the district lookup.
        name = name + ", " + District(*(int*)(entry + 8), *(int*)(entry + 12));
        var confirm = KeyBindings.Keys(NavConfirm);
        var confirmText = confirm is null ? "" : $" {confirm}: go.";
        var back = KeyBindings.Keys(NavCancel);
        var backText = back is null ? "" : $" {back}: back.";
        return $"{location} {name}.{confirmText}{backText}";
    }

    /// <summary>
    /// Action ids passed to KeyBindings.Keys for the page's go and back hints.
    /// </summary>
    private const int NavConfirm = 0, NavCancel = 1;

    /// <summary>The place a stat's activity is done, read from the game.</summary>
    private static unsafe string District(int major, int minor)
    {
        var entry = stackalloc int[3];
        // If no row matches, the default index 3 gives "Shibuya".
        var district = 3;
        for (var i = 0; i < 13; i++)
        {
            if (!Utils.TryReadRaw(DistrictTable + i * 12, entry, 12)) break;
            if (entry[0] != major) continue;
            // A row whose second int is -1 matches any minor value; the first matching row wins.
            if (entry[1] != -1 && entry[1] != minor) continue;
            district = entry[2];
            break;
        }
        // The unsigned cast sends negative indices to the empty-string case too.
        return (uint)district < (uint)Districts.Length ? Districts[district] : "";
    }

    private static readonly nint DistrictTable = (nint)0x14241F1D0L;

    private static readonly string[] Districts = { "Leblanc", "Yongen-Jaya", "Shujin Academy", "Shibuya", "Shinjuku", "Akihabara", "Ichigaya", "Kichijoji", "Kanda" };

    /// <summary>The picture drawn for an activity, by the id the page's own code looks it up with.</summary>
    private static unsafe string? Activity(int id)
    {
        nint image = 0, table = 0;
        var count = 0U;
        // The image pointer is read from a fixed address; anything below 0x10000 is rejected.
        if (!Utils.TryReadRaw(ActivityTable, &image, 8) || image < 0x10000) return null;
        // Only four bytes of the offset are read into a zeroed nint, and offsets above 0x1000 are
        // rejected.
        if (!Utils.TryReadRaw(image + 0x10, &table, 4) || table > 0x1000) return null;
        var list = image + table;
        // The record count sits at list + 0x08 and is capped at 1000.
        if (!Utils.TryReadRaw(list + 0x08, &count, 4) || count > 1000) return null;
        var numbers = stackalloc short[3];
        for (var i = 0U; i < count; i++)
        {
            // Records are 0x64 bytes apart from list + 0x10, with the id in the first short and
            // the resource in the third; i = 2 reads list + 0xD8.
            if (!Utils.TryReadRaw(list + 0x10 + (nint)(i * 0x64), numbers, 6)) return null;
            if (*numbers != id) continue;
            var resource = numbers[2];
            // Resource 18 is named "Lavenza" instead when this game flag is set.
            if (resource == 18U && GameFlags.IsSet(0x4000009BU) == true) return "Lavenza";
            return (uint)resource < (uint)Pictures.Length && Pictures[resource] is { } picture ? picture : null;
        }
        return null;
    }

    // What the page's own resource numbers lead to.
    private static readonly string?[] Pictures =
        { "Craft Tools", "Study", "Bathhouse", "Batting Cages", "Store Job", "Beef Bowl Job", "Florist Job", "Big Bang Burger", "Diner",
          "Crossroads Job", "Maid Café", "Fishing Pond", "Movie Theater", "Training", "Temple", "Darts", "Billiards", "Jazz Club",
          "Justine & Caroline", "Clean Up" };

    #region Addresses

    private static readonly nint ActivityTable = (nint)0x142900A78L;

    #endregion
}
