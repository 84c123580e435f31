/*
 * Turns a set of walkable cells into a StreetMap of crossing and street regions. A shortest-path
 * pass gives every reachable cell a path length, and flood fills inside equal length bands make
 * groups. A union-find then folds small groups into busy neighbours, and the surviving roots are
 * flooded into regions by how many distinct neighbours each root has. Region geometry and
 * neighbour lists are filled in last. Wind, AverageHeight and ArmPoint work from these finished
 * regions.
 */
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// Splits the room's walkable cells into crossings, streets and dead ends.
/// BuildStreets runs a Dijkstra from the start cell and cuts the reached cells into
/// 250cm bands of path length. Small spurs are folded into the crossing they hang off.
/// Groups are then joined into regions with a centre, an area, a length, a width and
/// their neighbours.
internal sealed partial class WalkMap
{
    private StreetMap BuildStreets(HashSet<Node> space)
    {
        // The start cell is the one with the smallest (Cell % _w, Cell / _w) tuple, compared by
        // its first item and then its second.
        var start = space.MinBy(n => (n.Cell % _w, n.Cell / _w));
        var dist = new Dictionary<Node, float>(space.Count) { [start] = 0f };
        var queue = new PriorityQueue<Node, float>();
        queue.Enqueue(start, 0f);
        while (queue.TryDequeue(out var current, out var reached))
        {
            // A node can sit in the queue several times. Any entry whose reached value is above
            // the best recorded distance is stale and is skipped.
            if (reached > dist[current]) continue;
            foreach (var (next, cost) in Steps(current))
            {
                // Steps that leave space are never relaxed, so no cell outside space ever gets a
                // distance.
                if (!space.Contains(next)) continue;
                if (!dist.TryGetValue(next, out var known) || known > reached + cost)
                {
                    dist[next] = reached + cost;
                    queue.Enqueue(next, reached + cost);
                }
            }
        }

        // Cells joined by steps within the same 250cm band form one group.
        var groupOf = new Dictionary<Node, int>(space.Count);
        var groups = new List<List<Node>>();
        foreach (var seed in space)
        {
            // Cells the search never reached have no distance, so they stay out of every group and
            // later out of every region and of RegionOf.
            if (groupOf.ContainsKey(seed) || !dist.ContainsKey(seed)) continue;
            // The band is the path length divided by 250 and truncated: 620 gives band 2, and
            // 249.9 gives band 0.
            int band = (int)(dist[seed] / 250f);
            int groupId = groups.Count;
            var members = new List<Node>();
            var pending = new Stack<Node>();
            pending.Push(seed);
            groupOf[seed] = groupId;
            while (pending.TryPop(out var current))
            {
                members.Add(current);
                foreach (var (next, _) in Steps(current))
                {
                    if (dist.TryGetValue(next, out var nextDist) && !groupOf.ContainsKey(next) && (int)(nextDist / 250f) == band)
                    {
                        groupOf[next] = groupId;
                        pending.Push(next);
                    }
                }
            }
            groups.Add(members);
        }

        // For each group, this holds the other groups it touches by a single step; every edge is
        // stored in both directions.
        var links = groups.Select(_ => new HashSet<int>()).ToList();
        foreach (var (cell, group) in groupOf)
        {
            foreach (var (next, _) in Steps(cell))
            {
                if (groupOf.TryGetValue(next, out var other) && other != group)
                {
                    links[group].Add(other);
                    links[other].Add(group);
                }
            }
        }

        // The cell side squared, divided by 10000: a _cell of 50 gives 0.25 m² per cell.
        float cellM2 = _cell * _cell / 10000f;
        var into = Enumerable.Range(0, groups.Count).ToArray();
        // Follows into until a group points to itself. Paths are not shortened, so long merge
        // chains are walked in full each time.
        int Find(int g)
        {
            while (into[g] != g) g = into[g];
            return g;
        }
        var area = groups.Select(members => members.Count * cellM2).ToList();

        // A small group with a single neighbour joins that neighbour when it is a crossing.
        bool merged = true;
        while (merged)
        {
            merged = false;
            for (int p = 0; p < groups.Count; p++)
            {
                if (Find(p) != p) continue;
                var around = links[p].Select(Find).Where(o => o != p).Distinct().ToList();
                // A group is merged only when it has exactly one distinct live neighbour and is
                // under 5 m². With 0.25 m² cells, 19 cells (4.75 m²) merge but 20 cells (5 m²) do
                // not.
                if (around.Count != 1 || area[p] >= 5f) continue;
                int host = around[0];
                // The host must itself touch at least three other live groups, which is the same
                // count that later marks a crossing.
                if (links[host].Select(Find).Where(o => o != host).Distinct().Count() < 3) continue;
                into[p] = host;
                area[host] += area[p];
                // The host takes over the merged group's links, which can include the host itself;
                // Find and the o != g filters drop such self-links wherever links are read.
                foreach (var o in links[p]) links[host].Add(o);
                // Any merge can change neighbour counts, so the outer loop repeats until a full
                // pass merges nothing.
                merged = true;
            }
        }

        var roots = Enumerable.Range(0, groups.Count).Where(g => Find(g) == g).ToList();
        var ways = roots.ToDictionary(g => g, g => links[g].Select(Find).Where(o => o != g).Distinct().ToList());

        var map = new StreetMap();
        Region NewRegion(RegionKind kind)
        {
            var region = new Region { Id = map.Regions.Count, Kind = kind };
            map.Regions.Add(region);
            return region;
        }

        var regionOfRoot = new Dictionary<int, int>();
        // Crossings are built first, so their region ids come before any street's. Adjacent roots
        // that each have three or more ways join one crossing region.
        foreach (var root in roots.Where(g => ways[g].Count >= 3))
        {
            if (regionOfRoot.ContainsKey(root)) continue;
            var region = NewRegion(RegionKind.Crossing);
            var pending = new Stack<int>();
            pending.Push(root);
            regionOfRoot[root] = region.Id;
            while (pending.TryPop(out var at))
            {
                foreach (var o in ways[at])
                {
                    if (ways[o].Count >= 3 && regionOfRoot.TryAdd(o, region.Id))
                        pending.Push(o);
                }
            }
        }
        foreach (var root in roots.Where(g => ways[g].Count < 3))
        {
            if (regionOfRoot.ContainsKey(root)) continue;
            var region = NewRegion(RegionKind.Street);
            var pending = new Stack<int>();
            pending.Push(root);
            regionOfRoot[root] = region.Id;
            while (pending.TryPop(out var at))
            {
                // A root with at most one way, whether a spur or an isolated group, marks the
                // whole street as a dead end.
                if (ways[at].Count <= 1) region.DeadEnd = true;
                foreach (var o in ways[at])
                {
                    if (ways[o].Count < 3 && regionOfRoot.TryAdd(o, region.Id))
                        pending.Push(o);
                }
            }
        }

        // Per region: the sum of cell centres, the cell count and the number of roots it holds.
        var sums = map.Regions.Select(_ => (Sum: Vector3.Zero, Cells: 0, Bands: 0)).ToList();
        foreach (var (cell, group) in groupOf)
        {
            int regionId = regionOfRoot[Find(group)];
            map.RegionOf[cell] = regionId;
            map.Regions[regionId].Cells.Add(cell);
            var sum = sums[regionId];
            sums[regionId] = (sum.Sum + CentreOf(cell), sum.Cells + 1, sum.Bands);
        }
        foreach (var root in roots)
        {
            int regionId = regionOfRoot[root];
            var sum = sums[regionId];
            // Each root covers one 250cm band, so three roots give a length of 7.5 m; a 6 m²
            // region of that length is 0.8 m wide.
            sums[regionId] = (sum.Sum, sum.Cells, sum.Bands + 1);
        }
        foreach (var region in map.Regions)
        {
            var sum = sums[region.Id];
            // The Max and MathF.Max floors here and below stop division by zero.
            region.Centre = sum.Sum / (float)Math.Max(sum.Cells, 1);
            region.AreaM2 = sum.Cells * cellM2;
            region.LengthM = sum.Bands * 250f / 100f;
            region.WidthM = region.AreaM2 / MathF.Max(region.LengthM, 0.01f);
        }

        foreach (var root in roots)
        {
            foreach (var o in ways[root])
            {
                int mine = regionOfRoot[root];
                int theirs = regionOfRoot[o];
                // Several roots of one region can touch the same other region, so the Contains
                // check keeps each neighbour listed once.
                if (mine != theirs && !map.Regions[mine].Neighbours.Contains(theirs))
                    map.Regions[mine].Neighbours.Add(theirs);
            }
        }

        map.AreaM2 = map.Regions.Sum(r => r.AreaM2);
        // The map centre is the area-weighted mean of the region centres, with Y set to 0.
        map.Centre = new Vector3(map.Regions.Sum(r => r.Centre.X * r.AreaM2), 0f, map.Regions.Sum(r => r.Centre.Z * r.AreaM2)) / MathF.Max(map.AreaM2, 0.01f);
        return map;
    }

    private static string Wind(float dx, float dz)
    {
        // The angle runs from the -z axis towards +x and is shifted into 0..360: dx 1 with dz 0
        // gives 90, and dx 0 with dz -1 gives 0.
        float degrees = (MathF.Atan2(dx, -dz) * 180f / MathF.PI + 360f) % 360f;
        // The angle is rounded to one of eight 45° sectors, and the % 8 wraps 350° (rounded to 8)
        // back to index 0.
        return Winds[(int)MathF.Round(degrees / 45f) % 8];
    }

    internal Vector3 ArmPointOf(Region from, Region arm) => ArmPoint(from, arm);

    internal float AverageHeight(Region r)
    {
        // An empty region returns 0 here, because Average would throw on an empty sequence.
        if (r.Cells.Count == 0) return 0f;
        return r.Cells.Average(n => HeightOf(n));
    }

    /// The mean of the arm's cells within 7m of the crossing's centre, or the arm's centre when none are that close.
    private Vector3 ArmPoint(Region crossing, Region arm)
    {
        var near = arm.Cells.Select(n => CentreOf(n)).Where(c => Vector3.Distance(c, crossing.Centre) < 700f).ToList();
        if (near.Count == 0) return arm.Centre;
        // The result is a component-wise mean of the near cell centres, so it keeps their average
        // Y as well.
        return new Vector3(near.Average(c => c.X), near.Average(c => c.Y), near.Average(c => c.Z));
    }
}
