using System.Runtime.InteropServices;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Says the field name when you enter a new place, and the street, room or
/// palace area you are in as you move about it.
/// </summary>
internal sealed class ZoneTracker
{
    internal const string StreetNamesKey = "street_names";
    internal static bool StreetNamesOn => ModSettings.GetBool(StreetNamesKey, true);

    // How near an exit must be for its name to stand for where you are.
    private const float Doorway = 300f;

    // Indoors, a street map smaller than this is the place itself.
    private const float RoomM2 = 80f;

    // A street map up to this size makes an indoor field one of rooms.
    internal const float IndoorRoomsM2 = 400f;

    // The field CurrentLabel belongs to.
    private static (int, int, int) _labelField;

    /// <summary>
    /// Gives the label only to the field it was worked out for, so a caller asking about another
    /// field gets an empty string.
    /// </summary>
    internal static string LabelOf(int major, int minor, int div) =>
        _labelField == (major, minor, div) ? CurrentLabel : "";

    private (int, int, int) _field = (-1, -1, -1);
    private string _spoken = "";
    private string _candidate = "";

    // Your own part of the field, and the ways it joins the fields around it.
    private readonly NearbyObjects _objects = new();
    private readonly CorridorGuide _corridors = new();
    private readonly RoomGuide _rooms = new();
    private readonly PieceGuide _pieces = new();

    // Which floor and area of the palace map you are in, each settled before
    // it counts.
    private (int, int, int) _mapField = (-1, -1, -1);
    private int _floor = -1, _floorCandidate = -1;
    private ulong _area = ulong.MaxValue, _areaCandidate = ulong.MaxValue;
    private long _floorSince, _areaSince;

    // A flag set and one read back in the same instant is not a reveal.
    private const int SettleMs = 300;

    // How far above or below a floor's marker Joker can be and still be on it.
    private const float FloorMarginCm = 40f;

    // Secret rooms: rooms whose flag the game had not set. Forgotten as you
    // leave the palace, so an old reveal is not said again.
    private readonly HashSet<ulong> _seenHidden = [];
    private readonly Dictionary<ulong, long> _revealedAt = [];

    // Words that make the last part of a field's name a street.
    private static readonly string[] StreetWords_ =
        ["street", "backstreets", "avenue", "road", "alley", "lane", "square", "shopping"];

    // Words in a field's name that mark it as outdoors.
    private static readonly string[] OutdoorWords = ["street", "square", "backstreets",
        "gate", "courtyard", "rooftop", "park", "beach", "avenue", "crossing", "alley",
        "road", "station square", "plaza", "pier", "district", "town", "exit", "market",
        "statue", "near the"];

    /// <summary>
    /// The poll thread is never stopped; being a background thread, it does not keep the process
    /// alive.
    /// </summary>
    internal ZoneTracker() => new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.ZoneTracker" }.Start();

    private void Poll()
    {
        while (true)
        {
            System.Threading.Thread.Sleep(60);
            try { Tick(); }
            catch (System.Exception ex) { Utils.LogError($"[Zones] {ex.GetType().Name}: {ex.Message}"); System.Threading.Thread.Sleep(2000); }
        }
    }

    internal static string? CurrentLabel { get; private set; } = "";

    private void Tick()
    {
        if (!(Utils.GameHasFocus() && !BattleState.InBattle && Field.TryGetCurrent(out int major, out int minor, out int div)))
            return;

        // The navigator's places must be for this field, and Joker's position
        // known, before anything is worked out.
        FieldNavigator.PlaceSet places = FieldNavigator.Places;
        if (places.Major != major || places.Minor != minor || places.Div != div
            || !Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle,
                out float px, out float py, out float pz))
        {
            FieldNavigator.RequestRefresh();
            return;
        }

        // In the Metaverse the doors' states are followed as Joker moves.
        if (Field.IsMetaverse(major)) DoorStates.Observe(major, minor, px, py, pz, places.Spots);

        // A new field waits while the tutorial holds its lines.
        if (_field != (major, minor, div) && ModTutorial.HoldsLines(major, minor))
            return;

        if (_field != (major, minor, div))
        {
            // The label's field moves with the current field, so LabelOf stops giving the old
            // field's label at once.
            _field = _labelField = (major, minor, div);
            _spoken = _candidate = "";
            CurrentLabel = "";

            string? name = FieldNames.Of(major, minor, div);
            // The field name counts as spoken, so a street of the same name is not said again
            // straight after.
            if (name != null) { Speech.SayEventAsync(name + "."); _spoken = name; }
        }

        // While Joker cannot move, nothing new is said.
        if (!Field.JokerCanMove()) { _candidate = ""; return; }

        // The walking map for this field, if it has one. Shared by the street
        // names, the room names, the nearby prompt and the corridor guide.
        WalkMap? map = WalkMap.For(major, minor);
        if (map == null) { CurrentLabel = ""; return; }
        var here = new System.Numerics.Vector3(px, py, pz);

        string outdoorName = "";
        float outdoorNear = float.MaxValue;
        foreach (FieldNavigator.Place p in places.Spots)
        {
            // Only exits within 150 units up or down count, and distance is measured flat. The
            // nearest exit is kept even beyond Doorway, but it gives a name only inside it.
            if (!p.IsExit || System.MathF.Abs(p.Y - py) > 150f) continue;
            float d = System.MathF.Sqrt((p.X - px) * (p.X - px) + (p.Z - pz) * (p.Z - pz));
            if (d < outdoorNear)
            {
                outdoorNear = d;
                if (d < Doorway) outdoorName = p.Name;
            }
        }

        // In the Metaverse the palace map names the area; elsewhere a field
        // with a small street map is read as rooms.
        bool meta = Field.IsMetaverse(major);
        string areaName = meta ? PalaceAreas(major, minor, div, px, py, pz) : "";
        bool indoors = !meta && UsesRooms(map, major, minor, div, places, new System.Numerics.Vector3(px, py, pz));

        _objects.Tick(major, minor, px, py, pz);
        if (meta && !MementosFloor.IsGenerated(major, minor))
        {
            // Hand-made maps: their rooms and corridors.
            bool inRoom = _rooms.Tick(map, major, minor, px, py, pz, places);
            _corridors.Tick(map, major, minor, px, py, pz, inRoom);
        }
        else if (meta)
        {
            // Generated floors: their pieces.
            _pieces.Tick(map, major, minor);
        }
        if (indoors)
        {
            _corridors.Tick(map, major, minor, px, py, pz, _rooms.Tick(map, major, minor, px, py, pz, places));
        }

        if (indoors && outdoorName == "")
            { CurrentLabel = FieldNames.Of(major, minor, div) ?? ""; if (outdoorNear > IndoorRoomsM2) _spoken = _candidate = ""; return; }

        if (meta && outdoorName == "") { CurrentLabel = areaName; if (outdoorNear > IndoorRoomsM2) _spoken = _candidate = ""; return; }

        string? label = outdoorName;
        if (outdoorName == "")
        {
            // Until the navigator has all the places of this field, say nothing.
            if (places.Major != major || places.Minor != minor || !places.Complete)
            { CurrentLabel = ""; return; }

            bool outdoors = IsOutdoors(major, minor, div);
            WalkMap.StreetMap? sm = StreetsAt(map, major, minor, div, places, here);

            // Indoors, a street map smaller than a room is the place itself.
            if (sm != null && !outdoors && sm.AreaM2 < RoomM2)
                label = FieldNames.Of(major, minor, div);
            else
                label = sm != null ? map.RegionAt(sm, here)?.Name : null;
        }
        CurrentLabel = label ?? "";
        // Street names can be switched off, and keep quiet while guiding.
        if (!StreetNamesOn || FieldNavigator.Guiding) { _candidate = ""; return; }

        // An empty name, or the one last said, is never said.
        if (label is null || label == "" || label == _spoken) { _candidate = ""; return; }

        // A new name must be seen on two ticks in a row before it is said, so passing over a
        // boundary for a moment stays quiet.
        if (label != _candidate) { _candidate = label; return; }

        _spoken = label;
        _candidate = "";
        Speech.SayEventAsync(label + ".");
    }

    /// <summary>
    /// The street map around a point, with this field's exits as landmarks.
    /// </summary>
    internal static WalkMap.StreetMap? StreetsAt(WalkMap map, int major, int minor, int div,
        FieldNavigator.PlaceSet places, System.Numerics.Vector3 here)
    {
        // Exits from another field's place set are not used. Exits are kept once per name, the
        // first one winning. Stations and gates get weight 0 and all others weight 1.
        var exits = places.Major != major || places.Minor != minor ? []
            : places.Spots.Where(sp => sp.IsExit)
                .Select(sp => new WalkMap.Landmark(sp.Name,
                    new System.Numerics.Vector3(sp.X, sp.Y, sp.Z),
                    sp.Name.EndsWith(" Station") || sp.Name.Contains("Gate") ? 0 : 1))
                .GroupBy(l => l.Name).Select(grp => grp.First()).ToList();

        // The last part of the field's name, passed on when it names a street.
        string? place = FieldNames.Of(major, minor, div)?[
            (FieldNames.Of(major, minor, div)!.LastIndexOf(',') + 1)..].Trim();
        bool placeIsStreet = place != null && StreetWords_.Any(w => place.ToLowerInvariant().Contains(w));

        return map.Streets(here, IsOutdoors(major, minor, div), exits,
            placeIsStreet ? place : null);
    }

    /// <summary>A line describing the street at a point, seen from another point, or null.</summary>
    internal static string? StreetLine(WalkMap map, int major, int minor, int div,
        System.Numerics.Vector3 at, System.Numerics.Vector3 from)
    {
        FieldNavigator.PlaceSet places = FieldNavigator.Places;
        WalkMap.StreetMap? sm = StreetsAt(map, major, minor, div, places, at);
        WalkMap.Region? r = sm == null ? null : map.RegionAt(sm, at);
        if (r == null) return null;

        // Its length and shape, and the exits on it, relative to the given point.
        (float length, List<(float X, float Z)> shape) = map.StreetShape(sm!, r);
        // Only exits near the given point's height and inside the same region are listed, placed
        // relative to the viewing point.
        var spots = places.Major != major || places.Minor != minor ? []
            : places.Spots.Where(p => p.IsExit
                && System.MathF.Abs(p.Y - at.Y) < Doorway
                && map.RegionAt(sm, new System.Numerics.Vector3(p.X, p.Y, p.Z))?.Id == r.Id)
            .Select(p => new StreetWords.Spot(p.Name, p.X - from.X, p.Z - from.Z)).ToList();
        return StreetWords.Line(r.Name, r.LengthM, length, spots, shape);
    }

    /// <summary>
    /// Whether a field is read as rooms: every Metaverse field, and indoor
    /// fields whose street map is no larger than a few rooms.
    /// </summary>
    internal static bool UsesRooms(WalkMap map, int major, int minor, int div,
        FieldNavigator.PlaceSet places, System.Numerics.Vector3 here)
    {
        if (Field.IsMetaverse(major)) return true;
        if (IsOutdoors(major, minor, div)) return false;
        WalkMap.StreetMap? sm = StreetsAt(map, major, minor, div, places, here);
        return sm != null && sm.AreaM2 <= IndoorRoomsM2;
    }

    /// <summary>
    /// Whether a field is somewhere you step out onto, from its name alone, so the
    /// map around it is read as streets rather than rooms.
    /// </summary>
    internal static bool IsOutdoors(int major, int minor, int div)
    {
        string key = (FieldNames.Of(major, minor, div) ?? "").ToLowerInvariant();
        // Plain substring match, so a word inside a longer word also counts.
        return OutdoorWords.Any(key.Contains);
    }

    // The floor and area of the palace map Joker is in, saying a new floor and
    // an unexplored area once each has settled. Returns the floor's title.
    private string PalaceAreas(int major, int minor, int div, float x, float y, float z)
    {
        PalaceMap.Map? pm = PalaceMap.For(major, minor, div);
        if (pm == null) return "";

        long now = Environment.TickCount64;

        // A different palace map starts over. Floor, area and hidden rooms are forgotten, so the
        // first floor is not announced as a change.
        if (_mapField != (major, minor, div))
        {
            _mapField = (major, minor, div);
            _floor = _floorCandidate = -1;
            _area = _areaCandidate = ulong.MaxValue;
            _seenHidden.Clear(); _revealedAt.Clear();
        }

        int floor = pm.FloorOf(y);
        // Once on a floor, stay on it while Joker is still within its margin.
        if (_floor >= 0 && _floor < pm.Floors.Length && floor != _floor
            && y >= pm.Floors[_floor].Low - FloorMarginCm && y < pm.Floors[_floor].High + FloorMarginCm)
            floor = _floor;

        foreach (PalaceMap.Area a in pm.Areas)
        {
            if (a.Floor != floor) continue;
            ulong key = Key(a);
            bool? v = GameFlags.IsSet(a.Flag);
            // Only areas on the current floor are checked. A flag that cannot be read (null)
            // changes nothing. A set flag counts as a reveal only if it was seen unset before.
            if (v == false) _seenHidden.Add(key);
            else if (v == true && _seenHidden.Remove(key)) _revealedAt[key] = now;
        }

        if (floor != _floor)
        {
            // A floor must stay the same candidate for SettleMs before it is taken. Its title is
            // said only when both titles are non-empty and differ.
            if (floor != _floorCandidate) { _floorCandidate = floor; _floorSince = now; }
            else if (now - _floorSince >= SettleMs)
            {
                string left = _floor >= 0 ? pm.Floors[_floor].Title : "";
                _floor = floor;
                string title = pm.Floors[floor].Title;
                if (left != "" && title != "" && title != left) Speech.SayEventAsync(title + ".");
            }
        }

        PalaceMap.Area? area = pm.AreaAt(x, y, z);
        // "No area" gets its own key, apart from the not-yet-known MaxValue, so walking out of
        // every area also settles.
        ulong areaKey = area == null ? ulong.MaxValue - 1 : Key(area);
        if (areaKey != _area)
        {
            if (areaKey != _areaCandidate) { _areaCandidate = areaKey; _areaSince = now; }
            else if (now - _areaSince >= SettleMs)
            {
                _area = areaKey;
                // An area still fogged on the map, or revealed only a moment
                // ago, is said to be unexplored as you enter it.
                if (area != null && StreetNamesOn)
                {
                    bool off = PalaceMap.Fogged(area.Flag)
                        || (_revealedAt.TryGetValue(areaKey, out long at) && now - at < 5000);
                    if (off) Speech.SayEventAsync("Unexplored area.");
                }
                // Entering an area marks the hidden areas at this point as walked.
                if (area != null)
                    foreach (PalaceMap.Area pa in pm.AreasAt(x, y, z).Where(a => GameFlags.IsSet(a.Flag) == false).ToList())
                        PalaceMap.Walk(pa.Flag);
            }
        }

        return pm.Floors[floor].Title;
    }

    /// <summary>
    /// The floor goes in the high 32 bits and the flag in the low ones: floor 2, flag 7 gives
    /// 0x0000000200000007. The uint cast keeps a negative floor from sign-extending.
    /// </summary>
    private static ulong Key(PalaceMap.Area a) => ((ulong)(uint)a.Floor << 32) | a.Flag;
}
