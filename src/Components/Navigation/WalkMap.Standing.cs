/*
 * Answers standing and pathfinding questions on a layered walk grid, where each tile index j * _w
 * + i holds a column of floor heights (layers) with open and safe flags per layer. SetClosedDoors
 * seals the tiles under closed doors and beams into _closed and drops the derived caches (roomy
 * flags, islands, street and room maps), so later snaps and searches see the new seal. Most
 * queries snap a world point to a node with TrySnap, take that node's island, pick a goal with
 * NearestWhere or NearestGoal inside a 300 cm square, and hand start and goal to AStar, which
 * smooths its result. ClearRing, BodyFits, HigherNear and the cached Roomy flags grade how much
 * room a body has around a tile. Neighbour steps between tiles from a given height, and a negative
 * layer means no floor there.
 */
namespace p5r.accessibility.Components.Navigation;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

internal sealed partial class WalkMap
{
    /// <summary>
    /// Seals closed doors and beams off the walkable grid, at their own heights, and drops every
    /// answer derived from the old seal.
    /// </summary>
    internal void SetClosedDoors(IReadOnlyList<(Vector3 middle, float fx, float fz)> doors,
        IReadOnlyList<BeamLine.Beam>? walls = null)
    {
        // Null beams count as none, so the key and the loops below treat them like an empty list.
        walls ??= [];
        // The key lists each door and beam middle rounded to whole units, e.g. a door at (1234.6,
        // 0, -88.2) gives "1235,-88"; beams carry a "beam" prefix so a door and a beam at the same
        // spot differ. Only the middles enter the key, so equal middles in equal order count as
        // the same seal.
        var key = string.Join(";",
            doors.Select(d => $"{d.middle.X:F0},{d.middle.Z:F0}")
                .Concat(walls.Select(w => $"beam {w.Middle.X:F0},{w.Middle.Y:F0}")));
        // The compare and the store of the new key and lists happen together under _cacheLock.
        lock (_cacheLock)
        {
            if (key == _closedKey) return; // same doors and beams: the seal is already in place
            _closedKey = key;
            _doorList = doors.ToList();
            _wallList = walls.ToList();
        }
        Dictionary<int, float>? closed;
        // Starts from a copy of _sealed so those seals are kept without altering _sealed itself.
        // With no _sealed and nothing to close the map is null, which TrySnap reads as nothing
        // sealed. The null case arises only when both lists are empty, so the ! on closed below
        // never runs on null.
        closed = _sealed != null ? new Dictionary<int, float>(_sealed) : doors.Count == 0 && walls.Count == 0 ? null : [];
        foreach (var (c, fx, fz) in doors)
        {
            // the leaf: 160 cm each way along the door, DoorThick each way across it
            float sx = -fz, sz = fx;
            // Stepping by half a cell keeps the sweep from skipping a tile between samples. Each
            // marked tile stores the door's own height, which TrySnap compares against so that
            // only floors within 200 cm of it are sealed.
            for (float along = -160f; along <= 160f; along += _cell * .5f)
                for (float across = -DoorThick; across <= DoorThick; across += _cell * .5f)
                {
                    int ix = CellX(c.X + sx * along + fx * across), jx = CellZ(c.Z + sz * along + fz * across);
                    // Samples falling outside the grid are dropped; a later door or beam over the
                    // same tile overwrites its stored height.
                    if (ix >= 0 && jx >= 0 && ix < _w && jx < _h) closed![jx * _w + ix] = c.Y;
                }
        }
        foreach (var wall in walls)
        {
            // the beam's rectangle, 50 cm past each of its sides
            float along = Vector2.Distance(wall.A, wall.B), across = Vector2.Distance(wall.A, wall.C);
            // A beam with a zero side would divide by zero in the interpolation below, so it is
            // skipped.
            if (along <= 0f || across <= 0f) continue;
            for (float ta = -50f; ta <= along + 50f; ta += _cell * .5f)
                for (float tc = -50f; tc <= across + 50f; tc += _cell * .5f)
                {
                    // ta / along and tc / across are fractions of each side that run below 0 and
                    // above 1 to cover the 50 cm margin; a 200 cm side gives ta from -50 to 250,
                    // fractions -0.25 to 1.25.
                    var m = wall.A + (wall.B - wall.A) * (ta / along) + (wall.C - wall.A) * (tc / across);
                    int ix = CellX(m.X), jx = CellZ(m.Y);
                    if (ix >= 0 && jx >= 0 && ix < _w && jx < _h) closed![jx * _w + ix] = wall.Y;
                }
        }
        // TrySnap copies _closed into a local once per call, so a single snap uses one map
        // throughout.
        _closed = closed;
        // Each cache below was derived from the old seal, so each is dropped under its own lock.
        // Roomy rebuilds its flags on next use, and the street and room generation counters are
        // bumped.
        lock (_roomyLock) Volatile.Write(ref _roomy, null);
        lock (_cacheLock) _lastField = null;
        lock (_streetMaps) { _streetMaps.Clear(); _streetsGen++; }
        lock (_islands) _islands.Clear();
        lock (_roomMaps) { _roomMaps.Clear(); _roomsGen++; }
        Utils.Log($"[WalkMap] {doors.Count} locked door(s), {walls.Count} beam(s) closed: {key}");
    }

    /// <summary>
    /// Layer n.Layer of the column at tile n.Cell holds that floor's height.
    /// </summary>
    private float HeightOf(Node n) => _heights[n.Cell][n.Layer];

    /// <summary>The world point of a node's tile centre, at the tile's floor height.</summary>
    internal Vector3 CentreOfNode(Node n) => CentreOf(n);

    /// <summary>
    /// The tile index splits back into column Cell % _w and row Cell / _w, and the .5 puts the
    /// point at the tile's middle; with _w 100, Cell 205 is column 5, row 2.
    /// </summary>
    private Vector3 CentreOf(Node n) => new(_x0 + (n.Cell % _w + .5f) * _cell, HeightOf(n), _z0 + (n.Cell / _w + .5f) * _cell);

    /// <summary>The grid's verdict on one spot: 0 no floor, 1 floor, 2 safe floor.</summary>
    internal int OpenAt(float x, float y, float z)
    {
        // r is the layer Neighbour finds for tile (i, j) from height y; negative means no floor
        // there.
        int i = CellX(x), j = CellZ(z); int r = Neighbour(i, j, y);
        if (r < 0) return 0;
        return _safe[j * _w + i][r] ? 2 : 1;
    }

    /// <summary>
    /// Pulls a walk's end back towards where it came from until the body has room around it; failing
    /// that, the first safe tile on the way back, and failing that the end itself.
    /// </summary>
    internal Vector3 SafeStop(Vector3 before, Vector3 end)
    {
        // The end is matched to a floor at its own height; with none it is returned untouched, as
        // there is no floor to pull back along.
        int i = CellX(end.X), j = CellZ(end.Z); int r = Neighbour(i, j, end.Y);
        if (r < 0) return end;
        float y = _heights[j * _w + i][r];
        // Room means ClearRing with ring 2: all 25 tiles of the 5 by 5 square around the tile have
        // floor from this height.
        if (ClearRing(i, j, y, 2)) return end;
        float dx = before.X - end.X, dz = before.Z - end.Z, len = MathF.Sqrt(dx * dx + dz * dz);
        // With under 1 cm between the two points there is no direction to back along.
        if (len < 1f) return end;
        Vector3? fallback = null;
        // Half-cell steps along the unit direction back toward before, no farther than the walk
        // itself or 100 cm; with a 20 cm cell that is 10 cm steps, ten at most.
        for (float t = _cell / 2; t <= MathF.Min(len, 100f); t += _cell / 2) // at most 100 cm back
        {
            float bx = end.X + dx / len * t, bz = end.Z + dz / len * t;
            int bi = CellX(bx), bj = CellZ(bz);
            // Each step looks for floor from the last height found, so the probe follows slopes
            // and steps; losing the floor ends the search.
            int e = Neighbour(bi, bj, y); if (e < 0) break;
            y = _heights[bj * _w + bi][e];
            // A roomy tile returns its centre, not the probe point.
            if (ClearRing(bi, bj, y, 2)) return CentreOf(new Node(bj * _w + bi, e));
            // ??= keeps only the first safe tile met, the one nearest the end.
            if (_safe[bj * _w + bi][e]) fallback ??= CentreOf(new Node(bj * _w + bi, e));
        }
        return fallback ?? end;
    }

    /// <summary>How many rings of open floor surround the spot: 2, 1, or 0 (none, or no floor).</summary>
    internal int BodyRoom(Vector3 p)
    {
        int i = CellX(p.X), j = CellZ(p.Z); int r = Neighbour(i, j, p.Y);
        if (r < 0) return 0;
        float y = _heights[j * _w + i][r];
        // A clear ring of 2 contains the ring of 1, so testing 2 first returns the larger count.
        for (int ring = 2; ring > 0; ring--)
            if (ClearRing(i, j, y, ring)) return ring;
        return 0;
    }

    /// <summary>
    /// A path to a spot near <paramref name="to"/> where a body can stand, on the walker's own island.
    /// </summary>
    internal List<Vector3>? FindStandingPath(Vector3 from, Vector3 to, bool wide = false,
        Func<float, float, bool>? keepOff = null, Func<float, float, bool>? avoid = null)
    {
        // A start that snaps to no floor within TrySnap's default eight rings gives no path.
        if (!TrySnap(from, out var start)) return null;
        var island = IslandSet(start);
        // Free rejects tile centres that either keepOff or avoid marks.
        bool Free(int i, int j)
        {
            float x = _x0 + (i + .5f) * _cell, z = _z0 + (j + .5f) * _cell;
            return (keepOff == null || !keepOff(x, z)) && (avoid == null || !avoid(x, z));
        }
        // Two candidates are sought: the nearest tile where a body fits along both axes, and the
        // nearest with a clear ring of 1, a 3 by 3 square of floor.
        bool fits = NearestWhere(to, island, (i, j, h) => Free(i, j) && BodyFits(i, j, h), out var fitGoal, out float fitDist);
        bool clear = NearestWhere(to, island, (i, j, h) => Free(i, j) && ClearRing(i, j, h, 1), out var clearGoal, out float clearDist);
        // With neither, an ordinary path toward to is found, ignoring wide, and its last point is
        // re-targeted to the nearest free tile on the island, so the walk still ends on the
        // walker's island.
        if (!fits && !clear)
        {
            var path = FindPath(from, to, false, avoid);
            if (path == null || path.Count <= 0) return null;
            if (!NearestWhere(path[^1], island, (i, j, h) => Free(i, j), out var end, out _)) return null;
            return AStar(start, end, wide, avoid);
        }
        // The fitting goal wins unless the clear goal is at least 100 cm nearer: fitDist 250 with
        // clearDist 120 picks the clear goal (220 <= 250), while clearDist 180 keeps the fitting
        // one. When nothing fits, clear must hold and its goal is used.
        return AStar(start, !fits || clear && clearDist + 100f <= fitDist ? clearGoal : fitGoal, wide, avoid);
    }

    /// <summary>
    /// The spot at the ledge ahead along (fx, fz), within reach, set back LedgeBackCm from the edge;
    /// from a spot off the floor, the first floor behind it.
    /// </summary>
    internal Vector3 ToLedge(Vector3 spot, float fx, float fz, float reach)
    {
        // Only three rings are searched; with no floor the spot is pushed the full reach along the
        // direction.
        if (!TrySnap(spot, out var n, 3)) return spot + new Vector3(fx, 0f, fz) * reach;
        float y = HeightOf(n);
        // The spot's own tile has no floor at the snapped height, so the spot lies off the floor
        // and the search runs backwards against (fx, fz).
        if (Neighbour(CellX(spot.X), CellZ(spot.Z), y) < 0)
        {
            // 10 cm steps back, up to reach; the first floor found is returned at its own height.
            for (float d = 10f; d <= reach; d += 10f)
            {
                float bx = spot.X - fx * d, bz = spot.Z - fz * d;
                int bi = CellX(bx), bj = CellZ(bz); int r = Neighbour(bi, bj, y);
                if (r >= 0) return new Vector3(bx, _heights[bj * _w + bi][r], bz);
            }
            // No floor behind within reach: the spot keeps its x and z at the snapped floor's
            // height.
            return new Vector3(spot.X, y, spot.Z);
        }
        var edge = new Vector3(spot.X, y, spot.Z);
        // Walks forward 10 cm at a time, following floor heights, and remembers the last point
        // still on floor; with reach 200 and the floor ending between 130 and 140 cm, the edge is
        // the 130 cm point.
        for (float d = 10f; d <= reach; d += 10f)
        {
            float ex = spot.X + fx * d, ez = spot.Z + fz * d;
            int ei = CellX(ex), ej = CellZ(ez); int r = Neighbour(ei, ej, y);
            if (r < 0) break;
            y = _heights[ej * _w + ei][r];
            edge = new Vector3(ex, y, ez);
        }
        // Steps back from the edge by LedgeBackCm; if that point has no floor at the edge's
        // height, the edge itself is returned.
        var settled = edge - new Vector3(fx, 0f, fz) * LedgeBackCm;
        return Neighbour(CellX(settled.X), CellZ(settled.Z), y) < 0 ? edge : settled;
    }

    /// <summary>Where a walker starting at <paramref name="from"/> can stand inside the zone.</summary>
    internal Vector3? StandIn(PromptZone zone, Vector3 from, float y, Func<float, float, bool>? keepOff = null)
    {
        // Both the snap and TryStand must succeed; only the stop point is returned, not the tile.
        if (!TrySnap(from, out var start) || !TryStand(zone, start, y, out _, out var stop, keepOff)) return null;
        return stop;
    }

    /// <summary>
    /// The roomy standing spot nearest the zone's centre, on an island of at least PocketCells tiles,
    /// wherever the walker is.
    /// </summary>
    internal Vector3? StandAnywhere(PromptZone zone, float y)
    {
        if (!zone.HasArea) return null;
        // A box zone (Shape 2) reaches as far as its farthest corner from the centre; other shapes
        // use their radius. Centre and corners are 2-D with Y as world Z.
        float reach = zone.Shape == 2
            ? new[] { zone.C0, zone.C1, zone.C2, zone.C3 }.Max(c => Vector2.Distance(c, zone.Centre))
            : zone.Radius;
        // NaN, infinite or negative reaches give no spot instead of an unbounded or empty scan.
        if (!float.IsFinite(reach) || reach < 0f) return null;
        int ci = CellX(zone.Centre.X), cj = CellZ(zone.Centre.Y);
        // The scanned square is one cell wider than the reach, capped at the grid size; reach 95
        // with a 20 cm cell gives ceil(115 / 20) = 6 rings.
        int ring = (int)MathF.Min(MathF.Ceiling((reach + _cell) / _cell), Math.Max(_w, _h));
        Vector3? best = null;
        float bestD = float.MaxValue;
        // Held over the whole scan because island sizes are read from _islands, which
        // SetClosedDoors clears under this same lock.
        lock (_islands)
        {
            for (int j = cj - ring; j <= cj + ring; j++)
                for (int i = ci - ring; i <= ci + ring; i++)
                {
                    if (i < 0 || j < 0 || i >= _w || j >= _h) continue;
                    var col = _heights[j * _w + i];
                    if (col == null) continue;
                    float x = _x0 + (i + .5f) * _cell, z = _z0 + (j + .5f) * _cell;
                    float d = (x - zone.Centre.X) * (x - zone.Centre.X) + (z - zone.Centre.Y) * (z - zone.Centre.Y);
                    // A tile no nearer the centre than the current best, or whose centre lies
                    // outside the zone, is skipped before its layers are tested.
                    if (d >= bestD || !zone.Contains(x, z)) continue;
                    // A layer qualifies when open, within 120 cm of y, the one Neighbour picks
                    // from its own height, ringed by a 3 by 3 square of floor, and on an island of
                    // at least PocketCells tiles; the tile's first such layer is taken.
                    for (int r = 0; r < col.Length; r++)
                        if (_open[j * _w + i][r] && MathF.Abs(col[r] - y) <= 120f && Neighbour(i, j, col[r]) == r
                            && ClearRing(i, j, col[r], 1) && _islands[IslandIndex(new Node(j * _w + i, r))].Count >= PocketCells)
                        {
                            best = new Vector3(x, col[r], z);
                            bestD = d;
                            break;
                        }
                }
        }
        // Null when no tile in the square qualifies.
        return best;
    }

    /// <summary>
    /// Loosens its demand step by step: a tile inside the zone where a body fits, then one with a 3
    /// by 3 clear square, then any free tile inside. When no tile centre is inside, it takes the
    /// nearest free tile whose centre lies within 12 cm of a point well inside the zone, and
    /// returns that point as stop while cell stays the tile.
    /// </summary>
    private bool TryStand(PromptZone zone, Node start, float y, out Node cell, out Vector3 stop, Func<float, float, bool>? keepOff = null)
    {
        var island = IslandSet(start);
        var c = CentreOf(start);
        // AimFrom gives a 2-D point, Y being world Z, as seen from the start's tile centre; each
        // search measures from it at height y, within NearestWhere's 300 cm.
        var aim = zone.AimFrom(c.X, c.Z);
        var target = new Vector3(aim.X, y, aim.Y);
        // stop must be set before any return; it stays default when false is returned.
        stop = default;
        bool Inside(int i, int j) => zone.Contains(_x0 + (i + .5f) * _cell, _z0 + (j + .5f) * _cell);
        bool Free(int i, int j) => keepOff == null || !keepOff(_x0 + (i + .5f) * _cell, _z0 + (j + .5f) * _cell);
        // || short-circuits, so a looser search runs only when the stricter one found nothing, and
        // cell holds the tile of the one that succeeded.
        if (NearestWhere(target, island, (i, j, h) => Inside(i, j) && Free(i, j) && BodyFits(i, j, h), out cell, out _)
            || NearestWhere(target, island, (i, j, h) => Inside(i, j) && Free(i, j) && ClearRing(i, j, h, 1), out cell, out _)
            || NearestWhere(target, island, (i, j, h) => Inside(i, j) && Free(i, j), out cell, out _))
        {
            stop = CentreOf(cell);
            return true;
        }
        if (!NearestWhere(target, island,
                (i, j, h) => Free(i, j) && Nudged(zone, _x0 + (i + .5f) * _cell, _z0 + (j + .5f) * _cell) != null,
                out cell, out _))
            return false;
        var centre = CentreOf(cell);
        // The predicate already showed Nudged finds a point for this same tile centre, so .Value
        // is present.
        var nudged = Nudged(zone, centre.X, centre.Z)!.Value;
        // The nudged x and z keep the tile's floor height.
        stop = new Vector3(nudged.X, centre.Y, nudged.Y);
        return true;
    }

    /// <summary>A point up to 12 cm from (x, z) that lies well inside the zone.</summary>
    private static Vector2? Nudged(PromptZone zone, float x, float z)
    {
        // Six radii, 2 to 12 cm in 2 cm steps, each tried in eight directions 45 degrees apart
        // starting along +x, 48 probes at most; the smaller radius is always tried first.
        for (float d = 2f; d <= 12f; d += 2f)
            for (int k = 0; k < 8; k++)
            {
                float a = k * MathF.PI / 4f;
                float nx = x + MathF.Cos(a) * d, nz = z + MathF.Sin(a) * d;
                if (zone.ContainsWell(nx, nz, 2f)) return new Vector2(nx, nz);
            }
        return null;
    }

    /// <summary>A path into the zone, to a spot a body can stand on; empty when already there.</summary>
    internal List<Vector3>? FindStandingPathIn(Vector3 from, PromptZone zone, float y, bool wide = false,
        Func<float, float, bool>? keepOff = null, Func<float, float, bool>? avoid = null)
    {
        // Already within the zone's reach and within 120 cm of its height: an empty path means
        // nothing to walk, unlike null for failure.
        if (zone.Reaches(from.X, from.Z) && MathF.Abs(from.Y - y) < 120f) return [];
        // The stand spot shuns tiles either filter marks, while AStar below gets only avoid, so
        // keepOff limits where the walk ends, not where it passes.
        Func<float, float, bool>? shun = avoid == null ? keepOff : (x, z) => avoid(x, z) || keepOff != null && keepOff(x, z);
        if (!TrySnap(from, out var start) || !TryStand(zone, start, y, out var cell, out var stop, shun)) return null;
        var path = AStar(start, cell, wide, avoid);
        if (path == null) return null;
        // The A* path ends at the tile centre; a nudged stop more than half a centimetre from it
        // is appended as the last point.
        if (Vector2.Distance(new Vector2(stop.X, stop.Z), new Vector2(CentreOf(cell).X, CentreOf(cell).Z)) > .5f) path.Add(stop);
        return path;
    }

    /// <summary>Whether at least four tiles of floor run through the tile both east-west and north-south.</summary>
    private bool BodyFits(int i, int j, float y)
    {
        // Span counts the tile plus up to three floor tiles each way along (di, dj), following
        // heights from tile to tile and stopping at the first gap, so it ranges 1 to 7.
        int Span(int di, int dj)
        {
            int span = 1;
            foreach (int sign in new[] { 1, -1 })
            {
                float h = y;
                for (int k = 1; k < 4; k++)
                {
                    int x = i + di * sign * k, z = j + dj * sign * k;
                    int r = Neighbour(x, z, h);
                    if (r < 0) break;
                    h = _heights[z * _w + x][r];
                    span++;
                }
            }
            return span;
        }
        // Two tiles east, one west and the tile itself give 4 and pass; one each way gives 3 and
        // fails.
        return Span(1, 0) >= 4 && Span(0, 1) >= 4;
    }

    /// <summary>The island tile within 300 cm of <paramref name="to"/>, nearest to it, that satisfies <paramref name="holds"/>.</summary>
    private bool NearestWhere(Vector3 to, HashSet<Node> island, Func<int, int, float, bool> holds, out Node goal, out float distance)
    {
        // goal and distance keep these values when false is returned.
        goal = default;
        distance = float.MaxValue;
        // The 90000 limit is 300 squared, so only tile centres within 300 cm horizontally count;
        // with a 25 cm cell ring is 12.
        int ci = CellX(to.X), cj = CellZ(to.Z), ring = (int)MathF.Ceiling(300f / _cell);
        float best = 90000f;
        for (int j = cj - ring; j <= cj + ring; j++)
            for (int i = ci - ring; i <= ci + ring; i++)
            {
                if (i < 0 || j < 0 || i >= _w || j >= _h) continue;
                var col = _heights[j * _w + i];
                if (col == null) continue;
                float x = _x0 + (i + .5f) * _cell, z = _z0 + (j + .5f) * _cell;
                float d = (x - to.X) * (x - to.X) + (z - to.Z) * (z - to.Z);
                // Squared horizontal distance; height only filters the layers below.
                if (d >= best) continue;
                for (int r = 0; r < col.Length; r++)
                    if (MathF.Abs(col[r] - to.Y) <= 120f && island.Contains(new Node(j * _w + i, r)) && holds(i, j, col[r]))
                    {
                        best = d;
                        goal = new Node(j * _w + i, r);
                        break;
                    }
            }
        if (best >= 90000f) return false;
        // Returned as a true distance in centimetres, which FindStandingPath compares between its
        // two candidate goals.
        distance = MathF.Sqrt(best);
        return true;
    }

    /// <summary>The nearest tile centre within 100 cm that has two rings of open floor around it.</summary>
    internal Vector3 SafeNear(Vector3 p)
    {
        // A point that snaps nowhere is returned unchanged.
        if (!TrySnap(p, out var n)) return p;
        float h = HeightOf(n); float best = 1e30f; Vector3? pick = null;
        // s is 100 cm in whole cells, truncated; the scan covers a square, so its corner tiles lie
        // up to about 141 cm away.
        int i = CellX(p.X), j = CellZ(p.Z), s = (int)(100f / _cell);
        for (int dj = j - s; dj <= j + s; dj++) for (int di = i - s; di <= i + s; di++)
        {
            // Floor in each tile is sought from the snapped height h, and the two-ring test then
            // uses that tile's own height.
            int r = Neighbour(di, dj, h); if (r < 0 || !ClearRing(di, dj, _heights[dj * _w + di][r], 2)) continue;
            var c = CentreOf(new Node(dj * _w + di, r)); float d = (c.X - p.X) * (c.X - p.X) + (c.Z - p.Z) * (c.Z - p.Z);
            if (d < best) { best = d; pick = c; }
        }
        // With no roomy tile in range, the snapped tile's centre is returned.
        return pick ?? CentreOf(n);
    }

    /// <summary>Whether the tile is open with three rings of open floor around it.</summary>
    private bool Roomy(Node n)
    {
        // The flags are built once for the whole grid and reused until SetClosedDoors sets _roomy
        // back to null.
        var v = Volatile.Read(in _roomy);
        if (v == null)
        {
            lock (_roomyLock)
            {
                // Re-read under the lock: another thread may have built the array while this one
                // waited, and building again would cost a full grid pass.
                v = _roomy;
                if (v == null)
                {
                    v = new bool[_w * _h][];
                    for (int j = 0; j < _h; j++)
                        for (int i = 0; i < _w; i++)
                        {
                            int c = j * _w + i;
                            // Tiles with no height column keep a null row, which the lookup below
                            // reads as not roomy.
                            if (_heights[c] is not { } row) continue;
                            v[c] = new bool[row.Length];
                            for (int r = 0; r < row.Length; r++)
                                v[c][r] = _open[c][r] && ClearRing(i, j, row[r], 3);
                        }
                    // Published only after every row is filled, so readers on the unlocked path
                    // never get a partly built array.
                    Volatile.Write(ref _roomy, v);
                }
            }
        }
        return v[n.Cell]?[n.Layer] ?? false;
    }

    /// <summary>
    /// Checks every tile of the square of side 2 * ring + 1 centred on (i, j), the centre included,
    /// for floor found from height y: ring 1 is 9 tiles, ring 2 is 25. Every tile is looked up from
    /// the same y, not from its neighbour's height as BodyFits does.
    /// </summary>
    private bool ClearRing(int i, int j, float y, int ring)
    {
        for (int a = -ring; a <= ring; a++)
            for (int b = -ring; b <= ring; b++)
                if (Neighbour(i + b, j + a, y) < 0) return false;
        return true;
    }

    /// <summary>
    /// Whether a body can stand somewhere in a box zone at about height <paramref name="y"/>, without
    /// anything overhead lower than a body; true too when the zone holds no such floor at all.
    /// </summary>
    internal bool BodyStandsIn(PromptZone zone, float y)
    {
        // Only box zones are checked; any other shape counts as standable.
        if (zone.Shape != 2) return true;
        float xmin = MathF.Min(MathF.Min(zone.C0.X, zone.C1.X), MathF.Min(zone.C2.X, zone.C3.X));
        float xmax = MathF.Max(MathF.Max(zone.C0.X, zone.C1.X), MathF.Max(zone.C2.X, zone.C3.X));
        float zmin = MathF.Min(MathF.Min(zone.C0.Y, zone.C1.Y), MathF.Min(zone.C2.Y, zone.C3.Y));
        float zmax = MathF.Max(MathF.Max(zone.C0.Y, zone.C1.Y), MathF.Max(zone.C2.Y, zone.C3.Y));
        // Summing the four bounds turns any NaN or infinity into a non-finite total, caught in one
        // test.
        if (!float.IsFinite(xmin + xmax + zmin + zmax)) return true;
        int x0 = Math.Max(0, CellX(xmin)), z0 = Math.Max(0, CellZ(zmin));
        int x1 = Math.Min(_w - 1, CellX(xmax)), z1 = Math.Min(_h - 1, CellZ(zmax));
        if (x1 < x0 || z1 < z0) return true; // nothing walkable inside to stand in
        // The overhead check covers a disc of 40 cm in whole cells, rounded up; 2 cells with a 25
        // cm cell.
        int any = (int)MathF.Ceiling(40f / _cell);
        bool scanned = false;
        for (int j = z0; j <= z1; j++)
            for (int i = x0; i <= x1; i++)
            {
                float cx = _x0 + (i + .5f) * _cell;
                float cz = _z0 + (j + .5f) * _cell;
                if (!zone.Contains(cx, cz)) continue;
                var col = _heights[j * _w + i];
                if (col == null) continue;
                for (int r = 0; r < col.Length; r++)
                {
                    // Only open layers within 100 cm of y are candidates, and each marks that the
                    // zone had floor to test.
                    if (!_open[j * _w + i][r] || MathF.Abs(col[r] - y) > 100f) continue;
                    scanned = true;
                    if (!HigherNear(i, j, col[r], any)) return true; // a body can stand here
                }
            }
        // True when no candidate floor was found; false when every candidate had something low
        // overhead nearby.
        return !scanned;
    }

    /// <summary>Whether some tile within the ring stands more than a step but less than a body above height h.</summary>
    private bool HigherNear(int i, int j, float h, int ring)
    {
        // Offsets are kept to a disc, b * b + a * a <= ring * ring, so with ring 2 the corners (2,
        // 2) are skipped while (2, 1) is kept.
        for (int a = -ring; a <= ring; a++)
            for (int b = -ring; b <= ring; b++)
                if (b * b + a * a <= ring * ring)
                {
                    int x = i + b, z = j + a;
                    if (x < 0 || z < 0 || x >= _w || z >= _h) continue;
                    var col = _heights[z * _w + x];
                    if (col == null) continue;
                    foreach (float ch in col)
                        if (ch > h + MaxStep && ch <= h + BodyHeightCm) return true;
                }
        return false;
    }

    /// <summary>The open floors of the tile at (x, z) whose height lies in [low, high).</summary>
    internal IEnumerable<Vector3> OpenPointsAt(float x, float z, float low, float high)
    {
        // As an iterator, none of this runs until the result is enumerated.
        int i = CellX(x), j = CellZ(z);
        // Off-grid points and tiles without floors yield nothing.
        if (i < 0 || j < 0 || i >= _w || j >= _h || _heights[j * _w + i] is not { } hs) yield break;
        for (int r = 0; r < hs.Length; r++)
            if (_open[j * _w + i][r] && hs[r] >= low && hs[r] < high)
                yield return CentreOf(new Node(j * _w + i, r));
    }

    /// <summary>
    /// The open floor nearest <paramref name="p"/> within 120 cm of its height and
    /// <paramref name="searchCells"/> rings, skipping floors a closed door seals.
    /// </summary>
    internal bool TrySnap(Vector3 p, out Node node, int searchCells = 8)
    {
        node = default;
        int ci = CellX(p.X), cj = CellZ(p.Z);
        float best = float.MaxValue;
        var closed = _closed;
        // Rings grow outward from the point's own tile; after a find, a ring is searched only
        // while its nearest possible distance, (ring - .5) cells, squared, is below the best. With
        // a 20 cm cell a best of 900 (30 cm) found in ring 1 stops before ring 2, since 30 squared
        // is not below 900.
        for (int ring = 0; ring <= searchCells && (ring == 0 || best == float.MaxValue || (ring - .5f) * _cell * ((ring - .5f) * _cell) < best); ring++)
            for (int j = cj - ring; j <= cj + ring; j++)
                for (int i = ci - ring; i <= ci + ring; i++)
                {
                    // Only the ring's border tiles are new; inner tiles were visited by smaller
                    // rings.
                    if (Math.Max(Math.Abs(i - ci), Math.Abs(j - cj)) != ring || i < 0 || j < 0 || i >= _w || j >= _h) continue;
                    var col = _heights[j * _w + i];
                    if (col == null) continue;
                    for (int r = 0; r < col.Length; r++)
                    {
                        if (!_open[j * _w + i][r] || MathF.Abs(col[r] - p.Y) > 120f) continue;
                        // A sealed tile drops only its layers within 200 cm of the door's or
                        // beam's height, so floors on other levels of that tile stay usable.
                        if (closed != null && closed.TryGetValue(j * _w + i, out float shut) && MathF.Abs(col[r] - shut) < 200f) continue;
                        var n = new Node(j * _w + i, r);
                        // Distance is measured in 3-D from the tile centre at the layer's height,
                        // so a floor at another level counts farther than one at the point's
                        // height.
                        float d = Vector3.DistanceSquared(CentreOf(n), p);
                        if (d < best) { best = d; node = n; }
                    }
                }
        return best != float.MaxValue;
    }

    /// <summary>A path to the floor nearest <paramref name="to"/> on the walker's island, else on what it can reach.</summary>
    internal List<Vector3>? FindPath(Vector3 from, Vector3 to, bool wide = false, Func<float, float, bool>? avoid = null)
    {
        if (!TrySnap(from, out var start)) return null;
        // The goal is first taken on the start's island; if A* finds no way there, as avoid can
        // block it, the goal is re-picked from the set Reachable gives for the start and searched
        // once more.
        if (!NearestGoal(to, IslandSet(start), out var goal)) return null;
        var path = AStar(start, goal, wide, avoid);
        if (path != null) return path;
        if (!NearestGoal(to, Reachable(start), out goal)) return null;
        return AStar(start, goal, wide, avoid);
    }

    /// <summary>
    /// Same scan as NearestWhere without a predicate: the nearest tile centre within 300 cm
    /// horizontally having a layer within 120 cm of to's height that is in the given set.
    /// </summary>
    private bool NearestGoal(Vector3 to, HashSet<Node> island, out Node goal)
    {
        goal = default;
        int ci = CellX(to.X), cj = CellZ(to.Z), ring = (int)MathF.Ceiling(300f / _cell);
        float best = 90000f;
        for (int j = cj - ring; j <= cj + ring; j++)
            for (int i = ci - ring; i <= ci + ring; i++)
            {
                if (i < 0 || j < 0 || i >= _w || j >= _h) continue;
                var col = _heights[j * _w + i];
                if (col == null) continue;
                float x = _x0 + (i + .5f) * _cell, z = _z0 + (j + .5f) * _cell;
                float d = (x - to.X) * (x - to.X) + (z - to.Z) * (z - to.Z);
                if (d >= best) continue;
                for (int r = 0; r < col.Length; r++)
                    if (MathF.Abs(col[r] - to.Y) <= 120f && island.Contains(new Node(j * _w + i, r)))
                    {
                        best = d;
                        goal = new Node(j * _w + i, r);
                        break;
                    }
            }
        return best < 90000f;
    }

    private List<Vector3>? AStar(Node start, Node goal, bool wide = false, Func<float, float, bool>? avoid = null)
    {
        // No closed set is kept: a node reached again more cheaply is queued again, and an older
        // entry for it is expanded with the cost now stored.
        var open = new PriorityQueue<Node, float>();
        var cost = new Dictionary<Node, float> { [start] = 0f };
        var came = new Dictionary<Node, Node>();
        // The estimate added to each priority is the straight 3-D distance from a tile centre to
        // the goal's centre.
        var target = CentreOf(goal);
        open.Enqueue(start, 0f);
        while (open.TryDequeue(out var n, out _))
        {
            // The goal counts as reached when dequeued, not when first queued; the came links are
            // unwound into points and smoothed with the same wide and avoid.
            if (n == goal) return Smooth(Unwind(came, n), wide, avoid);
            int i = n.Cell % _w, j = n.Cell / _w;
            float y = HeightOf(n), g = cost[n];
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    if (di == 0 && dj == 0) continue;
                    // Each neighbour is sought from the current floor height, so paths follow
                    // height changes the same way as the other probes.
                    int r = Neighbour(i + di, j + dj, y);
                    if (r < 0) continue;
                    if (di != 0 && dj != 0 && (Neighbour(i + di, j, y) < 0 || Neighbour(i, j + dj, y) < 0)) continue; // no cutting corners
                    var next = new Node((j + dj) * _w + i + di, r);
                    // avoid is tested on the neighbour's centre; the start tile itself is never
                    // tested.
                    if (avoid != null && avoid(_x0 + (i + di + .5f) * _cell, _z0 + (j + dj + .5f) * _cell)) continue;
                    // The base step is a cell, or 1.4142 cells diagonally, scaled by the next
                    // tile: without wide safe tiles cost 1 and others 3; with wide roomy tiles
                    // cost 1, other safe tiles WideSafeCost and the rest 4. A 20 cm diagonal onto
                    // an unsafe tile without wide costs 1.4142 * 20 * 3, about 84.9.
                    float step = (di != 0 && dj != 0 ? 1.4142f : 1f) * _cell
                        * (wide ? Roomy(next) ? 1f : _safe[next.Cell][r] ? WideSafeCost : 4f : _safe[next.Cell][r] ? 1f : 3f);
                    float total = g + step;
                    // A neighbour already known at this cost or less is not queued again.
                    if (cost.TryGetValue(next, out float known) && known <= total) continue;
                    cost[next] = total;
                    came[next] = n;
                    open.Enqueue(next, total + Vector3.Distance(CentreOf(next), target));
                }
        }
        // The queue ran dry before the goal was dequeued: no path under these limits.
        return null;
    }
}
