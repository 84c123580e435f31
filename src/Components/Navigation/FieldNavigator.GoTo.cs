using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using p5r.accessibility.Audio;
using p5r.accessibility.Native;
using p5rpc.lib.interfaces;

namespace p5r.accessibility.Components.Navigation;

// A list of things worth going to in the current area, and a way to have the game take you to one: a
// step relayed to the field engine, which does the real move.
internal partial class FieldNavigator {
    // Walking to a row of the list. The first leg of a planned route is walked, and outside the Metaverse
    // the walk carries on toward the same row once that leg is done, a few legs deep at most.
    static void WalkToRow(Here h, Entry e, int depth) {
        WalkMap? b = MapFor(h);
        if (b is null) {
            Speech.SayAsync("No walk map for this area yet.", true);
            return;
        }
        _guide.Stop();
        _palaceGoal = null;
        var c = Target(e, h);
        Vector3 d = new(c.Item1, c.Item2, c.Item3);
        if (DriveIfInCar(b, h, e.Name, Label(e), d)) return;
        (float, float)? face = e.Face;
        // A hazard between two spots is approached facing the middle of them.
        if (e.HazardKey >= 0 && !e.HazardWall && e.Spots.Count == 2) {
            // Faces from the target toward the midpoint of the two spots.
            Vector2 n = new((e.Spots[0].Item1 + e.Spots[1].Item1) * 0.5f - c.Item1,
                (e.Spots[0].Item3 + e.Spots[1].Item3) * 0.5f - c.Item3);
            // Only turned into a facing when the midpoint is more than one unit off. Normalizing a
            // near-zero vector would give a meaningless direction.
            if (n.LengthSquared() > 1f) {
                n = Vector2.Normalize(n);
                face = (n.X, n.Y);
            }
        }
        if (face is { } g) d = b.ToLedge(d, g.Item1, g.Item2, ApproachCm);
        PromptZone? zone = ZoneOf(e, c, h);
        Vector3 stand = d;
        // Only a target with no facing and no walk-in hit, whose area can't be stood in from here,
        // is retargeted to any standable spot inside it.
        if (face is null && e.WalkInHit < 0 && zone is { HasArea: true } k
            && b.StandIn(k, new Vector3(h.X, h.Y, h.Z), c.Item2, null) is null)
            stand = b.StandAnywhere(k, c.Item2) ?? d;
        List<RoutePlanner.Step>? way = RoutePlanner.Plan(b, new Vector3(h.X, h.Y, h.Z), stand, EdgesFor(h, b));
        // If no route reaches the spot inside the area, the plan falls back to the target itself.
        if ((way is null || way.Count <= 0) && stand != d)
            way = RoutePlanner.Plan(b, new Vector3(h.X, h.Y, h.Z), d, EdgesFor(h, b));
        if (WalkToShutDoor(b, h, way is { Count: > 1 } ? way[0].Goal : d, Label(e))) return;
        if (way is { Count: > 1 }) {
            string key = KeyOf(e);
            string name = e.Name;
            string label = Label(e);
            Cat cat = ListedCat(h, e);
            // No follow-on in the Metaverse. From depth 3 onArrive is null, which ends the chain
            // of legs.
            Action? onArrive = !Field.IsMetaverse(h.Major) && depth < 3
                ? () => Flow.TryPost(f2 => WalkOn(f2, key, name, label, cat, depth + 1))
                : null;
            // Only the first leg is handed to the walker. Later legs come from WalkOn once this
            // one arrives.
            if (_walker.Start(b, way[0].Action, new Vector3(h.X, h.Y, h.Z), way[0].Goal, h.Pc,
                    (h.Major, h.Minor, h.Div), StepFace(way[0]), null, StepZone(way[0]), null, null,
                    onArrive) == StickWalker.Started.NoRoute)
                Speech.SayAsync($"No route to {Label(e)}.", true);
            return;
        }
        if (_walker.Start(b, e.Name, new Vector3(h.X, h.Y, h.Z), d, h.Pc, (h.Major, h.Minor, h.Div),
                face, Label(e), zone, ShutDoorBody(h, c), AvoidOf(e), null) == StickWalker.Started.NoRoute)
            Speech.SayAsync($"No route to {Label(e)}.", true);
    }

    // A quiet beacon toward the selection, unless that selection's beacon was switched off.
    internal static void RequestGuideToSelection() {
        Flow.TryPost(f => {
            if (Field.JokerCanMove() && !_guide.Active
                && (_selectedKey == "" || _selectedKey != _guidanceOffKey))
                StartGuide(f, true);
        });
    }

    // A beacon toward another row moves to it, one toward the same row is switched off.
    static void GuideToEntry(IFlowCaller f) {
        // A beacon is running for another row: move it to the selected one and drop any
        // switched-off mark.
        if (_guide.Active && _selectedKey != "" && _selectedKey != _guidedKey) {
            _guidanceOffKey = "";
            StartGuide(f, false);
            return;
        }
        if (_guide.Active) {
            // The key is remembered so RequestGuideToSelection does not start this row's beacon
            // again by itself.
            _guidanceOffKey = _selectedKey;
            _palaceGoal = null;
            _guide.Stop("Beacon off.");
            return;
        }
        _guidanceOffKey = "";
        StartGuide(f, false);
    }

    static void StartGuide(IFlowCaller f, bool eyeOnly, bool quiet = false) {
        // A beacon and an automatic move are never left running together.
        _walker.Stop();
        _drive.Stop();
        if (!TryLocate(f, out Here a)) return;
        // Rebuilt first so _index is checked against the list as it is now.
        Rebuild(f, a, false);
        List<Entry> list = CurrentList(a);
        if (_index < 0 || _index >= list.Count) {
            if (!eyeOnly) Speech.SayAsync("Nothing selected.", true);
            return;
        }
        WalkMap? map = MapFor(a);
        if (map is null) {
            if (!eyeOnly) Speech.SayAsync("No walk map for this area yet.", true);
            return;
        }
        Entry d = list[_index];
        var e = Target(d, a);
        PromptZone? zone = ZoneOf(d, e, a);
        // With no prompt area, "here" means within 150 horizontally (22500 is 150 squared) and
        // within 150 in height.
        bool here = zone is { HasArea: true } z
            ? z.Reaches(a.X, a.Z) && MathF.Abs(e.Item2 - a.Y) < 150f
            : (e.Item1 - a.X) * (e.Item1 - a.X) + (e.Item3 - a.Z) * (e.Item3 - a.Z) < 22500f
                && MathF.Abs(e.Item2 - a.Y) < 150f;
        if (here) {
            if (!eyeOnly && !quiet) Speech.SayAsync($"{Label(d)}, here.", true);
            if (zone is { } m) _guide.TurnWhenStopped(m, a.Pc);
            return;
        }
        Vector3 goal = new(e.Item1, e.Item2, e.Item3);
        // Somewhere inside the prompt's area is stood in where one can be reached, otherwise the beacon
        // only points toward its centre.
        if (zone is { HasArea: true } j) {
            Vector3 at = new(a.X, a.Y, a.Z);
            if (map.StandIn(j, at, e.Item2, null) is { } inside) {
                goal = inside;
            } else if (d.WalkInHit < 0
                || RoutePlanner.Plan(map, at, goal, EdgesFor(a, map)) is not { Count: > 1 }) {
                if (map.StandAnywhere(j, e.Item2) is { } q
                    && RoutePlanner.Plan(map, at, q, EdgesFor(a, map)) is { Count: > 1 })
                    goal = q;
                else
                    zone = PromptZone.Toward(j.Centre.X, j.Centre.Y);
            }
        }
        Stopwatch sw = Stopwatch.StartNew();
        _guidedKey = KeyOf(d);
        // An eye-only beacon leaves the palace goal and load count as they were.
        if (!eyeOnly) {
            _palaceGoal = d.Goal;
            _palaceLoads = SaveLoadMenu.LoadOpenings;
        }
        bool found = _guide.Start(map, d.Goal.HasValue ? BaseName(d.Name) : Label(d),
            new Vector3(a.X, a.Y, a.Z), goal, a.Pc, (a.Major, a.Minor, a.Div), eyeOnly, EdgesFor(a, map),
            d.ShadowSlot, quiet, zone, UnexploredDone(d, a, goal), AvoidOf(d));
        Utils.Log($"[Nav] route to '{Label(d)}' from ({a.X:F0}, {a.Y:F0}, {a.Z:F0}) to ({e.Item1:F0}, {e.Item2:F0}, {e.Item3:F0}): {(found ? "found" : "NONE")} in {sw.ElapsedMilliseconds} ms");
        if (!found && !eyeOnly) Speech.SayAsync($"No route to {Label(d)}.", true);
    }

    // On a generated Mementos floor, an unexplored spot is done once the piece of floor it lies in has
    // been explored, so the beacon can stop there.
    static Func<bool>? UnexploredDone(Entry e, Here h, Vector3 to) {
        // Null means no early finish; the beacon runs to its goal as usual.
        if (e.Name != UnexploredName || !MementosFloor.IsGenerated(h.Major, h.Minor)) return null;
        MementosFloor.State? now = MementosFloor.Now;
        if (now is null) return null;
        int piece = MementosFloor.PieceAt(now.Pieces, now.Half, to.X, to.Z);
        // A point outside every piece, or in one already explored, gets no done check.
        if (piece < 0 || now.Explored.Contains(piece)) return null;
        // Copied so the check compares against the floor this beacon was started on. Once the
        // floor changes it never reports done.
        int major = h.Major;
        int minor = h.Minor;
        return () => {
            MementosFloor.State? s = MementosFloor.Now;
            if (s is null || s.Major != major || s.Minor != minor) return false;
            int p = MementosFloor.PieceAt(s.Pieces, s.Half, to.X, to.Z);
            return p >= 0 && s.Explored.Contains(p);
        };
    }

    internal static void GuideToPoint(string name, Vector3 p) {
        Post(f => {
            _walker.Stop();
            _drive.Stop();
            if (!TryLocate(f, out Here h)) {
                Speech.SayAsync($"No route to {name}.", true);
                return;
            }
            WalkMap? b = MapFor(h);
            if (b is null) {
                Speech.SayAsync($"No route to {name}.", true);
                return;
            }
            // A beacon to a bare point belongs to no list row, so the row keys are cleared.
            _guidanceOffKey = "";
            _guidedKey = "";
            _palaceGoal = null;
            bool started = _guide.Start(b, name,
                new Vector3(h.X, h.Y, h.Z), p, h.Pc, (h.Major, h.Minor, h.Div),
                false, EdgesFor(h, b));
            Utils.Log($"[Nav] route to '{name}' ({p.X:F0}, {p.Y:F0}, {p.Z:F0}): {(started ? "found" : "NONE")}");
            if (!started) Speech.SayAsync($"No route to {name}.", true);
        });
    }

    // Asking about where Joker already is is safe on any screen. Switching floors or travelling is not, on
    // a screen the field is not running, so it is held until the beat has ended.
    internal static void WalkToPoint(string name, Vector3 p) {
        WhenFree(() => {
            Post(f2 => {
                if (!TryLocate(f2, out Here h) || MapFor(h) is null) {
                    Speech.SayAsync($"No route to {name}.", true); return;
                }
                _guide.Stop();
                _palaceGoal = null;
                if (DriveIfInCar(MapFor(h)!, h, name, name, p)) return;
                // A shut door on the way is asked about rather than walked into, because walking into one
                // sends nothing and leaves you stood in front of nothing.
                List<RoutePlanner.Step>? way = RoutePlanner.Plan(
                    MapFor(h)!, new Vector3(h.X, h.Y, h.Z), p, EdgesFor(h, MapFor(h)!));
                if (WalkToShutDoor(MapFor(h)!, h,
                        way is { Count: > 1 } ? way[0].Goal : p, name)) return;
                if (way is { Count: > 1 }) {
                    List<RoutePlanner.Step> ws = way;
                    if (_walker.Start(MapFor(h)!, ws[0].Action, new Vector3(h.X, h.Y, h.Z),
                            ws[0].Goal, h.Pc, (h.Major, h.Minor, h.Div), StepFace(ws[0]), null,
                            StepZone(ws[0])) == StickWalker.Started.NoRoute)
                        Speech.SayAsync($"No route to {name}.", true);
                    return;
                }
                // Already in the way there, so nothing to go around.
                if (_walker.Start(MapFor(h)!, name, new Vector3(h.X, h.Y, h.Z), p, h.Pc,
                        (h.Major, h.Minor, h.Div)) == StickWalker.Started.NoRoute)
                    Speech.SayAsync($"No route to {name}.", true);
            });
        });
    }

    internal static void TeleportToPoint(string name, Vector3 p) {
        Post(f2 => {
            if (!TeleportOn) return;
            _drive.Stop();
            if (!TryLocate(f2, out Here h)) return;
            // Teleports to a point kept off walls, not the raw point.
            p = OffWalls(h, p);
            f2.FLD_MODEL_SET_TRANSLATE(h.Pc, p.X, p.Y, p.Z, 0);
            Flow.Settle();
            Utils.Log($"[Nav] teleport to '{name}' ({p.X:F1}, {p.Y:F1}, {p.Z:F1}) from ({h.X:F1}, {h.Y:F1}, {h.Z:F1})");
            Speech.SayAsync($"At {name}.", true);
        });
    }

    // Where a teleport puts Joker: the end of the walkable path toward the point, kept clear of the
    // walls, or the nearest safe ground to it when there is no path.
    static Vector3 OffWalls(Here h, Vector3 p) {
        WalkMap? pm = MapFor(h);
        if (pm is null) return p;
        Vector3 from = new(h.X, h.Y, h.Z);
        List<Vector3>? path = pm.FindPath(from, p);
        // The stop is made on the last segment of the path: from the previous point, or from Joker
        // when the path has only one point.
        if (path is { Count: > 0 })
            return pm.SafeStop(path.Count > 1 ? path[path.Count - 2] : from, path[path.Count - 1]);
        return pm.SafeNear(p);
    }

    // Every move is posted to the field through here.
    static void Post(Action<IFlowCaller> job) {
        // Refused rather than queued when the previous one is still running, which would land the
        // player after they arrived.
        if (!Flow.TryPost(job)) Speech.SayAsync("Busy.", true);
    }

    // A new move can switch maps or send Joker across the area, which must not happen under a story beat
    // on another screen. So while that holds the press is refused rather than ignored, and once that beat
    // has ended the move starts by itself.
    static void WhenFree(Action start) {
        // The word answers what is happening now, not whether you asked, because a second press while
        // the screen is still on cannot be taken.
        if (_walker.Active || _drive.Active) { start(); return; }
        // _walkWaiting is 0 with no wait running, 1 while a thread waits for the action to end,
        // and 2 once a second press has cancelled that wait. A press while it is 1 only cancels,
        // and only says so while the action still plays.
        if (Volatile.Read(ref _walkWaiting) == 1) {
            if (Field.InAction()) {
                Volatile.Write(ref _walkWaiting, 2);
                Speech.SayAsync("Auto walk stopped.", true);
            }
            return;
        }
        if (!Field.InAction()) { start(); return; }
        // Only the press that moves it from 0 to 1 starts a thread, so at most one waiting thread
        // runs at a time.
        if (Interlocked.CompareExchange(ref _walkWaiting, 1, 0) != 0) return;
        Utils.Log("[AutoWalk] asked for while an action plays: it starts once Joker stands free");
        // Background so a game that never frees leaves nothing behind when it is quit.
        new Thread(() => {
            try {
                // Bounded by WalkWaitMaxMs, so a game stuck in an action does not keep the wait
                // going.
                long deadline = Environment.TickCount64 + WalkWaitMaxMs;
                while (Field.InAction() && Environment.TickCount64 < deadline
                    && Volatile.Read(ref _walkWaiting) == 1) {
                    Thread.Sleep(50);
                }
                // A beat or two after the flag falls, and then only when that is how this one started.
                Thread.Sleep(100);
                // A timed-out wait or a cancelled one (state 2) never starts the move. The move
                // also waits until Joker can move again, not just until the action flag clears.
                if (Volatile.Read(ref _walkWaiting) == 1
                    && !Field.InAction() && Field.JokerCanMove())
                    start();
            } catch (Exception e) {
                Utils.LogError($"[AutoWalk] the wait for the action failed: {e.GetType().Name}: {e.Message}");
            } finally {
                // Always back to 0, whether the walk started, timed out, was cancelled or threw,
                // so a later press can wait again.
                Volatile.Write(ref _walkWaiting, 0);
            }
        }) { IsBackground = true, Name = "P5RAccess.WalkAfterAction" }.Start();
    }

    // U sends you somewhere you have not been yet. On the Mementos floor that is the next room you have not
    // found yet. Everywhere else it is whatever on this screen you have not tried going toward.
    static void WhereNext(IFlowCaller f) {
        if (!TryLocate(f, out Here h)) return;
        Rebuild(f, h, true);
        RefreshNpcs(h);
        if (MapFor(h) is null) {
            Speech.SayAsync("No walk map for this area yet.", true);
            return;
        }
        // Until every story flag the list uses has been read the answer waits for them.
        if (!_targets!.SelectMany(t => t.Flags).Where(FieldTargets.IsUsed).All(_flagValue.ContainsKey)) {
            _wherePending = (h.Major, h.Minor, h.Div);
            _wherePendingAt = Environment.TickCount64;
            Utils.Log("[Where] the list's story flags are still being asked: U answers once they are");
            return;
        }
        _wherePending = null;
        Cat[] order = Order(Field.IsMetaverse(h.Major));
        // Built once and kept for later presses.
        _palaceDoors ??= FieldTargets.PalaceExits();
        ForgetWhereNext(h);
        // Standing at, or a short walk from, where the last press sent you counts that one as done.
        if (_whereLast != ""
            && (_whereAt.Item1 - h.X) * (_whereAt.Item1 - h.X) + (_whereAt.Item3 - h.Z) * (_whereAt.Item3 - h.Z) < 90000f
            && MathF.Abs(_whereAt.Item2 - h.Y) < 200f) {
            // 90000 is 300 squared, so within 300 across and 200 in height of where the last pick
            // sent you.
            _whereDone.Add(_whereLast);
        } else if (_whereLast != "" && MapFor(h) is { } wm
            && wm.DistancesFrom(new Vector3(h.X, h.Y, h.Z)) is { } dist
            && wm.RouteDistance(dist, new Vector3(_whereAt.Item1, _whereAt.Item2, _whereAt.Item3), 300f) is < 150f) {
            // Failing that, a walk of under 150 along the map from here, looking no further than
            // 300, also counts.
            _whereDone.Add(_whereLast);
        }
        NoteTurnedBack(h);
        bool fogHere = false;
        bool mementos = MementosFloor.IsGenerated(h.Major, h.Minor);
        // What each category offers as somewhere new, in the order they are tried.
        (Cat cat, Func<Entry, bool> take)[] steps = {
            (Cat.Marks, e => e.Name == ObjectiveMark || e.Name == "Target" || e.Story),
            (Cat.Unexplored, e => e.Reveal.HasValue | mementos),
            (Cat.Actions, e => e.Hook && e.Pair is { } a
                && PalaceMap.For(h.Major, h.Minor, h.Div, false) is { } at && at.Hidden(a.X, a.Y, a.Z)),
            (Cat.Doors, e => DoorStates.Of(h.Major, h.Minor, e.Nearest(h).Item1, e.Nearest(h).Item3) == default
                && !e.Spots.Any(s => {
                    var a = FileDoorAt(s);
                    return PalaceGraph.NothingNewBehind(_palaceDoors, h.Major, h.Minor, a.Item1, a.Item2,
                        SeenAll, SafeRoomMinorOf);
                })
                && !BothSidesRevealed(e, h)),
            (Cat.Treasures, _ => true),
            (Cat.Interactables, e => Field.IsMetaverse(h.Major) && !mementos
                && !e.Name.StartsWith(DistortedPainting, StringComparison.Ordinal)
                && !e.Name.StartsWith(VaultWall, StringComparison.Ordinal)),
            (Cat.Puzzle, e => e.Lever),
            (Cat.Unexplored, e => !e.Reveal.HasValue),
            (Cat.Palace, e => e.Name.Contains(" unexplored") && e.Goal is { } g && !_whereAreas.Contains(g)),
            (Cat.Actions, e => fogHere && (!mementos || !e.Name.StartsWith(GetOutOfTheCar))),
            (Cat.Exits, e => e.Name is "Escalator down" or "Head Down" or "Enter Mementos"),
        };
        // Unexplored and Actions each appear twice. Unexplored is first tried for rows with a
        // Reveal (every row on a Mementos floor), then later for the rest.
        foreach (var (cat, take) in steps) {
            if (!Holds(order, cat)) continue;
            List<Entry> list = ListFor(h, cat);
            // The later Actions step reads fogHere, so it only works because it comes after an
            // Unexplored step. When Unexplored is not in the order, fogHere stays false.
            if (cat == Cat.Unexplored) fogHere = list.Count > 0;
            // The Velvet Room is never offered, nor is a row already found to have no route.
            int pick = list.FindIndex(e => e.Name != VelvetRoomName && take(e) && !_noRoute.Contains(e)
                && !WhereSpent(e, h) && !TurnedBackOnTheWay(e, h));
            // In a palace the area the last press headed for stays the pick while it can still be reached.
            if (cat == Cat.Palace && _whereGoal is { } going) {
                int same = list.FindIndex(e => e.Goal == going && !_noRoute.Contains(e) && !TurnedBackOnTheWay(e, h));
                if (same >= 0) pick = same;
            }
            if (pick < 0) {
                // An area whose unexplored rows are all unreachable or spent goes in _whereAreas,
                // and the Palace step then stops offering it.
                if (cat == Cat.Unexplored && list.All(e => _noRoute.Contains(e) || WhereSpent(e, h)))
                    _whereAreas.Add((h.Major, h.Minor));
                continue;
            }
            Entry chosen = list[pick];
            if (cat == Cat.Palace) _whereGoal = chosen.Goal;
            _category = cat;
            _index = pick;
            _selectedKey = KeyOf(chosen);
            _whereLast = _selectedKey;
            _whereAt = Target(chosen, h);
            _wherePressed = new Vector3(h.X, h.Y, h.Z);
            // The hop from this spot to its pair is recorded.
            if (chosen.Pair is { } q) _whereHops.Add((_whereAt.Item1, _whereAt.Item3, q.X, q.Z));
            UiSounds.Category?.Play();
            SpotSound(chosen, h);
            string said = Describe(chosen, h, pick, list.Count);
            Speech.SayAsync(cat == Cat.Palace ? $"Nothing new here. Next area: {said}" : $"Next: {said}", true);
            _guidanceOffKey = "";
            // Quiet, so the "here" line does not follow the "Next" just spoken. Not eye-only, so
            // the palace goal is kept.
            StartGuide(f, false, true);
            return;
        }
        // With nothing new left, a safe room offers its first door.
        if (h.Minor >= SafeRoomMinorOf) {
            List<Entry>? doors = ListFor(h, Cat.Doors);
            if (doors is { Count: > 0 }) {
                _category = Cat.Doors;
                _index = 0;
                _selectedKey = KeyOf(doors[0]);
                UiSounds.Category?.Play();
                Speech.SayAsync($"Next: {Describe(doors[0], h, 0, doors.Count)}", true);
                _guidanceOffKey = "";
                StartGuide(f, false, true);
                return;
            }
        }
        Speech.SayAsync("Nothing new here.", true);
        ForgetDone();
        // _whereBars is emptied once nothing new is left.
        _whereBars.Clear();
    }
}
