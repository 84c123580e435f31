using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The pure rules behind corridor and junction speech, kept apart from the act of
/// speaking so they can be tested without a running game.
/// </summary>
internal static class CorridorRules
{
    /// <summary>
    /// Heights are in cm, so a rise must exceed 1.5 m to count as stairs.
    /// </summary>
    internal const float Rise = 150f;
    internal const float SmallM2 = 6f;
    internal const float NicheM2 = 15f;
    internal const float DeadEndWidthM = 4f;
    internal const float DeadEndLengthM = 4f;
    internal const float RearmCm = 400f;
    private const float SpotMergeCm = 150f;
    private const float FloorM2 = 6f;
    private const float SameFlightCm = 150f;
    private const float SameFloorCm = 650f;
    private const float LandingM2 = 25f;

    /// <summary>Height step between neighbouring cells, in cm, below which ground
    /// counts as level floor.</summary>
    internal static float SteepCm = 6f;

    /// <summary>A stairs spot: where it is, which way it leads, and the region it
    /// is heard in.</summary>
    internal readonly record struct StairSpot(Vector3 At, bool Up, int Region);

    /// <summary>"stairs up" on a real rise or fall; on floor or pavement, "".</summary>
    internal static string StairsPhrase(float rise) =>
        rise > Rise ? "stairs up" : rise < -Rise ? "stairs down" : "";

    /// <summary>The 20 cm grid the cells are binned on.</summary>
    private const float Cell = 20f;

    /// <summary>
    /// Flooring puts negative coordinates in the right bin. X of -5 falls in bin -1 and X of 25 in
    /// bin 1.
    /// </summary>
    internal static (int, int) Bin(Vector3 c) =>
        ((int)MathF.Floor(c.X / Cell), (int)MathF.Floor(c.Z / Cell));

    /// <summary>
    /// Squared distance on the horizontal plane; height is ignored.
    /// </summary>
    internal static float Dist2(Vector3 a, Vector3 b) =>
        (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z);

    internal static (int, int) CellOf(Vector3 c) =>
        ((int)MathF.Floor(c.X / Cell), (int)MathF.Floor(c.Z / Cell));

    /// <summary>
    /// A neighbouring region counts as an arm when it is more than a sliver and is
    /// either roomy, leads on further, or lies a real rise away.
    /// </summary>
    internal static bool RealArm(WalkMap.Region o, float rise) =>
        o.AreaM2 >= SmallM2 && (o.AreaM2 >= NicheM2 || o.Neighbours.Count > 1 || MathF.Abs(rise) > Rise);

    /// <summary>
    /// Adds spots at both ends of flights the region arms do not show: the ramps
    /// between level floors, joined through small landings, whose two end floors lie
    /// a real rise apart. The lower end is heard as stairs up, the upper as stairs down.
    /// </summary>
    private static void AddInnerFlights(
        WalkMap map, WalkMap.StreetMap sm, List<StairSpot> spots)
    {
        var pos = new List<Vector3>();
        var owner = new List<int>();
        foreach (WalkMap.Region r in sm.Regions)
            foreach (WalkMap.Node n in r.Cells)
            { pos.Add(map.CentreOfNode(n)); owner.Add(r.Id); }
        // If the whole map spans no more than Rise in height, no two floors can be a real rise
        // apart, so there is no flight to find.
        if (pos.Count == 0 || pos.Max(p => p.Y) - pos.Min(p => p.Y) <= Rise) return;

        var at = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < pos.Count; i++)
        {
            if (!at.TryGetValue(CellOf(pos[i]), out var l)) at[CellOf(pos[i])] = l = [];
            l.Add(i);
        }

        var near = new int[pos.Count][];
        var buf = new List<int>(8);
        for (int i = 0; i < pos.Count; i++)
        {
            buf.Clear();
            var (cx, cz) = CellOf(pos[i]);
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                if ((dx != 0 || dz != 0) && at.TryGetValue((cx + dx, cz + dz), out var l))
                    foreach (int j in l)
                        if (MathF.Abs(pos[j].Y - pos[i].Y) < 50f) buf.Add(j);
            near[i] = buf.ToArray();
        }

        // Flood-fill the walkable graph to find level areas — each a candidate
        // floor. A level area below LandingM2 between exactly two ramps is a landing;
        // its two ramp legs form one flight.
        int[] floorOf = Enumerable.Repeat(-1, pos.Count).ToArray();
        int nFloors = 0;
        var floorCells = new List<int[]>();
        // True when every neighbour lies within SteepCm in height. A cell with no neighbours
        // passes too, because All is true on an empty set.
        var steep = new Func<int, bool>(
            i => near[i].All(j => MathF.Abs(pos[j].Y - pos[i].Y) < SteepCm));
        var flooded = new bool[pos.Count];
        var ring = new List<int>();
        var ff = new Stack<int>();
        for (int i = 0; i < pos.Count; i++)
        {
            if (flooded[i] || !steep(i)) continue;
            ring.Clear();
            ff.Push(i); flooded[i] = true;
            while (ff.TryPop(out int c))
            {
                ring.Add(c);
                foreach (int j in near[c])
                    if (!flooded[j] && steep(j) && MathF.Abs(pos[j].Y - pos[c].Y) < SteepCm)
                    { flooded[j] = true; ff.Push(j); }
            }
            // Each cell covers 20 × 20 cm, which is 0.04 m², so a level area needs at least 150
            // cells (6 m²) to count as a floor. Smaller level patches stay out of floorOf and are
            // treated as part of a ramp.
            if (ring.Count * 0.04f < FloorM2) continue;
            foreach (int c in ring) floorOf[c] = nFloors;
            floorCells.Add(ring.ToArray());
            nFloors++;
        }

        // The cells left over, those on no floor, are grouped into ramp components. For each floor
        // a component touches, edges records the touching floor cells.
        int[] compOf = Enumerable.Repeat(-1, pos.Count).ToArray();
        var comps = new List<(List<int> cells, Dictionary<int, HashSet<int>> edges)>();
        for (int i = 0; i < pos.Count; i++)
        {
            if (compOf[i] >= 0 || floorOf[i] >= 0) continue;
            var cells = new List<int>();
            var edges = new Dictionary<int, HashSet<int>>();
            ff.Push(i); compOf[i] = comps.Count;
            while (ff.TryPop(out int c))
            {
                cells.Add(c);
                foreach (int j in near[c])
                    if (floorOf[j] >= 0)
                    {
                        if (!edges.TryGetValue(floorOf[j], out var b)) edges[floorOf[j]] = b = [];
                        b.Add(j);
                    }
                    else if (compOf[j] < 0) { compOf[j] = comps.Count; ff.Push(j); }
            }
            comps.Add((cells, edges));
        }
        var chain = Enumerable.Range(0, comps.Count).ToArray();
        // Union-find with path halving. Components in the same set form one flight.
        int Root(int c) { while (chain[c] != c) c = chain[c] = chain[chain[c]]; return c; }
        var connects = new bool[nFloors];
        var edgeSet = new List<int>[nFloors];
        for (int q=0; q<comps.Count; q++)
            foreach (int f in comps[q].edges.Keys)
                (edgeSet[f] ??= []).Add(q);
        // LandingM2 of 25 m² is 625 cells. A smaller floor touching exactly two ramp components is
        // a landing, and it joins those two ramps into one flight. A floor touching one ramp, or
        // three or more, stays a flight end.
        for (int f = 0; f < nFloors; f++)
            if (floorCells[f].Length * 0.04f >= LandingM2) continue;
            else if (edgeSet[f] is { Count: 2 } s) { connects[f] = true; chain[Root(s[0])] = Root(s[1]); }

        // An end is left out when an earlier spot the same way already stands on this
        // flight, on the same floor within 6.5 m of the end, or beside the flight.
        int existing = spots.Count;
        var flight = new HashSet<int>();
        float HeightOf(int i) => pos[i].Y;
        int CellAt(Vector3 p)
        {
            if (!at.TryGetValue(CellOf(p), out var l)) return -1;
            // Returns the first cell in the bin within 30 cm of p's height, or -1 when there is
            // none.
            return l.Where(j => MathF.Abs(pos[j].Y - p.Y) < 30f).DefaultIfEmpty(-1).First();
        }
        int MiddleOf(HashSet<int> edge)
        {
            Vector3 mid = edge.Aggregate(Vector3.Zero, (sum, i) => sum + pos[i]) / edge.Count;
            return edge.MinBy(i => Dist2(pos[i], mid));
        }
        // Only spots that existed before this call are checked. Inner-flight ends added here never
        // suppress one another.
        bool AlreadySaid(bool up, int floor, int end) => spots.Take(existing).Any(sp =>
            sp.Up == up &&
            (CellAt(sp.At) is int c && c >= 0 &&
             (flight.Contains(c) ||
              (floorOf[c] == floor && Dist2(pos[c], pos[end]) < SameFloorCm * SameFloorCm)) ||
             flight.Any(i => Dist2(pos[i], sp.At) < SameFlightCm * SameFlightCm &&
                             MathF.Abs(pos[i].Y - sp.At.Y) < 100)));

        foreach (var grp in Enumerable.Range(0, comps.Count).GroupBy(Root))
        {
            flight.Clear();
            var ends = new Dictionary<int, HashSet<int>>();
            foreach (int id in grp)
            {
                flight.UnionWith(comps[id].cells);
                foreach (var (f, edge) in comps[id].edges)
                    if (connects[f]) flight.UnionWith(floorCells[f]);
                    else if (ends.TryGetValue(f, out var s)) s.UnionWith(edge);
                    else ends[f] = new(edge);
            }
            // A flight needs at least two end floors before it has a bottom and a top.
            if (ends.Count < 2) continue;
            var mean = ends.ToDictionary(m => m.Key, m => m.Value.Average(HeightOf));
            // The bottom and top are the end floors with the lowest and highest mean height along
            // their edges.
            int loF = mean.MinBy(h => h.Value).Key, hiF = mean.MaxBy(h => h.Value).Key;
            if (mean[hiF] - mean[loF] <= Rise) continue;
            // Each end is the edge cell closest to the edge's centroid, so the spot always lies on
            // a real cell.
            int lo = MiddleOf(ends[loF]), hi = MiddleOf(ends[hiF]);
            if (!AlreadySaid(true, loF, lo)) spots.Add(new(pos[lo], true, owner[lo]));
            if (!AlreadySaid(false, hiF, hi)) spots.Add(new(pos[hi], false, owner[hi]));
        }
    }

    /// <summary>
    /// The cell nearest the arm point from which the region's main floor level is
    /// reached, walking only between neighbouring cells less than half a metre apart.
    /// Null when the region has no such cell.
    /// </summary>
    private static Vector3? FirstStep(
        WalkMap map, WalkMap.Region r, int dir, Vector3 arm)
    {
        var cells = r.Cells.Select(map.CentreOfNode).ToList();
        if (cells.Count == 0) return null;
        // The main floor level is the mean height of the most populated 20 cm height band. For
        // example, 300 cells near Y 0 and 100 cells spread over Y 100 to 200 give a level near 0.
        float deck = cells.GroupBy(c => (int)MathF.Floor(c.Y / Cell))
                          .MaxBy(g => g.Count())!.Average(c => c.Y);

        var bins = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < cells.Count; i++)
        {
            if (!bins.TryGetValue(Bin(cells[i]), out var l)) bins[Bin(cells[i])] = l = [];
            l.Add(i);
        }
        // The walk starts from the cell nearest the arm point.
        int start = Enumerable.Range(0, cells.Count)
                              .MinBy(i => Vector3.DistanceSquared(cells[i], arm));
        var seen = new bool[cells.Count];
        var frontier = new Queue<int>();
        seen[start] = true; frontier.Enqueue(start);
        while (frontier.Count > 0)
        {
            int i = frontier.Dequeue();
            // Breadth-first order means the first cell within 40 cm of the level is the one the
            // fewest steps from the start.
            if (MathF.Abs(cells[i].Y - deck) < 40f) return cells[i];
            var (bx, bz) = Bin(cells[i]);
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                if (bins.TryGetValue((bx + dx, bz + dz), out var l))
                    foreach (int j in l)
                        if (!seen[j] && MathF.Abs(cells[j].Y - cells[i].Y) < 50f)
                        { seen[j] = true; frontier.Enqueue(j); }
        }
        return null;
    }

    /// <summary>The region's lowest cell for stairs up, its highest for stairs down.</summary>
    private static Vector3? EndOf(WalkMap map, WalkMap.Region r, int dir)
    {
        var cells = r.Cells.Select(map.CentreOfNode).ToList();
        if (cells.Count == 0) return null;
        // Stairs up start at the region's lowest cell, and stairs down start at its highest.
        return dir > 0 ? cells.MinBy(c => c.Y) : cells.MaxBy(c => c.Y);
    }

    /// <summary>"ways left and right", not "ways left, stairs down, ways right".</summary>
    internal static string Line(
        WalkMap map, WalkMap.StreetMap sm, WalkMap.Region r, Vector3 joker,
        bool wallsOn, Func<WalkMap.Region, float> height,
        IReadOnlyList<StairSpot> stairSpots)
    {
        float h = height(r);
        var armed = r.Neighbours.Select(id => sm.Regions[id])
                                .Select(o => (o, rise: height(o) - h))
                                .Where(a => RealArm(a.o, a.rise))
                                .Select(a => (at: map.ArmPointOf(r, a.o), a.rise)).ToList();

        if (r.Kind == WalkMap.RegionKind.Crossing && armed.Count >= 3)
        {
            // An intersection: say what branches, not where we are.
            var arms = armed.Select(a =>
            {
                string d = Compass.Toward(
                    a.at.X - r.Centre.X, a.at.Z - r.Centre.Z);
                string up = StairsPhrase(a.rise);
                return up == "" ? d : $"{up} {d}";
            }).GroupBy(w => w).Select(g =>
            {
                int n = g.Count();
                // Identical phrases are merged and counted. Two "left" arms become "two ways
                // left", and two "stairs up left" arms become "two stairs up left". From four
                // upward the count is given as digits.
                string heard = n == 1 ? g.Key : $"{(n == 2 ? "two" : n == 3 ? "three" : n.ToString())} {(
                    g.Key.StartsWith("stairs") ? g.Key : "ways " + g.Key)}";
                return heard;
            }).ToList();
            return "Junction: " + string.Join(", ", arms) + ".";
        }

        // The nearest stairs of each way heard in this region, leaving out those
        // that lie well past the Joker's own height the other way.
        var lines = new List<string>();
        foreach (int dir in new[] { 1, -1 })
        {
            // Stairs up are kept unless they lie more than 150 cm below the Joker. Stairs down are
            // kept unless they lie more than 150 cm above him.
            var spots = stairSpots.Where(s => s.Region == r.Id && s.Up == dir > 0 &&
                (dir > 0 ? s.At.Y > joker.Y - 150f : s.At.Y < joker.Y + 150f)).ToList();
            if (spots.Count == 0) continue;
            var s = spots.MinBy(s => (s.At.X - joker.X) * (s.At.X - joker.X) +
                                     (s.At.Z - joker.Z) * (s.At.Z - joker.Z))!;
            float d = MathF.Sqrt((s.At.X - joker.X)*(s.At.X - joker.X) +
                                 (s.At.Z - joker.Z)*(s.At.Z - joker.Z)) / 100;
            // d is the horizontal distance in metres. Under 1.5 m the spot is "here"; otherwise it
            // is rounded, so 12.6 m is said as "13 meters".
            string there = d < 1.5f
                ? "here"
                : $"{Compass.Toward(s.At.X - joker.X, s.At.Z - joker.Z)}, {d:F0} meters";
            lines.Add((dir > 0 ? "stairs up" : "stairs down") + ", " + there);
        }
        if (lines.Count > 0)
        {
            string j = string.Join("; ", lines);
            // lines is non-empty here, so j has a first letter to capitalise.
            return char.ToUpperInvariant(j[0]) + j[1..] + ".";
        }

        // A region holding stairs, even ones not said from here, is no dead end.
        if (stairSpots.Any(s => s.Region == r.Id))
            return null;

        if (!wallsOn && r.Kind == WalkMap.RegionKind.NoWay && r.DeadEnd &&
            armed.Count <= 1 && r.WidthM < DeadEndWidthM &&
            r.AreaM2 >= NicheM2 && r.LengthM >= DeadEndLengthM)
            return "Dead end.";

        return null;
    }

    /// <summary>
    /// Every stairs spot of the map: for each region, one spot per neighbour a real
    /// rise above or below it, merged where two neighbours name the same step, then
    /// the ends of inner flights.
    /// </summary>
    internal static List<StairSpot> StairSpots(
        WalkMap map, WalkMap.StreetMap sm, Func<WalkMap.Region, float> height)
    {
        var spots = new List<StairSpot>();
        foreach (WalkMap.Region r in sm.Regions)
        {
            float h = height(r);
            foreach (WalkMap.Region o in r.Neighbours.Select(id => sm.Regions[id]))
            {
                if (o.AreaM2 < SmallM2) continue;   // a sliver of geometry, not a floor
                float rise = height(o) - h;
                if (MathF.Abs(rise) <= Rise) continue;
                int dir = rise > 0 ? 1 : -1;
                Vector3 arm = map.ArmPointOf(r, o);
                // The stair is where the walk from the arm reaches the region's main
                // floor; failing that, the region's end cell, and failing that the arm.
                Vector3 at = FirstStep(map, r, dir, arm) ?? EndOf(map, r, dir) ?? arm;
                // Both walls of a stairwell name the same step; said once.
                if (spots.Any(s => s.Region == r.Id && s.Up == dir > 0 &&
                        Vector3.Distance(s.At, at) < SpotMergeCm))
                    continue;
                spots.Add(new StairSpot(at, dir > 0, r.Id));
            }
        }
        // Inner flights run last so that AlreadySaid can compare them against the arm spots.
        AddInnerFlights(map, sm, spots);
        return spots;
    }

    /// <summary>
    /// The regions already spoken. A region is spoken again only once the Joker is
    /// more than <see cref="RearmCm"/> from every one of its cells.
    /// </summary>
    internal sealed class Rearm
    {
        private readonly Dictionary<int, Vector3[]> _said = [];

        internal void Clear() => _said.Clear();
        internal bool Said(int region) => _said.ContainsKey(region);

        /// <summary>True exactly when the floor is one the ear has not yet heard.</summary>
        internal bool Enter(WalkMap map, WalkMap.Region r)
        {
            if (_said.ContainsKey(r.Id)) return false;
            // The region's cell centres are stored at entry, and later Update calls measure only
            // against these stored positions.
            _said[r.Id] = [.. r.Cells.Select(map.CentreOfNode)];
            return true;
        }

        internal void Update(Vector3 joker)
        {
            if (_said.Count == 0) return;
            // The keys are copied with ToList before removal, because a Dictionary cannot be
            // changed while it is being enumerated. The distance is full 3D, compared against 400²
            // = 160000.
            foreach (int id in _said
                .Where(kv => kv.Value.All(c => Vector3.DistanceSquared(c, joker) > RearmCm * RearmCm))
                .Select(kv => kv.Key).ToList()) _said.Remove(id);
        }
    }
}
