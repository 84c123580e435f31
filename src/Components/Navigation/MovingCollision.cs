using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

//
// Follows the moving models and the doors that open on their own in the live world, and tells the
// walk map which pose each one rests in.
//
// Rests the layout cannot show are held as data in navmesh/moving_rests.txt: the flag each rest
// needs and the state it rests on once that flag is set.
//

internal sealed class MovingCollision
{
    private const int PollMs = 300;

    private int _loads;

    // How far below Joker a floor may lie before he counts as standing on nothing.
    private const float NoGroundCm = 60f;

    private const int NodesRead = 3;

    private readonly List<LayoutModels.Laid> _laid = new();
    private readonly Vector3[] _nodes = new Vector3[NodesRead];

    //
    // Models Joker was seen standing on with no floor of the walk map under him, per field, until
    // a save is loaded again.
    //
    private readonly HashSet<(int Major, int Minor, int ResId)> _stoodOn = new();
    /// <summary>
    /// Only keeps the log line to one per model.
    /// </summary>
    private readonly HashSet<(int Major, int Minor, int ResId)> _built = new();

    //
    // The facing each model was last read with, kept per field, to tell a model that holds still
    // from one that is turning.
    //
    private readonly Dictionary<int, float> _lastYaw = new();
    private (int Major, int Minor) _yawField;

    private const float StillDeg = 0.5f;

    private static Dictionary<(int Major, int Minor, int ResId), (int Flag, int State)> _rests;

    /// <summary>
    /// Read once, on first use. A missing or failed file leaves whatever was read, and it is never
    /// read again.
    /// </summary>
    private static Dictionary<(int Major, int Minor, int ResId), (int Flag, int State)> Rests => _rests ??= LoadRests();

    //
    // Where the prompts that wake a sealed door were last seen.
    //
    private List<Vector3> _sealedPrompts = new();

    private const float SealedNearCm = 400.0f;

    // How far the prompt may be above or below the door.
    private const float SealedLevelCm = 300.0f;

    // How often the records of the prompts are read.
    private const long SealedEveryMs = 1000L;

    private long _sealedAt;

    internal MovingCollision()
    {
        // The thread polls for as long as the process lives.
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.MovingCollision" }.Start();
    }

    private static Dictionary<(int Major, int Minor, int ResId), (int Flag, int State)> LoadRests()
    {
        var rests = new Dictionary<(int Major, int Minor, int ResId), (int Flag, int State)>();
        try
        {
            var path = Path.Combine(Utils.ModDir, "navmesh", "moving_rests.txt");
            if (!File.Exists(path))
            {
                Utils.Log("[Moving] navmesh\\moving_rests.txt missing");
                return rests;
            }

            foreach (var line in File.ReadLines(path))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than four fields, lines starting with '#', and lines whose
                // first field is shorter than eight characters are skipped.
                if (parts.Length < 4 || line.StartsWith('#') || parts[0].Length < 8)
                {
                    continue;
                }

                // The first field must hold the major in characters 1 to 3 and the minor in
                // characters 5 to 7, so "x012_034" gives major 12, minor 34. A later line with the
                // same key overwrites an earlier one. A number that fails to parse ends the whole
                // read, keeping the rests read before it.
                rests[(int.Parse(parts[0].Substring(1, 3)), int.Parse(parts[0].Substring(5, 3)), int.Parse(parts[1]))] =
                    (int.Parse(parts[2]), int.Parse(parts[3]));
            }
        }
        catch (Exception e)
        {
            Utils.LogError("[Moving] moving_rests.txt: " + e.Message);
        }

        return rests;
    }

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(PollMs);
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Utils.LogError($"[Moving] {e.GetType().Name}: {e.Message}");
                // After a failure, waits five more seconds before trying again.
                Thread.Sleep(5000);
            }
        }
    }

    /// <summary>
    /// Reads the pose each moving model and door of the current field rests in and hands the set to the
    /// walk map when it changed.
    /// </summary>
    private void Tick()
    {
        if (!Field.TryGetCurrent(out var major, out var minor, out var id) || !Field.IsMetaverse(major))
        {
            return;
        }

        // A change in this count means a save was loaded, and what Joker stood on before no longer
        // holds.
        if (SaveLoadMenu.LoadOpenings != _loads)
        {
            _loads = SaveLoadMenu.LoadOpenings;
            _stoodOn.Clear();
        }

        if (WalkMap.IsAssembled(major))
        {
            return;
        }

        var moving = WalkMap.MovingIn(major, minor);
        var doorsHere = WalkMap.DoorsIn(major, minor);
        var held = WalkMap.LivePoses;
        if (moving.Count == 0 && doorsHere.Count == 0)
        {
            if (held.Major != major || held.Minor != minor)
            {
                // An empty set is handed over once per field, so the poses of the last field do
                // not linger.
                WalkMap.LivePoses = new WalkMap.PoseSet(major, minor, new Dictionary<int, int>(), "", null, null);
            }

            return;
        }

        if (moving.Count > 0 && !LayoutModels.TryGet(_laid))
        {
            return;
        }

        var live = new Dictionary<int, int>();
        var spins = new Dictionary<int, WalkMap.Spin>();
        // Model ids are per field, so facings from another field would be compared wrongly.
        if (_yawField != (major, minor))
        {
            _lastYaw.Clear();
            _yawField = (major, minor);
        }

        foreach (var m in moving)
        {
            var lay = 0;
            var anim = -1;
            nint at = 0;
            for (var i = 0; i < _laid.Count; i++)
            {
                var placing = _laid[i];
                if (placing.ResId == m.ResId && placing.Major == m.ModelMajor && placing.Minor == m.ModelMinor)
                {
                    lay++;
                    anim = placing.Anim;
                    at = placing.At;
                }
            }

            if (lay == 0)
            {
                //
                // A placing id can lie 1600 above the one the data holds.
                //
                for (var i = 0; i < _laid.Count; i++)
                {
                    var placing = _laid[i];
                    // Only tried when no placing matched directly. For example, ResId 1642 matches
                    // placing 42.
                    if (placing.ResId == m.ResId % 1600 && placing.Major == m.ModelMajor && placing.Minor == m.ModelMinor)
                    {
                        lay++;
                        anim = placing.Anim;
                        at = placing.At;
                    }
                }
            }

            // No match, or more than one, gives no placing to read, so the model is left out of
            // this tick.
            if (lay != 1)
            {
                continue;
            }

            if (WalkMap.SpinTable.TryGetValue((major, minor, m.ResId), out var source) &&
                LayoutModels.TryReadFacing(at, 0, out var facing, out var place))
            {
                //
                // While the model is turning, the spin already held for this field is kept; once it
                // holds still, the spin is taken afresh from its facing.
                //
                var still = _lastYaw.TryGetValue(m.ResId, out var lastYaw) && float.Abs(WalkMap.Turn(facing, lastYaw)) < StillDeg;
                _lastYaw[m.ResId] = facing;
                if (!still && held.Major == major && held.Minor == minor && held.Spins?.TryGetValue(m.ResId, out var spin) == true)
                {
                    spins[m.ResId] = spin;
                }
                else
                {
                    // Rounded to whole degrees, so the key below changes only on a whole-degree
                    // turn.
                    spins[m.ResId] = new WalkMap.Spin(
                        float.Round(WalkMap.Turn(facing, source.Item1)),
                        source.Item2,
                        place);
                }

                // A spinning model is marked -1; its pose travels in the spin, and the key carries
                // its turn.
                live[m.ResId] = -1;
                continue;
            }

            //
            // A rest the layout cannot show is read off its flag; a model whose flag can't be read
            // yet is left out.
            //
            var poseFromFlag = false;
            if (anim < 0 && Rests.TryGetValue((major, minor, m.ResId), out var rest))
            {
                // An unreadable flag drops the model this tick rather than guessing a pose.
                if (GameFlags.IsSet(MementosGates.FullId(rest.Flag)) is not { } seen)
                {
                    continue;
                }

                poseFromFlag = true;
                // With the flag clear, the model rests in its laid-out pose, -1.
                anim = seen ? rest.State : -1;
            }

            var nodes = anim < 0 && !poseFromFlag ? LayoutModels.ReadNodes(at, _nodes) : 0;
            if (anim < 0 && !poseFromFlag)
            {
                anim = MovingPose.FromNodes(m.Poses, _nodes.AsSpan(0, nodes));
            }

            // A -1 pose only reaches the walk map if collision is built and the nodes stand as
            // laid out, or if Joker was seen on the model. Otherwise the model is left out.
            if (anim < 0 && !poseFromFlag)
            {
                if (!_stoodOn.Contains((major, minor, m.ResId)) &&
                    LayoutModels.CollisionBuilt(at) is true &&
                    MovingPose.StandsLaidOut(m.Poses, _nodes.AsSpan(0, nodes)))
                {
                    if (_built.Add((major, minor, m.ResId)))
                    {
                        Utils.Log(
                            $"[Moving] field {major}_{minor}: {m.ResId} (model {m.ModelMajor}_{m.ModelMinor}) stands as laid out, its collision on: it joins the walk map");
                    }
                }
                else if (!_stoodOn.Contains((major, minor, m.ResId)))
                {
                    //
                    // Joker standing on the model with no floor of the walk map under his feet
                    // confirms it stands as laid out.
                    //
                    if (!Field.TryGetDungeonPosition(out var x, out var y, out var z))
                    {
                        continue;
                    }

                    var position = new Vector3(x, y, z);
                    if (WalkMap.For(major, minor) is not { } map ||
                        map.IslandOf(position, NoGroundCm) >= 0 ||
                        !WalkMap.StandsOn(m, position))
                    {
                        continue;
                    }

                    _stoodOn.Add((major, minor, m.ResId));
                    Utils.Log(
                        $"[Moving] field {major}_{minor}: Joker stands on {m.ResId} as laid out (model {m.ModelMajor}_{m.ModelMinor}): it joins the walk map");
                }
            }

            live[m.ResId] = anim;
        }

        //
        // A part whose pose is planned from its flag takes that pose.
        //
        foreach (var part in KickParts.In(FieldTargets.KickTable(), major, minor))
        {
            // Only models already given a pose are overridden by their planned pose.
            if (live.ContainsKey(part.Res) &&
                KickParts.PlannedPose(part, GameFlags.IsSet(MementosGates.FullId(part.Bit))) is { } planned &&
                planned != live[part.Res])
            {
                live[part.Res] = planned;
            }
        }

        // Sorted by ResId so equal poses always give an equal key. For example, "12:t90,15:3":
        // spinning models show their turn, the others their state.
        var key = string.Join(",", from pair in live orderby pair.Key select spins.TryGetValue(pair.Key, out var spin) ? $"{pair.Key}:t{spin.TurnDeg:F0}" : $"{pair.Key}:{pair.Value}");

        var doors = doorsHere.Count > 0 ? OpenDoors(doorsHere) : null;
        if (doorsHere.Count > 0)
        {
            // Sealed doors are added after the open ones, and a door already matched as open is
            // not marked sealed.
            SealedDoors(doorsHere, ref doors);
        }

        if (doors is { Count: > 0 })
        {
            key += "|doors " + string.Join(",", from pair in doors orderby pair.Key select $"{pair.Key}:{pair.Value}");
        }

        // The pose set is handed over only when the key or the field changes, so the walk map is
        // not rebuilt every tick.
        if (held.Major == major && held.Minor == minor && held.Key == key)
        {
            return;
        }

        WalkMap.LivePoses = new WalkMap.PoseSet(major, minor, live, key, spins.Count > 0 ? spins : null, doors is { Count: > 0 } ? doors : null);
        Utils.Log($"[Moving] field {major}_{minor}: {moving.Count} moving model(s), {doorsHere.Count} door(s) that open; live {(key == "" ? "none found" : key)}");
    }

    /// <summary>
    /// Marks a door as sealed when a prompt that wakes it is shown near it, read from the hit records at
    /// most once every <see cref="SealedEveryMs"/>.
    /// </summary>
    private void SealedDoors(IReadOnlyList<WalkMap.Moving> doorsHere, ref Dictionary<int, int> doors)
    {
        var now = Environment.TickCount64;
        // Between reads, the prompt positions from the last read are reused.
        if (now - _sealedAt >= SealedEveryMs)
        {
            _sealedAt = now;
            var prompts = new List<Vector3>();
            foreach (var click in HitRecords.Read())
            {
                if (click.Sub is >= 9 and <= 11)
                {
                    continue;
                }

                if (!SealedNameIds.Contains(click.TextId))
                {
                    continue;
                }

                if (Present(click))
                {
                    // The zone centre's X and Y are the world X and Z; the hit's Y is the height.
                    prompts.Add(new Vector3(click.Zone.Centre.X, click.Y, click.Zone.Centre.Y));
                }
            }

            _sealedPrompts = prompts;
        }

        if (_sealedPrompts.Count == 0)
        {
            return;
        }

        foreach (var m in doorsHere)
        {
            if (doors is not null && doors.ContainsKey(m.ResId))
            {
                continue;
            }

            if (!m.Poses.TryGetValue(-1, out var pose) || pose.Length == 0)
            {
                continue;
            }

            // The door stands at the middle of its laid-out pose in X and Z, for example X from
            // 100 to 300 gives 200. Its level is the lowest point.
            var x = (pose.Min(p => p.X) + pose.Max(p => p.X)) / 2.0f;
            var z = (pose.Min(p => p.Z) + pose.Max(p => p.Z)) / 2.0f;
            var y = pose.Min(p => p.Y);
            foreach (var prompt in _sealedPrompts)
            {
                // Each axis is checked on its own, so "near" is a square 800 cm across, not a
                // circle.
                if (float.Abs(prompt.X - x) < SealedNearCm &&
                    float.Abs(prompt.Z - z) < SealedNearCm &&
                    float.Abs(prompt.Y - y) < SealedLevelCm)
                {
                    (doors ??= new Dictionary<int, int>())[m.ResId] = -1;
                    break;
                }
            }
        }
    }

    /// <summary>The text ids of the prompts that wake a sealed door.</summary>
    private static readonly HashSet<int> SealedNameIds = new() { 49, 69, 86, 91, 113, 119, 157, 187, 189, 247, 253 };

    /// <summary>
    /// Unused flags are ignored. A used flag that can't be read hides the prompt. The first three
    /// must be set, and any later one must be clear.
    /// </summary>
    private static bool Present(HitRecords.Hit t)
    {
        for (var i = 0; i < t.Flags.Length; i++)
        {
            if (FieldTargets.IsUsed(t.Flags[i]) &&
                (GameFlags.IsSet(t.Flags[i]) is not { } set || (i < 3 ? !set : set)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The state each of this field's doors that open on their own rests on, matched against the doors
    /// that are live here by where they stand.
    /// </summary>
    private static Dictionary<int, int> OpenDoors(IReadOnlyList<WalkMap.Moving> doorsHere)
    {
        var open = new Dictionary<int, int>();
        var live = DoorModels.Read().Select(l => new DoorMatch.LiveDoor(l.ResId, l.At.X, l.At.Z, l.State)).ToList();
        if (live.Count == 0)
        {
            return open;
        }

        foreach (var m in doorsHere)
        {
            if (!m.Poses.TryGetValue(-1, out var pose) || pose.Length == 0 ||
                DoorMatch.OpenPose(m.ResId, (pose.Min(p => p.X) + pose.Max(p => p.X)) / 2.0f,
                    (pose.Min(p => p.Z) + pose.Max(p => p.Z)) / 2.0f,
                    m.Poses.Keys.Where(k => k >= 0).ToList(), live) is not { } openPose)
            {
                continue;
            }

            open[m.ResId] = openPose;
        }

        return open;
    }
}
