/*
 * Turns the game's field map screens into text lines by reading game memory: the dialog
 * destination list, the train rail map with its side panel, and the dungeon overview. A native
 * hook on a game function records the person code it returns for each station and slot. People
 * later turns these codes into names with rank badges, going through the cooperation array, the
 * alias tables and the name sources. The constructor installs that hook when hooks are given and
 * starts a background thread on Poll. RailLine caches its result against a tuple of what it read,
 * and Offer caches against a string key plus panel ownership, which Withdraw resets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

internal partial class FieldMap
{
    private enum Mode { None, List, Rail, Overview }
    internal static long ListIntroAt;
    /// <summary>
    /// Volatile so a write on one thread, such as the background poll thread, is seen by reads on
    /// other threads without caching.
    /// </summary>
    internal static volatile bool ListUp;

    /// <summary>
    /// Added to Utils.BaseAddress to find the hooked function, so it is module-relative, unlike the
    /// absolute Coop addresses below.
    /// </summary>
    private const int CityPersonOffset = 0x123FDD0;
    private static IHook<CityPerson> _cityHook;
    private static CityPerson _cityDetour;  // the hook's delegate must stay rooted for the process lifetime
    /// <summary>
    /// Codes sit at station * MaxPeople + index, and _capSeen keeps one bit per slot in an int, so
    /// MaxPeople must stay at or below 32.
    /// </summary>
    private const int MaxStations = 48;
    private const int MaxPeople = 16;
    private const int ListInput = 4;
    private const int ListActive = 5;
    /// <summary>
    /// RailTakesInput and RailSelection compare against this constant, while RailLine checks mode 4
    /// directly.
    /// </summary>
    private const int RailInput = 4;
    private static readonly int[] _capCodes = new int[MaxStations * MaxPeople];
    private static readonly int[] _capSeen = new int[MaxStations];
    /// <summary>
    /// Absolute addresses: CoopArray and CoopFormat each hold a pointer that is read and
    /// bounds-checked before use, while CoopAlias is read in place as two 8-byte records.
    /// </summary>
    private static readonly nint CoopArray = (nint)0x1428C4248L;
    private static readonly nint CoopFormat = (nint)0x1428C4330L;
    private static readonly nint CoopAlias = (nint)0x142407570L;
    /// <summary>
    /// Keyed by the second ushort of a list row in ListLine; rows whose key is absent get no hint.
    /// </summary>
    private static readonly Dictionary<int, string> Hints = new()
    {
        [0] = "Where should I go...?", [1] = "Should I go to another station...?",
        [2] = "Should I explore around...?", [5] = "I should go home...", [17] = "Should I prep gear...?",
        [13] = "Should I return to the entrance...?", [14] = "Where should I start exploring...?",
        [15] = "Should I go there...?", [16] = "Where should I go...?",
    };
    private static readonly string[] MapTasks = ["at_dng_r_menu", "dng_r_menu", "fld_r1_menu", "fld_panel_mementos_map"];
    /// <summary>
    /// Module offset of a short per quadrant, which OverviewLine reads as the floor's district.
    /// </summary>
    private const int PathDungeons = 0x18BC260;
    /// <summary>
    /// Paired with _peopleWaitFrom for RailLine's one-second wait; a _peopleWaitFrom of 0 means no
    /// wait is running.
    /// </summary>
    private static int _peopleWaitSel = -1;

    private static long _peopleWaitFrom;
    /// <summary>
    /// The string key of the panel Offer last posted; null means nothing is posted, which lets
    /// Withdraw skip the clear.
    /// </summary>
    private static string _panelKey;

    /// <summary>
    /// Identity token handed to MenuPanel so Owns and Clear act only on this class's panel.
    /// </summary>
    private static readonly object PanelOwner = new();
    // the rail line is cached against what it reads: while the key holds, the last result (line and side text) serves as-is.
    private static (nint lmap, int sel, int posted, bool up, int cards, uint flags, bool hangout) _railKey;
    private static string _railLine;
    /// <summary>
    /// Starts empty so the extra text handed out by RailLine is never null.
    /// </summary>
    private static string _railExtra = "";

    private const string OverviewTask = "fld_panel_mementos_map";
    private const int OverviewFunction = 0x1267710;
    /// <summary>
    /// The three overview constants gate OverviewLine: page at work+40, cursor at work+48, and a
    /// bit in the flags at work+8.
    /// </summary>
    private const int OverviewInput = 3;
    private const int OverviewList = 2;
    private const int OverviewListFlag = 4;
    private const string Entrance = "Mementos Entrance";
    private const string OverviewLook = "Mementos hangs on chains under a black-and-white city: dark towers of tracks and stations over a red sea, with lightning-red cracks; the destination card is on the right beside a little bus.";
    private const string ListLook = "A black-and-white street map of the district fills the left, the destinations fan out on the right like torn arrows, and Joker's face watches from the right edge.";
    private const string PalaceLook = "A black-and-white floor plan of the Palace fills the left, the places you can travel to fan out on the right like torn arrows, and Joker's masked face watches from the right edge.";
    private const string MementosLook = "The map in white lines on a dark disc, Mementos and the place's name at the top left, and Joker's masked face on the right; on a floor, a stamp count under the name and round EXP, MONEY and ITEM badges at the bottom left.";
    private const string RailLook = "The districts sit as black-and-white badges along the train lines on a red map; your money is at the top right.";

    /// <summary>
    /// The Microsoft x64 convention lets Reloaded bind the two int arguments and int result of the
    /// hooked function.
    /// </summary>
    [Reloaded.Hooks.Definitions.X64.Function(Reloaded.Hooks.Definitions.X64.CallingConventions.Microsoft)]
    private delegate int CityPerson(int station, int index);

    private readonly System.Threading.Thread _thread;

    /// <summary>
    /// With null hooks nothing is captured, so People returns null for every station. RailLine then
    /// waits its second and reads the line without people.
    /// </summary>
    internal FieldMap(Reloaded.Hooks.Definitions.IReloadedHooks hooks)
    {
        if (hooks != null)
        {
            _cityDetour = CityDetour;
            _cityHook = hooks.CreateHook<CityPerson>(_cityDetour, Utils.BaseAddress + CityPersonOffset);
            _cityHook.Activate();
        }
        _thread = new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.FieldMap" };
        _thread.Start();
    }

    // records each person code the game hands out per station and slot
    private static int CityDetour(int station, int index)
    {
        // The original runs first and its value is returned unchanged, so the game sees no
        // difference. Out-of-range calls pass through unrecorded, which keeps the array writes in
        // bounds. Example: station 3, index 2 writes slot 50 and sets bit 4 of _capSeen[3].
        int r = _cityHook.OriginalFunction(station, index);
        if (station is >= 0 and < MaxStations && index is >= 0 and < MaxPeople)
        {
            _capCodes[station * MaxPeople + index] = r;
            _capSeen[station] |= 1 << index;
        }
        return r;
    }

    // The dialog list's focused row with its position and, where one exists, its hint. Returns null on a stack without it.
    private static unsafe string ListLine(nint select, nint message)
    {
        ushort type = 0;
        // Only selection types 4 and 5 are read; any other dialog yields null.
        if (!Utils.TryReadRaw(select + 2, &type, 2) || type is not (4 or 5)) return null;
        int* visible = stackalloc int[2];
        int total = 0;
        if (!Utils.TryReadRaw(select + 12, visible, 8) || !Utils.TryReadRaw(select + 13648, &total, 4)) return null;
        // The two ints at +12 are added to give the focused row. Example: 3 and 1 give row 4,
        // shown as "5 of 9" when total is 9.
        int row = visible[0] + visible[1];
        // The uint cast rejects negative rows along with rows past the end.
        if (total is <= 0 or > 40 || (uint)row >= (uint)total) return null;
        nint content = 0;
        ushort* item = stackalloc ushort[2];
        // Text entries are 56 bytes apart from the content pointer. Each row is 20 bytes at
        // select+148: its first ushort picks the text, capped at 200, and the second picks the
        // hint.
        if (!Utils.TryReadRaw(message + 136, &content, 8) || content < 0x10000 ||
            !Utils.TryReadRaw(select + 148 + row * 20, item, 4) || item[0] > 200) return null;
        string text = DialogueReader.ReadText(content + item[0] * 56);
        if (text.Length == 0 || text == "NULL") return null;
        string line = $"{text}, {row + 1} of {total}.";
        return Hints.TryGetValue(item[1], out string hint) ? $"{line} {hint}" : line;
    }

    // The dungeon overview's focused floor: its name, the stamp count, and whether you stand there.
    private static unsafe string OverviewLine(nint work)
    {
        int page = 0, cursor = 0; uint flags = 0;
        // Only the list page with the list cursor, and the list flag bit set, produces a line.
        if (!Utils.TryReadRaw(work + 40, &page, 4) || !Utils.TryReadRaw(work + 48, &cursor, 4) || page != OverviewInput || cursor != OverviewList) return null;
        if (!Utils.TryReadRaw(work + 8, &flags, 4) || (flags & OverviewListFlag) == 0) return null;
        short quadrant = 0, level = 0, px = 0, py = 0;
        // Each quadrant holds 19 levels, so quadrant 0..10 and level 0..18 bound the table index
        // below.
        if (!Utils.TryReadRaw(work + 6256, &quadrant, 2) || !Utils.TryReadRaw(work + 6264, &level, 2) || quadrant < 0 || quadrant > 10 || level < 0 || level >= 19) return null;
        // These reads are unchecked: on failure px and py stay 0, which only affects the "You are
        // here" test.
        Utils.TryReadRaw(work, &px, 2); Utils.TryReadRaw(work + 2, &py, 2);
        if (quadrant == 0) return px == 1 && py == 0 ? $"{Entrance}. You are here." : $"{Entrance}.";
        short district = 0, word = 0;
        uint table = 0, rows = 0;
        nint stages = 0;
        // Example: quadrant 2, level 3 reads the table index at work+3088+(41*4). The word then
        // comes from stages+rows+16+index*4, where rows is the header size read at stages+16.
        if (!Utils.TryReadRaw(Utils.BaseAddress + PathDungeons + quadrant * 2, &district, 2) || !Utils.TryReadRaw(work + 3088 + (quadrant * 19 + level) * 4, &table, 4) || !Utils.TryReadRaw(work + 12056, &stages, 8) || stages < 0x10000 ||
            !Utils.TryReadRaw(stages + 16, &rows, 4) || rows > 4096 || table > 256 || !Utils.TryReadRaw(stages + (nint)rows + 16 + (nint)table * 4, &word, 2)) return null;
        string name = DungeonTable.LevelName(district, word);
        if (name == null) return null;
        int found = MementosShop.StampsFound(district), total = DungeonTable.StampsIn(district);
        // The stamp count is shown only when both counts are known, meaning found is not negative
        // and total is positive.
        string stamps = found >= 0 && total > 0 ? $", {found} of {total} stamps" : "";
        return district == px && word == py ? $"{name}{stamps}. You are here." : $"{name}{stamps}.";
    }

    // The side panel for the focused station: name with fare, the station's text, people or trivia, and the money.
    private static unsafe void Offer(nint lmap, int sel, bool hangout, bool cardUp)
    {
        int posted = -1; uint money = 0, revealed = 0;
        Utils.TryReadRaw(lmap + 2508, &posted, 4);
        Utils.TryReadRaw((nint)0x1428551FCL, &money, 4);
        Utils.TryReadRaw(lmap + 2684 + sel * 64, &revealed, 4);
        int cc = sel is >= 0 and < MaxStations ? _capSeen[sel] : 0;
        // The key covers every value the panel depends on, including the captured slots, so a new
        // capture rebuilds the panel.
        string key = $"{lmap}|{sel}|{posted}|{money}|{revealed}|{cc}|{cardUp}";
        // The panel is re-posted when the key is unchanged but another owner has taken the panel.
        if (key == _panelKey && MenuPanel.Owns(PanelOwner)) return;
        nint entry = Station(lmap, sel);
        string name;
        // A station without a name removes the panel instead of leaving a stale one.
        if (entry == 0 || string.IsNullOrEmpty(name = DialogueReader.ReadText(entry))) { Withdraw(); return; }
        string people = cardUp && (revealed & 1) != 0 ? People(lmap, sel) : null;
        // Order matters: the current station says "You are here", hangout shows no fare, and a
        // zero price reads "Free pass".
        string fare = sel == posted ? "You are here" : hangout ? null
            : Fare(lmap, posted, sel) is uint price ? price == 0 ? "Free pass" : $"Fare {price} yen" : null;
        var rows = new List<Battle.PanelCursor.Row> { VelvetData.Row(name, fare) };
        string town = Join(entry, 48, 112);
        if (town?.Length > 0) rows.Add(VelvetData.Row(town));
        // When bit 0 of the revealed word is set the card shows people; otherwise the card shows
        // trivia, and only when both label and lore have text.
        if (cardUp && (revealed & 1) != 0) { if (people?.Length > 0) rows.Add(VelvetData.Row("Confidants here: " + people)); }
        else if (cardUp)
        {
            string label = DialogueReader.ReadText(entry + 0xB0);
            string lore = Join(entry, 0xE0, 0x110, 0x140, 0x170);
            if (label.Length > 0 && lore.Length > 0) rows.Add(VelvetData.Row($"Trivia, {label}: {lore}"));
        }
        // Invariant N0 groups thousands with commas, so 12345 becomes "12,345 yen".
        rows.Add(VelvetData.Row($"{money.ToString("N0", CultureInfo.InvariantCulture)} yen"));
        MenuPanel.Set(PanelOwner, $"rail{sel}", rows, null, false);
        _panelKey = key;
    }
    private static void Withdraw()
    {
        // When nothing is posted, Clear is skipped.
        if (_panelKey == null) return;
        MenuPanel.Clear(PanelOwner);
        _panelKey = null;
    }

    // The focused station's line on the rail map, with the people or trivia text as extra when the card is up.
    private static unsafe string RailLine(nint lmap, bool hangout, out int id, out bool cardUp, out string extra)
    {
        id = -1; cardUp = false; extra = "";
        ushort mode = 0; uint anchor = 0;
        int tower = 0, face = 0, posted = -1, priced = 0;
        // Bit 12 of the anchor chooses which of two fields holds the cursor; tower must be 0..40.
        if (!Utils.TryReadRaw(lmap + 32, &mode, 2) || mode != 4 || !Utils.TryReadRaw(lmap + 28, &anchor, 4) ||
            !Utils.TryReadRaw(lmap + ((anchor >> 12 & 1) == 0 ? 20476 : 20496), &tower, 4) || tower is < 0 or > 40) return null;
        id = tower;
        nint station = Station(lmap, tower);
        if (station == 0) return null;
        Utils.TryReadRaw(lmap + 6404, &face, 4);
        Utils.TryReadRaw(lmap + 2508, &posted, 4);
        Utils.TryReadRaw(lmap + 19948, &priced, 4);
        // The card counts as up when face is 1, or when priced is 1 and bit 11 of the anchor is
        // set.
        cardUp = face == 1 || priced == 1 && (anchor & 2048) != 0;
        uint cardFlags = 0;
        Utils.TryReadRaw(lmap + 2684 + tower * 64, &cardFlags, 4);
        int cc = (uint)tower < MaxStations ? _capSeen[tower] : 0;
        var fresh = (lmap, tower, posted, cardUp, cc, cardFlags, hangout);
        // On a key match the cached line and extra are returned without reading any station text.
        if (_railLine != null && (_railKey.lmap, _railKey.sel, _railKey.posted, _railKey.up, _railKey.cards, _railKey.flags, _railKey.hangout) == (fresh.lmap, fresh.tower, fresh.posted, fresh.cardUp, fresh.cc, fresh.cardFlags, fresh.hangout)) { extra = _railExtra; return _railLine; }
        string name = DialogueReader.ReadText(station);
        if (name.Length == 0) return null;
        var line = new StringBuilder(cardUp ? $"City: {name}." : $"{name}.");
        if (tower == posted) line.Append(" You are here.");
        else if (!hangout && Fare(lmap, posted, tower) is uint price) line.Append(price == 0 ? " Free pass." : $" Fare {price} yen.");
        line.Append(' ').Append(Join(station, 48, 112));
        if (cardUp)
        {
            uint flags = 0;
            Utils.TryReadRaw(lmap + 2684 + tower * 64, &flags, 4);
            if ((flags & 1) != 0)
            {
                string crew = People(lmap, tower);
                // An empty crew means people were captured but none got a name, so the wait ends
                // with no extra text.
                if (crew != null) { _peopleWaitFrom = 0; if (crew.Length > 0) extra = $"Confidants here: {crew}."; }
                else
                {
                    // no capture yet: wait up to a second for it before reading the line without people
                    long now = Environment.TickCount64;
                    if (_peopleWaitFrom == 0 || _peopleWaitSel != tower) (_peopleWaitFrom, _peopleWaitSel) = (now, tower);
                    // Returning null before caching makes the next poll retry. After 1000 ms the
                    // line is built and cached without people; a later capture changes the key and
                    // rebuilds it.
                    if (now - _peopleWaitFrom < 1000) return null;
                }
            }
            else
            {
                string q = DialogueReader.ReadText(station + 0xB0);
                string answer = Join(station, 0xE0, 0x110, 0x140, 0x170);
                // Trivia is added when the question has text, even if the answer is empty.
                if (q.Length > 0) extra = $"{q}: {answer}";
            }
            if (extra.Length > 0) line.Append(' ').Append(extra);
        }
        var key = fresh;
        string result = line.ToString().Trim();
        string outside = extra;
        // The new key, line and extra are cached together so a later key match returns a matching
        // set.
        _railKey = key; _railLine = result; _railExtra = outside;
        return _railLine;
    }

    // the people captured at a station, in the order the game handed them out, each with its rank badge
    private static string People(nint lmap, int sel)
    {
        if ((uint)sel >= MaxStations) return null;
        int seen = _capSeen[sel];
        // Null means nothing was captured, which RailLine treats as a reason to wait; an empty
        // string means captures exist but none resolved.
        if (seen == 0) return null;
        var names = new List<string>();
        // The loop stops at the first unset bit, so only slots captured contiguously from 0 are
        // listed.
        for (int k = 0; k < MaxPeople && (seen >> k & 1) != 0; k++)
        {
            int code = _capCodes[sel * MaxPeople + k];
            // A code outside 1..64 ends the list.
            if (code is <= 0 or > 64) break;
            ushort cid = CoopId((ushort)code);
            string person = CoopName(lmap, cid);
            // Codes with no name are logged and skipped; later slots are still read.
            if (person == null) { Utils.LogDebug($"[Map] City card: no name for code {code:X} (Confidant {cid})"); continue; }
            string rank = Badge(lmap, cid, code);
            names.Add(rank == null ? person : $"{person}, {rank}");
        }
        return string.Join("; ", names);
    }

    // the 24 16-byte rows of the cooperation array: flags at [2], id at [3], rank at [4], points at [5]
    private static unsafe bool CoopEntry(ushort cid, out ushort flags, out ushort rank, out ushort points)
    {
        flags = rank = points = 0;
        nint rows = 0;
        // Id 0 is never looked up, and a pointer below 0x10000 counts as absent.
        if (cid == 0 || !Utils.TryReadRaw(CoopArray, &rows, 8) || rows < 0x10000) return false;
        ushort* row = stackalloc ushort[8];
        for (int i = 0; i < 24; i++)
        {
            // A failed row read ends the search as not found.
            if (!Utils.TryReadRaw(rows + i * 16, row, 16)) return false;
            if (row[3] != cid) continue;
            flags = row[2]; rank = row[4]; points = row[5];
            return true;
        }
        return false;
    }
    // the captured code when its row is present, else the first present alias
    private static ushort CoopId(ushort code)
    {
        bool Has(ushort id) => id != 0 && CoopEntry(id, out var f, out var _, out var _);
        if (Has(code)) return code;
        ushort alt = AliasByFlag(code);
        // Order of tries: the code, its flag alias, and that alias's fixed partner. Then the
        // code's fixed partner, its flag alias, and that one's fixed partner. If none has a row,
        // the code itself is returned.
        if (alt != code) { if (Has(alt)) return alt; ushort altFixed = AliasFixed(alt); if (altFixed != alt && Has(altFixed)) return altFixed; }
        ushort otherDeck = AliasFixed(code);
        if (otherDeck != code) { if (Has(otherDeck)) return otherDeck; ushort otherAlt = AliasByFlag(otherDeck); if (otherAlt != otherDeck) { if (Has(otherAlt)) return otherAlt; ushort otherFixed = AliasFixed(otherAlt); if (otherFixed != otherAlt && Has(otherFixed)) return otherFixed; } }
        return code;
    }

    // two 8-byte alias records: the id pair and the flag that picks between them
    private static unsafe ushort AliasByFlag(ushort id)
    {
        byte* pair = stackalloc byte[16];
        if (!Utils.TryReadRaw(CoopAlias, pair, 16)) return id;
        // Record (a, b, flag): a becomes b when the flag is set, and b becomes a only when IsSet
        // returns false; a null result changes nothing.
        for (int k = 0; k < 2; k++) { ushort a = *(ushort*)(pair + k * 8), b = *(ushort*)(pair + k * 8 + 2); uint flag = *(uint*)(pair + k * 8 + 4); if (a == id && GameFlags.IsSet(flag) == true) return b; if (b == id && GameFlags.IsSet(flag) == false) return a; }
        return id;
    }
    /// <summary>
    /// Symmetric pairs, so applying it twice gives back the id, for example 3 to 23 and 23 to 3.
    /// </summary>
    private static ushort AliasFixed(ushort id) => id switch { 3 => 23, 4 => 24, 7 => 25, 10 => 26, 11 => 27, 14 => 28, 15 => 29, 16 => 30, 18 => 31, 21 => 32, 23 => 3, 24 => 4, 25 => 7, 26 => 10, 27 => 11, 28 => 14, 29 => 15, 30 => 16, 31 => 18, 32 => 21, 33 => 34, 34 => 33, 36 => 37, 37 => 36, _ => id };
    private static unsafe nint CoopRow(ushort cid)
    {
        nint fmt = 0;
        uint offset = 0;
        // Rows are 188 bytes after a header whose size sits at fmt+16 and is capped at 4096.
        // Example: cid 2 with offset 32 gives fmt+32+16+376.
        return Utils.TryReadRaw(CoopFormat, &fmt, 8) && fmt >= 0x10000 && Utils.TryReadRaw(fmt + 16, &offset, 4) && offset <= 4096 ? fmt + (nint)offset + 16 + cid * 188 : 0;
    }
    // the row's flag word at +36 gates the party byte at +40
    private static unsafe int PartyByte(ushort cid)
    {
        nint row = CoopRow(cid);
        int* flag = stackalloc int[2];
        // A zero party word means no name byte, so 0 is returned.
        if (row == 0 || !Utils.TryReadRaw(row + 36, flag, 8) || flag[1] == 0) return 0;
        // A nonzero flag id gates the byte: it is used only when that flag reads as set.
        if (flag[0] != 0 && GameFlags.IsSet((uint)flag[0]) != true) return 0;
        return flag[1] & 255;
    }
    private static unsafe string CoopName(nint lmap, ushort cid)
    {
        // Without a cooperation entry, or at rank 0, the table at lmap+0x5048 is tried first; it
        // is used only if its first byte is neither a space nor 0.
        if (!CoopEntry(cid, out _, out ushort rank, out _) || rank == 0)
        {
            byte dec = 0;
            nint hand = FtdTable.EntryAddress(lmap + 0x5048, cid, 64);
            if (hand != 0 && Utils.TryReadRaw(hand, &dec, 1) && dec != 32 && dec != 0) return FtdTable.Text(lmap + 0x5048, cid, 64);
        }
        int byteName = PartyByte(cid);
        // Otherwise the party byte picks the name; byte 10 switches to item name 32 while flag
        // 2121 is set.
        return byteName switch
        {
            1 => Party.Name(1),
            10 when GameFlags.IsSet(2121) == true => ItemText.Name(15, 32),
            _ => ItemText.Name(15, byteName),
        };
    }
    // max rank, or whether the points reach the next rank's threshold
    private static unsafe string Badge(nint lmap, ushort cid, int code)
    {
        // No badge is given while flag 1008 is set, when there is no entry, or when either of the
        // low two flag bits is set.
        if (GameFlags.IsSet(1008) == true) return null;
        if (!CoopEntry(cid, out ushort flags, out ushort rank, out ushort points) || (flags & 3) != 0) return null;
        byte mode = 0;
        Utils.TryReadRaw(lmap + 20648, &mode, 1);
        // The cap is 5 when the byte at lmap+20648 is 0 and the party byte is 10; otherwise it is
        // 10.
        int max = mode == 0 && PartyByte(cid) == 10 ? 5 : 10;
        if (rank == max) return "max rank";
        if (rank == 10) return null;
        nint row = CoopRow(cid);
        ushort need = 0;
        // Thresholds are ushorts from row+16, indexed by rank. Example: rank 3 reads row+22, and
        // points at or above it give a rank-up badge.
        if (row == 0 || rank > 10 || !Utils.TryReadRaw(row + 16 + rank * 2, &need, 2) || points < need) return null;
        return CardFlag(code) is uint flag && GameFlags.IsSet(flag) == true ? "rank up, dimmed" : "rank up ready";
    }
    /// <summary>
    /// Codes 1..22 map to consecutive flags, so code 5 gives 0x100006E4; codes without a flag read
    /// "rank up ready".
    /// </summary>
    private static uint? CardFlag(int code) => code switch
    {
        >= 1 and <= 22 => (uint)(0x100006E0 + code - 1),
        33 => 0x100006F6u,
        35 => 0x100006F7u,
        _ => null,
    };
    private static unsafe nint Station(nint lmap, int id)
    {
        nint entry = 0;
        // Stations are 8-byte pointers from lmap+72; values at or below 0x10000 give 0. The index
        // is not checked here, so callers bound it.
        return Utils.TryReadRaw(lmap + 72 + id * 8, &entry, 8) && entry > 0x10000 ? entry : 0;
    }
    private static unsafe bool RailTakesInput(nint lmap)
    {
        ushort mode = 0;
        return lmap != 0 && Utils.TryReadRaw(lmap + 32, &mode, 2) && mode == RailInput;
    }
    private static unsafe string RailSelection(nint lmap)
    {
        ushort mode = 0; uint anchor = 0;
        int tower = -1;
        // Same cursor choice as RailLine, but it returns only the name, with no cache and no
        // panel.
        if (lmap == 0 || !Utils.TryReadRaw(lmap + 32, &mode, 2) || mode != RailInput || !Utils.TryReadRaw(lmap + 28, &anchor, 4) ||
            !Utils.TryReadRaw(lmap + ((anchor >> 12 & 1) == 0 ? 20476 : 20496), &tower, 4) || tower is < 0 or > 40) return null;
        nint station = Station(lmap, tower);
        if (station == 0) return null;
        string name = DialogueReader.ReadText(station);
        return string.IsNullOrEmpty(name) ? null : name;
    }
    private static unsafe uint? Fare(nint lmap, int row, int id)
    {
        // The uint cast rejects a posted value of -1 along with rows past 40.
        if ((uint)row > 40) return null;
        // While flag 1008 or 1039 is set the fare is 0, which callers show as a free pass.
        if (GameFlags.IsSet(1008) == true || GameFlags.IsSet(1039) == true) return 0;
        nint fares = 0;
        uint rows = 0, price = 0;
        if (!Utils.TryReadRaw(lmap + 20544, &fares, 8) || fares < 0x10000 ||
            !Utils.TryReadRaw(fares + 16, &rows, 4) || rows > 4096 ||
            !Utils.TryReadRaw(fares + (nint)rows + 16 + row * 144 + id * 4, &price, 4) || price >= 100_000) return null;
        return price;
    }
    private static string Join(nint station, params int[] offsets) =>
        string.Join(" ", offsets.Select(o => DialogueReader.ReadText(station + o)).Where(s => s.Length > 0)).Trim();
    /// <summary>
    /// Gives the current field's name with a period, or null when the field or its name cannot be
    /// found.
    /// </summary>
    private static string Here() => Field.TryGetCurrent(out var d, out var f, out var lv) && FieldNames.Of(d, f, lv) is { } n ? n + "." : null;
}
