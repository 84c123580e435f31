using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal sealed partial class WalkMap
{
    /// <summary>
    /// Underlying values follow declaration order: Street is 0, Crossing 1, NoWay 2.
    /// </summary>
    internal enum RegionKind
    {
        Street,
        Crossing,
        NoWay,
    }

    private static bool _movingRead;

    // ------------------------------------------------------------------
    // What the map is built from: collision files, floor pieces, moving parts.
    // ------------------------------------------------------------------

    /// <summary>Whether a field is assembled from floor pieces at run time (the Mementos levels,
    /// majors 191 to 199) rather than read from its own collision file.</summary>
    internal static bool IsAssembled(int major) => major is > 190 and < 200;

    /// <summary>
    /// A collision file: a flat list of little-endian 32-bit floats, x, y, z of each vertex, three
    /// vertices to a triangle, in game-world centimetres. Nothing else in the code fixes the form,
    /// so it is the plainest one. Null when the file can't be read.
    /// </summary>
    internal static Vector3[]? ReadTri(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var points = new Vector3[bytes.Length / 12];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 12)),
                    BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 12 + 4)),
                    BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 12 + 8)));
            return points;
        }
        catch (Exception e)
        {
            Utils.LogError($"[WalkMap] {Path.GetFileName(path)}: {e.Message}");
            return null;
        }
    }

    /// <summary>The triangles of an assembled floor: each piece's own collision file
    /// (navmesh/F{model major}_{model minor}.tri) laid on its placement. Pieces without a file are
    /// named in <paramref name="missing"/>.</summary>
    private static Vector3[] FloorTris(FloorSet floor, out string missing)
    {
        var tris = new List<Vector3>();
        var lacking = new SortedSet<string>();
        foreach (var part in floor.Parts)
        {
            Vector3[]? tile;
            lock (_tiles)
                if (!_tiles.TryGetValue((part.ModelMajor, part.ModelMinor), out tile))
                {
                    var path = Path.Combine(Utils.ModDir, "navmesh", $"F{part.ModelMajor:D3}_{part.ModelMinor:D3}.tri");
                    // A missing tile is kept as null, so its file is looked for only once.
                    tile = File.Exists(path) ? ReadTri(path) : null;
                    _tiles[(part.ModelMajor, part.ModelMinor)] = tile!;
                }
            if (tile == null) lacking.Add($"F{part.ModelMajor:D3}_{part.ModelMinor:D3}");
            else tris.AddRange(tile.Take(tile.Length / 3 * 3).Select(v => Place(v, part)));
        }
        missing = string.Join(", ", lacking);
        return tris.ToArray();
    }

    /// <summary>A piece-local point laid on the piece's placement, as the gates of its floor are
    /// laid.</summary>
    internal static Vector3 Place(Vector3 at, FloorPart piece) =>
        MementosGates.Place(at, new MementosGates.Piece(piece.ModelMajor, piece.ModelMinor, piece.Turns, piece.X, piece.Y, piece.Z));

    /// <summary>The key of a floor layout: every piece's model, turn and rounded place, in order.</summary>
    internal static string FloorKey(IReadOnlyList<FloorPart> parts) =>
        string.Join(";", parts.Select(p => $"{p.ModelMajor}_{p.ModelMinor}/{p.Turns}@{p.X:F0},{p.Y:F0},{p.Z:F0}"));

    /// <summary>The moving models of a field whose collision follows their pose; empty when none.</summary>
    internal static IReadOnlyList<Moving> MovingIn(int major, int minor)
    {
        ReadMoving();
        return _movingTable.TryGetValue((major, minor), out var list) ? list : NoMoving;
    }

    /// <summary>The doors of a field that open on their own; empty when none.</summary>
    internal static IReadOnlyList<Moving> DoorsIn(int major, int minor)
    {
        ReadMoving();
        return _doorTable.TryGetValue((major, minor), out var list) ? list : NoMoving;
    }

    /// <summary>The models that turn in place, per field and resource: the facing their laid-out
    /// pose was taken at and where it stood.</summary>
    internal static IReadOnlyDictionary<(int Major, int Minor, int ResId), (float TurnDeg, Vector3 From)> SpinTable
    {
        get
        {
            ReadMoving();
            return _spinTable;
        }
    }

    /// <summary>
    /// Reads navmesh/moving_parts.txt once. Each line is a field key and a kind: "F012_034 moving
    /// res modelMajor modelMinor state x y z ..." or the same with "door" gives one pose's triangles
    /// (state -1 is the laid-out pose); "F012_034 spin res turnDeg x y z" gives a turning model's
    /// laid-out facing and place. Lines starting with '#' are notes.
    /// </summary>
    private static void ReadMoving()
    {
        lock (_movingTable)
        {
            if (_movingRead) return;
            _movingRead = true;
            var parts = new Dictionary<(int, int, bool, int), (int, int, Dictionary<int, Vector3[]>)>();
            try
            {
                var path = Path.Combine(Utils.ModDir, "navmesh", "moving_parts.txt");
                if (File.Exists(path))
                    foreach (var line in File.ReadLines(path))
                    {
                        var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length < 7 || line.StartsWith('#') || p[0].Length != 8 || p[0][0] != 'F') continue;
                        float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                        int major = int.Parse(p[0][1..4]), minor = int.Parse(p[0][5..]), res = int.Parse(p[2]);
                        if (p[1] == "spin")
                            _spinTable[(major, minor, res)] = (F(3), new Vector3(F(4), F(5), F(6)));
                        else if (p[1] is "moving" or "door")
                        {
                            var tris = new Vector3[(p.Length - 6) / 3];
                            for (int k = 0; k < tris.Length; k++) tris[k] = new Vector3(F(6 + 3 * k), F(7 + 3 * k), F(8 + 3 * k));
                            var key = (major, minor, p[1] == "door", res);
                            if (!parts.TryGetValue(key, out var part)) parts[key] = part = (int.Parse(p[3]), int.Parse(p[4]), new());
                            part.Item3[int.Parse(p[5])] = tris;
                        }
                    }
            }
            catch (Exception e) { Utils.LogError("[WalkMap] moving_parts.txt: " + e.Message); }
            foreach (var ((major, minor, door, res), (modelMajor, modelMinor, poses)) in parts)
            {
                var table = door ? _doorTable : _movingTable;
                if (!table.TryGetValue((major, minor), out var list)) table[(major, minor)] = list = new();
                list.Add(new Moving(res, modelMajor, modelMinor, poses));
            }
        }
    }

    /// <summary>
    /// The triangles of the moving parts in the poses given: a spinning part's laid-out pose turned
    /// about where it was laid and carried to where it stands now, any other part's pose by its
    /// state. Parts given no pose are left out. Triangles wholly outside the static bounds add
    /// nothing. <paramref name="notes"/> lists what was added, "res:state" or "res:tTurn".
    /// </summary>
    private static List<Vector3> MovingTris(IReadOnlyList<Moving> parts, IReadOnlyDictionary<int, int>? anims,
        IReadOnlyDictionary<int, Spin>? spins, float minX, float maxX, float minZ, float maxZ, out string notes)
    {
        var tris = new List<Vector3>();
        var said = new List<string>();
        foreach (var m in parts)
        {
            Vector3[]? pose;
            Func<Vector3, Vector3> lay = v => v;
            if (spins != null && spins.TryGetValue(m.ResId, out var spin) && m.Poses.TryGetValue(-1, out pose))
            {
                float a = spin.TurnDeg * MathF.PI / 180f, ca = MathF.Cos(a), sa = MathF.Sin(a);
                // Facings grow from +X toward +Z, so a turn of 90 carries +X onto +Z.
                lay = v =>
                {
                    var d = v - spin.From;
                    return spin.To + new Vector3(d.X * ca - d.Z * sa, d.Y, d.X * sa + d.Z * ca);
                };
                said.Add($"{m.ResId}:t{spin.TurnDeg:F0}");
            }
            else if (anims != null && anims.TryGetValue(m.ResId, out var state) && m.Poses.TryGetValue(state, out pose))
                said.Add($"{m.ResId}:{state}");
            else continue;
            for (int t = 0; t + 2 < pose.Length; t += 3)
            {
                Vector3 a = lay(pose[t]), b = lay(pose[t + 1]), c = lay(pose[t + 2]);
                if (MathF.Max(a.X, MathF.Max(b.X, c.X)) < minX || MathF.Min(a.X, MathF.Min(b.X, c.X)) > maxX
                    || MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) < minZ || MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) > maxZ) continue;
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }
        }
        notes = string.Join(", ", said);
        return tris;
    }

    /// <summary>Whether a spot stands on the laid-out pose of a moving part: on one of its floor
    /// triangles, within StandsOnCm of its height.</summary>
    internal static bool StandsOn(Moving m, Vector3 position)
    {
        if (!m.Poses.TryGetValue(-1, out var tris)) return false;
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            var normal = Vector3.Cross(tris[t + 1] - tris[t], tris[t + 2] - tris[t]);
            float len = normal.Length();
            if (len > 0.001f && MathF.Abs(normal.Y) / len >= MinUpNormal
                && Barycentric(position.X, position.Z, tris[t], tris[t + 1], tris[t + 2], out float y)
                && MathF.Abs(position.Y - y) <= StandsOnCm)
                return true;
        }
        return false;
    }

    /// <summary>Whether a spot lies where one of this map's moving parts may stand in some pose:
    /// inside the ground bounds of a pose, and no more than head room above or below it.</summary>
    internal bool MovingCovers(Vector3 p) =>
        _movingHere.Any(m => m.Poses.Values.Any(pose => pose.Length > 0
            && p.X >= pose.Min(v => v.X) && p.X <= pose.Max(v => v.X) && p.Z >= pose.Min(v => v.Z) && p.Z <= pose.Max(v => v.Z)
            && p.Y >= pose.Min(v => v.Y) - HeadRoomCm && p.Y <= pose.Max(v => v.Y) + HeadRoomCm));

    // ------------------------------------------------------------------
    // Small geometry.
    // ------------------------------------------------------------------

    /// <summary>The distance across the ground, height ignored.</summary>
    private static float Flat(Vector3 a, Vector3 b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>Within <paramref name="cm"/> across the ground, and less than a body's height
    /// apart.</summary>
    private static bool Near(Vector3 a, Vector3 b, float cm) => Flat(a, b) <= cm && MathF.Abs(a.Y - b.Y) < BodyHeightCm;

    /// <summary>Whether a spot lies within <paramref name="metres"/> across the ground of any of
    /// the cell centres.</summary>
    private static bool NearCells(Vector3 pos, IEnumerable<Vector3> cells, float metres) =>
        cells.Any(c => Flat(c, pos) <= metres * 100f);

    /// <summary>The angle between two ground directions, 0 to 180 degrees.</summary>
    internal static float AngleDeg(Vector2 a, Vector2 b) =>
        MathF.Abs(MathF.Atan2(a.X * b.Y - a.Y * b.X, Vector2.Dot(a, b))) * 180f / MathF.PI;

    /// <summary>How far the facing <paramref name="a"/> has turned from <paramref name="b"/>, in
    /// degrees, wrapped into -180 to 180.</summary>
    internal static float Turn(float a, float b) => ((a - b) % 360f + 540f) % 360f - 180f;

    /// <summary>A ground direction turned by <paramref name="deg"/>.</summary>
    private static Vector2 Rotate(Vector2 v, float deg)
    {
        float a = deg * MathF.PI / 180f, ca = MathF.Cos(a), sa = MathF.Sin(a);
        return new Vector2(v.X * ca - v.Y * sa, v.X * sa + v.Y * ca);
    }

    /// <summary>Whether a closed door or beam seals the floor at height <paramref name="h"/> of a cell.</summary>
    private bool Sealed(int cell, float h) => _closed is { } closed && closed.TryGetValue(cell, out float shut) && MathF.Abs(h - shut) < 200f;

    /// <summary>The open floor nearest <paramref name="p"/>, no farther than <paramref name="snap"/>
    /// across the ground (give or take half a tile's diagonal, since a tile is judged by its centre).</summary>
    private bool SnapWithin(Vector3 p, float snap, out Node node) =>
        TrySnap(p, out node, Math.Max(0, (int)MathF.Ceiling(snap / _cell))) && Flat(CentreOf(node), p) <= snap + _cell * .71f;

    // ------------------------------------------------------------------
    // Islands and walks.
    // ------------------------------------------------------------------

    /// <summary>The steps a walk takes from a node: every step onto a neighbouring floor, except a
    /// diagonal that would cut a corner.</summary>
    private IEnumerable<(Node Node, float Length)> Walks(Node n)
    {
        int i = n.Cell % _w, j = n.Cell / _w;
        float y = HeightOf(n);
        foreach (var (next, len) in Steps(n))
        {
            int ni = next.Cell % _w, nj = next.Cell / _w;
            if (ni != i && nj != j && (Neighbour(ni, j, y) < 0 || Neighbour(i, nj, y) < 0)) continue;
            yield return (next, len);
        }
    }

    /// <summary>Every node joined to <paramref name="start"/>, by any step when
    /// <paramref name="anyStep"/>, else by the steps a walk takes.</summary>
    private HashSet<Node> Flood(Node start, bool anyStep)
    {
        var seen = new HashSet<Node> { start };
        var todo = new Stack<Node>();
        todo.Push(start);
        while (todo.TryPop(out var n))
            foreach (var (next, _) in anyStep ? Steps(n) : Walks(n))
                if (seen.Add(next)) todo.Push(next);
        return seen;
    }

    /// <summary>Which island holds the node; an island is all floor joined to it by steps. Islands
    /// are found as they are asked for and kept until the seal changes.</summary>
    private int IslandIndex(Node n)
    {
        lock (_islands)
        {
            for (int k = 0; k < _islands.Count; k++)
                if (_islands[k].Contains(n)) return k;
            _islands.Add(Flood(n, true));
            return _islands.Count - 1;
        }
    }

    private HashSet<Node> IslandSet(Node start)
    {
        lock (_islands) return _islands[IslandIndex(start)];
    }

    /// <summary>What a walk from the node can reach: its island, less what only a cut corner joins.</summary>
    private HashSet<Node> Reachable(Node start) => Flood(start, false);

    /// <summary>The island of the floor nearest <paramref name="p"/> within <paramref name="snap"/>
    /// across the ground; -1 when there is none.</summary>
    internal int IslandOf(Vector3 p, float snap = 200f) => SnapWithin(p, snap, out var n) ? IslandIndex(n) : -1;

    /// <summary>The islands with open floor within <paramref name="extraRadius"/> of the goal, from
    /// any of which it is walked to.</summary>
    internal HashSet<int> GoalIslands(Vector3 goal, float extraRadius)
    {
        var found = new HashSet<int>();
        int ci = CellX(goal.X), cj = CellZ(goal.Z), ring = (int)MathF.Ceiling(extraRadius / _cell);
        lock (_islands)
            for (int j = Math.Max(0, cj - ring); j <= Math.Min(_h - 1, cj + ring); j++)
                for (int i = Math.Max(0, ci - ring); i <= Math.Min(_w - 1, ci + ring); i++)
                {
                    if (_heights[j * _w + i] is not { } col) continue;
                    float x = _x0 + (i + .5f) * _cell - goal.X, z = _z0 + (j + .5f) * _cell - goal.Z;
                    if (x * x + z * z > extraRadius * extraRadius) continue;
                    for (int r = 0; r < col.Length; r++)
                    {
                        var n = new Node(j * _w + i, r);
                        if (!_open[n.Cell][r] || MathF.Abs(col[r] - goal.Y) > SnapHeight || Sealed(n.Cell, col[r])) continue;
                        found.Add(IslandIndex(n));
                    }
                }
        return found;
    }

    /// <summary>The nodes of a path, start first, from the steps it came by.</summary>
    private static List<Node> Unwind(Dictionary<Node, Node> came, Node n)
    {
        var nodes = new List<Node> { n };
        while (came.TryGetValue(n, out n)) nodes.Add(n);
        nodes.Reverse();
        return nodes;
    }

    /// <summary>
    /// A path's corners: from each corner, the farthest later node reached in a straight line over
    /// floor that keeps the path's leeway (roomy floor when wide, else safe floor, or the path's
    /// own tiles) and stays off <paramref name="avoid"/>. The start is left out, so a path that
    /// starts at its goal is empty.
    /// </summary>
    private List<Vector3>? Smooth(List<Node> nodes, bool wide, Func<float, float, bool>? avoid)
    {
        var points = nodes.Select(CentreOf).ToList();
        var own = nodes.Select(n => n.Cell).ToHashSet();
        bool Straight(Vector3 a, Vector3 b)
        {
            float len = Flat(a, b), y = a.Y;
            int pi = CellX(a.X), pj = CellZ(a.Z);
            for (float t = _cell * .5f; t < len; t += _cell * .5f)
            {
                float x = a.X + (b.X - a.X) * t / len, z = a.Z + (b.Z - a.Z) * t / len;
                int i = CellX(x), j = CellZ(z);
                if (i == pi && j == pj) continue;
                int r = Neighbour(i, j, y);
                if (r < 0 || avoid != null && avoid(_x0 + (i + .5f) * _cell, _z0 + (j + .5f) * _cell)
                    || i != pi && j != pj && (Neighbour(i, pj, y) < 0 || Neighbour(pi, j, y) < 0)
                    || !own.Contains(j * _w + i) && !(wide ? Roomy(new Node(j * _w + i, r)) : _safe[j * _w + i][r]))
                    return false;
                y = _heights[j * _w + i][r];
                (pi, pj) = (i, j);
            }
            return true;
        }
        var corners = new List<Vector3>();
        for (int at = 0; at < points.Count - 1;)
        {
            int next = at + 1;
            while (next + 1 < points.Count && Straight(points[at], points[next + 1])) next++;
            corners.Add(points[next]);
            at = next;
        }
        return corners;
    }

    /// <summary>
    /// The walking distance from a spot to every floor it can reach. The last field is kept and
    /// handed out again while the spot snaps to the same floor. Null when the spot is on no floor.
    /// </summary>
    internal DistanceField? DistancesFrom(Vector3 from)
    {
        if (!TrySnap(from, out var start)) return null;
        lock (_cacheLock)
            if (_lastField is { } last && last.Start == start) return last;
        var field = new DistanceField { Start = start };
        var dist = field.Dist;
        dist[start] = 0f;
        var queue = new PriorityQueue<Node, float>();
        queue.Enqueue(start, 0f);
        while (queue.TryDequeue(out var n, out float d))
        {
            // Stale queue entries, beaten since they were queued, are passed over.
            if (d > dist[n]) continue;
            foreach (var (next, len) in Walks(n))
                if (!dist.TryGetValue(next, out float old) || d + len < old)
                {
                    dist[next] = d + len;
                    queue.Enqueue(next, d + len);
                }
        }
        lock (_cacheLock) _lastField = field;
        return field;
    }

    /// <summary>
    /// The shortest walk to <paramref name="to"/>: over the field to any floor it reaches within
    /// <paramref name="snap"/> across the ground (and a snap's height), then straight on from there.
    /// Null when the field reaches no floor that near.
    /// </summary>
    internal float? RouteDistance(DistanceField field, Vector3 to, float snap)
    {
        float? best = null;
        int ci = CellX(to.X), cj = CellZ(to.Z), ring = (int)MathF.Ceiling(snap / _cell);
        for (int j = Math.Max(0, cj - ring); j <= Math.Min(_h - 1, cj + ring); j++)
            for (int i = Math.Max(0, ci - ring); i <= Math.Min(_w - 1, ci + ring); i++)
            {
                if (_heights[j * _w + i] is not { } col) continue;
                float x = _x0 + (i + .5f) * _cell - to.X, z = _z0 + (j + .5f) * _cell - to.Z, flat = MathF.Sqrt(x * x + z * z);
                if (flat > snap) continue;
                for (int r = 0; r < col.Length; r++)
                    if (MathF.Abs(col[r] - to.Y) <= SnapHeight && field.Dist.TryGetValue(new Node(j * _w + i, r), out float d)
                        && (best == null || d + flat < best)) best = d + flat;
            }
        return best;
    }

    /// <summary>The walk to the floor <paramref name="to"/> stands on (the nearest within
    /// <paramref name="snap"/>); null when the field does not reach that floor.</summary>
    internal float? WalkDistance(DistanceField field, Vector3 to, float snap) =>
        SnapWithin(to, snap, out var n) && field.Dist.TryGetValue(n, out float d) ? d + Flat(CentreOf(n), to) : null;

    /// <summary>The walk from one spot to another, over the given field of the first when there is one.</summary>
    internal float? DistanceTo(Vector3 from, Vector3 to, DistanceField? flood = null) =>
        (flood ?? DistancesFrom(from)) is { } field ? RouteDistance(field, to, GoalReach) : null;

    /// <summary>How far the path from one spot to another runs across the ground; null when there is none.</summary>
    internal float? PathLength(Vector3 from, Vector3 to, Func<float, float, bool>? avoid = null)
    {
        if (FindPath(from, to, false, avoid) is not { } path) return null;
        float length = 0f;
        var at = from;
        foreach (var p in path)
        {
            length += Flat(at, p);
            at = p;
        }
        return length;
    }

    /// <summary>The floor point nearest (x, z), no farther than a body's radius, whose height lies
    /// in [low, high); of several, the highest.</summary>
    internal Vector3? FloorPointNear(float x, float z, float low, float high)
    {
        Vector3? best = null;
        float bestD = float.MaxValue;
        int ci = CellX(x), cj = CellZ(z), ring = (int)MathF.Ceiling(BodyRadiusCm / _cell);
        for (int j = cj - ring; j <= cj + ring; j++)
            for (int i = ci - ring; i <= ci + ring; i++)
                foreach (var p in OpenPointsAt(_x0 + (i + .5f) * _cell, _z0 + (j + .5f) * _cell, low, high))
                {
                    float d = (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z);
                    if (d <= BodyRadiusCm * BodyRadiusCm && (d < bestD || d == bestD && p.Y > best!.Value.Y)) { best = p; bestD = d; }
                }
        return best;
    }

    /// <summary>Where one lands at a ground point: the top open floor of the nearest tile that has
    /// one, within GoalReach; the point itself at height 0 when none.</summary>
    internal (float, float, float) NearestLanded(Vector2 at)
    {
        float bestD = GoalReach * GoalReach;
        (float, float, float) landed = (at.X, 0f, at.Y);
        int ci = CellX(at.X), cj = CellZ(at.Y), ring = (int)MathF.Ceiling(GoalReach / _cell);
        for (int j = Math.Max(0, cj - ring); j <= Math.Min(_h - 1, cj + ring); j++)
            for (int i = Math.Max(0, ci - ring); i <= Math.Min(_w - 1, ci + ring); i++)
            {
                if (_heights[j * _w + i] is not { } col) continue;
                float x = _x0 + (i + .5f) * _cell, z = _z0 + (j + .5f) * _cell, d = (x - at.X) * (x - at.X) + (z - at.Y) * (z - at.Y);
                if (d >= bestD) continue;
                for (int r = col.Length - 1; r >= 0; r--)
                    if (_open[j * _w + i][r])
                    {
                        (landed, bestD) = ((x, col[r], z), d);
                        break;
                    }
            }
        return landed;
    }

    /// <summary>
    /// Walks a straight line along the floor from <paramref name="from"/>, following its height,
    /// until a tile gives no step (a wall, an edge, a seal) or <paramref name="max"/> is reached.
    /// False when the spot is on no floor.
    /// </summary>
    private bool Run(Vector3 from, float dx, float dz, float max, out Vector3 end, out float walked)
    {
        end = from;
        walked = 0f;
        if (!TrySnap(from, out var n, 2)) return false;
        float y = HeightOf(n);
        // A spot just off its floor's edge walks from the floor's centre instead.
        var origin = Neighbour(CellX(from.X), CellZ(from.Z), y) >= 0 ? from : CentreOf(n);
        int pi = CellX(origin.X), pj = CellZ(origin.Z);
        end = new Vector3(origin.X, y, origin.Z);
        for (float t = 0f; t < max;)
        {
            // Half-cell steps, so no tile the line crosses is skipped; the last one lands on max.
            t = MathF.Min(t + _cell * .5f, max);
            float x = origin.X + dx * t, z = origin.Z + dz * t;
            int i = CellX(x), j = CellZ(z);
            if (i != pi || j != pj)
            {
                int r = Neighbour(i, j, y);
                if (r < 0 || i != pi && j != pj && (Neighbour(i, pj, y) < 0 || Neighbour(pi, j, y) < 0)) break;
                y = _heights[j * _w + i][r];
                (pi, pj) = (i, j);
            }
            end = new Vector3(x, y, z);
            walked = t;
        }
        return true;
    }

    /// <summary>How far the floor runs from a spot in a ground direction of unit length before a
    /// wall or edge, up to <paramref name="max"/>; 0 off the floor.</summary>
    internal float ClearDistance(Vector3 from, float dirX, float dirZ, float max) =>
        Run(from, dirX, dirZ, max, out _, out float walked) ? walked : 0f;

    /// <summary>
    /// One step of the walk-map cursor toward a key direction (x east, y south). A full step of
    /// CursorStepCm is tried straight on, then turned by AngleStepDeg at a time either way up to
    /// KeySpreadDeg, so the cursor slides along a wall; a held walk instead bends with the floor up
    /// to FollowSpreadDeg from its last heading, never more than FollowMaxDeg from the key. A
    /// shorter step, of at least MinStepCm, is taken only within PartialSpreadDeg of straight on.
    /// In a passage narrower than NarrowCm the cursor is drawn up to CentreStepCm toward its middle.
    /// </summary>
    internal CursorMove CursorStep(Vector3 from, float keyX, float keyY, Vector2? heading)
    {
        var key = new Vector2(keyX, keyY);
        if (key.LengthSquared() < 1e-6f) return new CursorMove(from, false, key, 0f);
        key = Vector2.Normalize(key);
        bool follow = heading is { } h && h.LengthSquared() > 1e-6f && AngleDeg(h, key) <= FollowMaxDeg;
        var ahead = follow ? Vector2.Normalize(heading!.Value) : key;
        float spread = follow ? FollowSpreadDeg : KeySpreadDeg;
        for (float off = 0f; off <= spread; off += AngleStepDeg)
            foreach (float sign in off == 0f ? new[] { 1f } : new[] { 1f, -1f })
            {
                var dir = Rotate(ahead, sign * off);
                if (follow && AngleDeg(dir, key) > FollowMaxDeg) continue;
                if (!Run(from, dir.X, dir.Y, CursorStepCm, out var end, out float walked)) return new CursorMove(from, false, key, 0f);
                if (walked >= CursorStepCm - .5f || off <= PartialSpreadDeg && walked >= MinStepCm)
                    return new CursorMove(Centred(end, dir), true, dir, walked);
            }
        return new CursorMove(from, false, key, 0f);
    }

    /// <summary>The spot drawn toward the middle of a narrow passage across the heading.</summary>
    private Vector3 Centred(Vector3 at, Vector2 dir)
    {
        float left = ClearDistance(at, -dir.Y, dir.X, CentreReachCm), right = ClearDistance(at, dir.Y, -dir.X, CentreReachCm);
        if (left + right >= NarrowCm || MathF.Abs(left - right) < _cell) return at;
        float shift = MathF.Min(MathF.Abs(left - right) / 2f, CentreStepCm), sign = left > right ? 1f : -1f;
        return Run(at, -dir.Y * sign, dir.X * sign, shift, out var end, out _) ? end : at;
    }

    // ------------------------------------------------------------------
    // Rooms and the spaces between them.
    // ------------------------------------------------------------------

    /// <summary>
    /// The rooms and passages of the space reachable from a point, cut at the given doors. Kept per
    /// space and set of doors; null when the point does not snap onto the walkable grid.
    /// </summary>
    internal RoomMap? Rooms(Vector3 here, IReadOnlyList<Vector3> doors)
    {
        if (!TrySnap(here, out Node start)) return null;
        string doorKey = string.Join(";", doors.Select(d => $"{d.X:F0},{d.Y:F0},{d.Z:F0}"));
        int gen;
        lock (_roomMaps)
        {
            foreach (var m in _roomMaps)
                if (m.Space.Contains(start) && m.DoorKey == doorKey) return m;
            gen = _roomsGen;
        }
        var built = BuildRooms(Reachable(start), doors);                 // seconds of work; not under the lock
        built.DoorKey = doorKey;
        lock (_roomMaps)
        {
            foreach (var known in _roomMaps)
                if (known.Space.Contains(start) && known.DoorKey == doorKey) return known;
            // Not published if the maps were invalidated mid-build.
            if (gen != _roomsGen) return built;
            // At most two maps are kept for the space around one point; the oldest makes way.
            var over = _roomMaps.Where(known => known.Space.Contains(start)).ToList();
            if (over.Count >= 2) _roomMaps.Remove(over[0]);
            _roomMaps.Add(built);
            return built;
        }
    }

    /// <summary>The room or passage a point stands in, or null.</summary>
    internal Room? SpaceAt(RoomMap rooms, Vector3 p)
    {
        if (!TrySnap(p, out var n, 2)) return null;
        if (rooms.RoomOf.TryGetValue(n, out int room)) return rooms.Rooms[room];
        return rooms.PassageOf.TryGetValue(n, out int passage) ? rooms.Passages[passage] : null;
    }

    /// <summary>Whether a space is too small to be a place of its own: under PocketM2, or a passage
    /// under RoomMinM2 that no more than one room opens into.</summary>
    internal bool IsPocket(RoomMap rooms, Room room)
    {
        float m2 = room.Cells.Count * _cell * _cell / 10000f;
        if (m2 < PocketM2) return true;
        if (!room.Passage || m2 >= RoomMinM2) return false;
        int id = -1 - room.Id;
        return rooms.Rooms.Count(r => r.Openings.Any(o => o.Passage == id)) <= 1;
    }

    /// <summary>Whether a point lies in a room or within <paramref name="cm"/> of it across the
    /// ground, less than a body's height above or below its floor.</summary>
    internal static bool InOrBeside(Room room, Vector3 p, float cm)
    {
        var (x0, z0, x1, z1) = room.Bounds;
        if (p.X < x0 - cm || p.X > x1 + cm || p.Z < z0 - cm || p.Z > z1 + cm) return false;
        return room.Points.Any(q => MathF.Abs(q.Y - p.Y) < BodyHeightCm && (q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z) <= cm * cm);
    }

    /// <summary>A room's measured shape, as the room rules say it.</summary>
    internal static RoomRules.Outline OutlineOf(Room room) =>
        new(room.LengthM, room.WidthM, room.LongAxisDeg, room.Fill, room.RadiusSpread, room.AreaM2, room.Levels, room.Notches, room.Corridor);

    /// <summary>
    /// A room's outline and its ways, relative to its centre: the doors within DoorNearCm of it,
    /// the stairs within StairsNearCm (a way out where they meet an opening, else inside), and its other openings, each with
    /// the space beyond it. A way well above or below <paramref name="y"/> says so; a wide opening
    /// is "wide open". Ways the map does not show are left out; a way is unexplored when what lies
    /// beyond it is fogged.
    /// </summary>
    internal static (RoomRules.Outline, IReadOnlyList<RoomRules.Way>) Describe(Room room, (Vector3, string)[] doors,
        (Vector3, bool)[] stairs, float y, RoomMap? rooms, Func<Vector3, bool>? foggy, Func<Vector3, bool>? marked)
    {
        var c = room.Centre;
        var ways = new List<RoomRules.Way>();
        bool Shown(Vector3 p) => marked == null || marked(p);
        string? Said(params string?[] parts) => parts.Any(p => p != null) ? string.Join(", ", parts.Where(p => p != null)) : null;
        string? Level(float wy) => MathF.Abs(wy - y) < 100f ? null : wy > y ? "on the level above" : "on the level below";
        bool Fogged(Room? other, Vector3 at) => foggy != null && foggy(other is { Points.Length: > 0 } ? other.Centre : at);
        Room? Across(Vector3 p) => rooms?.Rooms.Concat(rooms.Passages.Where(r => r.Describable))
            .FirstOrDefault(r => !ReferenceEquals(r, room) && InOrBeside(r, p, 100f));

        var near = doors.Where(d => InOrBeside(room, d.Item1, DoorNearCm) && Shown(d.Item1)).ToList();
        foreach (var (at, name) in near)
        {
            var d = new Vector2(at.X - c.X, at.Z - c.Z);
            var beyond = d.LengthSquared() > 1f ? at + new Vector3(d.X, 0f, d.Y) / d.Length() * BeyondCm : at;
            var other = Across(beyond);
            ways.Add(new(d.X, d.Y, Said(LowerDoor(name), Level(at.Y)), false,
                other == null ? null : RoomRules.Brief(OutlineOf(other)), Fogged(other, beyond), at.Y));
        }
        var flights = stairs.Where(s => InOrBeside(room, s.Item1, StairsNearCm) && Shown(s.Item1)).ToList();
        foreach (var (at, up) in flights)
            // Stairs that stand for none of the room's openings climb inside it.
            ways.Add(new(at.X - c.X, at.Z - c.Z, up ? "stairs up" : "stairs down", !room.Openings.Any(o => Near(at, o.At, StairsNearCm)),
                null, false, at.Y));
        foreach (var o in room.Openings)
        {
            // A door or stairs near an opening already stands for it.
            if (!Shown(o.At) || near.Any(d => Near(d.Item1, o.At, DoorNearCm)) || flights.Any(s => Near(s.Item1, o.At, StairsNearCm))) continue;
            var other = rooms == null ? null
                : o.ToRoom >= 0 && o.ToRoom < rooms.Rooms.Count ? rooms.Rooms[o.ToRoom]
                : o.Passage >= 0 && o.Passage < rooms.Passages.Count ? rooms.Passages[o.Passage] : null;
            // A passage too small to be said is told by the one room it leads to.
            if (other is { Passage: true, Describable: false })
                other = o.LeadsTo.Count == 1 && o.LeadsTo[0] < rooms!.Rooms.Count ? rooms.Rooms[o.LeadsTo[0]] : null;
            ways.Add(new(o.At.X - c.X, o.At.Z - c.Z, Said(o.WidthM >= WideM ? "wide open" : null, Level(o.At.Y)), false,
                other == null ? null : RoomRules.Brief(OutlineOf(other)), Fogged(other, o.At), o.At.Y));
        }
        return (OutlineOf(room), ways);
    }
}
