/*
 * Polls the game's tool-crafting window on a background thread and speaks what its cursor points
 * at. Each 40 ms pass copies the first 0x100 bytes of the window's work area and checks that the
 * window is open and taking input. It then reads the tab, the row, the cursor entry and the recipe
 * from game memory. It compares these with the last spoken values and speaks only when the window,
 * tab, row, page or materials view changed, refreshing a panel with the same data. RowLine and
 * PanelRows format a row for speech and for the panel, while Recipe and Left read the recipe table
 * and the crafts-left counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;
using static p5r.accessibility.Utils;
using static p5r.accessibility.Native.ItemText;

namespace p5r.accessibility.Components;

/// <summary>
/// The tool crafting menu. Reads the window's tab, cursor and craft count and speaks the
/// tool under the cursor, what it needs and how many crafts are left.
/// </summary>
internal class CraftMenu
{
    private const string TaskName  = "tool window(FLD)";
    private const int WindowFunction = 0x012D8510;
    private const int StateOpen  = 4;
    private const int InputReady = 1;
    private const string Look = "TOOLS in huge hand-cut letters at the top left with " +
        "the Palace and Battle tabs beside it, the tools on a white card, a giant wrench showing how many " +
        "you can still make, and the MATERIALS card below with Have and Need columns.";

    private readonly Thread _thread;
    private readonly ShopPanel.Offer _panel = new();

    internal CraftMenu()
    {
        MenuPanel.Init();
        // A background thread, so it never keeps the process alive; Poll has no exit, so it runs
        // for the life of the process.
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CraftMenu" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // Every field read below comes from this copy, not from live memory.
        var s        = stackalloc byte[0x100];
        // lastWork at zero and lastTalk false make the next valid pass announce the whole window.
        var lastWork = IntPtr.Zero;
        var lastTab  = -1;
        var lastRow  = -1;
        var lastTable= -1;
        var lastPage = false;
        var lastMat  = false;
        var lastTalk = false;

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!GameHasFocus()) { _panel.Withdraw(); continue; }
                var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(
                    TaskName, WindowFunction));
                // Clearing lastWork here makes a reopened window count as new, so it gets the
                // intro again.
                if (work == 0 || !TryReadRaw(work, (void*)s, 0x100))
                { _panel.Withdraw(); lastWork = 0; lastTalk = false; continue; }
                if (*(int*)s != StateOpen) { _panel.Withdraw(); lastWork = 0; lastTalk = false; continue; }

                // lastWork is kept but lastTalk is cleared, so when input returns the row is
                // spoken again without the window intro.
                if (*(int*)(s + 4) != InputReady) { _panel.Withdraw(); lastTalk = false; continue; }

                var tab  = *(short*)(s + 0xd0);
                // The row index is the sum of the shorts at 0xd8 and 0xd4.
                var row  = *(short*)(s + 0xd8) + *(short*)(s + 0xd4);
                var page = s[0xb0] != 0;
                var mats = s[0xb1] != 0;
                var count= *(int*)(s + 0xb4);
                var made = *(int*)(s + 0xc0);

                ushort rows = 0;
                // The tab's row count sits at 0x1D0 plus 0xFC per tab; a count of 0 or over 30, or
                // a row past the end, skips the pass and leaves the panel as it is.
                if ((uint)tab >= Tabs.Length || !TryReadRaw(work + 0x1D0 + tab * 0xFC, (void*)&rows, 2)
                    || rows > 30 || rows == 0 || (uint)row >= rows) continue;
                bool movedWindow = !(work == lastWork), tableStarts = !lastTalk;
                bool movedTab = tab != lastTab, movedRow = row != lastRow;
                // In the materials view, a changed craft count also counts as a change, so each
                // step of the count is spoken.
                if (!movedWindow && !tableStarts && !movedTab && !movedRow
                    && page == lastPage && mats == lastMat
                    && !(mats && count != lastTable)) continue;

                uint slot = 0, cell = 0;
                // Each tab's cursor table starts at 0xE0, with 0xFC bytes per tab and 8 bytes per
                // row (slot, then cell); tab 1, row 2 reads work+0xE0+0xFC+16.
                var cursor = work + 0xE0 + tab * 0xFC + row * 8;
                if (!TryReadRaw(cursor, &slot, 4) || !TryReadRaw(cursor + 4, &cell, 4)) continue;

                // The low 16 bits are the tool id, and any nonzero high half marks the tool as
                // craftable.
                var tool = (int)(slot & 0xFFFF);
                var can  = (slot >> 16) != 0;
                // cell indexes the recipe table whose pointer is at offset 0x50 of the snapshot.
                var recipe = Recipe(*(IntPtr*)(s + 0x50), (int)cell, tool);
                int left = Left();
                int have = ItemData.Owned(tool);
                var shownRows = rows;
                _panel.Show($"{tab}|{row}|{tool}|{have}|{left}", () => PanelRows(
                    tool, can, recipe, row, shownRows, left));

                string line;
                if (mats)
                {
                    int crafts = Left();
                    line = $"Craft {count} of {made}.";
                    // The crafts chosen are subtracted and clamped at zero, so 5 left with count 2
                    // reads "Left 3"; a negative (unread) value omits it.
                    if (crafts >= 0) line += $" Left {Math.Max(0, crafts - count)}.";
                    if (recipe.Count > 0)
                        line += " Uses " + string.Join(", ", recipe.Select(
                            m => $"{Name(m.item)} {m.n * count}")) + ".";
                }
                else if (page && !(movedWindow | tableStarts | movedTab | movedRow))
                    { line = ItemDescription(tool) ?? Name(tool); }
                else
                {
                    line = RowLine(tool, can, recipe, row, rows, page);
                    if (movedWindow | movedTab) line = Tabs[tab] + ", " + rows + " tools. " + line;
                    if (movedWindow)
                    {
                        var intro = "Tools.";
                        int introLeft = Left();
                        if (introLeft >= 0) intro += $" Left {introLeft}.";
                        // The first announcement of a window gets the intro with crafts left, and
                        // is passed to Looks.After along with the Look text.
                        line = Looks.After(intro + " " + line, "craft", Look);
                    }
                }

                // State is recorded only once a line is built, so passes that skip keep the
                // previous values to compare with.
                lastWork = work; lastTab = tab; lastRow = row;
                lastTalk = true;
                lastPage = page; lastMat = mats; lastTable = count;
                Speech.SayAsync(line, true);
            }
            catch (Exception ex) { LogError("[Craft] poll failed: " + ex.GetType().Name + ": " + ex.Message); Thread.Sleep(1000); }
        }
    }

    /// <summary>
    /// Builds the spoken row from the name, the owned count when known, whether the tool can be
    /// crafted, each material with its need and owned count, the position, and the description when
    /// info is set.
    /// </summary>
    private static string RowLine(int tool, bool craftable, List<(int item, int n)> recipe, int row, int rows, bool info)
    {
        var s = Name(tool);
        int have = ItemData.Owned(tool);
        if (have >= 0) s += $", have {have}";
        if (!craftable)
        {
            // A material is short only when its owned count is known (0 or more) and below the
            // need; negative counts are never listed.
            var short_ = recipe.Where(m => { int h = ItemData.Owned(m.item); return h >= 0 && h < m.n; })
                .Select(m => Name(m.item)).ToList();
            s += short_.Count > 0 ? ", can't craft, not enough " + string.Join(" or ", short_) : ", can't craft";
        }
        s += ".";
        if (recipe.Count > 0)
            s += " Needs " + string.Join("; ", recipe.Select(m =>
            {
                var have = ItemData.Owned(m.item);
                return have < 0 ? $"{Name(m.item)} {m.n}" : $"{Name(m.item)} {m.n}, have {have}";
            })) + ".";
        // row is zero-based, so row 0 of 5 reads "1 of 5".
        s += $" {row + 1} of {rows}.";
        if (info) { var d = ItemDescription(tool); if (d != null) s += " " + d; }
        return s;
    }

    /// <summary>
    /// The panel rows: the tool's line, the materials it needs, which of them are short,
    /// its description and the crafts left.
    /// </summary>
    private static List<PanelCursor.Row> PanelRows(int tool, bool craftable,
        List<(int item, int n)> recipe, int row, int rows, int left)
    {
        var have = ItemData.Owned(tool);
        var toolRow = ShopPanel.Items(new[] { Name(tool), have >= 0 ? $"have {have}" : null,
            craftable ? null : "can't craft", $"{row + 1} of {rows}" });
        PanelCursor.Row? needs = null;
        if (recipe.Count > 0)
        {
            var parts = recipe.Select(m =>
            {
                var h = ItemData.Owned(m.item);
                return h < 0 ? $"{Name(m.item)}, needs {m.n}" : $"{Name(m.item)}, needs {m.n}, have {h}";
            }).ToList();
            needs = new PanelCursor.Row("Needs: " + string.Join("; ", parts) + ".", parts);
        }
        // The "Not enough" row appears only when the tool can't be crafted and at least one
        // material is known to be short.
        var short_ = recipe.Where(m => { int h = ItemData.Owned(m.item); return h >= 0 && h < m.n; })
            .Select(m => Name(m.item)).ToList();
        return ShopPanel.Rows(toolRow,
            needs,
            craftable || short_.Count == 0 ? null
                : ShopPanel.Text("Not enough " + string.Join(" or ", short_)),
            ShopPanel.Text(ItemDescription(tool)),
            left < 0 ? null : ShopPanel.Items(new[] { $"Left {left}" }));
    }

    /// <summary>
    /// A recipe entry, up to three materials and how many of each. The entry holds the
    /// result in its first u16.
    /// </summary>
    private static unsafe List<(int item, int n)> Recipe(IntPtr table, int index, int tool)
    {
        var r = new List<(int, int)>();
        // A table pointer under 0x10000 or an index of 64 or more gives an empty recipe.
        if (table < 0x10000 || (uint)index >= 64) return r;
        var e = stackalloc ushort[10]; // 20 bytes
        // Entries are 20 bytes, so index 3 starts at table+60; an entry whose first u16 is not the
        // tool id also gives an empty recipe.
        if (!TryReadRaw(table + index * 20, e, 20) || e[0] != tool) return r;
        for (int i = 0; i < 3; i++)
            if (e[4 + i * 2] != 0 && e[5 + i * 2] != 0) r.Add((e[4 + i * 2], e[5 + i * 2]));
        return r;
    }

    private static unsafe int Left()
    {
        int v = -1;
        // A failed read or a value outside 0 to 99 gives -1, which callers treat as unknown and
        // leave out.
        return TryReadRaw(CraftsLeft, &v, 4) && v >= 0 && v < 100 ? v : -1;
    }

    // A missing name falls back to the item id.
    private static string Name(int item) => ItemName(item) ?? $"Item {item:X4}";

    private static readonly IntPtr CraftsLeft = unchecked((IntPtr)0x1428559C4L);
    /// <summary>
    /// Indexed by tab; Poll's tab range check uses its length.
    /// </summary>
    private static readonly string[] Tabs = { "Palace", "Battle" };
}
