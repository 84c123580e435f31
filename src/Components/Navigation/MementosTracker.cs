/*
 * A background thread polls every 300 ms and, once the current field's walk map is assembled,
 * first publishes the floor's pieces to WalkMap.LiveFloor, then records which pieces Joker has
 * stood on or reached through an opened gate. Each tick also matches pickups to placed models and
 * gathers shut gates, the stand model, breakable walls and the car. It then replaces
 * MementosFloor.Now with a fresh State. All per-floor sets and _half reset when the live floor's
 * key changes. A thrown exception is logged, and the loop then waits five extra seconds.
 */
using p5r.accessibility.Native;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

//Remembers, while one floor is up, which parts of it have been walked.
//A background thread watches the field and publishes that state; dungeon pathing never waits
//on it.
internal sealed class MementosTracker
{
    private const int PollMs = 300;
    private const float InCarCm = 150f; //this near a car's centre, the driver is in it

    private const float ModelMatch = 100f;
    private const int CarModel = 100;
    private const int CarBucket = 2;

    private const int LaidBucket = 13;

    private const int ChestModel = 390;

    private const int RoadModel = 91;

    private const int GateMajor = 190;
    private const int GateFirst = 201, GateLast = 209;

    private const int ItemMinor = 200, StampMinor = 202, FlowerMinor = 203;
    private const int JoseStand = 51;

    private const int WeakWall = 100;

    private const int RoomMinor = 160, RoomDoorMinor = 161;

    private const float GateReach = 300f;
    /// <summary>
    /// Only weak-wall models with a bit of this mask set in Flags are reported as walls.
    /// </summary>
    private const uint RealWall = 0x00180000;
    private readonly List<WalkMap.FloorPart> _parts = [];
    private string _seenFloor = "";
    private string _key = "";
    private readonly HashSet<int> _explored = [];
    private readonly HashSet<(int, int)> _shutGates = [];
    private readonly HashSet<(int, int)> _openedGates = [];
    /// <summary>
    /// Half a piece's side length, recomputed per floor by MementosFloor.HalfOf. Adjacent pieces
    /// sit 2 * _half apart, so 3200 at the starting value.
    /// </summary>
    private float _half = 1600;

    private readonly List<(float X, float Y, float Z)> _pickups = [];
    private readonly List<ModelTable.Placed> _models = [];
    internal MementosTracker()
    {
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.MementosTracker" }.Start();
    }
    private void Run()
    {
        while (true)
        {
            Thread.Sleep(PollMs);
            try { Tick(); }
            catch (Exception ex) { Utils.LogError($"[Mementos] {ex.GetType().Name}: {ex.Message}"); Thread.Sleep(5000); }
        }
    }
    private void Tick()
    {
        if (!Field.TryGetCurrent(out var major, out var minor, out _) || !WalkMap.IsAssembled(major)) return;
        PublishFloor(major, minor);
        var floor = WalkMap.LiveFloor;
        // PublishFloor needs the same key on two ticks, so the tick stops here until LiveFloor
        // matches this field.
        if (floor.Major != major || floor.Minor != minor || floor.Parts.Count == 0) return;
        if (floor.Key != _key) { _key = floor.Key; _half = MementosFloor.HalfOf(floor.Parts); _explored.Clear(); _shutGates.Clear(); _openedGates.Clear(); }
        // While Joker cannot move, nothing is marked and MementosFloor.Now keeps the previous
        // State.
        if (!Field.JokerCanMove()) return;
        if (!Field.TryGetDungeonPosition(out var x, out _, out var z)) return;
        var at = MementosFloor.PieceAt(floor.Parts, _half, x, z);
        if (at >= 0 && _explored.Add(at))
        {
            var p = floor.Parts[at];
            Utils.LogDebug($"[Mementos] on piece {at} (F{p.ModelMajor:D3}_{p.ModelMinor:D3} at {p.X:F0}, {p.Z:F0}): {_explored.Count} of {floor.Parts.Count} explored");
        }
        if (!FloorPickups.TryGet(_pickups)) _pickups.Clear();
        if (!ModelTable.TryFind(LaidBucket, -1, _models)) _models.Clear();
        // A pickup is kept only when exactly one model of a known kind lies within 100 units on
        // X/Z. With zero or several such models, it is dropped. A positive Anim on that model sets
        // the last Pickup field.
        var pickup = _pickups.Select(p => (P: p, M: _models.Where(m => KindOf(m) != null
            && (m.X - p.Item1) * (m.X - p.Item1) + (m.Z - p.Item3) * (m.Z - p.Item3) <= 100 * 100).ToList()))
            .Where(q => q.M.Count == 1).Select(q => new MementosFloor.Pickup(q.P.Item1, q.P.Item2, q.P.Item3, KindOf(q.M[0])!.Value, q.M[0].Anim > 0)).ToList();
        var droppedRaw = _models.Where(m => m.Major == GateMajor && GateFirst <= m.Minor && m.Minor <= GateLast && m.Anim <= 0)
            .Select(m => new Vector3(m.X, m.Y, m.Z)).ToList();
        foreach (var m in _models.Where(m => m.Major == GateMajor && GateFirst <= m.Minor && m.Minor <= GateLast))
        {
            // Gates are keyed by position rounded to hundreds, so X 1249, Z -351 gives (12, -4).
            var spot = ((int)MathF.Round(m.X / 100), (int)MathF.Round(m.Z / 100));
            if (m.Anim <= 0) { _shutGates.Add(spot); continue; }
            // Shut gate spots within two cells, about 200 units, on both axes count as one gate.
            var group = _shutGates.Where(k => Math.Abs(k.Item1 - spot.Item1) <= 2 && Math.Abs(k.Item2 - spot.Item2) <= 2).ToList();
            // All stops at the first Add that returns false, so ExploreBehind runs only when every
            // spot in the group was newly marked open.
            if (group.Count > 0 && group.All(k => _openedGates.Add(k)))
                ExploreBehind(floor.Parts, m.X, m.Z);
        }
        var stand = _models.Where(m => m.Major == RoadModel && m.Minor == JoseStand)
            .Select(m => (Vector3?)new Vector3(m.X, m.Y, m.Z)).FirstOrDefault();
        var walls = _models.Where(m => m.Major == RoadModel && m.Minor == WeakWall && (m.Flags & RealWall) != 0 && m.Anim != 2)
            .Select(m => new Vector3(m.X, m.Y, m.Z)).ToList();
        Vector3? str = null;
        bool inCar = false;
        // The car is reported only when its bucket holds exactly one model.
        if (ModelTable.TryFind(CarBucket, CarModel, _models) && _models.Count == 1)
        {
            str = new Vector3(_models[0].X, _models[0].Y, _models[0].Z);
            inCar = (str.Value.X - x) * (str.Value.X - x) + (str.Value.Z - z) * (str.Value.Z - z) <= InCarCm * InCarCm;
        }
        // The explored set is copied so later Adds on this thread never change a published State.
        MementosFloor.Now = new MementosFloor.State(major, minor, _key, floor.Parts,
            new HashSet<int>(_explored), pickup, droppedRaw, str, inCar, _half, stand, walls);    }
    /// <summary>
    /// Seeds unexplored pieces whose centre is within _half + 300 of the gate on both axes and
    /// within 300 on at least one axis. It then spreads to edge neighbours, 2 * _half apart on one
    /// axis and within 50 on the other, but only into road pieces with minor 160 or 161.
    /// </summary>
    private void ExploreBehind(IReadOnlyList<WalkMap.FloorPart> parts, float x, float z)
    {
        var walking = new Queue<int>();
        for (int i = 0; i < parts.Count; i++)
            if (!_explored.Contains(i) && Math.Abs(parts[i].X - x) <= _half + GateReach && Math.Abs(parts[i].Z - z) <= _half + GateReach
                && MathF.Min(Math.Abs(parts[i].X - x), Math.Abs(parts[i].Z - z)) <= GateReach)
                walking.Enqueue(i);
        var walked = new List<int>();
        while (walking.Count > 0)
        {
            var at = walking.Dequeue();
            // A piece can be queued twice, and Add returning false skips the repeat.
            if (!_explored.Add(at)) continue;
            walked.Add(at);
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[at]; var pt = parts[i];
                var dx = Math.Abs(p.X - pt.X); var dz = Math.Abs(p.Z - pt.Z);
                if (!((dx < 50f && Math.Abs(dz - 2 * _half) < 50f) || (dz < 50f && Math.Abs(dx - 2 * _half) < 50f))) continue;
                if (pt.ModelMajor != RoadModel || pt.ModelMinor < RoomMinor || pt.ModelMinor > RoomDoorMinor) continue;
                if (!_explored.Contains(i)) walking.Enqueue(i);
            }
        }
        if (walked.Count > 0)
            Utils.LogDebug($"[Mementos] gate opened at ({x:F0}, {z:F0}): pieces {string.Join(", ", walked)} explored, {_explored.Count} of {parts.Count}");
    }
    /// <summary>
    /// Chest models count whatever their minor. Road models count only for the three pickup minors,
    /// and everything else is null.
    /// </summary>
    private static MementosFloor.PickupKind? KindOf(ModelTable.Placed m) => m.Major switch
    {
        ChestModel => MementosFloor.PickupKind.Chest,
        RoadModel => (m.Minor switch { ItemMinor => (MementosFloor.PickupKind?)MementosFloor.PickupKind.Item,
            FlowerMinor => MementosFloor.PickupKind.Flower, StampMinor => MementosFloor.PickupKind.Stamp, _ => null }),
        _ => null,
    };

    private void PublishFloor(int major, int minor)
    {
        if (!FloorParts.TryGet(_parts) || _parts.Count == 0) return;
        var key = WalkMap.FloorKey(_parts);
        var have = WalkMap.LiveFloor;
        if (have.Major == major && have.Minor == minor && have.Key == key) return;
        // A new key is only remembered here, so a layout is published after two consecutive reads
        // agree.
        if (key != _seenFloor) { _seenFloor = key; return; }
        // A layout where two pieces round to the same X/Z is not published.
        if (_parts.Select(p => (MathF.Round(p.X), MathF.Round(p.Z))).Distinct().Count() < _parts.Count) return;
        // The list is copied because _parts is refilled on every tick.
        WalkMap.LiveFloor = new WalkMap.FloorSet(major, minor, _parts.ToList(), key);
        Utils.Log($"[Floor] field {major}_{minor}: {_parts.Count} pieces | " + string.Join("; ", _parts.Select(p => $"F{p.ModelMajor:D3}_{p.ModelMinor:D3} {p.Turns} {p.X:F0} {p.Y:F0} {p.Z:F0}")));
    }
}
