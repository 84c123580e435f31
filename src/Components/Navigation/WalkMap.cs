/*
 * Builds a grid of standable floor heights for one field from collision triangles, and answers
 * which neighbouring floor a walker can step onto. For returns a cached map per field, rebuilding
 * through Load only when the field or the live pose and floor keys change. Load gathers triangles
 * from a disc file or from assembled floor pieces, adds posed moving objects and doors, sizes the
 * grid and hands everything to Build. Build sorts triangles into floor layers and wall spans per
 * cell, adds thresholds, seams and step tops, then derives open and safe flags. Neighbour reads
 * those flags and the closed-door cells to decide each step.
 */
using System.Diagnostics;
using static p5r.accessibility.Components.Navigation.BeamLine;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Stand-heights by grid cell from the game's collision files (navmesh/F{major}_{minor}.tri;
/// game-world coordinates).
/// </summary>
internal sealed partial class WalkMap {
    /// <summary>A triangle counts as floor when the vertical share of its normal is at least this.</summary>
    const float MinUpNormal = 0.6f;
    /// <summary>
    /// Lower edge of the body band: a wall span must reach above floor plus this to block that
    /// floor.
    /// </summary>
    const float BodyLow = 25f;
    /// <summary>
    /// Upper edge of the body band; walls or other floors starting below floor plus this leave no
    /// room to stand.
    /// </summary>
    const float BodyHigh = 160f;
    /// <summary>
    /// Heights within this of each other count as one surface, so near-duplicate layers are never
    /// stored twice.
    /// </summary>
    const float SameSurface = 10f;
    /// <summary>
    /// Largest height change Neighbour accepts between adjacent cells, and the tallest riser
    /// AddRiserTops turns into a step.
    /// </summary>
    const float MaxStep = 35f;
    const float SnapHeight = 120f;
    const float UnsafeCost = 3f;
    const float WideSafeCost = 2.5f;
    const float WideUnsafeCost = 4f;
    const float ZoneMargin = 10f;
    const float ZoneNudgeCm = 12f;
    const float GoalReach = 300f;
    /// <summary>
    /// Cap on floor layers per cell; extra surfaces past this are dropped.
    /// </summary>
    const int MaxLayers = 8;
    const float JogLength = 90f;
    const float StopBackCm = 100f;
    const int StopRing = 2;
    const int BodyCells = 4;
    const float TightGainCm = 100f;

    /// <summary>
    /// Cell edge length in cm; cell (0,0) starts at (_x0, _z0).
    /// </summary>
    readonly float _cell;
    readonly float _x0;
    readonly float _z0;
    readonly int _w;
    readonly int _h;
    /// <summary>
    /// Indexed by z * _w + x; each entry holds that cell's floor heights sorted ascending, or null
    /// where the cell has no floor.
    /// </summary>
    readonly float[][] _heights;
    /// <summary>
    /// Parallel to _heights layer by layer, so _open[i][l] describes _heights[i][l].
    /// </summary>
    readonly bool[][] _open; // body room above each floor, per cell per floor
    readonly bool[][] _safe;          // floors with a margin's worth of space around them
    bool _realWorld;
    /// <summary>
    /// Shared by every caller of For; it, _seenLive and _seenFloor are only touched under
    /// _cacheLock.
    /// </summary>
    static WalkMap _cached;
    static PoseSet _seenLive;
    static FloorSet _seenFloor;

    const float HoleDepthCm = 300f;
    /// <summary>
    /// Maps a cell index to the height of a closed door there; Neighbour copies it into a local
    /// once so a swap mid-query is not seen halfway.
    /// </summary>
    volatile Dictionary<int, float> _closed;
    Dictionary<int, float> _sealed;
    List<(Vector3, float, float)> _doorList;
    List<Beam> _wallList;
    const float DoorHalfWidth = 160f;
    const float DoorThick = 30f;
    const float WallMarginCm = 50f;
    const float LedgeStepCm = 10f;
    const float LedgeBackCm = 20f;
    const int RoomyRing = 3;
    bool[][] _roomy;
    const float BodyRadiusCm = 40f;
    const float ZoneReachCm = 100f;
    const float BodyHeightCm = 180f;
    DistanceField _lastField;
    const int PocketCells = 50;
    internal const float CursorStepCm = 100f;
    const float MinStepCm = 50f;
    const float AngleStepDeg = 5f;
    const float CentreReachCm = 300f;
    const float PartialSpreadDeg = 10f;
    const float CentreStepCm = 50f;
    const float ThroughSpreadDeg = 60f;
    const float ThroughMinCm = 120f;
    const float ThroughFarCm = 1200f;
    static readonly Dictionary<(int, int, int), (float, Vector3)> _spinTable = new();
    static readonly Dictionary<(int, int), List<Moving>> _movingTable = new();
    static readonly Dictionary<(int, int), List<Moving>> _doorTable = new();
    internal static bool AllDoorsOpen;
    const float StandsOnCm = 40f;
    const float HeadRoomCm = 260f;
    const float NarrowCorridorWidths = 2f;
    internal const float RoomMinM2 = 12f;
    const float HoleBandCm = 60f;
    const float RiseReachCm = 400f;
    const float PocketM2 = 6f;
    const float SliverM2 = 3f;
    const float SliverM = 0.7f;
    const float PinchM2 = 4f;
    const float StairsM2 = 150f;
    const float StackedShare = 0.2f;
    int _roomsGen;
    const float DoorNearCm = 250f;
    const float StairsNearCm = 300f;
    const float WideM = 4f;
    const float BeyondCm = 250f;
    const float GiantM2 = 1500f;
    const float LoopHoleShare = 0.25f, LoopHoleM2 = 150f, LoopFill = 0.6f, LoopMaxM2 = 1200f;
    const float PassageM2Said = 10f;
    const float PassageFlatCm = 150f;
    const float NotchGridCm = 40f;
    const float NotchShare = 0.25f, NotchMinM2 = 3f, StraightShare = 1.15f;
    const float NotchSolid = 0.5f;
    const float BandCm = 250f;
    const float StubAreaM2 = 5f;
    int _streetsGen;
    const float ThresholdHalfWidth = 120f;
    const float ThresholdHalfThick = 60f;
    const int OpenDoorAction = 16;
    static Dictionary<(int, int), List<(Vector3, float, float)>>? _thresholds;
    static Dictionary<(int, int), List<(Vector3, float, float, float)>>? _links;
    const float SealThick = 60f;
    const float SideReachCm = 60f;
    const float SideWidthCm = 60f;

    string _closedKey = "";
    readonly object _roomyLock = new();
    readonly List<HashSet<Node>> _islands = new();
    List<Moving> _movingHere = NoMoving;
    readonly List<RoomMap> _roomMaps = new();
    readonly List<StreetMap> _streetMaps = new();

    /// <summary>
    /// Per-cell arrays start all null and are filled only for cells that get at least one floor
    /// layer.
    /// </summary>
    WalkMap(float cell, float x0, float z0, int w, int h) {
        _cell = cell;
        _x0 = x0;
        _z0 = z0;
        _w = w;
        _h = h;
        _heights = new float[w * h][];
        _open = new bool[w * h][];
        _safe = new bool[w * h][];
    }

    /// <summary>
    /// Two lock passes: the first returns at once when the field and the exact live pose and floor
    /// objects match the last call; otherwise a text key is built outside the lock and the map is
    /// rebuilt only if field or key differ.
    /// </summary>
    internal static WalkMap For(int major, int minor)
    {
        var (lv, liveFloor) = (LivePoses, LiveFloor); // volatile reads
        lock (_cacheLock)
        {
            if (_cachedField == (major, minor) && ReferenceEquals(lv, _seenLive) && ReferenceEquals(liveFloor, _seenFloor))
                return _cached;
        }

        // Live poses and floor pieces are used only when they belong to the requested field.
        var live = lv.Major == major && lv.Minor == minor ? lv : null;
        bool assembled = IsAssembled(major);
        var floor = assembled && liveFloor.Major == major && liveFloor.Minor == minor &&
                    liveFloor.Parts.Count > 0 ? liveFloor : null;
        // Example: live key A and floor key B give "A|B"; this string decides whether the cached
        // map is stale.
        var poses = (live != null ? live.Key : "") +
                    (floor != null ? "|" + floor.Key : ""); lock (_cacheLock)
        {
            if (_cachedField != (major, minor) ||
                _cachedPoses != poses)
            {
                // On a reload of the same disc-built field, the previous map's doors and walls are
                // carried over and reapplied below, so closed-door state survives a pose change.
                var keptDoors = _cachedField == (major, minor) && !assembled ? _cached?._doorList : null;
                var keptWalls = _cachedField == (major, minor) && !assembled ? _cached?._wallList : null;
                // An assembled field with no floor pieces yet caches null rather than falling back
                // to the disc file.
                _cached = assembled ? floor != null ? Load(major, minor, floor: floor) : null :
                            Load(major, minor, live != null ? live.AnimByRes : null, null,
                                live != null ? live.Spins : null, live != null ? live.Doors : null);
                _cachedField = (major, minor);
                _cachedPoses = poses;
                if (keptDoors != null) _cached?.SetClosedDoors(keptDoors, keptWalls);
            }

            (_seenLive, _seenFloor) = (lv, liveFloor);
            return _cached;
        }
    }

    /// <summary>
    /// Returns null when there is no collision file, the file cannot be read, or there are no
    /// triangles.
    /// </summary>
    static WalkMap Load(int major, int minor, IReadOnlyDictionary<int, int> anims = null,
        FloorSet floor = null,
        IReadOnlyDictionary<int, Spin> spins = null, IReadOnlyDictionary<int, int> doors = null)
    {
        var sw = Stopwatch.StartNew();
        Vector3[] tris;
        var note = "";
        if (floor != null)
        {
            tris = FloorTris(floor, out var missing);
            note = "; " + floor.Parts.Count + " floor pieces" +
                        (missing != "" ? ", no tile for " + missing : "");
        }
        else
        {
            // Fields are zero-padded to three digits, so field 5, area 12 reads F005_012.tri.
            var path = Path.Combine(Utils.ModDir, "navmesh", $"F{major:D3}_{minor:D3}.tri");
            if (!File.Exists(path))
            {
                Utils.Log($"[WalkMap] no collision file for field {major}_{minor}");
                return null;
            }

            var discTris = ReadTri(path);
            if (discTris == null) return null;
            tris = discTris;
        }

        // The array is flat: every three consecutive vertices form one triangle.
        int count = tris.Length / 3;
        if (count == 0) return null;

        float minX = tris.Min(p => p.X);
        float maxX = tris.Max(p => p.X);
        float minZ = tris.Min(p => p.Z);
        float maxZ = tris.Max(p => p.Z);
        // Large fields get coarser cells to bound grid size: an extent over 24000 cm uses 40 cm
        // cells, anything smaller uses 20 cm.
        float cell = Math.Max(maxX - minX, maxZ - minZ) > 24000 ? 40 :
                    LedgeBackCm;
        // The origin sits one cell before the minimum and the size adds three cells, leaving a
        // spare ring around the mesh; e.g. 1000 cm at 20 cm cells gives 53 columns.
        var map = new WalkMap(cell, minX - cell, minZ - cell,
            (int)((maxX - minX) / cell) + 3, (int)((maxZ - minZ) / cell) + 3)
            { _realWorld = major is < 100 or >= 200 };

        // Moving objects are posed from the live animation and spin data, then merged into the
        // static triangles.
        var moving = MovingIn(major, minor);
        map._movingHere = moving != null && moving.Count > 0 ? moving.ToList() : NoMoving;
        var movTris = MovingTris(map._movingHere, anims, spins, minX, maxX, minZ, maxZ, out var notes);
        if (movTris.Count > 0)
        {
            tris = tris.Concat(movTris).ToArray();
            count = tris.Length / 3;
        }

        // Doors are posed only for disc-built fields; assembled floors skip doors, thresholds and
        // link seals.
        if (floor == null)
        {
            var doorsHere = DoorsIn(major, minor);
            if (doorsHere != null && doorsHere.Count > 0)
            {
                // With AllDoorsOpen, every door having a non-negative pose uses AllDoorsPose when
                // it offers that pose, otherwise its lowest non-negative pose, replacing the live
                // door poses.
                if (AllDoorsOpen)
                    doors = doorsHere
                        .Where(d => d.Poses.Keys.Any(k => k >= 0))
                        .ToDictionary(d => d.ResId, d => AllDoorsPose >= 0 && d.Poses.ContainsKey(AllDoorsPose)
                            ? AllDoorsPose
                            : d.Poses.Keys.Where(k => k >= 0).Min());

                var doorTris = MovingTris(doorsHere, doors, null, minX, maxX, minZ, maxZ, out var doorNotes);
                if (doorTris.Count > 0)
                {
                    tris = tris.Concat(doorTris).ToArray();
                    count = tris.Length / 3;
                }

                if (doorNotes != "") notes = notes + (notes != "" ? "; " : "") + "doors open: " + doorNotes;
            }
        }

        // Assembled floors pass an empty threshold list, so their threshold count is zero.
        int sealed_ = map.Build(tris, count, floor != null ? Array.Empty<(Vector3, float, float)>() : ThresholdDoors(major, minor));
        if (floor == null)
        {
            // Both fields start out referring to one dictionary of sealed cells.
            map._closed = map._sealed = map.SealedCells(LinkDoors(major, minor));
        }

        Utils.Log($"[WalkMap] field {major}_{minor}: {count} triangles, grid {map._w}x{map._h} at {cell:F0} cm, " +
                  $"built in {sw.ElapsedMilliseconds} ms" +
                  (notes != "" ? "; moving: " + notes : "") +
                  note + (sealed_ > 0 ? $"; {sealed_} threshold cells" : ""));
        return map;
    }

    /// <summary>
    /// Returns the number of threshold cells filled; all grid arrays are complete when it returns.
    /// </summary>
    int Build(Vector3[] tris, int count, IReadOnlyList<(Vector3, float, float)> doors) {
        var surfaces = new List<float>[_w * _h];
        var blockers = new List<(float, float)>[_w * _h];
        var lintels = new List<float>[_w * _h];
        var bufA = new Vector3[8];
        var bufB = new Vector3[8];
        for (int t = 0; t < count; t++) {
            var a = tris[t * 3];
            var b = tris[t * 3 + 1];
            var c = tris[t * 3 + 2];
            // The cross product's length is twice the triangle area, and its Y share gives the
            // slope.
            var normal = Vector3.Cross(b - a, c - a);
            float len = normal.Length();
            // Both upward and downward faces count as floor, since the absolute Y share is tested;
            // near-zero-area triangles fall to the wall branch.
            bool isFloor = len > 0.001f && MathF.Abs(normal.Y) / len >= MinUpNormal;
            // The triangle's bounding cells are widened by one on each side and clamped to the
            // grid.
            int xFrom = Math.Max(CellX(MathF.Min(a.X, MathF.Min(b.X, c.X))) - 1, 0);
            int xTo = Math.Min(CellX(MathF.Max(a.X, MathF.Max(b.X, c.X))) + 1, _w - 1);
            int zFrom = Math.Max(CellZ(MathF.Min(a.Z, MathF.Min(b.Z, c.Z))) - 1, 0);
            int zTo = Math.Min(CellZ(MathF.Max(a.Z, MathF.Max(b.Z, c.Z))) + 1, _h - 1);
            for (int cz = zFrom; cz <= zTo; cz++) {
                for (int cx = xFrom; cx <= xTo; cx++) {
                    // Each cell is sampled at its centre point.
                    float px = _x0 + (cx + 0.5f) * _cell;
                    float pz = _z0 + (cz + 0.5f) * _cell;
                    int idx = cz * _w + cx;
                    if (isFloor) {
                        if (!Barycentric(px, pz, a, b, c, out float y))
                            continue;
                        var list = surfaces[idx] ??= new List<float>(1);
                        // A height joins the cell only if no stored layer lies within SameSurface
                        // and fewer than MaxLayers are stored.
                        if (!list.Any(s => MathF.Abs(s - y) < SameSurface) && list.Count < MaxLayers)
                            list.Add(y);
                        // Almost straight-down faces are also kept as lintels, which FillSeams
                        // uses as proof of a roof over a gap.
                        if (normal.Y / len < -0.99f)
                            (lintels[idx] ??= new List<float>(1)).Add(y);
                    } else if (ColumnSpan(a, b, c, px, pz, _cell * 0.5f, bufA, bufB, out float lo, out float hi)) {
                        (blockers[idx] ??= new List<(float, float)>(2)).Add((lo, hi));
                    }
                }
            }
        }

        // Thresholds, seams and riser tops all add to the unsorted lists before the sort below,
        // and riser tops can match surfaces the earlier steps added.
        int thresholdCells = FillThresholds(surfaces, doors);
        FillSeams(surfaces, lintels);
        if (StepRisers)
            AddRiserTops(surfaces, blockers);

        for (int k = 0; k < surfaces.Length; k++) {
            var list = surfaces[k];
            if (list == null)
                continue;
            // Sorting makes layer indices ascend with height, which Neighbour relies on to return
            // the lowest matching layer.
            list.Sort();
            _heights[k] = list.ToArray();
            var cellBlockers = blockers[k];
            // A layer is open when no blocker crosses the band from y+25 to y+160 and no other
            // layer starts 10 to 160 cm above it; e.g. a blocker spanning 0 to 20 over floor 0
            // does not block.
            _open[k] = list.Select(y =>
                !(cellBlockers != null && cellBlockers.Any(bl => bl.Item2 > y + BodyLow && bl.Item1 < y + BodyHigh)) &&
                !list.Any(other => other >= y + SameSurface && other < y + BodyHigh)).ToArray();
        }

        // A layer is safe only if it is open and all eight neighbours offer a reachable layer;
        // when reached from Load, _closed is still unset here, so doors do not affect safety.
        for (int z = 0; z < _h; z++) {
            for (int x = 0; x < _w; x++) {
                int idx = z * _w + x;
                var hs = _heights[idx];
                if (hs == null)
                    continue;
                _safe[idx] = new bool[hs.Length];
                for (int l = 0; l < hs.Length; l++) {
                    bool safe = _open[idx][l];
                    for (int dz = -1; dz <= 1 && safe; dz++)
                        for (int dx = -1; dx <= 1 && safe; dx++)
                            if ((dx != 0 || dz != 0) && Neighbour(x + dx, z + dz, hs[l]) < 0)
                                safe = false;
                    _safe[idx][l] = safe;
                }
            }
        }

        return thresholdCells;
    }

    /// <summary>
    /// Adds the top of a short riser as a floor layer so a raised step next to a floor becomes
    /// walkable.
    /// </summary>
    void AddRiserTops(List<float>[] surfaces, List<(float, float)>[] blockers) {
        bool TopAt(int cell, float top) {
            int x = cell % _w;
            int z = cell / _w;
            // The top counts only if some cell in RiserReach already has a surface within
            // SameSurface of it.
            foreach (var (dx, dz) in RiserReach) {
                int nx = x + dx;
                int nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= _w || nz >= _h)
                    continue;
                var near = surfaces[nz * _w + nx];
                if (near == null)
                    continue;
                foreach (float s in near)
                    if (MathF.Abs(s - top) <= SameSurface)
                        return true;
            }

            return false;
        }

        var tops = new List<(int, float)>();
        for (int c = 0; c < surfaces.Length; c++) {
            var list = surfaces[c];
            var cellBlockers = blockers[c];
            if (list == null || cellBlockers == null)
                continue;
            foreach (var bl in cellBlockers) {
                // Example: floor 0 with a blocker from 0 to 30 qualifies, since 30 is above 25 and
                // within 35, provided no layer near 30 already exists.
                if (list.Any(y => bl.Item1 >= y - SameSurface && bl.Item2 > y + BodyLow && bl.Item2 - y <= MaxStep) &&
                    !list.Any(y => MathF.Abs(y - bl.Item2) < SameSurface) &&
                    TopAt(c, bl.Item2))
                    tops.Add((c, bl.Item2));
            }
        }

        // Candidates are collected first and added afterwards, so new tops cannot qualify further
        // tops in the same pass.
        foreach (var (c, y) in tops) {
            var list = surfaces[c];
            if (list.Count < MaxLayers && !list.Any(s => MathF.Abs(s - y) < SameSurface))
                list.Add(y);
        }
    }

    /// <summary>
    /// Fills short gaps in a floor along X and Z by copying a height across cells that lack it.
    /// </summary>
    void FillSeams(List<float>[] surfaces, List<float>[] lintels) {
        var add = new List<(int, float)>();
        // At least one cell is always tried, even when SeamCm is smaller than a cell.
        int widest = Math.Max(1, (int)(SeamCm / _cell));

        // Looks back one cell for a height missing here, then forward up to widest cells for a
        // cell that has it again.
        void Across(int x, int z, int dx, int dz) {
            int bx = x - dx;
            int bz = z - dz;
            if (bx < 0 || bz < 0)
                return;
            var before = surfaces[bz * _w + bx];
            if (before == null)
                return;
            var here = surfaces[z * _w + x];
            foreach (float y in before) {
                if (NearSurface(here, y))
                    continue;
                // A one-cell gap is always filled; wider gaps need every gap cell to pass the
                // checks below, and the first failing span stops the search.
                for (int span = 1; span <= widest; span++) {
                    int fx = x + dx * span;
                    int fz = z + dz * span;
                    if (fx >= _w || fz >= _h)
                        break;
                    if (!NearSurface(surfaces[fz * _w + fx], y))
                        continue;
                    bool bridged = true;
                    for (int n = 0; n < span && bridged && span > 1; n++) {
                        int idx = (z + dz * n) * _w + x + dx * n;
                        var below = surfaces[idx];
                        // A gap cell with floor 35 to 300 cm below the height is a real drop, not
                        // a seam.
                        if (below != null && below.Any(u => u < y - MaxStep && u > y - 300f)) {
                            bridged = false;
                            continue;
                        }

                        var over = lintels[idx];
                        // Otherwise the gap cell must have a lintel 100 to 600 cm above, or the
                        // span fails.
                        if (over != null && over.Any(o => o > y + 100f && o < y + 600f))
                            continue;
                        bridged = false;
                    }

                    if (!bridged)
                        break;
                    for (int s = 0; s < span; s++)
                        add.Add(((z + dz * s) * _w + x + dx * s, y));
                    break;
                }
            }
        }

        for (int z = 0; z < _h; z++) {
            for (int x = 0; x < _w; x++) {
                var list = surfaces[z * _w + x];
                // Full cells are skipped as a source because they could not take another layer.
                if (list == null || list.Count < MaxLayers) {
                    Across(x, z, 1, 0);
                    Across(x, z, 0, 1);
                }
            }
        }

        // Fills are applied after the scan so one fill cannot seed another.
        foreach (var (idx, y) in add) {
            var list = surfaces[idx] ??= new List<float>(1);
            if (list.Count < MaxLayers && !list.Any(s => MathF.Abs(s - y) < SameSurface))
                list.Add(y);
        }
    }

    int CellX(float x) => (int)MathF.Floor((x - _x0) / _cell);

    int CellZ(float z) => (int)MathF.Floor((z - _z0) / _cell);

    /// <summary>
    /// Interpolates the triangle's height at point (px, pz) on the XZ plane and reports whether the
    /// point lies inside it.
    /// </summary>
    static bool Barycentric(float px, float pz, Vector3 a, Vector3 b, Vector3 c, out float y) {
        y = 0f;
        float det = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
        // A triangle that is edge-on when seen from above has a near-zero determinant and gives no
        // height.
        if (MathF.Abs(det) < 0.0001f)
            return false;
        float wa = ((b.Z - c.Z) * (px - c.X) + (c.X - b.X) * (pz - c.Z)) / det;
        float wb = ((c.Z - a.Z) * (px - c.X) + (a.X - c.X) * (pz - c.Z)) / det;
        float wc = 1f - wa - wb;
        // The small negative tolerance keeps points lying exactly on an edge; e.g. the centroid
        // gets weights of one third each and the mean Y.
        if (wa < -0.001f || wb < -0.001f || wc < -0.001f)
            return false;
        y = wa * a.Y + wb * b.Y + wc * c.Y;
        return true;
    }

    /// <summary>
    /// Clips the triangle to the square of half-size h around (px, pz) against four sides in turn,
    /// then reports the Y range of what remains.
    /// </summary>
    static bool ColumnSpan(Vector3 a, Vector3 b, Vector3 c, float px, float pz, float h, Vector3[] bufA, Vector3[] bufB,
        out float lo, out float hi) {
        lo = hi = 0f;
        var src = bufA;
        var dst = bufB;
        src[0] = a;
        src[1] = b;
        src[2] = c;
        int n = 3;
        n = ClipSide(src, n, dst, true, px - h, 1f);
        (src, dst) = (dst, src);
        if (n == 0)
            return false;
        n = ClipSide(src, n, dst, true, px + h, -1f);
        (src, dst) = (dst, src);
        if (n == 0)
            return false;
        n = ClipSide(src, n, dst, false, pz - h, 1f);
        (src, dst) = (dst, src);
        if (n == 0)
            return false;
        n = ClipSide(src, n, dst, false, pz + h, -1f);
        (src, dst) = (dst, src);
        if (n == 0)
            return false;
        lo = float.MaxValue;
        hi = float.MinValue;
        for (int i = 0; i < n; i++) {
            lo = MathF.Min(lo, src[i].Y);
            hi = MathF.Max(hi, src[i].Y);
        }

        return true;
    }

    /// <summary>
    /// Keeps the part where sign times (coordinate minus bound) is not negative: sign 1 keeps
    /// values at or above the bound, -1 keeps values at or below it.
    /// </summary>
    static int ClipSide(Vector3[] src, int n, Vector3[] dst, bool onX, float bound, float sign) {
        int count = 0;
        for (int i = 0; i < n; i++) {
            var p = src[i];
            var q = src[(i + 1) % n];
            float dp = sign * ((onX ? p.X : p.Z) - bound);
            float dq = sign * ((onX ? q.X : q.Z) - bound);
            if (dp >= 0f)
                dst[count++] = p;
            // Example: p.X 0, q.X 10, bound 4, sign 1 gives dp -4 and dq 6, so t is 0.4 and the
            // new vertex sits at X 4.
            if (dp >= 0f != dq >= 0f)
                dst[count++] = Vector3.Lerp(p, q, dp / (dp - dq));
        }

        return count;
    }

    /// <summary>
    /// Returns the lowest layer index in cell (x, z) within MaxStep of y that is open and not shut
    /// by a door, or -1 when off-grid, empty or none qualifies.
    /// </summary>
    int Neighbour(int x, int z, float y) {
        if (x < 0 || z < 0 || x >= _w || z >= _h)
            return -1;
        var hs = _heights[z * _w + x];
        if (hs == null)
            return -1;
        var closed = _closed;
        for (int l = 0; l < hs.Length; l++) {
            if (!(MathF.Abs(hs[l] - y) <= MaxStep) || !_open[z * _w + x][l])
                continue;
            // A closed door shuts only layers within 200 cm of its stored height, so floors well
            // above or below it stay usable.
            if (closed == null || !closed.TryGetValue(z * _w + x, out float shut) || !(MathF.Abs(hs[l] - shut) < 200f))
                return l;
        }

        return -1;
    }

    internal string ClosedDoorsKey => _closedKey;
}
