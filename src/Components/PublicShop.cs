/*
 * Two background threads poll a running game's memory and speak what two of its screens show. The
 * shop thread finds the shop list task every 20 ms and copies the first 512 bytes of its work
 * area. It turns the page, row and cursor found there into one spoken line for the list, the
 * quantity prompt or the buy confirmation, and it feeds a side panel for the entry under the
 * cursor. A purchase is noticed when the list returns after a confirmation with less money than
 * was recorded at that confirmation. The banner thread checks a request banner task every 40 ms
 * and speaks each banner once, using its work address as the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

// The public shops' buy list read aloud: the row under the cursor, the quantity,
// the buy confirmation and what was just bought, with the shop's panel alongside.
internal class PublicShop
{
    private readonly Thread _thread;
    /// <summary>
    /// Shown with rows for the entry under the cursor, and withdrawn when the game loses focus or
    /// the shop task is gone.
    /// </summary>
    private readonly ShopPanel.Offer _panel = new();

    private const string TaskName = "FCL_PUBLIC_SHOP_LIST";
    /// <summary>
    /// Page numbers as read from +12 of the work area.
    /// </summary>
    private const int List = 0, Quantity = 1, Confirm = 4, Closing = 7;

    private static readonly nint SoldOutFlag = unchecked((nint)0x1428517C7L);
    private static readonly nint ClosesAfterBuy = unchecked((nint)0x1428517C6L);
    private const int ClosedAt = 0x17E0;

    /// <summary>
    /// Base-relative stock bytes, 122 per shop and one per entry number; 0 means out of stock.
    /// </summary>
    private const int Stock = 0x28658D6;
    /// <summary>
    /// Base-relative slot that holds a pointer to the current day index read by Weekend.
    /// </summary>
    private const int DayPointer = 0x286C188;

    private static readonly nint ShopNames = unchecked((nint)0x1429000C8L);
    private static readonly nint ShopData = unchecked((nint)0x1429000B0L);
    private static readonly nint SetNames = unchecked((nint)0x1429000C0L);
    private const int SetNameSize = 48;
    /// <summary>
    /// SetHelpSlot is also the 16-byte offset used in PointsPrice; set help is read only when that
    /// message slot holds exactly 43 messages.
    /// </summary>
    private const int SetHelpSlot = 16, SetHelpCount = 43;
    private static readonly nint PointsTable = unchecked((nint)0x1429000E8L);

    private const string Look = "The shop's sign fills the top left; the goods are listed in the middle with their prices, what you have to spend at the top right and the item's details on the right.";

    // The shop signs, by the sign id at the start of the shop's data.
    private static readonly string[] Signs =
    [
        "Recycle Shop",          "Wholesale Supermarket", "Sweet Potato Stand",   "Lottery Stand",
        "Juice Bar",             "Station Shop",          "Drugstore",            "Street Vendor",
        "Discount Store",        "Bookstore",             "Rental Shop",          "Bookstore",
        "CD Shop",               "Premium Supermarket",   "Souvenir Shop",        "Accessory Shop",
        "Jewelry Store",         "Cosmetics Shop",        "Bakery",               "School Store",
        "Flower Shop",           "Furniture Store",       "Game Shop",            "Old Shop",
        "Otaku Shop",            "Electronics Store",     "Vending Machine",      "Burger Shop",
        "Convenience Store",     "Shady Shop",            "Sports Store",         "Church",
        "Theater",               "Japanese Goods",        "Acupuncture Clinic",   "Power Stone Shop",
        "Incense Shop",          "Stationery Store",      "Fried Food Shop",      "Secondhand Clothes",
        "Food Shop",             "Chinese Restaurant",
    ];

    /// <summary>
    /// The word Amount uses for amounts that are not yen, reset on every pass from the shop's
    /// currency: medals for currency 2, points otherwise.
    /// </summary>
    private static volatile string _unit = "points";

    internal PublicShop()
    {
        // MenuPanel is initialised before the polling thread starts.
        MenuPanel.Init();
        _thread = new Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.PublicShop",
        };
        _thread.Start();
    }

    // The first `FCL_PUBLIC_SHOP_LIST` on the task chain and its work area:
    // +8   3 while it is running   +12 the page
    // +136 the shop's entries, indexes into the stock table
    // +196 the count   +198 the shop
    // +1404 the stock table, 0x28 an entry, read by Entry
    // +2628 the front row   +5256 what you have to spend
    // +6152 per row: how many can be bought
    private unsafe void Poll()
    {
        // Copy of the first 512 bytes of the task's work area; every fixed offset read below lies
        // inside it.
        var b = stackalloc byte[512];
        // The last thing spoken, as (List, row, entry), (Quantity, quantity, row) or (Confirm,
        // answer, row); a pass that yields the same tuple stays silent.
        var left = (-1, -1, -1);
        // The first line after the shop appears is prefixed with the shop's name and the money on
        // hand.
        var opening = true;
        // lastMoney, boughtAt and boughtCount are recorded on entering Confirm so that a later
        // drop in money on the list can be reported as a purchase.
        int lastMoney = 0, boughtAt = -1, boughtCount = 0, shop = -1;

        while (true)
        {
            Thread.Sleep(20);
            try
            {
                if (!Utils.GameHasFocus()) { _panel.Withdraw(); continue; }

                var w = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                // Unless the task is running (3 at +8) and byte 200 is 3, everything is reset, so
                // the next time the shop appears it is announced as a fresh opening.
                if (w == 0 || !Utils.TryReadRaw(w, b, 512) || *(int*)(b + 8) != 3 || b[200] != 3)
                {
                    _panel.Withdraw();
                    left = (-1, -1, -1);
                    opening = true;
                    boughtAt = -1;
                    continue;
                }
                shop = *(Int16*)(b + 198);

                var @page = *(int*)(b + 12);
                // A closing page while the stock is sold out is read as the list, so the cursor
                // keeps being read.
                if (@page == Closing && SoldOut(w)) @page = List;
                var rows = *(Int16*)(b + 196);
                // The absolute row is the on-screen cursor byte plus the front row; cursor 3 with
                // front row 10 gives row 13.
                var row = b[19] + ReadShort(w + 2628);

                var money = 0;
                Utils.TryReadRaw(w + 5256, &money, 4);

                // Currencies 1, 2 and 9 are not yen; every other value, including 0 from a failed
                // read, is yen.
                var yen = Currency(shop) is not (1 or 2 or 9);
                _unit = Currency(shop) == 2 ? "medals" : "points";

                // The panel key includes the money, so the panel is rebuilt after a purchase even
                // if the cursor has not moved.
                if (@page is List or Quantity or Confirm && rows is > 0 and <= 120 && (uint)row < (uint)rows)
                {
                    var entry = EntryAt(w, row);
                    var cash = money;
                    if (entry >= 0) _panel.Show($"{shop}|{row}|{entry}|{cash}", () => PanelRows(w, shop, entry, row, rows, yen, cash));
                }

                String line = null;
                // Example: 5,000 recorded at confirm and 4,200 now on the list gives "Bought …"
                // followed by "4,200 yen."
                if (boughtAt >= 0 && @page == List && money < lastMoney)
                {
                    var post = Entry(w, boughtAt);
                    var name = post is { } b2 ? Name(w, b2) ?? "it" : "it";
                    if (boughtCount > 1) name = $"{boughtCount} {name}";
                    // Owned counts are given only for items; for sets -1 drops the "Have" part.
                    var have = post is { Set: false } b3 ? ItemData.Owned(b3.Item) : -1;
                    line = $"Bought {name}.{(have >= 0 ? $" Have {have}." : "")} {Amount(money, yen)}.";

                    boughtAt = -1;
                    // Marks the current row as spoken, so the list does not re-read it straight
                    // after the purchase line.
                    left = (List, row, EntryAt(w, row));
                }
                else
                {
                    switch (@page)
                    {
                        case List:
                            // This continue skips the rest of the pass, not just the switch.
                            if (rows <= 0 || rows > 120 || (uint)row >= (uint)rows) continue;

                            var no = EntryAt(w, row);

                            // On the first list pass after Confirm, money may not have dropped
                            // yet, so the row is only marked and nothing is said; the purchase
                            // check on a later pass does the speaking.
                            if (boughtAt >= 0 && left.Item1 == Confirm && left.Item3 == row)
                            {
                                left = (List, row, no);
                                continue;
                            }

                            if (left == (List, row, no)) continue;
                            if (no < 0) continue;

                            // A null line leaves left unchanged, so the row is tried again on the
                            // next pass.
                            line = RowLine(w, shop, no, row, rows, yen);
                            if (line is null) continue;
                            left = (List, row, no);
                            break;

                        case Quantity:
                            // The quantity being chosen sits at +28.
                            var cursor = *(Int16*)(b + 28);
                            if ((uint)row >= 120 || left == (Quantity, cursor, row)) continue;

                            // Maximum quantity for this row, taken from a short-per-row table at
                            // +6152.
                            var limit = ReadShort(w + 6152 + row * 2);
                            // When Price gives no value, the negated int at +5276 is used instead,
                            // and Amount clamps it to at least zero.
                            var total = Entry(w, EntryAt(w, row)) is { } qe
                                ? Price(w, shop, qe, cursor) ?? -ReadInt(w + 5276)
                                : -ReadInt(w + 5276);
                            line = $"{cursor}, total {Amount(total, yen)}";
                            // Only the first quantity line carries the prompt and limit, e.g. "How
                            // many? 1, total 300 yen. Up to 99."; later changes say just the
                            // quantity and total.
                            if (left.Item1 != Quantity)
                                line = $"How many? {line}. Up to {limit}.";
                            left = (Quantity, cursor, row);
                            break;

                        case Confirm:
                            // Answer byte at +32: 1 is Buy, anything else Cancel.
                            var answer = b[32];
                            if (left == (Confirm, answer, row)) continue;

                            var label = answer == 1 ? "Buy" : "Cancel";
                            // The full summary is spoken only on entering Confirm; moving between
                            // Buy and Cancel speaks just the label.
                            if (left.Item1 != Confirm)
                            {
                                var q = *(Int16*)(b + 28);
                                var pi = EntryAt(w, row);
                                var itemName = Entry(w, pi) is { } pe ? Name(w, pe) ?? "item" : "item";
                                var cost = Entry(w, pi) is { } pe2 ? Price(w, shop, pe2, q) ?? -ReadInt(w + 5276) : -ReadInt(w + 5276);
                                line = $"{(q > 1 ? $"{q} {itemName}" : itemName)}, total {Amount(cost, yen)}. {label}";

                                lastMoney = money;
                                boughtAt = pi;
                                boughtCount = q;
                            }
                            else line = label;

                            left = (Confirm, answer, row);
                            break;
                    }
                }

                if (line is null) continue;

                // The sign and shop name collapse into one when they match ignoring case, and the
                // money on hand is added after the line; the whole line is then passed through
                // Looks.After with the shop's look text.
                if (opening)
                {
                    opening = false;
                    var sign = Sign(shop);
                    var shopName = ShopName(shop);
                    var say = shopName == null ? $"{sign ?? "Shop"}."
                            : sign == null || string.Equals(sign, shopName, StringComparison.OrdinalIgnoreCase) ? $"{shopName}."
                            : $"{sign}: {shopName}.";
                    line = Looks.After($"{say} {line} {Amount(money, yen)}.", "public.shop", Look);
                }

                Speech.SayAsync(line, true);
            }
            catch (Exception e)
            {
                // A failure is logged and the loop pauses one second, then keeps polling.
                Utils.LogError($"[PublicShop] poll failed: {e.GetType().Name}: {e.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    // A closing page still counts as the list while the sold-out flag is raised and
    // neither the close-after-buy flag nor the work area's closed byte is.
    private static unsafe bool SoldOut(nint work)
    {
        byte soldOut = 0, closesAfterBuy = 1, closed = 1;

        // Each read is made only if the previous test passed, and any failed read makes the result
        // false.
        return Utils.TryReadRaw(SoldOutFlag, &soldOut, 1) && soldOut != 0
            && Utils.TryReadRaw(ClosesAfterBuy, &closesAfterBuy, 1) && closesAfterBuy == 0
            && Utils.TryReadRaw(work + ClosedAt, &closed, 1) && closed == 0;
    }

    /// <summary>
    /// Entry number for a row from a short-per-row table at +136; -1 for rows outside 0–119.
    /// </summary>
    private static int EntryAt(nint work, int row) =>
        (uint)row < 120 ? ReadShort(work + 136 + row * 2) : -1;

    // One stock entry, 0x28 bytes at `+1404 + no * 0x28`: a first byte of 0, 157 or 255
    // is an item, anything else a set; the item at +2, the pack at +4, the rate at +32.
    private static unsafe ShopEntry? Entry(nint work, int no)
    {
        // Entry numbers 0 to 122 are accepted.
        if (no is < 0 or > 122) return null;

        var raw = stackalloc byte[40];
        if (!Utils.TryReadRaw(work + 1404 + no * 40, raw, 40)) return null;

        var set = raw[0] is not (0 or 157 or 255);
        return new ShopEntry(no, set, *(ushort*)(raw + 2), raw[4], *(int*)(raw + 32));
    }

    /// <summary>
    /// Builds the spoken list row, or returns null when the entry or its name cannot be read.
    /// </summary>
    private static unsafe string RowLine(nint work, int shop, int no, int row, int rows, bool yen)
    {
        if (Entry(work, no) is not { } e) return null;

        var name = Name(work, e);
        if (name == null)
        {
            Utils.LogDebug($"[PublicShop] no name for entry {no} (item {e.Item:X4})");
            return null;
        }

        byte stock = 1;
        // Stock starts at 1, so a failed read counts as in stock.
        Utils.TryReadRaw(Utils.BaseAddress + Stock + shop * 122 + no, &stock, 1);

        var parts = new List<string>();
        // When no price is available, the empty string drops the price part from the line.
        var price = stock != 0
            ? Price(work, shop, e, 1) is { } p ? Amount(p, yen) : ""
            : SoldOutWord(shop, e);
        var owned = e.Set ? -1 : ItemData.Owned(e.Item);
        var have = owned >= 0 ? $", have {owned}" : "";

        // E.g. "Name ×3, 600 yen, have 2, 4 of 10"; the pack size is shown only for items with a
        // pack above 1.
        parts.Add($"{name}{(!e.Set && e.Pack > 1 ? $" ×{e.Pack}" : "")}{(price.Length > 0 ? ", " + price : "")}{have}, {row + 1} of {rows}");
        if (!e.Set)
        {
            var effect = ItemData.Effect(e.Item);
            if (effect != null) parts.Add(effect);
            var description = ItemText.ItemDescription(e.Item);
            if (description != null) parts.Add(description);
        }
        else
        {
            var help = SetHelp(e.Item);
            if (help != null) parts.Add(help);
        }

        var text = string.Join(". ", parts);
        // A period is added only when the text does not already end in . ! or ?.
        return text.Length > 0 && ".!?".Contains(text[^1]) ? text : text + ".";
    }

    /// <summary>
    /// Gives the same facts as RowLine as panel rows: a head row, the effect and description for
    /// items or help for sets, and the money on hand; an empty list when the entry or its name is
    /// missing.
    /// </summary>
    private static unsafe List<PanelCursor.Row> PanelRows(nint work, int shop, int no, int row, int rows, bool yen, int money)
    {
        if (Entry(work, no) is not { } e || Name(work, e) is not { } name) return new List<PanelCursor.Row>();

        byte stock = 1;
        Utils.TryReadRaw(Utils.BaseAddress + Stock + shop * 122 + no, &stock, 1);

        var price = stock != 0
            ? Price(work, shop, e, 1) is { } p ? Amount(p, yen) : null
            : SoldOutWord(shop, e);
        var owned = e.Set ? -1 : ItemData.Owned(e.Item);
        var have = owned >= 0 ? $"have {owned}" : null;

        var head = ShopPanel.Items(new[] { !e.Set && e.Pack > 1 ? $"{name} ×{e.Pack}" : name, price, have, $"{row + 1} of {rows}" });
        var purse = ShopPanel.Items(new[] { Amount(money, yen) });

        if (!e.Set)
        {
            var effect = ItemData.Effect(e.Item);
            return ShopPanel.Rows(new PanelCursor.Row?[]
            {
                head,
                ShopPanel.Text(effect != null ? "Effect: " + effect : null),
                ShopPanel.Text(ItemText.ItemDescription(e.Item)),
                purse,
            });
        }

        return ShopPanel.Rows(new PanelCursor.Row?[] { head, ShopPanel.Text(SetHelp(e.Item)), purse });
    }

    /// <summary>
    /// "bought" applies only to items that ItemData reports as shown as bought, never to sets or to
    /// currency 5 shops.
    /// </summary>
    private static string SoldOutWord(int shop, ShopEntry e) =>
        e.Set || Currency(shop) == 5 || !ItemData.SoldOutAsBought(e.Item) ? "sold out" : "bought";

    private static string Name(nint work, ShopEntry e)
    {
        // Set names come from 48-byte records in the SetNames table, indexed by the entry's Item
        // value.
        if (!e.Set) return ItemText.ItemName(e.Item);

        var entry = FtdTable.EntryAddress(SetNames, (uint)e.Item, SetNameSize);
        return entry == 0 ? null : ItemText.Decode(entry, SetNameSize);
    }

    /// <summary>
    /// Callers pass the entry's Item as the message index.
    /// </summary>
    private static string SetHelp(int pack) =>
        MessagePanel.MessageCount(SetHelpSlot) != SetHelpCount ? null
            : MessagePanel.ReadMessage(SetHelpSlot, pack);

    // What `qty` of an entry costs: the rate's percentage of the base price, a fifth off
    // at shop 2 on a weekend, times the quantity and pack, rounded up to the next ten.
    private static unsafe int? Price(nint work, int shop, ShopEntry e, int qty = 1)
    {
        var currency = Currency(shop);
        // No price for currencies 2 and 9, nor for sets in currency 1 shops; callers then fall
        // back or drop the price.
        if (currency is 2 or 9 || currency == 1 && e.Set) return null;

        int price;
        if (currency == 1) price = PointsPrice(e.Item);
        else if (e.Set)
        {
            uint raw = 0;
            // A set's base price is at +20 of a 24-byte record starting at work +204, indexed by
            // Item.
            if (!Utils.TryReadRaw(work + 204 + e.Item * 24 + 20, &raw, 4)) return null;
            price = (int)raw;
        }
        else price = ItemData.Price(e.Item);

        if (price <= 0 || e.Rate <= 0) return null;

        // The float product is truncated. Example: rate 100, base 1,234 and quantity 2 give 2,468,
        // which rounds up to 2,470.
        var total = (int)(e.Rate * 0.01f * price);
        if (shop == 2 && Weekend()) total = (int)(total * 0.8f);
        total *= Math.Max(qty, 1) * (e.Set ? 1 : Math.Max(e.Pack, 1));

        var over = total % 10;
        return over == 0 ? total : total + 10 - over;
    }

    /// <summary>
    /// Follows the pointer at PointsTable (values below 0x10000 are rejected) and the offset at +16
    /// to a record set whose count at +8 must be 1–1024. Each 8-byte record has the item at set+16
    /// and its price at set+20; 0 is returned on a failed read or when no record matches, and Price
    /// treats 0 as no price.
    /// </summary>
    private static unsafe int PointsPrice(int item)
    {
        nint table = 0;
        uint setOffset = 0;
        int recordCount = 0;

        if (!Utils.TryReadRaw(PointsTable, &table, 8) || table < 0x10000
            || !Utils.TryReadRaw(table + SetHelpSlot, &setOffset, 4)) return 0;

        var set = table + (nint)setOffset;

        if (!Utils.TryReadRaw(set + 8, &recordCount, 4) || recordCount is < 1 or > 1024) return 0;

        for (var i = 0; i < recordCount; i++)
        {
            ushort value = 0;
            var price = 0;
            if (!Utils.TryReadRaw(set + SetHelpSlot + i * 8, &value, 2)) return 0;
            if (value != item) continue;

            if (!Utils.TryReadRaw(set + 20 + i * 8, &price, 4)) return 0;
            return price;
        }

        return 0;
    }

    // Today is a weekend: the day index, shifted and taken modulo 7, is 0 or 6.
    private static unsafe bool Weekend()
    {
        nint day = 0;
        short index = 0;

        if (!Utils.TryReadRaw(Utils.BaseAddress + DayPointer, &day, 8) || day < 0x10000
            || !Utils.TryReadRaw(day, &index, 2)) return false;

        // Index 0 gives 5, not a weekend; index 1 gives 6 and index 2 gives 0, both weekends.
        var weekday = (index % 7 + 5) % 7;
        return weekday is 0 or 6;
    }

    // The sign id, the first byte of the shop's 4-byte data record.
    private static unsafe string Sign(int shop)
    {
        byte id = 0;
        // A negative shop is read as shop 0.
        var entry = FtdTable.EntryAddress(ShopData, (uint)Math.Max(shop, 0), 4);
        return entry != 0 && Utils.TryReadRaw(entry, &id, 1) && id < Signs.Length
            ? Signs[id] : null;
    }

    // The shop's currency kind at +3 of its data record: 1, 2 and 9 are not yen,
    // 2 is medals.
    private static unsafe int Currency(int shop)
    {
        byte currency = 0;
        var entry = FtdTable.EntryAddress(ShopData, (uint)Math.Max(shop, 0), 4);
        // 0 when the record or the byte cannot be read, which callers treat as yen.
        return entry != 0 && Utils.TryReadRaw(entry + 3, &currency, 1) ? currency : 0;
    }

    private static string ShopName(int shop)
    {
        if (shop < 0) return null;

        var entry = FtdTable.EntryAddress(ShopNames, (uint)shop, SetNameSize);
        return entry == 0 ? null : ItemText.Decode(entry, SetNameSize);
    }

    /// <summary>
    /// Negative amounts become 0; grouping uses the invariant culture, so 12345 becomes "12,345
    /// yen".
    /// </summary>
    private static string Amount(int amount, bool yen) =>
        Math.Max(amount, 0).ToString("N0", CultureInfo.InvariantCulture) + " " + (yen ? "yen" : _unit);

    /// <summary>
    /// Both readers return 0 when the read fails.
    /// </summary>
    private static unsafe int ReadInt(nint a) { int v = 0; Utils.TryReadRaw(a, &v, 4); return v; }
    private static unsafe int ReadShort(nint a) { short v = 0; Utils.TryReadRaw(a, &v, 2); return v; }

    /// <summary>
    /// Item holds the item id for items and the set's index for sets; Pack and Rate come from +4
    /// and +32 of the stock entry.
    /// </summary>
    private readonly record struct ShopEntry(
        int No,
        bool Set,
        int Item,
        int Pack,
        int Rate);
}

/// <summary>
/// Speaks a request banner once per appearance, using the look text for received and completed
/// banners.
/// </summary>
internal sealed class RequestBanner
{
    private const string Task = "msn_window_proc";

    /// <summary>
    /// The banner node is found by task name together with this function offset.
    /// </summary>
    private const int TaskFunction = 0x1485A30;
    private const int Shown = 6, Received = 0, Completed = 1;

    private const string Look = "A yellow card stamped REQUEST COMPLETED sits on a black disc pierced by a golden dagger, the request's name on a yellow strip beside it, and OK below.";
    private const string ReceivedLook = "A white card stamped REQUEST RECEIVED sits on a black disc pierced by a dagger, the request's name on a black strip beside it, and OK below.";

    /// <summary>
    /// Request names are 64-byte text records, indexed by the request number minus 1.
    /// </summary>
    private static readonly nint QuestNames = unchecked((nint)0x1428C4188L);

    internal RequestBanner()
    {
        var thread = new Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.RequestBanner",
        };
        thread.Start();
    }

    // The banner node's work area: `+4` the state, 6 while it waits for OK; `+8` the
    // number of the request it is about, from 1; `+12` the kind, 0 received, 1 completed.
    private unsafe void Poll()
    {
        // Work address of the banner last spoken; it is cleared when the task is gone or not
        // waiting, so a banner reusing the same address is spoken again.
        var shown = (nint)0;
        var v = stackalloc int[3];

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(Task, TaskFunction));
                if (work == 0) { shown = 0; continue; }
                // Reads state, request number and kind as three consecutive ints starting at +4.
                if (!Utils.TryReadRaw(work + 4, v, 12)) continue;

                if (*v != Shown) { shown = 0; continue; }
                if (work == shown) continue;
                shown = work;

                var kind = v[2];
                var quest = v[1] > 0
                    ? FtdTable.Text(QuestNames, (uint)(v[1] - 1), 64)
                    : null;
                // A banner whose name is empty is skipped but already marked as shown, so it is
                // not tried again while it stays up.
                if (quest is null or "") { Utils.LogDebug($"[Request] banner kind {v[2]}, request {v[1]}: no name"); continue; }

                string line;
                // Kinds other than received and completed are read plainly, without look text.
                line = kind switch
                {
                    Received => Looks.After("Request received: " + quest + ".", "request.received", ReceivedLook),
                    Completed => Looks.After("Request completed: " + quest + ".", "request.completed", Look),
                    _ => "Request: " + quest + ".",
                };

                Speech.SayAsync(line, true);
                Utils.LogDebug($"[Request] banner kind {v[2]}, request {v[1]}");
            }
            catch (Exception e)
            {
                Utils.LogError($"[Request] poll failed: {e.GetType().Name}: {e.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
