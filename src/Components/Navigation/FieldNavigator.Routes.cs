using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The field-exit and field-NPC lists for the map's left column, ordered by the walked
/// way to each - a path across the current floor's walk map (<see cref="WalkMap"/>), or,
/// when nothing reaches directly, a route planned through exits (<see cref="RoutePlanner"/>).
/// </summary>
internal partial class FieldNavigator
{
    /// <summary>The story fences standing on the floor, plus the gates shut on an
    /// assembled floor while that floor is the live one.</summary>
    static IEnumerable<BeamLine.Beam> StoryWalls(Here h)
    {
        var walls = Fences.Standing(h.Major, h.Minor, GameFlags.IsSet);
        var floor = WalkMap.LiveFloor;
        // The shut gates are only added while the live walk map is this very floor and it is
        // assembled; otherwise only the fences count.
        if (!WalkMap.IsAssembled(h.Major) || floor.Major != h.Major || floor.Minor != h.Minor)
            return walls;
        return walls.Concat(MementosGates.Shut(h.Major, h.Minor, floor.Parts.Select(
            p => new MementosGates.Piece(p.ModelMajor, p.ModelMinor, p.Turns, p.X, p.Y, p.Z)),
            GameFlags.IsSet));
    }

    /// <summary>Logs the live beams of the floor once per change of their states.</summary>
    static void LogLasers(Here h, List<(int light, BeamLine.Beam beam)> live)
    {
        // The key holds the floor and each light's state, so a log line is written only when the
        // floor or a state changes.
        var key = $"{h.Major}_{h.Minor}|"
            + string.Join(",", live.Select(l => $"{l.light}:{l.beam.State}"));
        if (key == _lasersLogged)
            return;
        // The key is stored before the empty check, so a floor whose beams all go out resets it,
        // and the same beams coming back are logged again.
        _lasersLogged = key;
        if (live.Count == 0)
            return;
        Utils.LogDebug($"[Lasers] {h.Major}_{h.Minor}: {live.Count} on: "
            + string.Join("; ", live.Select(l =>
                $"{(l.light >= 1000 ? $"line {l.light - 1000}" : $"beam {l.light}")}"
                + $" {(l.beam.State == 1 ? "slide" : l.beam.State == 2 ? "jump" : "wall")}"
                + $" A{Rounded(l.beam.A)} B{Rounded(l.beam.B)} C{Rounded(l.beam.C)} D{Rounded(l.beam.D)}"
                + $" y {l.beam.Y:F0}")));
    }

    /// <summary>True when a door the game doesn't show open is named in the door-lock
    /// table for this floor and its lock bits refuse passage as the flags stand.</summary>
    static bool ScriptLocked(Here h, DoorModels.Door d) =>
        !DoorLocks.OpenInGame(d.State)
        && FieldTargets.DoorLockTable()
            .TryGetValue(($"F{h.Major:D3}_{h.Minor:D3}", d.ResId), out var bits)
        && DoorLocks.Refuses(bits, n => GameFlags.IsSet(MementosGates.FullId(n))) == true;

    /// <summary>
    /// The walk map for the current floor as things stand. In the metaverse, barred and
    /// script-locked doors, live beams, trap cameras and story gates are read at most
    /// every <see cref="BarredEveryMs"/> (or on a floor change) and closed on the map.
    /// </summary>
    static WalkMap MapFor(Here h)
    {
        var map = WalkMap.For(h.Major, h.Minor);
        // Outside the metaverse the map comes back without any doors or beams closed on it.
        if (map == null || !Field.IsMetaverse(h.Major))
            return map;
        var now = Environment.TickCount64;
        // The reads are throttled, but a floor change forces one at once so a new floor never uses
        // the last floor's walls.
        if (now - _barredAt >= BarredEveryMs || _beamWallsOf != (h.Major, h.Minor))
        {
            var lives = Beams.Live(h.Major, h.Minor);
            var fenced = Beams.Shown;
            var steps = new List<RoutePlanner.Edge>();
            // While beams are shown, a passable beam below 1000 walls the map but also becomes a
            // named route step across it, so a route can still pass it on purpose.
            if (fenced)
                foreach (var (light, beam) in lives.Where(l =>
                    l.light < 1000 && l.beam.CanPass))
                {
                var name = CheckPrompt.NameOf(4, beam.NameId);
                // A beam without a name gives no step, yet it still walls the map below, since the
                // wall list doesn't check names.
                if (name is not { Length: > 0 })
                    continue;
                foreach (var (ab, other) in BeamLine.Crossings(beam))
                    steps.Add(new RoutePlanner.Edge(name, ab, other, null, -1));
            }
            var traps = Cameras.Read().Where(c => c.On && c.Kind == Cameras.Kind.Trap).Select(Cameras.Square);
            var barred = DoorModels.Read().Where(d => d.Barred || ScriptLocked(h, d)).ToList();
            // State 3 beams always wall; passable beams and lines wall only while beams are shown.
            var walls = lives.Where(l => l.beam.State == 3 || (fenced && l.beam.CanPass))
                             .Select(l => l.beam)
                             .Concat(StoryWalls(h))
                             .Concat(traps).ToList();
            // All five caches are replaced together, so the walls, steps and floor stamp always
            // describe the same read.
            _barred = barred;
            _beamWalls = walls;
            _beamSteps = steps;
            _beamWallsOf = (h.Major, h.Minor);
            _barredAt = now;
            LogLasers(h, lives);
        }
        // Door spots are matched on every call against the cached barred list, so a door listing
        // change takes effect without a new read.
        var barredDoors = _barred;
        var closed = _present
            .Where(e => e.IsDoor)
            .SelectMany(e => e.Spots
                .Where(s => DoorStates.Of(h.Major, h.Minor, s.X, s.Z) == DoorStates.State.Locked
                    || barredDoors.Any(d => MathF.Abs(d.At.X - s.X) < 100f
                        && MathF.Abs(d.At.Z - s.Z) < 100f
                        && MathF.Abs(d.At.Y - s.Y) < 200f))
                .Select(s => (new Vector3(s.X, s.Y, s.Z), e.Facing.X, e.Facing.Z)))
            .ToList();
        // The closed set is replaced on every call, not only after a fresh read.
        map.SetClosedDoors(closed, _beamWalls);
        return map;
    }

    /// <summary>
    /// The walk-to spot for an exit or NPC - the spot the route chose - or the item's
    /// nearest spot when none is chosen yet.
    /// </summary>
    static (float X, float Y, float Z) Target(Entry e, Here h) =>
        _spot.TryGetValue(e, out var spot) ? spot : e.Nearest(h);

    /// <summary>
    /// Moves each grapple action's landing spot onto the highest open point of the walk
    /// map within a few squares of it, in the band around the known landing floor (or
    /// below the anchor when that isn't known); a grapple with no such point loses its
    /// landing.
    /// </summary>
    static void ResolveGrapples(Here h)
    {
        var grapples = _targets.Where(t => t.TextId == GrappleAction && t.IsAction
            && !float.IsNaN(t.PairX) && !float.IsNaN(t.AnchorY)).ToList();
        if (grapples.Count == 0)
            return;
        var map = WalkMap.For(h.Major, h.Minor);
        if (map == null)
        {
            // Without a walk map every grapple loses its landing.
            foreach (var t in grapples) t.PairX = float.NaN;
            return;
        }
        int resolved = 0;
        foreach (var t in grapples)
        {
            var anchor = t.AnchorY;
            bool known = !float.IsNaN(t.LandFloorY);
            // With a known floor of 500 the band is 350 to 650; otherwise it runs from
            // GrappleDownCm below the anchor to 200 above it.
            float lo = known ? t.LandFloorY - 150f : anchor - GrappleDownCm;
            float hi = known ? t.LandFloorY + 150f : anchor + 200f;
            Vector3? best = null;
            // A 7 by 7 grid in steps of 20 covers 60 each way around the landing.
            for (float dx = -60f; dx <= 60f; dx += 20f)
                for (float dz = -60f; dz <= 60f; dz += 20f)
                    foreach (var p in map.OpenPointsAt(t.PairX + dx, t.PairZ + dz, lo, hi))
                        if (best is not { } b || p.Y > b.Y + 1f
                            || (MathF.Abs(p.Y - b.Y) <= 1f && (p.X - t.PairX) * (p.X - t.PairX)
                                + (p.Z - t.PairZ) * (p.Z - t.PairZ)
                                < (b.X - t.PairX) * (b.X - t.PairX)
                                + (b.Z - t.PairZ) * (b.Z - t.PairZ)))
                            best = p;
            if (best is { } landing)
            {
                t.PairX = landing.X; t.PairY = landing.Y; t.PairZ = landing.Z;
                resolved++;
            }
            else
                t.PairX = float.NaN;
        }
        Utils.Log($"[Nav] grapple: {resolved} of {grapples.Count} spots land on the walk map (route edges)");
    }

    /// <summary>
    /// The route steps of the floor's targets: its exits, then its warps.
    /// </summary>
    static List<RoutePlanner.Edge> Edges()
    {
        return _targets.Where(t => t.IsExit && t.FieldHit && IsRealName(t.Name))
            .Select(t => new RoutePlanner.Edge(t.Name, t.Ground, t.LandsAt!.Value, null, t.Index))
            .Concat(WarpEdges())
            .ToList();
    }

    /// <summary>
    /// A route step for each warp target that is present as the known flags stand and
    /// whose landing is known now: from the warp's stand to where it lands.
    /// </summary>
    static IEnumerable<RoutePlanner.Edge> WarpEdges()
    {
        foreach (var t in _targets)
        {
            if (t.Warp is not { } row || !t.FieldHit || !IsRealName(t.Name))
                continue;
            // A warp gives a step only when every flag it uses has a known value; an unknown flag
            // leaves it out.
            if (t.Flags.Where(FieldTargets.IsUsed).All(_flagValue.ContainsKey)
                && IsPresent(t, _flagValue))
            {
                var land = WarpRows.Landing(row, f => GameFlags.IsSet(f));
                if (land is { } stand)
                    yield return new RoutePlanner.Edge(SpotName(t), row.Stand, stand, null, t.Index);
            }
        }
    }

    /// <summary>
    /// What to call a warp target now: a row with a lit name, still named by its word,
    /// takes the name the flags give it now (<see cref="WarpRows.NameNow"/>); any other
    /// keeps the target's own name.
    /// </summary>
    static string SpotName(FieldTarget t)
    {
        var row = t.Warp;
        if (row is { Lit: not null } && t.Name == row.Word)
            return WarpRows.NameNow(row, f => GameFlags.IsSet(f));
        return t.Name;
    }

    /// <summary>A step's facing when it has no hit, or nothing for one that has.</summary>
    static (float X, float Z)? StepFace(RoutePlanner.Step s) =>
        s.Hit < 0 ? (s.Face.X, s.Face.Y) : ((float X, float Z)?)null;

    /// <summary>
    /// The live zone a step lands on, straight from its hit's record when it has an area;
    /// a step with no hit gives a point zone at its anchor, or nothing without one.
    /// </summary>
    static PromptZone? StepZone(RoutePlanner.Step s)
    {
        if (s.Hit < 0)
            return s.Anchor is { } p ? PromptZone.Anchor(p.X, p.Y, p.Z) : null;
        // A hit whose record isn't live or has no area gives no zone.
        return HitRecords.TryLive(s.Hit, out var live, out _) && live.HasArea ? live : null;
    }

    /// <summary>
    /// Whether no body can stand in a target's action zone, or in its landing zone where
    /// it has one, on the loaded floor's walk map - cached per target until the map changes.
    /// </summary>
    static bool NoBodyStands(FieldTarget t)
    {
        // Anything unknown (nothing loaded, another floor, no walk map) counts as standable, so
        // the target stays listed.
        if (t.ActionZone is not { } action || _loaded.Item1 < 0
            || !Field.TryGetCurrent(out var major, out var minor, out _)
            || (major, minor) != (_loaded.Item1, _loaded.Item2)
            || WalkMap.For(major, minor) is not { } m)
            return false;
        lock (_noBody)
        {
            // The cache is tied to the map instance; a new map drops every answer.
            if (!ReferenceEquals(m, _noBodyMap))
            {
                _noBody.Clear();
                _noBodyMap = m;
            }
            if (_noBody.TryGetValue(t, out var cached))
                return cached;
            // Failing either zone is enough to drop the target.
            bool none = !m.BodyStandsIn(action, t.ActionZoneY)
                || (t.LandingZone is { } land && !m.BodyStandsIn(land, t.LandingZoneY));
            _noBody[t] = none;
            if (none)
                Utils.Log($"[Nav] {t.Name} at ({t.X:F0}, {t.Y:F0}, {t.Z:F0}): no body stands in its zone or where it lands - not listed, no route step");
            return none;
        }
    }

    /// <summary>
    /// The route steps a plan may use on this floor: outside the metaverse the ways
    /// through the floor's exits; inside it the targets' steps, plus the beam steps read
    /// for this floor.
    /// </summary>
    static IReadOnlyList<RoutePlanner.Edge> EdgesFor(Here h, WalkMap map)
    {
        if (!Field.IsMetaverse(h.Major))
            return ThroughEdges(h, map);
        // Beam steps are only added when they were read for this floor, so a last floor's steps
        // never leak in.
        if (_beamWallsOf != (h.Major, h.Minor) || _beamSteps.Count <= 0)
            return Edges();
        return Edges().Concat(_beamSteps).ToList();
    }

    /// <summary>
    /// The ways through the present exits that stand at a through-target: a step from the
    /// floor on one side to the floor on the other, wherever the two sides are separate
    /// islands of the walk map. Cached per floor, division, map and listing size.
    /// </summary>
    static List<RoutePlanner.Edge> ThroughEdges(Here h, WalkMap map)
    {
        // The listing is keyed by its size only, so a listing change of the same size reuses the
        // cached ways.
        var key = (h.Major, h.Minor, h.Div, map, _present.Count);
        if (key == _throughKey)
            return _through;
        var edges = new List<RoutePlanner.Edge>();
        var stairs = _targets.Where(t => t.IsThrough).ToList();
        foreach (var e in _present.Where(e => e.IsExit && !e.IsDoor && !e.IsNpc))
            foreach (var s in e.Spots)
            {
                Vector3? FloorAt(float x, float z) =>
                    map.FloorPointNear(x, z, s.Y - 180f, s.Y + 130f);
                Vector3? Beside(float dx, float dz) =>
                    FloorAt(s.X + dx * 100f, s.Z + dz * 100f);
                // The first through-target within 120 across and 200 up or down gates the spot.
                var gate = stairs.FirstOrDefault(t =>
                    MathF.Abs(t.X - s.X) < 120f && MathF.Abs(t.Z - s.Z) < 120f
                    && MathF.Abs(t.Y - s.Y) < 200f);
                if (gate is null)
                    continue;
                // A target with no field hit gives a step with no hit.
                int index = gate.FieldHit ? gate.Index : -1;
                if (!float.IsNaN(gate.PushX))
                {
                    // The way through follows the target's push: from behind the spot
                    // to the floor the push carries onto.
                    var len = MathF.Max(1f, MathF.Sqrt(gate.PushX * gate.PushX + gate.PushZ * gate.PushZ));
                    Vector3? Behind()
                    {
                        // The back point lies at most 100 behind: a push of 300 steps back 100, a
                        // push of 50 steps back 50.
                        var back = MathF.Min(len, 100f) / len;
                        return FloorAt(s.X - gate.PushX * back, s.Z - gate.PushZ * back);
                    }
                    // A step is only made when the two sides are separate islands; sides on one
                    // island are already walkable.
                    if (Behind() is { } near
                        && FloorAt(s.X + gate.PushX, s.Z + gate.PushZ) is { } far
                        && map.IslandOf(near, 60f) is var ia and >= 0
                        && map.IslandOf(far, 60f) is var ib and >= 0 && ia != ib)
                        edges.Add(new RoutePlanner.Edge(e.Name, near, far, null, index));
                }
                else
                    // Without a push either axis may cross: both directions are walkable.
                    foreach (var (dx, dz) in new[] { (1f, 0f), (0f, 1f) })
                        if (Beside(dx, dz) is { } one && Beside(-dx, -dz) is { } two
                            && map.IslandOf(one, 60f) is var ia and >= 0
                            && map.IslandOf(two, 60f) is var ib and >= 0 && ia != ib)
                        {
                            // Both directions are added since either side may be the start.
                            edges.Add(new RoutePlanner.Edge(e.Name, one, two, null, index));
                            edges.Add(new RoutePlanner.Edge(e.Name, two, one, null, index));
                        }
            }
        if (edges.Count > 0)
            Utils.Log($"[Nav] field {h.Major}_{h.Minor} div {h.Div}: {edges.Count} through-exit way(s): {string.Join(", ", edges.Select(x => x.Name).Distinct())}");
        _throughKey = key;
        return _through = edges;
    }

    /// <summary>The horizontal distance between two points.</summary>
    static float Flat(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>
    /// Orders the items by the walked distance to each one's best spot, planning a route
    /// through exits (with its way words for <see cref="ViaOf"/>) for those the walk map
    /// doesn't reach directly; items with no way at all follow, nearest first. Null when
    /// the walk map or its distances aren't here.
    /// </summary>
    static List<Entry> ByRoute(Here h, List<Entry> items)
    {
        // Cleared on every call, so Target falls back to the nearest spot for anything not reached
        // this time.
        _walk.Clear();
        _spot.Clear();
        _via.Clear();
        _noRoute.Clear();
        var map = MapFor(h);
        if (map == null || map.DistancesFrom(new Vector3(h.X, h.Y, h.Z)) is not { } dist)
            return null;
        bool metaverse = Field.IsMetaverse(h.Major);
        var order = new List<Entry>(items.Count);
        foreach (var e in items)
        {
            // A metaverse action whose landing lies nowhere on the map is left out.
            if (metaverse && e.IsAction && !e.IsDoor && LandsNowhere(map, e.Pair))
                continue;
            order.Add(e);
            float? shortest = null;
            foreach (var s in e.Spots)
            {
                var d = WalkTo(map, dist, new Vector3(s.X, s.Y, s.Z),
                    metaverse && e.IsAction && !e.IsDoor);
                if (d.HasValue && (shortest is not { } cur || d.Value < cur))
                {
                    shortest = d.Value;
                    _spot[e] = s;
                }
            }
            if (shortest is { } m)
                _walk[e] = m;
        }
        if (order.Any(e => !_walk.ContainsKey(e)))
        {
            var edges = EdgesFor(h, map);
            if (edges != null && edges.Count > 0)
            {
                var from = new Vector3(h.X, h.Y, h.Z);
                foreach (var e in order.Where(e => !_walk.ContainsKey(e)))
                {
                    var near = e.Nearest(h);
                    var steps = RoutePlanner.Plan(map, from, new Vector3(near.Item1, near.Item2, near.Item3), edges);
                    // A plan of one step or none adds nothing over the walk map and gives no
                    // route.
                    if (steps == null || steps.Count <= 1)
                        continue;
                    // Walk to the first step's goal (0 when the map can't place it within 300),
                    // then each step's span plus the flat gap to the next goal: 40 + 10 + 25 = 75.
                    float walked = map.RouteDistance(dist, steps[0].Goal, 300f).GetValueOrDefault();
                    for (int i = 1; i < steps.Count; i++)
                        walked += Span(steps[i - 1]) + Flat(steps[i - 1].Land, steps[i].Goal);
                    _walk[e] = walked;
                    _spot[e] = near;
                    _via[e] = ViaWords(steps.Where(st => st.Action != null).Select(st => st.Action).ToList());
                }
            }
        }
        foreach (var e in order)
            if (!_walk.ContainsKey(e))
                _noRoute.Add(e);
        // Routed items come first by walked distance; the rest follow by squared flat distance,
        // which orders them the same as the distance itself.
        return order.Where(_walk.ContainsKey).OrderBy(e => _walk[e])
            .Concat(order.Where(_noRoute.Contains).OrderBy(e =>
            {
                var x = e.Nearest(h);
                return (x.Item1 - h.X) * (x.Item1 - h.X) + (x.Item3 - h.Z) * (x.Item3 - h.Z);
            }))
            .ToList();
    }
}
