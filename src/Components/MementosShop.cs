/*
 * Reads game memory every 40 ms on a background thread and speaks a shop screen and a stamp popup
 * to a screen reader. Poll finds the shop's task work block through TaskRegistry and reads its
 * step. Offer then refreshes a side panel, and a switch on the step builds at most one spoken
 * line. The last step and a per-step anchor are remembered so that only changes are spoken. Static
 * helpers read item rows, quantities, cognition levels and costs, flowers and stamp points from
 * the work block or from offsets off the base address, and fall back to null, 0 or -1 when a read
 * fails.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

internal sealed class MementosShop {
    private const string Task = "FCL_MS_PROC";
    private const int TaskFunction = 0xF0FED0;

    /// <summary>
    /// Each step value is matched against the int read at work + 4. Any other value, or a step
    /// whose cursor guard fails, falls to default and speaks nothing.
    /// </summary>
    private const int StepTop        = 0x07;
    private const int StepItems      = 0x0C;
    private const int StepQuantity   = 0x0F;
    private const int StepTrade      = 0x12;
    private const int StepCognition  = 0x17;
    private const int StepReset      = 0x1A;
    private const int StepChange     = 0x1D;

    /// <summary>
    /// These offsets are added to Utils.BaseAddress. CognitionTable, NewFlags and StampTable hold
    /// pointers that are followed, while Flowers, Levels and StampBits are read in place.
    /// </summary>
    private const int Flowers      = 0x2869768;
    private const int Levels       = 0x2869758;
    private const int CognitionTable = 0x2900940;
    private const int NewFlags     = 0x2900218;
    private const int StampBits    = 0x2869708;
    private const int StampTable   = 0x29009C0;
    /// <summary>
    /// MaxLevel caps every level at 10, so the cognition table is read for levels 0 to 10. Areas
    /// bounds the stamp path loops, and MaxRows rejects item counts that are not plausible.
    /// </summary>
    private const int MaxLevel     = 10;
    private const int Areas        = 10;
    private const int MaxRows      = 64;

    private static readonly string[] Top           = { "Items, trade items", "Cognition, change Mementos" };
    private static readonly string[] CognitionRows = { "EXP Up", "Money Rewards Up", "Item Rewards Up", "Ask for change" };

    private const string Look =
        "Joker and Jose sit in silhouette on the car in the foreground, under a night sky heaped with " +
        "yellow stars and crescent moons. The two choices are signs: ITEMS, trade items, at the top left, " +
        "and COGNITION, change Mementos, at the top right; the chosen one turns yellow. Jose talks from a " +
        "speech bubble between them, and your flowers, with a little white flower, and your stamp points sit " +
        "at the bottom right.";

    private const string ItemsLook =
        "ITEMS in glowing green hand-lettering at the top left; the trades slant down across a starry sky, " +
        "each row an item's icon, its name and its price in flowers, with a NEW sticker until you have looked " +
        "at it, the chosen row a yellow banner. The item's card at the bottom left shows how many you have and " +
        "what it does; Joker and Jose sit in silhouette at the right under a crescent moon, your flowers below " +
        "them. When Jose speaks, his portrait covers the bottom left: a small boy with silver hair, big yellow " +
        "eyes and goggles round his neck.";

    private const string CognitionLook =
        "COGNITION in glowing green letters arcs across the top. EXP Up, Money Rewards Up and Item Rewards Up " +
        "sweep down the middle like shooting-star trails, each with its cost in points in a yellow bubble, and " +
        "Ask for change sits dimmed below them while nothing is given. At the right, each one's effect, EXP 100%, " +
        "MONEY 100%, ITEM x1, over a row of ten stars that light up level by level. Jose asks from a speech bubble " +
        "at the left beside his and Joker's silhouettes on the car; your stamp points at the bottom right.";

    /// <summary>
    /// Row is the absolute list index and Rows the list length. Have can be negative, so callers
    /// clamp it with Math.Max(0, ...).
    /// </summary>
    private readonly record struct ItemEntry(int Row, int Rows, int Item, string Name, int Price, int Have, bool New);

    // FLD_PANEL_STAMP, the stamp collection.

    private const string StampTask    = "FLD_PANEL_STAMP";
    private const int    StampFunction = 0x12BF1E0;
    /// <summary>
    /// StampLine speaks only while the popup state is between these two values, inclusive.
    /// </summary>
    private const int    StampShown   = 5;
    private const int    StampWaiting = 9;
    private const string StampLook    =
        "POINT FOUND in big glowing letters over a night sky of yellow stars and moons, Joker at the podium " +
        "turning its brass gears; the path's name and the stamps found on it under the title, your stamp points " +
        "at the bottom right, and OK.";

    /// <summary>
    /// Show is given a key string and a builder, and Withdraw is called when the game loses focus
    /// or the shop task disappears.
    /// </summary>
    private readonly ShopPanel.Offer _panel = new();

    internal MementosShop() {
        MenuPanel.Init();

        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.MementosShop" }.Start();
    }

    /// <summary>
    /// work and stamp hold the last shop and popup blocks that were handled. lastChild holds the
    /// anchor of the last spoken state, and lastTrade holds the flower count taken at the trade
    /// prompt. A value of -1 in lastFlowers means no baseline.
    /// </summary>
    private unsafe void Poll() {
        nint work  = 0;
        nint stamp = 0;
        int  lastStep = -1, lastChild = -1, lastTrade = -1, lastFlowers = -1;

        while (true) {
            Thread.Sleep(40);

            try {
                if (!Utils.GameHasFocus()) { _panel.Withdraw(); continue; }

                // Flower gains are tracked only while the player can move. Any other state drops
                // the baseline, so the first reading afterwards is silent; a reading of 12 and
                // then 15 says "15 flowers.".
                if (Field.JokerCanMove()) {
                    int now = FlowerCount();

                    if (lastFlowers >= 0 && now > lastFlowers) Speech.SayEventAsync(Count(now, "flower") + ".");

                    lastFlowers = now;
                } else {
                    lastFlowers = -1;
                }

                nint fresh = TaskRegistry.WorkOf(TaskRegistry.FindNode(StampTask, StampFunction));

                // The stamp field is set only when StampLine returns a line. A popup still outside
                // the shown states is therefore retried on the next tick.
                if (fresh == 0) {
                    stamp = 0;
                } else if (fresh != stamp) {
                    string said = StampLine(fresh);

                    if (said != null) {
                        stamp = fresh;
                        Speech.SayAsync(said, interrupt: true);
                    }
                }

                nint found = TaskRegistry.WorkOf(TaskRegistry.FindNode(Task, TaskFunction));

                // Resetting work and lastStep makes the next visit count as new, which brings back
                // the greeting.
                if (found == 0) { _panel.Withdraw(); work = 0; lastStep = -1; continue; }

                int step = 0;

                // A failed read of the step skips the tick and leaves the remembered state
                // untouched.
                if (!Utils.TryReadRaw(found + 4, &step, 4)) continue;

                Offer(found, step);

                // A different block address means a fresh visit. Clearing lastStep and lastChild
                // forces the first state to be spoken.
                bool newShop = found != work;

                if (newShop) lastStep = lastChild = -1;

                int flowers = FlowerCount();
                string line     = null;
                int    anchor   = -1;

                switch (step) {
                    // The cursor short at +18 must be 0 or 1. A failed read gives -1, which fails
                    // the guard and falls to default.
                    case StepTop when Short(found + 18) is short ask && ask >= 0 && ask < 2: {
                        anchor = ask;

                        if (step == lastStep && ask == lastChild) break;

                        line = $"{Top[ask]}, {ask + 1} of 2.";

                        // Only on a new visit is the line extended with the greeting and the
                        // flower and stamp-point totals, and passed to Looks.After with the Look
                        // text.
                        if (newShop) line = Looks.After($"Jose. {line} You have {Count(flowers, "flower")} and {Count(StampPoints(), "stamp point")}.", "mementos_shop", Look);

                        break;
                    }

                    case StepItems when ItemRow(found) is { } entry: {
                        anchor = entry.Row;

                        if (step == lastStep && entry.Row == lastChild) break;

                        line = RowLine(entry, flowers);

                        // "Traded." is added only after the trade prompt, and only when flowers
                        // fell below the count noted there; 30 at the prompt and 20 afterwards
                        // qualifies. Arriving from any step other than items, quantity or trade
                        // adds the "Items." heading instead.
                        if (lastStep == StepTrade && lastTrade >= 0 && flowers < lastTrade) line = "Traded. " + line;
                        else if (lastStep is not (StepItems or StepQuantity or StepTrade)) line = Looks.After("Items. " + line, "mementos_shop.items", ItemsLook);

                        break;
                    }

                    // The anchor is the count itself, so each change is spoken, with the cost as
                    // count times price: 3 at 5 flowers gives "15 flowers".
                    case StepQuantity when ItemRow(found) is { } entry && Quantity(found) is var count: {
                        anchor = count;

                        if (step == lastStep && count == lastChild) break;

                        line = $"Quantity {count}, {Count(count * entry.Price, "flower")}.";

                        break;
                    }

                    case StepTrade when ItemRow(found) is { } entry && Short(found + 30) is var ask && ask >= 0 && ask < 2: {
                        anchor = ask;

                        // On entering the prompt, the full summary is spoken and lastTrade is
                        // recorded. After that, only the moved button is spoken.
                        if (step != lastStep) { line = $"{entry.Name} times {Quantity(found)}, {Count(Quantity(found) * entry.Price, "flower")}. {YesNo(ask)}"; lastTrade = flowers; break; }
                        if (ask == lastChild) break;

                        line = YesNo(ask);
                        break;
                    }

                    case StepCognition when Short(found + 24) is var row && row >= 0 && row < CognitionRows.Length: {
                        int rewards = 0;

                        // The int at +0x068C is subtracted from StampPoints to give the points
                        // left. If the read fails, it stays 0.
                        Utils.TryReadRaw(found + 0x068C, &rewards, 4);

                        // The anchor packs the row and the clamped value, so row 2 with value 5
                        // gives 2005, and lastChild / 1000 recovers 2. A new row speaks the full
                        // line. The same row with a new value speaks only the effect and the
                        // points left, and the last row never gets that shorter line.
                        anchor = row * 1000 + Math.Clamp(rewards, 0, 999);

                        if (step != lastStep || row != lastChild / 1000) {
                            line = CognitionLine(found, row, Math.Max(0, StampPoints() - rewards));

                            // Coming in from outside the cognition, reset and change steps adds
                            // the "Cognition." heading.
                            if (lastStep is not (StepCognition or StepReset or StepChange)) line = Looks.After("Cognition. " + line, "mementos_shop.cognition", CognitionLook);
                        } else if (anchor != lastChild && row < CognitionRows.Length - 1) {
                            line = Effect(row, Level(found, row)) + ". " + Count(Math.Max(0, StampPoints() - rewards), "stamp point") + " left.";
                        }

                        break;
                    }

                    case StepReset when Short(found + 30) is short row && row >= 0 && row < 2: {
                        anchor = row;

                        // The reset price is the short at +0x1888, and the flower count here is
                        // spoken without a unit.
                        if (step != lastStep) { line = $"Reset every change for {Count(Short(found + 0x1888), "flower")}? You have {flowers}. {YesNo(row)}"; break; }
                        if (row == lastChild) break;

                        line = YesNo(row);
                        break;
                    }

                    case StepChange when Short(found + 30) is short row && row >= 0 && row < 2: {
                        anchor = row;

                        if (step != lastStep) { line = "Change Mementos like this? " + YesNo(row); break; }
                        if (row == lastChild) break;

                        line = YesNo(row);
                        break;
                    }

                    // Skipping the update below means a failed guard is tried again on the next
                    // tick, against the old state.
                    default:
                        continue;
                }

                // The state is stored even when line is null, so an unchanged cursor stays silent.
                work = found; lastStep = step; lastChild = anchor;

                if (line != null) Speech.SayAsync(line, interrupt: true);
            } catch (Exception ex) {
                Utils.LogError($"[Jose] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Each key string joins the values its builder shows. The reset and change steps call neither
    /// Show nor Withdraw here.
    /// </summary>
    private unsafe void Offer(nint shop, int step) {
        switch (step) {
            case StepTop when Short(shop + 18) is short ask && ask >= 0 && ask < 2: {
                int flowers = FlowerCount();
                int points  = StampPoints();

                _panel.Show($"top|{ask}|{flowers}|{points}", () => ShopPanel.Rows(
                    ShopPanel.Items(Top[ask], $"{ask + 1} of 2"),
                    ShopPanel.Items(Count(flowers, "flower"), Count(points, "stamp point"))));

                break;
            }

            case StepItems or StepQuantity or StepTrade
                when ItemRow(shop) is ItemEntry item: {
                int flowers = FlowerCount();

                _panel.Show($"item|{item.Row}|{item.Item}|{item.Have}|{flowers}", () => ShopPanel.Rows(
                    ShopPanel.Items(item.Name, Count(item.Price, "flower"), $"have {Math.Max(0, item.Have)}",
                        item.New ? "new" : null, $"{item.Row + 1} of {item.Rows}"),
                    ShopPanel.Text(ItemText.ItemDescription(item.Item)),
                    ShopPanel.Items(Count(flowers, "flower"))));

                break;
            }

            case StepCognition when Short(shop + 24) is short row && row >= 0 && row < CognitionRows.Length: {
                int rewards = 0;

                Utils.TryReadRaw(shop + 0x068C, &rewards, 4);

                int left = Math.Max(0, StampPoints() - rewards);
                // The last row has no level of its own, so its grade is 0.
                int grade = row < CognitionRows.Length - 1 ? Level(shop, row) : 0;

                _panel.Show($"cognition|{row}|{grade}|{left}", () => {
                    var points = ShopPanel.Items(Count(left, "stamp point"));

                    if (row == CognitionRows.Length - 1)
                        return ShopPanel.Rows(ShopPanel.Items(CognitionRows[row], "4 of 4"), points);

                    // The next level's cost is column 3 + row of the table row for grade + 1. At
                    // level 10 there is no next row, so the cost reads "full".
                    ushort[] next = grade < MaxLevel ? TableRow(grade + 1) : null;
                    string cost = next != null ? Count(next[3 + row], "point") + " a level" : "full";

                    return ShopPanel.Rows(
                        ShopPanel.Items(CognitionRows[row], cost, $"{row + 1} of 4"),
                        ShopPanel.Items(Effect(row, grade)),
                        points);
                });

                break;
            }
        }
    }

    /// <summary>
    /// The row count at +0x0678 must be from 1 to 64. The index is the sum of the shorts at +20 and
    /// +22, and entries are 16 bytes each from +60. Of the first four ushorts, [1] is the item id,
    /// where 0 means no entry, and [2] is the price.
    /// </summary>
    private static unsafe ItemEntry? ItemRow(nint shop) {
        int rows = 0;

        if (!Utils.TryReadRaw(shop + 0x0678, &rows, 4) || rows < 1 || rows > MaxRows) return null;

        int row = Short(shop + 20) + Short(shop + 22);

        // The unsigned compare rejects negative sums, such as -2 from two failed reads, and
        // indexes past the end in a single test.
        if ((uint)row >= (uint)rows) return null;

        ushort* entry = stackalloc ushort[4];

        if (!Utils.TryReadRaw(shop + 60 + (nint)row * 16, entry, 8) || entry[1] == 0) return null;

        // seen starts at 1, so a missing flag table or a failed read counts as not new. The byte
        // at flags + id is read only when the pointer is above 0x10000.
        nint flags = 0;
        byte seen  = 1;

        if (Utils.TryReadRaw(Utils.BaseAddress + NewFlags, &flags, 8) && flags > 0x10000)
            Utils.TryReadRaw(flags + entry[1], &seen, 1);

        // Without a known name, the item is named by its id in four hex digits.
        return new ItemEntry(row, rows, entry[1], ItemText.ItemName(entry[1]) ?? $"Item {entry[1]:X4}", entry[2], ItemData.Owned(entry[1]), seen == 0);
    }

    /// <summary>
    /// Builds the spoken line in this order: name, price, flowers held, position, the "New."
    /// marker, count owned, then the description when there is one.
    /// </summary>
    private static string RowLine(ItemEntry entry, int flowers) {
        string line = $"{entry.Name}, {Count(entry.Price, "flower")}, you have {Count(flowers, "flower")}, {entry.Row + 1} of {entry.Rows}.";

        if (entry.New) line += " New.";

        line += $" Have {Math.Max(0, entry.Have)}.";

        string description = ItemText.ItemDescription(entry.Item);

        return description == null ? line : line + " " + description;
    }

    /// <summary>
    /// Adds the shorts at +26 and +28 plus one, so 0 and 0 mean a quantity of 1.
    /// </summary>
    private static int Quantity(nint shop) => Short(shop + 26) + Short(shop + 28) + 1;

    /// <summary>
    /// Only 0 reads as Yes. Any other value, including -1 from a failed read, reads as No.
    /// </summary>
    private static string YesNo(int button) => button != 0 ? "No." : "Yes.";

    private static string CognitionLine(nint shop, int row, int points) {
        // The last row, "Ask for change", has no level or cost.
        if (row == CognitionRows.Length - 1) return CognitionRows[row] + ", 4 of 4.";

        int level = Level(shop, row);
        ushort[] next = level < MaxLevel ? TableRow(level + 1) : null;
        string cost = next != null ? Count(next[3 + row], "point") + " a level, " : "full, ";

        return $"{CognitionRows[row]}, {cost}you have {Count(points, "stamp point")}, {Effect(row, level)}, {row + 1} of 4.";
    }

    /// <summary>
    /// The applied level plus the pending int at +0x0680 + row * 4, with negatives ignored, clamped
    /// to 0–10. Applied 3 and pending 2 give 5.
    /// </summary>
    private static unsafe int Level(nint shop, int row) {
        int added = 0;

        Utils.TryReadRaw(shop + 0x0680 + row * 4, &added, 4);

        return Math.Clamp(Applied(row) + Math.Max(0, added), 0, MaxLevel);
    }

    /// <summary>
    /// One ushort per row at Levels + row * 2, capped at 10. A failed read gives 0.
    /// </summary>
    private static unsafe int Applied(int row) {
        ushort level = 0;

        if (!Utils.TryReadRaw(Utils.BaseAddress + Levels + row * 2, &level, 2)) return 0;

        return Math.Min((int)level, MaxLevel);
    }

    /// <summary>
    /// Columns 0 and 1 are percentages. Column 2 is divided by 100, so 150 speaks as "items times
    /// 1.5". Without a table row, only the level is spoken.
    /// </summary>
    private static string Effect(int row, int level) {
        ushort[] table = TableRow(level);

        if (table == null) return $"level {level} of {MaxLevel}";

        string effect = row switch {
            0 => $"EXP {table[0]} percent",
            1 => $"money {table[1]} percent",
            _ => $"items times {table[2] / 100.0:0.##}",
        };

        return $"{effect}, level {level} of {MaxLevel}";
    }

    /// <summary>
    /// Each row is read only if the one before succeeded, so one missing row makes the whole result
    /// null.
    /// </summary>
    internal static string Effects() {
        ushort[] exp   = TableRow(Applied(0));
        ushort[] money = exp   != null ? TableRow(Applied(1)) : null;
        ushort[] items = money != null ? TableRow(Applied(2)) : null;

        if (items == null) return null;

        return $"EXP {exp[0]} percent, money {money[1]} percent, items times {items[2] / 100.0:0.##}.";
    }

    /// <summary>
    /// The pointer at CognitionTable must be at least 0x10000, and the uint at table + 16 is an
    /// offset of at most 4096. Rows are six ushorts, or 12 bytes, from table + start + 16, so level
    /// 3 is at start + 52. Columns 0–2 are effects and 3–5 are costs.
    /// </summary>
    private static unsafe ushort[] TableRow(int level) {
        if (level < 0 || level > MaxLevel) return null;

        nint table = 0;
        uint start = 0;

        if (!Utils.TryReadRaw(Utils.BaseAddress + CognitionTable, &table, 8) || table < 0x10000 ||
            !Utils.TryReadRaw(table + 16, &start, 4) || start > 4096) return null;

        ushort[] row = new ushort[6];

        fixed (ushort* at = row) {
            if (!Utils.TryReadRaw(table + (nint)start + 16 + level * 12, at, 12)) return null;
        }

        // A row counts as valid only when column 0 is from 1 to 1000.
        return row[0] is > 0 and <= 1000 ? row : null;
    }

    /// <summary>
    /// The popup state is read at +4, the path at +20 and the found count at +22. The path must be
    /// 1–16.
    /// </summary>
    private static string StampLine(nint work) {
        short state = Short(work + 4);
        short path  = Short(work + 20);
        short found = Short(work + 22);

        if (state < StampShown || state > StampWaiting || path <= 0 || path > 16 || found < 0) return null;

        // The place name is cut at its first colon. If no name is found, the line starts with just
        // "Point found.".
        string name = DungeonTable.TryPlace(path, 1, out int place) && FieldNames.PlaceName(place) is { } label
            ? label.Split(':')[0].Trim()
            : "";

        int stamps = DungeonTable.StampsIn(path);

        // With a known total this says, for example, "3 of 5 stamps."; otherwise only the found
        // count is spoken.
        string line = (name.Length > 0 ? "Point found. Path of " + name + ", " : "Point found. ") +
                      (stamps > 0 ? $"{found} of {stamps} stamps." : Count(found, "stamp") + ".") +
                      " You have " + Count(StampPoints(), "stamp point") + ".";

        return Looks.After(line, "mementos_stamp", StampLook);
    }

    /// <summary>
    /// Each path has an 8-byte slot holding a uint bitmask and an extra byte. Bits 0b1011 with
    /// extra 1 give 4. Paths outside 1–9, or failed reads, give -1.
    /// </summary>
    internal static unsafe int StampsFound(int path) {
        uint bits  = 0;
        byte extra = 0;

        if (path <= 0 || path >= Areas ||
            !Utils.TryReadRaw(Utils.BaseAddress + StampBits + path * 8, &bits, 4) ||
            !Utils.TryReadRaw(Utils.BaseAddress + StampBits + 4 + path * 8, &extra, 1)) return -1;

        return BitOperations.PopCount(bits) + extra;
    }

    /// <summary>
    /// Each path earns its found stamps divided by the byte at table + start + 17 + path * 16, so 7
    /// found with a divisor of 3 earn 2. A zero divisor skips the path.
    /// </summary>
    internal static unsafe int StampPoints() {
        int earned = 0;
        int spent  = 0;
        nint table = 0;
        uint start = 0;

        if (Utils.TryReadRaw(Utils.BaseAddress + StampTable, &table, 8) && table > 0x10000 &&
            Utils.TryReadRaw(table + 16, &start, 4) && start < 4096) {
            for (int path = 0; path < Areas; path++) {
                byte per   = 0;
                byte extra = 0;
                uint bits  = 0;

                if (Utils.TryReadRaw(table + (nint)start + 17 + path * 16, &per, 1) && per != 0 &&
                    Utils.TryReadRaw(Utils.BaseAddress + StampBits + path * 8, &bits, 4) &&
                    Utils.TryReadRaw(Utils.BaseAddress + StampBits + 4 + path * 8, &extra, 1))
                    earned += (byte)(BitOperations.PopCount(bits) + extra) / per;
            }
        }

        // Spending adds the cost of every level from 0 up to and including the applied level, for
        // each of the three rows. The result is floored at 0.
        for (int row = 0; row < 3; row++) {
            for (int level = 0; level <= Applied(row); level++) {
                if (TableRow(level) is { } costs) spent += costs[3 + row];
            }
        }

        return Math.Max(0, earned - spent);
    }

    /// <summary>
    /// A failed read gives 0, and any value is clamped to 0–999.
    /// </summary>
    private static unsafe int FlowerCount() {
        int count = 0;

        if (!Utils.TryReadRaw(Utils.BaseAddress + Flowers, &count, 4)) return 0;

        return Math.Clamp(count, 0, 999);
    }

    /// <summary>
    /// A failed read returns -1, which the range checks in callers reject.
    /// </summary>
    private static unsafe short Short(nint at) {
        short value = -1;

        return Utils.TryReadRaw(at, &value, 2) ? value : (short)-1;
    }

    /// <summary>
    /// Anything other than exactly 1 is made plural, so 0 gives "0 flowers".
    /// </summary>
    private static string Count(int n, string what) => n != 1 ? $"{n} {what}s" : "1 " + what;
}
