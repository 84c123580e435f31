/*
 * Walks the Joker along a planned route: Start plans a path with WalkMap.FindPath, stores its
 * corners under _lock and sets _active, and a background thread then runs Tick about every 33 ms
 * under the same lock. Each Tick first checks the reasons to end the drive, then reads the
 * position, tests for arrival, being stuck or drifting off the route, and turns the aim corner and
 * camera yaw into a stick push for StickFeed. After every tick Keep brings the move block in
 * InputBlock in line with _active, so a Stop from any thread releases the input within one tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

// Walks the Joker along a planned route by holding the stick from its own thread. The move input is blocked for the
// player while it drives, and the drive ends on arrival, when stuck, or when anything else takes over.
internal sealed class AutoDrive
{
    private const int TickMs = 33;
    /// <summary>
    /// The drive counts as stuck when it has not got more than StuckCm from where it last moved for
    /// longer than StuckMs.
    /// </summary>
    private const long StuckMs = 2000;
    private const float StuckCm = 30f;
    /// <summary>
    /// Being more than OffRouteCm from the current leg starts a re-plan, at most once per ReplanMs.
    /// </summary>
    private const float OffRouteCm = 500f;
    private const long ReplanMs = 2000;
    private const long NoPositionMs = 1000;
    private const long LogEveryMs = 500;
    /// <summary>
    /// 2000 cm, so 20 m, and only enforced while StickWalker.LimitOn is set.
    /// </summary>
    private const float MaxDriveCm = 2000f;
    private readonly object _lock = new();
    private volatile bool _active;
    /// <summary>
    /// What InputBlock was last told, touched only by the drive thread in Keep.
    /// </summary>
    private bool _holding;
    private WalkMap? _map;
    /// <summary>
    /// The route flattened to X and Z; _start is the point before corner 0, so the first leg runs
    /// from _start to _corners[0].
    /// </summary>
    private List<Vector2> _corners = [];
    private Vector2 _start;
    private Vector3 _goal;
    private int _aim;
    private string _name = "", _said = "";
    private (int, int, int) _field;
    private bool _promptAtStart;
    private Vector2 _lastSeen;
    /// <summary>
    /// _noPositionSince of 0 means a position was read on the last tick.
    /// </summary>
    private long _lastMovedAt, _lastReplan, _noPositionSince;
    private long _loggedAt, _startedAt;
    private Vector2 _loggedAtPos;

    internal bool Active => _active;

    internal AutoDrive()
    {
        // The thread never exits; while not active each Tick returns at once.
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.AutoDrive" }.Start();
    }

    // [name] is the prompt's own words, used to tell when the destination's prompt comes up. Returns false when no
    // route could be planned; a route that is too long is only reported.
    internal bool Start(WalkMap map, string name, string said, Vector3 from, Vector3 goal, (int, int, int) field)
    {
        // Null means no route; an empty route means the Joker is already there.
        var route = map.FindPath(from, goal);
        if (route is null)
        {
            return false;
        }
        if (route.Count == 0)
        {
            Speech.SayAsync($"{said}, here.", true);
            return true;
        }
        // Sums the straight legs from the start through each corner: from (0,0,0) via (300,0,400)
        // to (300,0,1000) gives 500 + 600 = 1100 cm.
        var walked = 0f;
        var corner = from;
        foreach (var waypoint in route)
        {
            walked += Vector3.Distance(corner, waypoint);
            corner = waypoint;
        }
        // Over the limit it still returns true, since a route was found, but nothing is driven.
        if (StickWalker.LimitOn && walked > MaxDriveCm)
        {
            string guide = KeyBindings.PadInUse ? PadWords.Say("LT and Y guide") : "P guides";
            Speech.SayAsync($"{said}: {walked / 100f:F0} meters to drive. Auto drive goes up to {MaxDriveCm / 100f:F0} "
                + $"meters; {guide} you there.", true);
            return true;
        }
        // Hands StickFeed the key for each of actions 5 to 8, and InputBlock the move keys it must
        // hold back from the player.
        StickFeed.SetKeys(Key(5), Key(6), Key(7), Key(8));
        InputBlock.SetMoveKeys(KeyBindings.MoveDiks());
        lock (_lock)
        {
            (_map, _goal, _name, _said, _field) = (map, goal, name, said, field);
            _corners = [.. route.Select(p => new Vector2(p.X, p.Z))];
            _start = new Vector2(from.X, from.Z);
            _aim = 0;
            _promptAtStart = StickWalker.PromptMeans(CheckPrompt.CurrentName, name);
            var here = _start;
            // The stuck and re-plan clocks start now, so a fresh drive has the full two seconds
            // before either can fire.
            var mark = Environment.TickCount64;
            (_lastSeen, _lastMovedAt, _lastReplan, _noPositionSince) = (here, mark, mark, 0);
            mark = Environment.TickCount64;
            (_loggedAt, _loggedAtPos) = (mark, here);
            _startedAt = Environment.TickCount64;
            // Set last, inside the lock, so Tick never sees a half-set route.
            _active = true;
        }
        var last = route[route.Count - 1];
        Utils.Log($"[AutoDrive] to '{said}': {route.Count} corners, {walked / 100f:F1} m, from ({from.X:F0}, {from.Z:F0}) to "
            + $"({last.X:F0}, {last.Z:F0}), {Vector2.Distance(new(last.X, last.Z), new(goal.X, goal.Z)) / 100f:F1} m from it; the stick "
            + $"by {(InputBlock.PadPolled ? "the pad" : "the keys")}");
        // Under 10 m it says one decimal, so 850 cm is "8.5"; from 10 m it rounds, so 1100 cm is
        // "11".
        Speech.SayAsync($"Driving to {said}, {(walked < 1000 ? $"{walked / 100f:F1}" : $"{walked / 100f:F0}")} meters.", true);
        return true;
    }

    private static int Key(int action)
    {
        var usage = KeyBindings.Usages(action);
        // 0 when the action has no binding.
        return usage is { Length: > 0 } ? StickFeed.DikOfHid(usage[0]) : 0;
    }

    /// <summary>
    /// Only the first call after Start clears the stick and speaks; later calls return at once.
    /// </summary>
    internal void Stop(string? say = null, bool byMovement = false)
    {
        lock (_lock)
        {
            if (!_active)
            {
                return;
            }
            _active = false;
        }
        StickFeed.Clear();
        if (say is not null)
        {
            if (byMovement)
            {
                // byMovement chooses the event voice instead of the interrupting one.
                Speech.SayEventAsync(say);
            }
            else
            {
                Speech.SayAsync(say, true);
            }
        }
    }

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(TickMs);
            try
            {
                lock (_lock)
                {
                    Tick();
                }
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    _active = false;
                }
                StickFeed.Clear();
                Utils.LogError("[AutoDrive] " + ex.GetType().Name + ": " + ex.Message);
                Keep();
                Thread.Sleep(1000);
                continue;
            }
            finally
            {
                Keep();
            }
        }
    }

    private void Keep()
    {
        // Acts only on a change, so the block or release is sent once per drive edge.
        bool hold = _active;
        if (hold == _holding)
        {
            return;
        }
        if (!hold)
        {
            StickFeed.Clear();
            // When the stick was fed as a pad but the player is not on one, it kicks StickFeed and
            // waits up to ten 10 ms sleeps for Kicked.
            if (StickFeed.UsePad && !KeyBindings.PadInUse)
            {
                StickFeed.Kick(2);
                for (int i = 0; i < 10 && !StickFeed.Kicked; i++)
                {
                    Thread.Sleep(10);
                }
            }
        }
        if (hold)
        {
            // The same 16 Tick checks with HeldByOthers, to tell the mod's own block from another
            // screen's.
            InputBlock.Block(16);
        }
        else
        {
            InputBlock.Release(16);
        }
        _holding = hold;
    }

    private void End(string why, string? say = null, bool byMovement = false)
    {
        Utils.Log($"[AutoDrive] to '{_said}' ended: {why}");
        Stop(say, byMovement);
    }

    // Only reached under the same lock Start and Stop take.
    private void Tick()
    {
        // The checks run in this order, and the first that fails ends the drive with its reason
        // logged.
        if (!_active)
        {
            return;
        }
        if (!Utils.GameHasFocus())
        {
            End("the game lost focus");
            return;
        }
        if (!Field.TryGetCurrent(out int f, out int t, out int e) || (f, t, e) != _field)
        {
            End("the field changed");
            return;
        }
        if (!Field.JokerCanMove())
        {
            End("the game took Joker");
            return;
        }
        MementosFloor.State? ride = MementosFloor.For(f, t);
        if (ride?.InCar == false)
        {
            End("out of the car");
            return;
        }
        if (InputBlock.HeldByOthers(16))
        {
            End("a screen of the mod took the input");
            return;
        }
        // Any player movement recorded after this drive started ends it.
        if (InputBlock.PlayerMovedAt > _startedAt)
        {
            End("the player moved");
            return;
        }
        var now = Environment.TickCount64;
        // Losing the position releases the stick; the drive ends only after more than NoPositionMs
        // without one.
        if (!Field.TryGetDungeonPosition(out float x, out float y, out float z))
        {
            StickFeed.Clear();
            if (_noPositionSince == 0)
            {
                _noPositionSince = now;
                return;
            }
            if (now - _noPositionSince > NoPositionMs)
            {
                End("no position");
            }
            return;
        }
        _noPositionSince = 0;
        var here = new Vector2(x, z);

        // A prompt that was already up at the start only counts once it has gone away and come back.
        bool prompt = StickWalker.PromptMeans(CheckPrompt.CurrentName, _name);
        // While the prompt stays up the flag stays true; once it drops, a later prompt counts as
        // arrival.
        if (_promptAtStart)
        {
            _promptAtStart = prompt;
        }
        else if (prompt)
        {
            Arrive(here, "its prompt is up");
            return;
        }
        if (DriveSteer.Arrived(here, _corners, _start, SteerProfile.Drive))
        {
            Arrive(here, "the route's end");
            return;
        }

        // _lastSeen moves only on a jump of more than 30 cm, so creeping 10 cm a second never
        // resets the clock and ends the drive after two seconds.
        if (Vector2.Distance(here, _lastSeen) > StuckCm)
        {
            _lastSeen = here;
            _lastMovedAt = now;
        }
        else if (now - _lastMovedAt > StuckMs)
        {
            End($"stuck at ({x:F0}, {y:F0}, {z:F0}), corner {_aim + 1} of {_corners.Count}",
                "Auto drive stopped, something is in the way.", byMovement: true);
            return;
        }

        _aim = DriveSteer.Aim(here, _corners, _start, _aim, SteerProfile.Drive);

        var target = _corners[_aim];
        // The current leg runs from the previous corner, or from _start for corner 0, to the aim
        // corner.
        var corner = _aim == 0 ? _start : _corners[_aim - 1];

        // Pushed off the route: a shutter opening across it, something in the way, a corner rounded wider than the
        // mesh's. Re-plan from here rather than run on into it, but not oftener than once every two seconds.
        if (DistanceToSegment(here, corner, target) > OffRouteCm && now - _lastReplan > ReplanMs && _map is not null)
        {
            _lastReplan = now;
            var route = _map.FindPath(new Vector3(x, y, z), _goal);
            // A null or empty re-plan keeps the old route and steers on along it this tick.
            if (route is { Count: > 0 })
            {
                Utils.Log($"[AutoDrive] off the route at ({x:F0}, {z:F0}): planned again, {route.Count} corners");
                _corners = [.. route.Select(p => new Vector2(p.X, p.Z))];
                _start = here;
                _aim = 0;
                return;
            }
        }

        Camera.Request();
        float yaw = Camera.Yaw;
        bool last = _aim == _corners.Count - 1;
        // The last corner has no next leg, so no turn is passed to Tilt.
        float turn = last ? 0f : DriveSteer.TurnDeg(corner, target, _corners[_aim + 1]);
        float dist = Vector2.Distance(here, target);
        // The Vector2's Y holds the world Z, so the offset passed is world X and Z, steered
        // against the camera yaw.
        var (sx, sy) = DriveSteer.Push(target.X - x, target.Y - z, yaw, DriveSteer.Tilt(dist, last, turn, SteerProfile.Drive));
        StickFeed.UsePad = InputBlock.PadPolled;
        StickFeed.Set(sx, sy);

        if (now - _loggedAt >= LogEveryMs)
        {
            // Where it actually got to against where it was sent: the push angle alone doesn't tell a steering
            // slip from a wall. NaN when it has barely moved.
            var moved = here - _loggedAtPos;
            float span = (now - _loggedAt) / 1000f;
            // Needs more than 5 cm of movement (25 squared); 0 degrees is along +Z, so a move of
            // (10, 0) reads 90.
            float heading = moved.LengthSquared() > 25f ? MathF.Atan2(moved.X, moved.Y) * 180 / MathF.PI : float.NaN;
            Utils.LogDebug($"[AutoDrive] at ({x:F0}, {z:F0}), corner {_aim + 1}/{_corners.Count} {dist / 100f:F1} m, camera {yaw:F0}, "
                + $"push ({sx:F2}, {sy:F2}) by {(StickFeed.UsePad ? "pad" : "keys")}; "
                + $"moving {(float.IsNaN(heading) ? "-" : $"{heading:F0}")} at {moved.Length() / span / 100f:F1} m/s");
            (_loggedAt, _loggedAtPos) = (now, here);
        }
    }

    private void Arrive(Vector2 here, string why)
    {
        // Ending with no words, so arrival is marked by the sound alone.
        End($"arrived ({why}) at ({here.X:F0}, {here.Y:F0}), {Vector2.Distance(here, new Vector2(_goal.X, _goal.Z)) / 100f:F1} m from it");
        Audio.UiSounds.Arrival?.Play();
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var d = b - a;
        float l2 = d.LengthSquared();
        // u is where p projects onto a to b, clamped to the leg: a (0,0), b (100,0), p (50,40)
        // gives u 0.5 and 40 cm; p (150,0) clamps to b and gives 50. Legs under 1 cm are taken as
        // the point a.
        float u = l2 < 1f ? 0f : Math.Clamp(Vector2.Dot(p - a, d) / l2, 0f, 1f);
        return Vector2.Distance(p, a + d * u);
    }
}
