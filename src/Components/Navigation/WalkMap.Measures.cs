namespace p5r.accessibility.Components.Navigation;

using System.Numerics;

internal sealed partial class WalkMap
{
    /// <summary>Everything derivable from a room's own cells.</summary>
    private void Measure(Room room)
    {
        // Square centimetres per cell turned into square metres: a 20 cm cell gives 0.04.
        float unit = _cell * _cell / 10000f;
        room.AreaM2 = room.Cells.Count * unit;
        room.Points = [.. room.Cells.Select(CentreOf)];
        // Min and Max throw on an empty sequence, so a room must have at least one cell.
        room.Bounds = (room.Points.Min(p => p.X), room.Points.Min(p => p.Z), room.Points.Max(p => p.X),
            room.Points.Max(p => p.Z));
        // The floor level is where most of the floor is: the most populated band of heights,
        // averaged, so a raised platform or a ramp does not pull it away from where people stand.
        room.FloorY = room.Cells.GroupBy(c => (int)MathF.Floor(HeightOf(c) / LedgeBackCm))
            .MaxBy(g => g.Count())!.Average(HeightOf);
        // A grid cell can carry several levels; Distinct flattens them so stacked floors count
        // once on the plan.
        var nb = room.Cells.Select(c => (Row: c.Cell / _w, Col: c.Cell % _w)).Distinct().ToList();
        // A border of one cell on each side. With rows 5 to 7, minRow is 4 and rows is 5: index 0
        // and index 4 are border.
        int minRow = nb.Min(c => c.Row) - 1, minCol = nb.Min(c => c.Col) - 1;
        int rows = nb.Max(c => c.Row) - minRow + 2, cols = nb.Max(c => c.Col) - minCol + 2;
        var has = new bool[rows * cols];
        foreach (var (r, c) in nb) has[(r - minRow) * cols + (c - minCol)] = true;
        // Containment: the room's cells on their own grid with a one-cell border; flooding the
        // outside from a corner leaves the room's floor together with whatever it encloses.
        var outside = new bool[rows * cols];
        var st = new Stack<int>();
        // Index 0 is a border corner, so the flood always starts outside the room.
        outside[0] = true; st.Push(0);
        while (st.TryPop(out int i))
        {
            int x = i % cols, y = i / cols;
            foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int nx = x + dx, ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= cols || ny >= rows) continue;
                int n = ny * cols + nx;
                if (!has[n] && !outside[n]) { outside[n] = true; st.Push(n); }
            }
        }
        var filled = new List<(float X, float Z)>();
        for (int i = 0; i < has.Length; i++)
            if (!outside[i]) filled.Add((_x0 + (i % cols + minCol + 0.5f) * _cell,
                _z0 + (i / cols + minRow + 0.5f) * _cell));
        float cx = filled.Average(f => f.X), cz = filled.Average(f => f.Z);
        room.Centre = new Vector3(cx, room.FloorY, cz);
        // The floor's facing: the rotation, in three-degree steps, whose bounding box of the
        // enclosed floor is least. When the unrotated box is within StraightShare of that, a
        // second pass measures only the unrotated box and takes it instead.
        float best = float.MaxValue, bestA = 0, bestX = 0, bestZ = 0, bestX2 = 0, bestZ2 = 0;
        float wBest = float.MaxValue;
        for (int pass = 0; pass < 2; pass++)
        for (int d = 0; d < 90; d += 3)
        {
            // The second pass runs only its d = 0 step, and only when the unrotated box is within
            // StraightShare of the best. Resetting best lets that box overwrite the facing, the
            // box fields and the size, and Fill then divides by the unrotated area.
            if (pass == 1 && (d != 0 || wBest > StraightShare * best)) break;
            if (pass == 1) best = float.MaxValue;
            float a = d * MathF.PI / 180f, ca = MathF.Cos(a), sa = MathF.Sin(a);
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var (x, z) in filled)
            {
                float rx = x * ca + z * sa, rz = -x * sa + z * ca;
                if (rx < x0) x0 = rx;
                if (rx > x1) x1 = rx;
                if (rz < z0) z0 = rz;
                if (rz > z1) z1 = rz;
            }
            // The points are cell centres, so half a cell is added on each side. bestX and bestZ
            // are the box's low edges in rotated coordinates.
            float w = x1 - x0 + _cell, h = z1 - z0 + _cell;
            if (d == 0) wBest = w * h;
            if (w * h >= best) continue;
            best = w * h; bestA = a; bestX = x0 - _cell / 2; bestZ = z0 - _cell / 2; bestX2 = w; bestZ2 = h;
            bool lengthAlongX = w >= h;                      // which pair the length is named along
            room.LengthM = MathF.Max(w, h) / 100;
            room.WidthM = MathF.Min(w, h) / 100;
            float fx = lengthAlongX ? ca : -sa, fz = lengthAlongX ? sa : ca;
            // The bearing is measured from -Z toward +X and folded into 0 to 180. Adding 180 first
            // makes a negative remainder positive, so -30 becomes 150.
            room.LongAxisDeg = ((MathF.Atan2(fx, -fz) * 180 / MathF.PI % 180) + 180) % 180;
        }
        room.Fill = filled.Count * _cell * _cell / best;
        room.Notches = Notches(filled, bestA, bestX, bestZ, bestX2, bestZ2);
        // How evenly the outline's cells lie around the centre: the spread of their distances
        // from it, against the mean distance.
        var radii = new List<float>();
        for (int i = 0; i < has.Length; i++)
        {
            if (outside[i]) continue;
            int x = i % cols, y = i / cols;
            // Every cell still unflooded lies inside the one-cell border, because the whole border
            // is outside and is always flooded, so these four neighbours never fall off the grid.
            if (outside[y * cols + x - 1] || outside[y * cols + x + 1] || outside[(y - 1) * cols + x] || outside[(y + 1) * cols + x])
            {
                float ex = _x0 + (x + minCol + 0.5f) * _cell - cx, ez = _z0 + (y + minRow + 0.5f) * _cell - cz;
                radii.Add(MathF.Sqrt(ex * ex + ez * ez));
            }
        }
        float mean = radii.Average();
        // The mean is floored at 1 so a room of one cell does not divide by zero.
        room.RadiusSpread = MathF.Sqrt(radii.Average(r => (r - mean) * (r - mean))) / MathF.Max(mean, 1);
    }

    /// <summary>
    /// A room's re-entrant directions: the gaps between its enclosed floor and the bounding box
    /// of its facing, on a 40 cm grid, each with the bearings of the box sides it opens onto.
    /// </summary>
    private static RoomRules.Notch[] Notches(List<(float X, float Z)> filled,
        float a, float u0, float v0, float lu, float lv)
    {
        float Car(float dx, float dz) => ((MathF.Atan2(dx, -dz) * 180 / MathF.PI % 360) + 360) % 360;
        float ca = MathF.Cos(a), sa = MathF.Sin(a);
        int cols = Math.Max(1, (int)MathF.Ceiling(lu / 40f));
        int rows = Math.Max(1, (int)MathF.Ceiling(lv / 40f));
        var floor = new bool[cols * rows];
        foreach (var (x, z) in filled)
        {
            // The index is clamped so that a centre on the far edge, or float rounding, still
            // lands inside the grid.
            int col = Math.Clamp((int)((x * ca + z * sa - u0) / 40f), 0, cols - 1);
            int row = Math.Clamp((int)((-x * sa + z * ca - v0) / 40f), 0, rows - 1);
            floor[row * cols + col] = true;
        }
        float fA = Car(ca, sa), rA = Car(-sa, ca);
        var seen = new bool[cols * rows];
        var found = new List<RoomRules.Notch>();
        var todo = new Stack<int>();
        for (int start = 0; start < floor.Length; start++)
        {
            if (floor[start] || seen[start]) continue;
            int cells = 0, sc = cols, ec = -1, sr = rows, er = -1;
            seen[start] = true; todo.Push(start);
            while (todo.TryPop(out int i))
            {
                int x = i % cols, y = i / cols;
                cells++;
                if (x < sc) sc = x; if (x > ec) ec = x; if (y < sr) sr = y; if (y > er) er = y;
                foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= cols || ny >= rows) continue;
                    int k = ny * cols + nx;
                    if (!floor[k] && !seen[k]) { seen[k] = true; todo.Push(k); }
                }
            }
            // Under three square metres, narrower than a quarter of the box either way, or
            // filling less than half of its own extent: a stray gap, not a notch.
            if (cells * 40f * 40f / 10000f < 3 || ec - sc + 1 < 0.25f * cols || er - sr + 1 < 0.25f * rows
                || cells < 0.5f * (ec - sc + 1) * (er - sr + 1))
                continue;
            var ordinals = new List<float>();
            // Touching the low-u side means the gap opens away from fA.
            if (sc == 0) ordinals.Add((fA + 180) % 360);
            if (ec == cols - 1) ordinals.Add(fA);
            if (sr == 0) ordinals.Add((rA + 180) % 360);
            if (er == rows - 1) ordinals.Add(rA);
            // Touching no side of the box it is a hole; touching three or more it is not a notch.
            if (ordinals.Count is 1 or 2) found.Add(new(ordinals.ToArray()));
        }
        return found.ToArray();
    }

    private void FindOpenings(Room room, RoomMap map, Node[] nodes, Dictionary<Node, int> index,
        int[] nb, int[] label)
    {
        // Each cell outside the room beside one of its cells, with the height of that room cell.
        var edge = new Dictionary<int, float>();
        foreach (Node c in room.Cells)
        {
            int i = index[c];
            for (int n = 0; n < 8; n++)
            {
                int j = nb[i * 8 + n];
                // When several room cells border the same outside cell, the first one's height is
                // kept.
                if (j >= 0 && label[j] != room.Id) edge.TryAdd(j, HeightOf(c));
            }
        }
        // 8-connected runs of such cells are one opening each.
        var seen = new HashSet<int>();
        foreach (int key in edge.Keys)
        {
            if (!seen.Add(key)) continue;
            var part = new List<int> { key };
            var todo = new Stack<int>([key]);
            while (todo.TryPop(out int i))
                for (int n = 0; n < 8; n++)
                {
                    int j = nb[i * 8 + n];
                    if (j >= 0 && edge.ContainsKey(j) && seen.Add(j)) { part.Add(j); todo.Push(j); }
                }
            float floorY = part.Average(g => edge[g]);
            var o = new Opening
            {
                At = part.Select(g => CentreOf(nodes[g])).Aggregate(Vector3.Zero, (s, p) => s + p) / part.Count,
            };
            // Its width: the longest distance between two of its cells, plus one cell.
            {
                var opens = part.Select(g => CentreOf(nodes[g])).ToList();
                float a = 0;
                foreach (var p in opens)
                    foreach (var q in opens)
                        a = MathF.Max(a, Flat(p, q));
                // The distance runs between centres, so one cell is added. Two adjacent 20 cm
                // cells give 0.4 m.
                o.WidthM = (a + _cell) / 100;
            }
            // The commonest neighbouring room must hold at least half of all the opening's cells,
            // unassigned ones included; 5 of 10 is enough. It is never this room, because edge
            // holds only cells labelled otherwise.
            if (part.Where(g => label[g] >= 0).GroupBy(g => label[g])
                .MaxBy(g => g.Count())?.Key is { } to && part.Count(g => label[g] == to) * 2 >= part.Count)
            {
                o.ToRoom = to;
                o.RiseCm = part.Where(g => label[g] == to).Average(g => HeightOf(nodes[g])) - floorY;
            }
            else
            {
                // Not mostly one room: walk the unassigned cells beyond the opening, nearest first,
                // collecting the rooms they reach and the largest rise within reach of the mouth.
                var back = new Dictionary<int, float>();
                var pq = new PriorityQueue<int, float>();
                foreach (int g in part.Where(g => label[g] < 0)) { back[g] = 0; pq.Enqueue(g, 0); }
                float maxRise = 0;
                while (pq.TryDequeue(out int i, out float dist))
                {
                    // PriorityQueue cannot lower a priority, so a shorter path enqueues the cell
                    // again and the stale entry is dropped here.
                    if (dist > back[i]) continue;                            // a later, replaced entry
                    if (dist <= RiseReachCm)
                    {
                        float h = HeightOf(nodes[i]) - floorY;
                        // This keeps the signed height of largest size, so a drop of 120 cm
                        // outweighs a climb of 80 cm. The walk goes on past RiseReachCm only to
                        // find LeadsTo.
                        if (MathF.Abs(h) > MathF.Abs(maxRise)) maxRise = h;
                    }
                    for (int n = 0; n < 8; n++)
                    {
                        int j = nb[i * 8 + n];
                        if (j < 0) continue;
                        if (label[j] >= 0)
                        {
                            if (label[j] != room.Id && !o.LeadsTo.Contains(label[j])) o.LeadsTo.Add(label[j]);
                            continue;
                        }
                        // The first four of the eight neighbours are taken as straight steps and
                        // the rest as diagonals of √2 cells.
                        float nd = dist + (n < 4 ? _cell : _cell * 1.4142f);
                        if (!back.TryGetValue(j, out float old) || nd < old)
                        {
                            back[j] = nd;
                            pq.Enqueue(j, nd);
                        }
                    }
                }
                o.RiseCm = maxRise;
                o.PassageM2 = back.Count * _cell * _cell / 10000f;
                o.PassageNodes = back.Keys.ToList();
                // This is -1 when every cell of the opening belongs to some room.
                o.Contact = part.FirstOrDefault(g => label[g] < 0, -1);
                // Leading nowhere, it is kept only when there is room enough to pass and go somewhere.
                if (o.LeadsTo.Count == 0 && (o.PassageM2 < 3 || o.WidthM < SliverM
                    || (o.PassageM2 < 6 && MathF.Abs(maxRise) < 100))) continue;
            }
            room.Openings.Add(o);
        }
    }

    /// <summary>
    /// The regions of the space reachable from a point, named after the given landmarks. Kept per
    /// space and set of landmarks; <c>null</c> when the point does not snap onto the walkable grid.
    /// </summary>
    internal StreetMap? Streets(Vector3 around, bool outdoors, IReadOnlyList<Landmark> landmarks, string? placeName = null)
    {
        if (!TrySnap(around, out Node start, 8)) return null;
        // The key depends on landmark order, so the same landmarks in another order build a
        // separate map.
        string landKey = string.Join("|", landmarks.Select(l => l.Name)) + "#" + placeName;
        int gen;
        lock (_streetMaps)
        {
            foreach (var s in _streetMaps)
                if (s.Space.Contains(start) && s.LandmarkKey == landKey) return s;
            // The generation is read under the lock, so an invalidation during the unlocked build
            // is caught below.
            gen = _streetsGen;
        }
        var space = Reachable(start);
        var built = BuildStreets(space);                                        // seconds of work; not under the lock
        built.Space = space;
        NameStreets(built, outdoors, landmarks, placeName);
        built.LandmarkKey = landKey;
        lock (_streetMaps)
        {
            // Another caller may have built the same map meanwhile; theirs is the one kept.
            foreach (var known in _streetMaps)
                if (known.Space.Contains(start) && known.LandmarkKey == landKey) return known;
            // Not published if the maps were invalidated mid-build.
            if (gen != _streetsGen) return built;
            // At most two maps are kept for the space around one point; the oldest makes way.
            var over = _streetMaps.Where(known => known.Space.Contains(start)).ToList();
            // Maps are appended in order, so the first match is the oldest.
            if (over.Count >= 2) _streetMaps.Remove(over[0]);
            _streetMaps.Add(built);
            return built;
        }
    }

    /// <summary>
    /// A region's own facing: the principal axis of its cells' centres — plus the direction from
    /// their mean to the nearest cell of each neighbouring region.
    /// </summary>
    internal (float Long, List<(float X, float Z)> Neighbours) StreetShape(StreetMap map, Region r)
    {
        var pts = r.Cells.Select(CentreOf).ToList();
        // A region without cells has no facing and no neighbours.
        if (pts.Count == 0) return (0, new());
        float mx = pts.Average(p => p.X), mz = pts.Average(p => p.Z);
        // The region's principal axis, from the spread of its cell centres about their mean.
        float axx = pts.Sum(p => (p.X - mx) * (p.X - mx)), ayy = pts.Sum(p => (p.Z - mz) * (p.Z - mz)),
            axz = pts.Sum(p => (p.X - mx) * (p.Z - mz));
        // This is the principal axis of the 2×2 covariance. The direction (cos θ, sin θ) is in X
        // and Z.
        float theta = 0.5f * MathF.Atan2(2 * axz, axx - ayy);
        float ca = MathF.Cos(theta), sa = MathF.Sin(theta);
        // The same bearing convention as LongAxisDeg: from -Z toward +X, folded into 0 to 180.
        float lng = ((MathF.Atan2(ca, -sa) * 180 / MathF.PI % 180) + 180) % 180;
        var neighbours = new List<(float X, float Z)>();
        foreach (int n in r.Neighbours)
            if (n >= 0 && n < map.Regions.Count && map.Regions[n].Cells.Count > 0)
            {
                // The cell nearest the region's mean is used, not the one nearest its edge.
                var near = map.Regions[n].Cells.Select(CentreOf).MinBy(c => (c.X - mx) * (c.X - mx) + (c.Z - mz) * (c.Z - mz));
                neighbours.Add((near.X - mx, near.Z - mz));
            }
        return (lng, neighbours);
    }

    /// <summary>
    /// The region of a street map a point stands in, or <c>null</c>.
    /// </summary>
    internal Region? RegionAt(StreetMap map, Vector3 position)
    {
        return TrySnap(position, out Node start, 2) && map.RegionOf.TryGetValue(start, out int r)
            ? map.Regions[r] : null;
    }

    /// <summary>The neighbouring nodes a node steps onto, each with the length of the step.</summary>
    private IEnumerable<(Node Node, float Length)> Steps(Node n)
    {
        int ci = n.Cell % _w, cj = n.Cell / _w;
        float y = HeightOf(n);
        for (int dj = -1; dj <= 1; dj++)
            for (int di = -1; di <= 1; di++)
            {
                if (di == 0 && dj == 0) continue;
                // A negative level means there is no step onto that cell.
                int level = Neighbour(ci + di, cj + dj, y);
                if (level >= 0)
                    yield return (new Node((cj + dj) * _w + ci + di, level), (di != 0 && dj != 0 ? 1.4142f : 1f) * _cell);
            }
    }
}
