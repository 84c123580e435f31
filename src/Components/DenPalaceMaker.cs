using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace p5r.accessibility.Components;
using Navigation;
using Native;

using static DenShared;

/// Joker's palace maker, the "Design the Den" process (TASK_NAME "MYP_PALACE_MAKER"): the menu, the
/// buy and place category lists with prices, ownership and descriptions, the spot screen with the
/// nearest named landmark, the overview, and the yes/no questions for buying, placing, décor and
/// random layout.
internal sealed class DenPalaceMaker
{
    const string TaskName = "MYP_PALACE_MAKER";
    const int Read = 0x600;
    const int OffStep = 4, OffRecords = 0x278, RecordStride = 12, OffBuyCategory = 0x286, OffPlaceCategory = 0x2b6;
    const int OffLists = 0x368, ListStride = 40, OffCounts = 0x458, OffShownDecor = 0x5b7, OffAppliedDecor = 0x5b8;
    const int OffItemText = 0x90, OffDecorText = 0xa8;
    const int OffDenMap = 0xc8;                               // MypPalaceMaker +0xC8 -> MypDenMap
    const int DenMapSpots = 0x77e0;                           // MypDenMap +0x77E0: the place areas
    const int MaxRows = 20;
    const int StepMenu = 0, StepBuyCategories = 1, StepBuyList = 2, StepBuyQuestion = 3,
        StepPlaceAfterBuy = 4, StepPlaceCategories = 5, StepPlaceList = 6, StepSpot = 7,
        StepPlaceHere = 8, StepApplyDecor = 9, StepRandomize = 11, StepOverview = 13;
    const int Owned = 42846656, Unlocked = Owned + 12, Seen = Owned + 48;   // bit arrays, one bit per item
    // placement areas: the placed item id (u16) at the start of each 16-byte area
    const int Placement = 42846400, PlacementStride = 16;
    const int BitWords = 3;                                   // MAX_ITEM_COUNT 96
    const int Spots = 12, DecorCategory = 5;
    nint _work;
    int _item;
    bool _wasPlaced;
    const int NotPlaced = -1, Unknown = -2;
    readonly byte[] _buf = new byte[Read];
    readonly uint[] _seenBefore = new uint[BitWords];
    int _step = -1, _answerSeen = -1, _answerSpoken = -1, _spotsField = -1;
    string _saidKey = "";
    readonly float[] _pos = new float[3];
    List<FieldTarget> _places = [];
    int _buyCategory = -1, _placeCategory = -1;               // the list's category last spoken
    (int Category, int Row, int Item) _removedFrom = (-1, -1, -1);
    static readonly string[] MenuRows = ["Place/Remove Items", "Buy Items"];
    static readonly string[] CategoryNames = ["Velvet Room Fusion Items", "Metaverse", "Enemy", "Confidants", "Daily Life", "Décor"];

    internal DenPalaceMaker() => new Thread(Poll) { IsBackground = true, Name = "P5RAccess.DenPalaceMaker" }.Start();

    unsafe void Poll()
    {
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                bool read;
                fixed (byte* buf = _buf) read = work != 0 && Utils.TryReadRaw(work, buf, Read);
                if (!read) { _work = 0; _step = -1; _saidKey = ""; continue; }
                if (work != _work)
                {
                    _work = work; _step = -1; _saidKey = ""; _buyCategory = _placeCategory = -1; _item = 0;
                    _removedFrom = (-1, -1, -1);
                    _wasPlaced = false;
                    ReadSeen();
                }
                Step(work);
                ReadSeen();                                   // an unlock on screen is announced, not deferred
            }
            catch (Exception e) { Utils.LogError($"[PalaceMaker] poll failed: {e.GetType().Name}: {e.Message}"); Thread.Sleep(1000); }
        }
    }

    short S(int o) => BitConverter.ToInt16(_buf, o);
    // a step's cursor: the row in view plus the list's top
    int Row(int step) => S(OffRecords + step * RecordStride + 2) + S(OffRecords + step * RecordStride + 4);
    int Count(int category) => S(OffCounts + category * 2);
    // item id by row in a category's list
    int Id(int category, int row) => row is < 0 or >= MaxRows ? -1
        : BitConverter.ToUInt16(_buf, OffLists + category * ListStride + row * 2);

    static string Keys(int action, string fallback) => KeyBindings.Keys(action) ?? fallback;

    void Step(nint work)
    {
        int step = S(OffStep);
        if (step is < 0 or > StepOverview) { _step = step; return; }        // off the map: not a speech event
        bool entering = step != _step;
        if (entering) _answerSpoken = _answerSeen = -1;
        string key = $"{step}|{Row(step)}|{S(OffBuyCategory)}|{S(OffPlaceCategory)}", line = step switch
        {
            StepMenu => MenuLine(),
            StepBuyCategories => BuyCategoryLine(),
            StepBuyList => BuyLine(ref key),
            StepPlaceCategories => PlaceCategoryLine(),
            StepPlaceList => PlaceLine(ref key),
            StepSpot => SpotLine(work, ref key),
            StepOverview => $"Overview. Switch camera: {Keys(7, "A")}, {Keys(8, "D")}. Back: {Keys(1, "C")}.",
            _ => null,
        };
        // question steps speak the question with the first answer, then each answer
        if (step is StepBuyQuestion or StepPlaceAfterBuy or StepPlaceHere or StepApplyDecor or StepRandomize)
        {
            if (DenShared.Answer(S(OffRecords + step * RecordStride + 2), ref _answerSeen, ref _answerSpoken,
                () => Question(step)) is { } spoken) Speech.SayAsync(spoken);
            _step = step; return;
        }
        if (line == null) { if (entering) Utils.LogDebug($"[PalaceMaker] step {step}: not read"); _step = step; return; }
        // a list's opening announcement is one breath: where this is, then the row it landed on
        if (entering)
            line = step switch
            {
                StepMenu => $"Den Design. {line}{YouHave()}",
                StepBuyCategories => $"Buy Items. {line}{YouHave()}",
                StepPlaceCategories => $"Place/Remove Items. {line} Randomize: {Keys(2, "Tab")}.",
                _ => line,
            };
        if (key != _saidKey || entering) Speech.SayAsync(line);
        _saidKey = key; _step = step;
    }

    string Question(int step) => step switch
    {
        StepBuyQuestion => $"Buy {ItemName(_item)} for {Price(_item)} P Medals?",
        StepApplyDecor => $"Layout theme: {Name("mypOrnamentNameTable.mtd", _buf[OffAppliedDecor])} to {Name("mypOrnamentNameTable.mtd", _buf[OffShownDecor])}. Apply this décor?",
        StepRandomize => "Layout: arrange items at random?",
        _ => $"Layout: {ItemName(_item)}. Place this item?",
    };

    string BuyCategoryLine()
    {
        int category = Math.Clamp(Row(StepBuyCategories), 0, DecorCategory - 1);
        return $"{CategoryNames[category]}, {category + 1} of {DecorCategory}{(NewIn(category) ? ", new" : "")}.";
    }

    string MenuLine()
    {
        int row = Math.Clamp(Row(StepMenu), 0, MenuRows.Length - 1);
        return $"{MenuRows[row]}, {row + 1} of {MenuRows.Length}.";
    }

    unsafe string? BuyLine(ref string key)
    {
        int category = S(OffBuyCategory), row = Row(StepBuyList);
        if (category is < 0 or >= DecorCategory) return null;
        int count = Count(category), id = Id(category, row);
        if (count is < 1 or > MaxRows || row >= count || id <= 0) return null;
        string category_name = _step == StepBuyList && S(OffBuyCategory) == _buyCategory ? "" : $"{CategoryNames[category]}. ";
        _buyCategory = category;
        if (!Bit(Unlocked, id)) return $"{category_name}???, {row + 1} of {count}.";
        _item = id;
        bool owned = Bit(Owned, id);
        key += $"|{id}|{owned}";
        string price = owned ? "bought" : $"{Price(id)} P Medals";
        string? info = Description(OffItemText, id);
        string description = info != null ? $" {info}" : "";
        return $"{category_name}{ItemName(id)}, {price}, {row + 1} of {count}{(IsNew(id) ? ", new" : "")}.{description}{(owned ? "" : YouHave())}";
    }

    string PlaceCategoryLine()
    {
        int category = Math.Clamp(Row(StepPlaceCategories), 0, CategoryNames.Length - 1);
        return $"{CategoryNames[category]}, {category + 1} of {CategoryNames.Length}{(Count(category) == 0 ? ", none" : "")}.";
    }

    // décor rows say whether the theme is applied, item rows whether the item is placed; an item that
    // was placed and no longer is on the same row is announced as removed. On a list's first row the
    // Remove key is named.
    string? PlaceLine(ref string key)
    {
        int category = S(OffPlaceCategory), row = Row(StepPlaceList);
        if (category is < 0 or > DecorCategory) return null;
        int count = Count(category);
        string category_name = _step == StepPlaceList && category == _placeCategory ? "" : $"{CategoryNames[category]}. ";
        bool soft = category_name.Length > 0;
        _placeCategory = category;
        if (count is < 0 or > MaxRows) return null;
        if (count == 0) return $"{category_name}None.";
        int id = Id(category, row);
        if (row >= count || id < 0) return null;
        int at = PlacedAt(id);
        key += $"|{id}|{_buf[OffAppliedDecor]}|{at}";
        if (category != DecorCategory && _removedFrom == (category, row, id) && _wasPlaced && at == NotPlaced) { _wasPlaced = false; return "Removed."; }
        _removedFrom = (category, row, id);
        _wasPlaced = at >= 0;
        string line;
        if (category == DecorCategory)
        {
            string name = Name("mypOrnamentNameTable.mtd", id, "a décor"), shown = _buf[OffAppliedDecor] == id ? ", applied" : "";
            string? info = Description(OffDecorText, id);
            string detail = info != null ? $" {info}" : "";
            line = $"{category_name}{name}{shown}, {row + 1} of {count}.{detail}";
        }
        else
        {
            _item = id;
            string shown = at >= 0 ? ", placed" : "";
            string? info = Description(OffItemText, id);
            string detail = info != null ? $" {info}" : "";
            line = $"{category_name}{ItemName(id)}{shown}, {row + 1} of {count}.{detail}";
        }
        return soft ? $"{line} Remove: {Keys(action: 59, "H")}." : line;
    }

    unsafe string? SpotLine(nint work, ref string key)
    {
        if (S(OffPlaceCategory) == DecorCategory) return $"Preview: {Name("mypOrnamentNameTable.mtd", _buf[OffShownDecor])}. Confirm: {Keys(0, "Space")}. Back: {Keys(1, "C")}.";
        int spot = Row(StepSpot);
        if (spot is < 0 or >= Spots) return null;
        string where = Nearest(work, spot) is { } near ? $", near {near}" : "";
        int standing = StandingAt(spot);
        key += $"|{standing}|{_buf[OffShownDecor]}";
        string shown = standing > 0 && standing != _item ? $" {ItemName(standing)} is here."
            : standing == _item && standing > 0 ? " It stands here now." : "";
        // on arrival, what is being placed and the keys to move it, then the spot
        string say = $"Spot {spot + 1}{where}.{shown}";
        if (_step != StepSpot)
            say = $"Where to place {ItemName(_item)}? Move: {Keys(5, "W")}, {Keys(7, "A")}, {Keys(6, "S")}, {Keys(8, "D")}. Overview: {Keys(2, "Tab")}. {say}";
        return say;
    }

    static string ItemName(int id) => Name("mypItemNameTable.mtd", id);
    static string Name(string table, int id, string fallback = "an item") =>
        MypTables.Names(table) is var names && id >= 0 && id < names.Length && names[id].Length > 0 ? names[id] : fallback;
    static int Price(int id) => MypTables.Rows("mypItemDataTable.mtd") is var rows && id >= 0 && id < rows.Length && rows[id].Length >= 12 ? (rows[id][10] << 8) | rows[id][11] : 0;

    bool IsNew(int id) => id is > 0 and < 96 && Bit(Unlocked, id) && (_seenBefore[id >> 5] >> (id & 31) & 1) == 0;
    bool NewIn(int category) { var rows = MypTables.Rows("mypItemDataTable.mtd"); for (int id = 1; id < rows.Length; id++) if (rows[id].Length > 5 && rows[id][5] == category && IsNew(id)) return true; return false; }
    unsafe void ReadSeen() { fixed (uint* bits = _seenBefore) if (!Utils.TryReadRaw(Utils.BaseAddress + Seen, bits, BitWords * 4)) Array.Clear(_seenBefore); }
    static unsafe int StandingAt(int spot) { ushort id = 0; return Utils.TryReadRaw(Utils.BaseAddress + Placement + spot * PlacementStride, &id, 2) ? id : -1; }
    // the spot holding the item; NotPlaced, or Unknown when a spot could not be read
    static int PlacedAt(int item) { bool unknown = false; for (int spot = 0; spot < Spots; spot++) { int standing = StandingAt(spot); if (standing == item) return spot; if (standing < 0) unknown = true; } return unknown ? Unknown : NotPlaced; }
    // an item's or décor's description from the message array the work area points to
    unsafe string? Description(int offset, int index)
    {
        nint messages = 0;                                        // MypPalaceMaker +0x90 / +0xa8
        if (!Utils.TryReadRaw(_work + offset, &messages, 8) || messages < 0x10000) return null;
        string text = MessagePanel.ReadMessageAt(messages, index, 0);
        return string.IsNullOrWhiteSpace(text) ? null : string.Join(" ", text.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));
    }
    // the named field target nearest to the spot's position
    unsafe string? Nearest(nint work, int spot)
    {
        nint map = 0, data = 0, points = 0;
        int n = 0, stride = 0;
        if (!Utils.TryReadRaw(work + OffDenMap, &map, 8) || map < 0x10000 || !Utils.TryReadRaw(map + DenMapSpots, &data, 8) || data < 0x10000
            || !Utils.TryReadRaw(data + 4, &stride, 4) || !Utils.TryReadRaw(data + 8, &n, 4) || !Utils.TryReadRaw(data + 16, &points, 8)) return null;
        if (stride < 48 || stride > 1024 || spot >= Math.Min(n, Spots) || points < 0x10000) return null;
        fixed (float* p = _pos)
            if (!Utils.TryReadRaw(points + (nint)stride * spot + 32, p, 12) || (_pos[0] == 0 && _pos[2] == 0)) return null;
        float x = _pos[0], z = _pos[2];
        if (!Field.TryGetCurrent(out int major, out int variation, out int room)) return null;
        int field = major << 16 | variation << 4 | room;
        if (field != _spotsField) { _spotsField = field; _places = FieldTargets.Load(major, variation, room).Where(t => t.Name.Length > 0).ToList(); }
        FieldTarget? best = null;
        float bestDistance = float.MaxValue;
        foreach (var t in _places)
        {
            float d = (t.X - x) * (t.X - x) + (t.Z - z) * (t.Z - z);
            if (d < bestDistance) { bestDistance = d; best = t; }
        }
        return best?.Name;
    }
}
