using p5rpc.lib.interfaces;
using System.Numerics;
using static p5r.accessibility.Native.Field;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    // Moving to another room, a new load or a new set of goals drops what Where next had
    // held for the old one
    private static void ForgetWhereNext(Here h)
    {
        if ((h.Major, h.Minor, h.Div) != _whereField)
        {
            // Leaving for another floor counts what was last named as done
            if (_whereLast != "" && (h.Major != _whereField.Item1 || h.Minor != _whereField.Item2))
                _whereDone.Add(_whereLast);
            // A field's done set is kept across visits, so coming back restores what was reached
            // there.
            _whereField = (h.Major, h.Minor, h.Div);
            if (!_whereDoneIn.TryGetValue(_whereField, out var done))
                _whereDoneIn[_whereField] = done = [];
            _whereDone = done;
            // Hops, bars and the last name only hold for the field they were made in.
            _whereHops.Clear();
            _whereBars.Clear();
            _whereLast = "";
        }
        if (SaveLoadMenu.LoadOpenings != _whereLoads)
        {
            _whereLoads = SaveLoadMenu.LoadOpenings;
            _whereAreas.Clear();
            // Cleared in place so that _whereDone, which holds one of these sets, stays the set of
            // the current field.
            ForgetDone();
            _whereHops.Clear();
            _whereBars.Clear();
            _whereLast = "";
            _whereGoal = null;
        }
        // The goal is reached once standing on its floor
        if (_whereGoal == (h.Major, h.Minor)) _whereGoal = null;
        // New goals keep the hops but forget bars and what was reached.
        if (DayChange.GoalsSeen != _whereGoals)
        {
            _whereGoals = DayChange.GoalsSeen;
            ForgetDone();
            _whereBars.Clear();
            _whereLast = "";
        }
    }

    private static void ForgetDone()
    {
        foreach (var done in _whereDoneIn.Values) done.Clear();
    }

    // Where the game moved the player back on the way to what Where next named, the spot
    // is kept as a bar that the way there is not offered through
    private static void NoteTurnedBack(Here h)
    {
        // Rebuilt on every call from the current map, one flood per bar.
        _whereBarFields.Clear();
        var map = MapFor(h);
        if (map == null) return;
        var move = LastHeldMove;
        // Comparing by reference judges each held move only once, however often this runs.
        if (move != null && !ReferenceEquals(move, _whereMoved))
        {
            _whereMoved = move;
            var at = new Vector3(_whereAt.Item1, _whereAt.Item2, _whereAt.Item3);
            // The move counts as a push back only if it began nearer the named spot than where the
            // key was pressed and then landed at least 150 farther from that spot than it began.
            if (_whereLast != "" && _selectedKey == _whereLast
                && move.Major == h.Major && move.Minor == h.Minor
                && Vector3.Distance(move.From, at) < Vector3.Distance(_wherePressed, at)
                && Vector3.Distance(move.To, at) >= Vector3.Distance(move.From, at) + 150f)
            {
                var back = map.DistancesFrom(move.To);
                // Walked from the landing, the named spot must be no nearer than the start of the
                // move; otherwise the move was a shortcut, not a push back.
                if (back != null
                    && map.RouteDistance(back, at, 300f) is float toGoal
                    && map.RouteDistance(back, move.From, 300f) is float toFrom
                    && toGoal >= toFrom)
                {
                    _whereBars.Add(move.From);
                    Utils.Log($"[Where] the game turned him back at ({move.From.X:F0}, {move.From.Z:F0}), on the way to '{_whereLast}': not offered through there");
                }
            }
        }
        foreach (var bar in _whereBars)
        {
            var field = map.DistancesFrom(bar);
            if (field != null) _whereBarFields.Add(field);
        }
    }

    // Whether the way to an entry runs through a spot the game turned the player back at:
    // the walk by way of the bar is no more than a bar's width longer than the walk itself
    private static bool TurnedBackOnTheWay(Entry e, Here h)
    {
        if (_whereBars.Count == 0) return false;
        var map = MapFor(h);
        if (map == null) return false;
        var nearest = e.Nearest(h);
        var to = new Vector3(nearest.Item1, nearest.Item2, nearest.Item3);
        var from = new Vector3(h.X, h.Y, h.Z);
        var field = map.DistancesFrom(from);
        if (field == null) return false;
        float length;
        if (map.RouteDistance(field, to, 300f) is float direct) length = direct;
        else
        {
            // Not walkable straight there: measured from the last landing of the planned route
            var plan = RoutePlanner.Plan(map, from, to, EdgesFor(h, map));
            // A plan of one step or none has no earlier landing to measure from.
            if (plan == null || plan.Count <= 1) return false;
            // The second-to-last step's landing is where the final walkable stretch starts.
            var last = map.DistancesFrom(plan[plan.Count - 2].Land);
            if (last == null || map.RouteDistance(last, to, 300f) is not float rest) return false;
            field = last;
            length = rest;
        }
        for (int i = 0; i < _whereBarFields.Count; i++)
        {
            if (i >= _whereBars.Count) continue;
            // Example: with a walk of 1000, a way through the bar of 600 plus 450 counts when
            // BarWidthCm is 50 or more.
            if (map.RouteDistance(field, _whereBars[i], 300f) is float toBar
                && map.RouteDistance(_whereBarFields[i], to, 300f) is float barTo
                && toBar + barTo <= length + BarWidthCm)
                return true;
        }
        return false;
    }

    // An entry already reached, or stood at now, is not offered again
    private static bool WhereSpent(Entry e, Here h)
    {
        var key = KeyOf(e);
        if (_whereDone.Contains(key)) return true;
        var p = Target(e, h);
        // An entry with a pair is spent once a hop from that pair to this entry's spot is
        // recorded.
        if (e.Pair is Vector3 back
            && _whereHops.Any(c => Near(p.Item1, p.Item3, c.Item3, c.Item4) && Near(back.X, back.Z, c.Item1, c.Item2)))
            return true;
        // 22500 is 150 squared, so within 150 across and under 200 up or down counts as standing
        // at the entry.
        if ((p.Item1 - h.X) * (p.Item1 - h.X) + (p.Item3 - h.Z) * (p.Item3 - h.Z) >= 22500f
            || MathF.Abs(p.Item2 - h.Y) >= 200f)
            return false;
        // Once stood at, the entry stays done for this field until the sets are cleared.
        _whereDone.Add(key);
        return true;
    }

    // Whether the map shows the ground on both sides of a door
    private static bool BothSidesRevealed(Entry e, Here h)
    {
        // With no facing, neither side can be probed, so it counts as not revealed.
        if (e.Facing.Item1 == 0f && e.Facing.Item2 == 0f) return false;
        var map = PalaceMap.For(h.Major, h.Minor, h.Div, false);
        if (map == null) return false;
        var spot = e.Spots[0];
        // Probes DoorSideCm out along the facing on each side, at the spot's own height.
        return !map.Hidden(spot.Item1 + e.Facing.Item1 * DoorSideCm, spot.Item2, spot.Item3 + e.Facing.Item2 * DoorSideCm)
            && !map.Hidden(spot.Item1 - e.Facing.Item1 * DoorSideCm, spot.Item2, spot.Item3 - e.Facing.Item2 * DoorSideCm);
    }

    // A floor without a map, or without areas on it, counts as seen
    private static bool SeenAll(int major, int minor)
    {
        var map = PalaceMap.For(major, minor, 0, false);
        // Unlike FieldKnown, a missing map counts as seen here.
        if (map == null || !map.Areas.Any()) return true;
        return map.Areas.Any(a => !PalaceMap.Fogged(a.Flag));
    }

    // The ways out of the room stood in, then the things of the room by kind
    private static List<Entry> ThisRoom(Here h)
    {
        var list = new List<Entry>();
        var space = RoomGuide.Space(h.Major, h.Minor, h.Div, Places);
        if (space == null) return list;
        foreach (var (at, label, unexplored) in RoomGuide.WaysOut(space, h.Y))
        {
            var name = PalaceGraph.WayName(label);
            var door = name.StartsWith("Door");
            // Only a name with more after "Door" sets this flag.
            list.Add(new(name, door && name.Length > 4, [(at.X, at.Y, at.Z)], false, false, false, false, door,
                null, null, default, null, -1, false, -1, -1, false, 0, false, unexplored ? "Unexplored" : null, true));
        }
        foreach (var cat in new[] { Cat.Treasures, Cat.Actions, Cat.Npcs, Cat.Interactables, Cat.Puzzle })
            list.AddRange(NumberedList(h, cat)
                .Where(n => Reachable(n, h))
                .Select(n => n.WithName($"{PalaceGraph.WayName(n.Name)} ({PlaceName(h, n.Room.Value.Major, n.Room.Value.Minor)})")));
        return list;
    }

    // Whether an entry stands in the room stood in, or within RoomThingCm of it
    private static bool Reachable(Entry e, Here h) =>
        RoomGuide.Space(h.Major, h.Minor, h.Div, Places) is { } space
        && e.Spots.Any(s => WalkMap.InOrBeside(space.Room, new Vector3(s.X, s.Y, s.Z), RoomThingCm));

    // A floor is known once any area of its map has been uncovered
    private static bool FieldKnown(int major, int minor)
    {
        var map = PalaceMap.For(major, minor, 0, false);
        return map != null && map.Areas.Any(a => !PalaceMap.Fogged(a.Flag));
    }

    // A floor of the same place as the one stood on is named by its own title
    private static string PlaceName(Here h, int major, int minor)
    {
        var place = FieldNames.PlaceOf(major, minor, 0);
        if (place != null && place == FieldNames.PlaceOf(h.Major, h.Minor, 0))
        {
            var title = PalaceMap.Title(major, minor);
            if (title != null) return title;
        }
        return place ?? "";
    }

    // The area list from anywhere on a floor of a palace, within this field
    private static List<Entry> PalaceList(Here h)
    {
        // Built once and reused for the rest of the run.
        if (_palaceDoors == null) _palaceDoors = FieldTargets.PalaceExits();
        var map = MapFor(h);
        var here = new Vector3(h.X, h.Y, h.Z);
        var flood = map?.DistancesFrom(here);
        var edges = map != null ? EdgesFor(h, map) : null;
        // The doors by how far they are walked to, the one stood at left out and the
        // unreachable ones dropped
        var ordered = _palaceDoors
            .Where(d => !(d.FromMajor == h.Major && d.FromMinor == h.Minor
                && Math.Abs(d.X - h.X) <= 200f && Math.Abs(d.Y - h.Y) <= 150f && Math.Abs(d.Z - h.Z) <= 200f))
            .Select(d =>
            {
                float? far = float.PositiveInfinity;
                if (map != null)
                {
                    var landed = map.NearestLanded(new Vector2(d.X, d.Z));
                    far = map.DistanceTo(here, new Vector3(landed.Item1, landed.Item2, landed.Item3), flood: flood);
                }
                // An unreachable door gets 1e9 so the filter below drops it.
                return (d, far ?? 1e9f);
            })
            .Where(x => x.Item2 < 2e7f)
            .OrderBy(x => x.Item2)
            .Select(x => x.Item1)
            .ToList();
        var entries = new List<Entry>();
        if (map != null) NoteDoorsAsFound(h, map, edges);
        var list = PalaceGraph.From(h.Major, h.Minor, ordered, _palaceDoors,
            DoorReachesAsFound, (m, n) => FieldKnown(m, n)).ToList();
        // Place names shared by more than one way, which need the floor title to be told apart.
        var names = list.GroupBy(w => FieldNames.PlaceOf(w.Major, w.Minor, 0) ?? "")
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        foreach (var way in list)
        {
            // Minors from SafeRoomMinorOf up are not offered as areas.
            if (way.Minor >= SafeRoomMinorOf) continue;
            var name = PlaceName(h, way.Major, way.Minor);
            if (name.Length == 0) continue;
            // A name several of the ways share is told apart by the floor's own title
            string? title;
            if (names.Contains(name)
                && (title = PalaceMap.Title(way.Major, way.Minor))?.Length > 0) name = title;
            var parts = new List<string>() { name };
            // One door away is the plain case and is not said.
            if (way.Hops > 1) parts.Add($"{way.Hops} doors away");
            // Unexplored areas, then the treasures the map shows still there
            var palaceMap = PalaceMap.For(way.Major, way.Minor, 0);
            if (palaceMap != null)
            {
                if (palaceMap.Areas.Any(a => PalaceMap.Fogged(a.Flag))) parts.Add("unexplored");
                // Only loot and chests the map shows are counted.
                var treasures = LootSpots.For(way.Major, way.Minor, 0)
                    .Where(LootSpots.Available).Count(l => palaceMap.Shows(l.X, l.Y, l.Z))
                    + ChestSpots.For(way.Major, way.Minor, 0)
                        .Where(ChestSpots.Closed).Count(c => palaceMap.Shows(c.X, c.Y, c.Z));
                if (treasures > 0) parts.Add(treasures == 1 ? "1 treasure" : $"{treasures} treasures");
            }
            entries.Add(new(string.Join(", ", parts), false, [new(way.First.X, way.First.Y, way.First.Z)], Goal: (way.Major, way.Minor), Hops: way.Hops));
        }
        return entries;
    }

    // Which doors of the area stood in reach which others, as the walk map has them now,
    // kept per area until the closed doors change or a save is loaded
    private static void NoteDoorsAsFound(Here h, WalkMap map, IReadOnlyList<RoutePlanner.Edge> edges)
    {
        // A load can change which doors are open, so everything found before is dropped.
        if (SaveLoadMenu.LoadOpenings != _doorsFoundLoads)
        {
            _doorsFoundLoads = SaveLoadMenu.LoadOpenings;
            _doorsAsFound.Clear();
            _doorsFoundOn = null;
        }
        // The same map object with the same closed doors gives the same answer, so the old one is
        // kept.
        if (ReferenceEquals(map, _doorsFoundOn) && map.ClosedDoorsKey == _doorsFoundKey) return;
        _doorsFoundOn = map;
        _doorsFoundKey = map.ClosedDoorsKey;
        var doors = _palaceDoors
            .Where(d => d.FromMajor == h.Major && d.FromMinor == h.Minor)
            .Select(d => new Vector3(d.X, d.Y, d.Z))
            .ToList();
        var reach = new Dictionary<(int, int), HashSet<(int, int)>>();
        var joined = new Dictionary<(int, int), bool>();
        foreach (var from in doors)
        {
            var reached = new HashSet<(int, int)>();
            var island = map.IslandOf(from, 300f);
            foreach (var to in doors)
            {
                if (from == to) continue;
                var other = map.IslandOf(to, 300f);
                // Stored per pair of islands: every pair of doors on those two islands shares the
                // first answer. A negative island is on none, so only a planned route joins it.
                bool open;
                if (island < 0 || other < 0) open = RoutePlanner.Plan(map, from, to, edges) != null;
                else if (!joined.TryGetValue((island, other), out open))
                    joined[(island, other)] = open = (island >= 0 && island == other) || RoutePlanner.Plan(map, from, to, edges) != null;
                if (open) reached.Add(DoorKey(to.X, to.Z));
            }
            reach[DoorKey(from.X, from.Z)] = reached;
        }
        _doorsAsFound[(h.Major, h.Minor)] = reach;
    }

    /// <summary>
    /// Rounding to whole units lets a door found at 1203.4 and one looked up at 1202.6 share the
    /// key 1203.
    /// </summary>
    private static (int, int) DoorKey(float x, float z) => ((int)MathF.Round(x), (int)MathF.Round(z));

    // Whether one door reaches another, as found where known and from the tables otherwise
    private static bool DoorReachesAsFound(PalaceGraph.Door a, PalaceGraph.Door b)
    {
        // Areas not yet walked use the fixed tables.
        if (!_doorsAsFound.TryGetValue((a.FromMajor, a.FromMinor), out var doors)
            || !doors.TryGetValue(DoorKey(a.X, a.Z), out var reached))
            return FieldTargets.DoorReaches(a, b);
        return reached.Contains(DoorKey(b.X, b.Z));
    }

    // Carries a guide toward an area of the palace on from the floor now stood on
    private static void ContinuePalace(IFlowCaller f, Here h, (int, int) goal)
    {
        if ((h.Major, h.Minor) == goal)
        {
            _palaceGoal = null;
            Speech.SayEventAsync("You are there.");
            return;
        }
        var list = ListFor(h, Cat.Palace);
        var at = list.FindIndex(e => e.Goal == goal);
        // An entry with no route is not guided to, so the guide stops here.
        if (at < 0 || _noRoute.Contains(list[at]))
        {
            _palaceGoal = null;
            Speech.SayEventAsync("The way on is not known from here.");
            return;
        }
        var key = KeyOf(list[at]);
        _category = Cat.Palace;
        _index = at;
        _selectedKey = key;
        Speech.SayEventAsync("Next: " + Describe(list[at], h, at, list.Count));
        _guidanceOffKey = "";
        StartGuide(f, false, true);
    }
}
