using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using p5r.accessibility.Native;
using p5rpc.lib.interfaces;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Walking and driving to the rows of the field list, and ending a walk early at whatever stands
/// in the way.
/// </summary>
internal partial class FieldNavigator
{
    /// <summary>
    /// The area of a target the game covers with a prompt, and nothing when it has none.
    /// Reveal beats all of them.
    /// </summary>
    private static PromptZone? ZoneOf(Entry e, (float X, float Y, float Z) p, Here h)
    {
        // A Reveal zone is returned before any other field is looked at, so it wins even over Look
        // or Chest.
        if (e.Reveal is { } at) return at;

        if (e.Look is { } look)
            return e.Hook
                ? PromptZone.Anchor(look.Item1, e.HookY, look.Item2)
                : PromptZone.Toward(look.Item1, look.Item2);

        // Targets with a Face, a shadow slot or a Stamp get no zone, even when they are also a
        // chest or a door.
        if (e.Face is not null || e.ShadowSlot >= 0 || e.Stamp)
            return null;

        if (e.Chest)
            return PromptZone.AChest(p.X, p.Z);

        // a hitbox that is there now and has an area of its own
        if (e.WalkInHit >= 0 && HitRecords.TryLive(e.WalkInHit, out var here, out _) && here.HasArea)
            return here;

        // Only door hitboxes whose flags all pass Active are kept; the loops below pick among
        // these.
        var present = HitRecords.Read().Where(r => r.IsDoor && Active(r)).ToList();

        // the hitbox closest to the target, not the first in the file
        foreach (var r in present.OrderBy(r => Distance(r)))
            if (e.IsDoor && Active(r))
                return r.Zone;

        // a loot target takes the closest hitbox inside its loot spot
        if (e.LootId >= 0 && LootSpots.For(h.Major, h.Minor, h.Div).FirstOrDefault(s => s.ObjectId == e.LootId) is { } loot)
            foreach (var r in present.OrderBy(r => Distance(r)))
                if (loot.In(r.At.X, r.At.Z))
                    return r.Zone;

        if (e.IsDoor)
            foreach (var r in present.OrderBy(r => Distance(r)))
                if (Active(r))
                    return r.Zone;

        // a door without a hitbox is asked from 1.5 m, a person from how near it can be talked to
        return e.IsDoor ? PromptZone.Around(p.X, p.Z, 150f)
            : e.IsNpc ? PromptZone.Around(p.X, p.Z, _liveNpcs.TryGetValue(e.NpcId, out var live) ? live.TalkRadius : 0f)
            : null;

        // A used flag in slots 0 to 2 must be set and one in later slots must be clear, or the
        // hitbox counts as absent. A used flag that cannot be read also makes it absent. Unused
        // slots are ignored.
        bool Active(HitRecords.Hit r)
        {
            for (var s = 0; s < r.Flags.Length; s++)
                if (FieldTargets.IsUsed(r.Flags[s]) && (GameFlags.IsSet(r.Flags[s]) is not { } u || (s < 3 ? !u : u)))
                    return false;
            return true;
        }

        // Squared distance, enough for ordering: offsets of 30 and 40 give 2500, not 50.
        float Distance(HitRecords.Hit r) => (r.At.X - e.Spot.X) * (r.At.X - e.Spot.X) + (r.At.Z - e.Spot.Z) * (r.At.Z - e.Spot.Z);
    }

    /// <summary>
    /// A test for a stop that comes too close to the body of a shut door near the goal. Null when the
    /// floor has no doors or none of them near the goal is shut now.
    /// </summary>
    private static Func<float, float, bool> ShutDoorBody(Here h, (float X, float Y, float Z) at)
    {
        var floor = WalkMap.DoorsIn(h.Major, h.Minor);
        if (floor.Count == 0) return null;

        var segs = new List<(float x0, float z0, float x1, float z1)>();
        var named = new List<string>();

        foreach (var side in DoorModels.Read())
        {
            // Only shut doors within 600 cm of the goal on X and Z and 200 cm on Y are tested.
            if (!side.Shut || MathF.Abs(side.At.X - at.X) > 600 || MathF.Abs(side.At.Z - at.Z) > 600 ||
                MathF.Abs(side.At.Y - at.Y) > 200) continue;

            var bar = new DoorMatch.LiveDoor(side.ResId, side.At.X, side.At.Z, side.State);

            foreach (var d in floor)
            {
                // the door's own animation, the one the live shape was measured at
                if (!d.Poses.TryGetValue(-1, out var pose) || pose.Length == 0) continue;

                // The centre of the pose's X/Z bounding box: a pose spanning X 100 to 300 gives
                // 200.
                var cx = (pose.Min(v => v.X) + pose.Max(v => v.X)) / 2;
                var cz = (pose.Min(v => v.Z) + pose.Max(v => v.Z)) / 2;
                if (!DoorMatch.Same(d.ResId, cx, cz, bar)) continue;

                var w = DoorMatch.BodySegments(pose, side.At.Y);
                // A matched door with no segments at this height still stops the search, so no
                // other floor door is tried for this live door.
                if (w.Count == 0) break;

                segs.AddRange(w);
                named.Add($"{d.ResId} at ({side.At.X:F0}, {side.At.Z:F0})");
                // Each live door adds the body of one floor door at most.
                break;
            }
        }

        if (segs.Count == 0) return null;

        const float margin = 45;
        Utils.Log($"[AutoWalk] shut door bodies near the goal: {string.Join("; ", named)} " +
                  $"- no stop within {margin:F0} cm of them");
        // The closure keeps the segment list; a stop counts as too close within 45 cm of any
        // segment.
        return (x, z) => DoorMatch.TooClose(segs, x, z, margin);
    }

    /// <summary>
    /// In the Metaverse, ends a walk to the goal at the first thing on the way that may block it: a
    /// moving part of unknown state, a Kick Down, a camera's light, a beam or a shut door. False when
    /// nothing is in the way and the plain walk should go on.
    /// </summary>
    private static bool WalkToShutDoor(WalkMap map, Here h, Vector3 goal, string goalName)
    {
        // Outside the Metaverse nothing is checked and the plain walk goes on.
        if (!p5r.accessibility.Native.Field.IsMetaverse(h.Major)) return false;

        var from = new Vector3(h.X, h.Y, h.Z);

        // the shut doors, each by the door row whose spot is at it
        var shut = new List<(Entry Entry, (float X, float Y, float Z) Spot, DoorLine.Shut Door)>();
        foreach (var d in DoorModels.Read())
        {
            if (!d.Shut) continue;

            foreach (var e in _present)
            {
                if (!e.IsDoor) continue;

                // The row spot nearest the door in X/Z; it is accepted only within 100 cm on X and
                // Z and 200 cm on Y.
                var near = e.Spots.MinBy(s => (s.Item1 - d.At.X) * (s.Item1 - d.At.X) + (s.Item3 - d.At.Z) * (s.Item3 - d.At.Z));
                if (MathF.Abs(near.Item1 - d.At.X) > 100 || MathF.Abs(near.Item3 - d.At.Z) > 100 ||
                    MathF.Abs(near.Item2 - d.At.Y) > 200) continue;

                // A shut door is paired with the first matching door row only.
                shut.Add((e, (near.Item1, near.Item2, near.Item3), new DoorLine.Shut(d.At, e.Facing.Item1, e.Facing.Item2)));
                break;
            }
        }

        var beams = Beams.Read();

        // moving parts whose pose is not read live are of unknown state
        var poses = WalkMap.LivePoses;
        // Live poses count only when they were read on this floor; otherwise every moving part
        // here is of unknown state.
        var live = poses.Major == h.Major && poses.Minor == h.Minor;
        var moving = new List<MovingLine.Box>();
        foreach (var part in WalkMap.MovingIn(h.Major, h.Minor))
            if (!live || !poses.AnimByRes.ContainsKey(part.ResId))
                moving.AddRange(MovingLine.Boxes(part.ResId, part.Poses.Values));

        // the lights of the cameras the player does not already stand in
        var cameraShown = Cameras.Shown;
        // && binds tighter than ||: fixed cameras that are on, or blinking cameras that are live
        // while cameras are shown.
        var lights = Cameras.Read()
            .Where(c => c.On && c.Kind == Cameras.Kind.Plain || cameraShown && c.Live && c.Kind == Cameras.Kind.Blink)
            .Where(c => Vector2.Distance(c.Spot, new Vector2(from.X, from.Z)) > c.Radius)
            .Select(Cameras.Box)
            .ToList();

        // the Kick Down parts not yet kicked, with the target each belongs to
        var kicks = new List<(MovingLine.Box Box, FieldTarget Hit)>();
        foreach (var kick in KickParts.In(FieldTargets.KickTable(), h.Major, h.Minor))
        {
            // Both a set flag and one that cannot be read skip the part; only parts known to be
            // unkicked are kept.
            if (GameFlags.IsSet(MementosGates.FullId(kick.Bit)) != false) continue;

            var hit = _targets.FirstOrDefault(t => t.FieldHit && t.Index == kick.Hit && kick.Stem == $"F{h.Major:D3}_{h.Minor:D3}_{h.Div:D2}");
            var model = WalkMap.MovingIn(h.Major, h.Minor).FirstOrDefault(m => m.ResId == kick.Res);
            if (hit != null && model != null && model.Poses.TryGetValue(kick.Anim, out var pose))
                kicks.AddRange(MovingLine.Boxes(kick.Res, new[] { pose }).Select(b => (b, hit)));
        }

        // Beams count as a possible block only when at least one can be passed.
        if (shut.Count == 0 && !beams.Any(b => b.CanPass) && moving.Count == 0 && lights.Count == 0 && kicks.Count == 0)
            return false;

        var path = map.FindPath(from, goal, false, null);
        if (path is null || path.Count == 0) return false;

        var beam = BeamLine.First(from, path, beams);
        // With a beam on the path, the way is cut at the beam's stop, so the checks below never
        // look past it.
        var way = beam is { } cut ? path.Take(cut.WholeLegs).Append(cut.Stop).ToList() : path;
        var door = DoorLine.FirstCrossed(from, way, shut.Select(x => x.Door).ToList());

        // Moving parts are checked first, then Kick Downs, then camera lights, then the beam or
        // the shut door. Each of the first three counts only if it comes before the first shut
        // door.
        if (MovingLine.First(from, way, moving) is { } moved && Before(moved.Along))
        {
            Utils.Log($"[AutoWalk] a moving part of unknown state on the way (res {moved.Res}), {moved.Along / 100f:F1} m on: the walk ends at ({moved.Stop.X:F0}, {moved.Stop.Z:F0})");
            // When the stop is this close to the player, the block is spoken instead of starting a
            // walk.
            if (Vector2.Distance(new Vector2(from.X, from.Z), new Vector2(moved.Stop.X, moved.Stop.Z)) < UnknownHereCm)
                Speech.SayAsync("The way ahead is not known yet.", true);
            else if (_walker.Start(map, goalName, from, moved.Stop, h.Pc, (h.Major, h.Minor, h.Div), null, goalName, null, null, null, null) == StickWalker.Started.NoRoute)
                Speech.SayAsync($"No route to {goalName}.", true);
            return true;
        }

        if (MovingLine.First(from, way, kicks.Select(k => k.Box).ToList()) is { } across && Before(across.Along))
        {
            // The first kick box with the crossed part's res gives the target, so parts sharing a
            // res share one target.
            var kickHit = kicks.First(k => k.Box.Res == across.Res).Hit;
            // The row whose spot matches the kick target to within 1 cm on each axis, so the walk
            // can use its name and prompt zone.
            var entry = _present.FirstOrDefault(e => e.Spots.Any(s =>
                MathF.Abs(s.Item1 - kickHit.X) < 1 && MathF.Abs(s.Item3 - kickHit.Z) < 1 && MathF.Abs(s.Item2 - kickHit.Y) < 1));
            var said = entry != null ? Label(entry) : kickHit.Name;

            Utils.Log($"[AutoWalk] a Kick Down on the way (part {across.Res}), {across.Along / 100f:F1} m on: the walk ends at it, ({kickHit.X:F0}, {kickHit.Z:F0})");
            if (_walker.Start(map, kickHit.Name, from, new Vector3(kickHit.X, kickHit.Y, kickHit.Z), h.Pc, (h.Major, h.Minor, h.Div), null, said,
                    entry != null ? ZoneOf(entry, (kickHit.X, kickHit.Y, kickHit.Z), h) : null, null, null, null) == StickWalker.Started.NoRoute)
                Speech.SayAsync($"No route to {said}.", true);
            return true;
        }

        if (MovingLine.First(from, way, lights) is { } light && Before(light.Along))
        {
            var said = cameraShown ? CameraName : goalName;
            Utils.Log($"[AutoWalk] a camera's light on the way (row {light.Res - 2000}), {light.Along / 100f:F1} m on: the walk ends at ({light.Stop.X:F0}, {light.Stop.Z:F0})");
            if (Vector2.Distance(new Vector2(from.X, from.Z), new Vector2(light.Stop.X, light.Stop.Z)) < UnknownHereCm)
                Speech.SayAsync($"{said} ahead.", true);
            else if (_walker.Start(map, said, from, light.Stop, h.Pc, (h.Major, h.Minor, h.Div), null, said, null, null, null, null) == StickWalker.Started.NoRoute)
                Speech.SayAsync($"No route to {said}.", true);
            return true;
        }

        // Without a shut door, the walk ends at the beam if there is one, or the plain walk goes
        // on.
        if (door < 0)
        {
            if (beam is not { } cross) return false;

            var beamAt = beams[cross.Index];
            var name = CheckPrompt.NameOf(4, beamAt.NameId);
            var said = Beams.Shown ? name : goalName;
            Utils.Log($"[AutoWalk] a beam on the way, at ({beamAt.Middle.X:F0}, {beamAt.Middle.Y:F0}), state {beamAt.State}: the walk ends at ({cross.Stop.X:F0}, {cross.Stop.Z:F0})");
            if (_walker.Start(map, name, from, cross.Stop, h.Pc, (h.Major, h.Minor, h.Div), (cross.Way.X, cross.Way.Y), said, null, null, null, null) == StickWalker.Started.NoRoute)
                Speech.SayAsync($"No route to {said}.", true);
            return true;
        }

        var (doorEntry, spot, _) = shut[door];
        var zone = ZoneOf(doorEntry, spot, h);
        Utils.Log($"[AutoWalk] a shut door on the way, at ({spot.X:F0}, {spot.Z:F0}): the walk ends there");
        if (_walker.Start(map, doorEntry.Name, from, new Vector3(spot.X, spot.Y, spot.Z), h.Pc, (h.Major, h.Minor, h.Div), null, Label(doorEntry), zone,
                ShutDoorBody(h, spot), null, null) == StickWalker.Started.NoRoute)
            Speech.SayAsync($"No route to {Label(doorEntry)}.", true);
        return true;

        // whether a block lies on the way before the first shut door, if there is one
        bool Before(float along) =>
            door < 0 || along < MovingLine.AlongTo(from, way, new Vector3(shut[door].Spot.X, shut[door].Spot.Y, shut[door].Spot.Z));
    }

    /// <summary>
    /// Drive to the goal instead of walking when the player is inside a car on this floor. False
    /// when not in a car.
    /// </summary>
    private static bool DriveIfInCar(WalkMap map, Here h, string name, string said, Vector3 goal)
    {
        var floor = MementosFloor.For(h.Major, h.Minor);
        if (floor is null || !floor.InCar) return false;

        // A running walk is stopped before the drive starts.
        _walker.Stop(null, false);
        // The dungeon position is preferred; the field position is used only when it cannot be
        // read.
        var from = p5r.accessibility.Native.Field.TryGetDungeonPosition(out var x, out var y, out var z)
            ? new Vector3(x, y, z)
            : new Vector3(h.X, h.Y, h.Z);
        if (!_drive.Start(map, name, said, from, goal, (h.Major, h.Minor, h.Div)))
            Speech.SayAsync("No route to " + said + ".", true);
        return true;
    }

    private static void WalkToEntry(IFlowCaller f)
    {
        // A second press stops a running drive or walk instead of starting a new one.
        if (_drive.Active)
        {
            _drive.Stop("Auto drive stopped.", false);
            return;
        }
        if (_walker.Active)
        {
            _walker.Stop("Auto walk stopped.", false);
            return;
        }
        if (!TryLocate(f, out var here)) return;
        Rebuild(f, here, false);
        var entries = CurrentList(here);
        if (_index < 0 || _index >= entries.Count)
        {
            Speech.SayAsync("Nothing selected.", true);
            return;
        }
        WalkToRow(here, entries[_index], 0);
    }

    /// <summary>
    /// Walk on to the named row after passing through a gate, so the player can keep walking the
    /// way it was heading.
    /// </summary>
    private static void WalkOn(IFlowCaller f, string key, string name, string label, Cat cat, int depth)
    {
        // Nothing is said when a walk or drive is running or Joker cannot move.
        if (_walker.Active || _drive.Active || !p5r.accessibility.Native.Field.JokerCanMove()) return;
        if (!TryLocate(f, out var here))
        {
            Speech.SayEventAsync("Through the gate. " + label + ": no position to walk on from."); return;
        }

        // the list is rebuilt on the floor the player is on now
        Rebuild(f, here, false);

        // the list shown now is tried first, then the one the row was selected in
        var first = Current(p5r.accessibility.Native.Field.IsMetaverse(here.Major));
        Entry entry = null;
        // When the shown list is the row's own list, it is tried once.
        foreach (var tried in first == cat ? new[] { cat } : new[] { first, cat })
        {
            var at = ListFor(here, tried);
            // The key is matched first and the name only as a fallback.
            entry = at.FirstOrDefault(e => KeyOf(e) == key) ?? at.FirstOrDefault(e => e.Name == name);
            if (entry is null) continue;
            // The selection index moves only when the row is found in the list shown now.
            if (tried == first) _index = at.IndexOf(entry);
            _selectedKey = KeyOf(entry);
            break;
        }

        if (entry is null)
        {
            Utils.Log($"[Nav] the walk on through the gate: '{key}' is no longer in {first} or {cat}");
            Speech.SayEventAsync("Through the gate. " + label + " is not in the list here.");
            return;
        }

        WalkToRow(here, entry, depth);
    }
}
