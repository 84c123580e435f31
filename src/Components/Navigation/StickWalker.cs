using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Walks Joker to a destination by pushing the stick along a route planned over the
/// map's walkable cells. It replans when he is pushed off the route or gets stuck, and
/// it stops when the destination's prompt comes up or the route ends.
/// </summary>
internal sealed class StickWalker
{
    /// <summary>
    /// The longest route auto walk takes on, in cm.
    /// </summary>
    internal const float LimitCm = 2000f;

    /// <summary>
    /// The setting that switches <see cref="LimitCm"/> on.
    /// </summary>
    internal const string LimitKey = "auto_walk_limit";

    internal static bool LimitOn => ModSettings.GetBool(LimitKey, true);

    /// <summary>
    /// The game's action ids the walk presses or names. Hide is the cancel action, the key that
    /// leaves cover (as WallBump says it).
    /// </summary>
    internal enum Action
    {
        Hide = KeyBindings.Cancel,
        MoveUp = KeyBindings.MoveForward,
        MoveDown = KeyBindings.MoveBack,
        MoveLeft = KeyBindings.MoveLeft,
        MoveRight = KeyBindings.MoveRight,
    }

    /// <summary>
    /// 1000 / 30 is 33 in integer division, so the loop ticks about 30 times a second.
    /// </summary>
    private const int TickMs = 1000 / 30;

    /// <summary>
    /// Cm Joker has to cover before the walk counts as progress.
    /// </summary>
    private const float StuckCm = 30f;

    /// <summary>
    /// Farther than this from the current leg (previous corner to aimed corner), the walk plans
    /// again from where Joker stands.
    /// </summary>
    private const float OffRouteCm = 500f;

    /// <summary>
    /// The least time, in ms, between two replans caused by leaving the route.
    /// </summary>
    private const long ReplanMs = 2000L;

    /// <summary>
    /// How long Joker's position may stay unreadable before the walk ends; the stick is released
    /// meanwhile.
    /// </summary>
    private const long NoPositionMs = 1000L;
    private const long LogEveryMs = 500L;
    /// <summary>
    /// Also the least gap between the stop and the goal for the arrival to say where the goal lies,
    /// and the reach for a beam next to the stop.
    /// </summary>
    private const float ShortCm = 150f;

    /// <summary>
    /// A clear distance ahead below this reads as a wall (<see cref="WallWords"/>).
    /// </summary>
    private const float WallReachCm = 70f;

    /// <summary>
    /// Volatile because Active and Keep read it outside _lock.
    /// </summary>
    private volatile bool _active;
    private readonly object _lock = new();
    /// <summary>
    /// Touched only on the walker thread, by Keep; it tracks whether the walk's input block is currently held.
    /// </summary>
    private bool _holding;

    // All of them under _lock; nothing reads them outside the walk.
    private WalkMap? _map;
    private List<Vector2> _corners = [];
    private string _name = "";
    private string _said = "";
    private Vector3 _goal;
    private Vector3 _stopAt;
    private Vector2 _start;
    private int _aim;
    private int _pc;

    /// <summary>
    /// Replans made because the walk got stuck.
    /// </summary>
    private int _stuckReplans;
    private const int MaxStuckReplans = 3;

    /// <summary>
    /// How far ahead of Joker an unmapped blocker is assumed when he is stuck.
    /// </summary>
    private const float BlockedAheadCm = 60f;

    /// <summary>
    /// The field the walk started in; a change ends the walk.
    /// </summary>
    private (int Fid, int Cs, int Entry) _field;

    /// <summary>The direction to face at the stop, if any.</summary>
    private (float X, float Z)? _face;

    /// <summary>
    /// The destination's trigger zone, if any.
    /// </summary>
    private PromptZone? _zone;

    /// <summary>
    /// Passed on to the standing-path planners, both at start and on every replan.
    /// </summary>
    private Func<float, float, bool>? _keepOff;

    /// <summary>
    /// Cells the planner stays out of; replans after getting stuck add the blockers met.
    /// </summary>
    private Func<float, float, bool>? _avoid;

    /// <summary>
    /// Kept between calls and refilled by Field.TryGetLiveNpcs, so no new dictionary is made per
    /// stuck check.
    /// </summary>
    private readonly Dictionary<int, Field.LiveNpc> _live = [];

    private readonly List<Vector3> _crowd = [];

    /// <summary>
    /// Whether the destination's prompt was already up when the walk began.
    /// </summary>
    private bool _promptAtStart;

    /// <summary>
    /// All times are Environment.TickCount64 ms; for _noPositionSince and _heldSince, 0 means "not
    /// running".
    /// </summary>
    private long _startedAt;
    private long _lastMovedAt;
    private long _lastReplan;
    private long _noPositionSince;
    private long _heldSince;

    /// <summary>
    /// The position last counted as progress (<see cref="StuckCm"/>).
    /// </summary>
    private Vector2 _lastSeen;

    /// <summary>
    /// The last logged position and when (<see cref="LogEveryMs"/>).
    /// </summary>
    private long _loggedAt;
    private Vector2 _loggedAtPos;

    /// <summary>The times in a row the game held Joker during the walk.</summary>
    private int _rideOuts;

    /// <summary>Where the game left Joker the last time it held him.</summary>
    private Vector2 _rideOutAt;

    /// <summary>
    /// What to do next when the game moves Joker at the route's end, unless the
    /// player took over.
    /// </summary>
    private System.Action? _then;

    // When the walk began carrying on past the route's end into the trigger.
    private long _intoSince;

    /// <summary>
    /// Whether the stop sits next to a laser beam.
    /// </summary>
    private bool _ledgeByBeam;

    /// <summary>
    /// The last tick on which Joker moved at least PressCm since the tick before.
    /// </summary>
    private long _steppedAt;
    /// <summary>
    /// Also the stillness test in WaitStill: two samples 50 ms apart that differ by less than 1.5
    /// cm.
    /// </summary>
    private const float PressCm = 1.5f;

    private Vector2 _prevHere;

    /// <summary>
    /// When the walk began waiting at a step's end for the game to move Joker (0 when not).
    /// </summary>
    private long _stepWaitSince;

    /// <summary>
    /// The stick push of the last tick.
    /// </summary>
    private (float X, float Z) _push;

    /// <summary>
    /// The direction, in the world, that the walk is pushing toward.
    /// </summary>
    private Vector2 _aimWay;

    /// <summary>
    /// Radius for counting people as blockers when stuck.
    /// </summary>
    private const float PeopleNearCm = 150f;
    /// <summary>
    /// Planner cells closer than this to a blocker are avoided after a stuck replan.
    /// </summary>
    private const float PersonClearCm = 60f;
    /// <summary>
    /// Cells this close to Joker stay usable, so the new route can still leave from where he
    /// stands.
    /// </summary>
    private const float OwnGroundCm = 35f;
    /// <summary>
    /// A person with the walk's name within this distance of the goal is the target, not a blocker.
    /// </summary>
    private const float TargetPersonCm = 150f;
    /// <summary>
    /// Two sightings closer than this count as one person.
    /// </summary>
    private const float SamePersonCm = 40f;

    internal StickWalker()
    {
        // The thread never exits; it idles while _active is false.
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.StickWalker" }.Start();
    }

    public bool Active => _active;

    /// <summary>
    /// Start walking from <c>from</c> to <c>goal</c> over <c>map</c>; <see cref="Started.Yes"/>
    /// when Joker starts walking, else why not.
    /// </summary>
    public Started Start(WalkMap map, string name, Vector3 from, Vector3 goal,
        int pc, (int Fid, int Cs, int Entry) field, (float X, float Z)? face = null,
        string? label = null, PromptZone? zone = null, Func<float, float, bool>? keepOff = null,
        Func<float, float, bool>? avoid = null, System.Action? then = null)
    {
        _keepOff = keepOff;
        _avoid = avoid;
        var said = label ?? name;

        if (Cover.TryGet(out var cover) && cover.Hidden)
        {
            Speech.SayAsync(CoverWords.LeaveFirst(KeyBindings.Keys((int)Action.Hide)));
            return Started.Hidden;
        }

        if (Field.InAction())
        {
            Utils.Log("[StickWalk] an action plays: not started");
            Speech.SayAsync("A moment, Joker is still moving.");
            return Started.Hidden;
        }

        if (Beams.JokerHit())
        {
            Speech.SayAsync("Hit by the laser, a moment.");
            return Started.Hidden;
        }

        // Without a facing and with a trigger area, the route aims for a standing spot inside the
        // trigger rather than the goal point.
        var path = !face.HasValue && zone is { HasArea: true } z0
            ? map.FindStandingPathIn(from, z0, goal.Y, keepOff: keepOff, avoid: avoid)
            : null;
        // No way into the zone: aim for its centre instead.
        if (!face.HasValue && path == null && zone is { HasArea: true } zh)
        {
            // A directional zone toward the centre keeps TurnFor and the arrival working when the
            // area cannot be reached.
            zone = PromptZone.Toward(zh.Centre.X, zh.Centre.Y);
        }
        // A given facing means the exact goal spot matters, so the plain path is used; otherwise a
        // standing spot is planned.
        var walk = face.HasValue ? map.FindPath(from, goal, avoid: avoid) : path ?? map.FindStandingPath(from, goal, keepOff: keepOff, avoid: avoid);
        if (walk == null)
        {
            // A route that exists only without leeway is too tight for auto walk, and that is
            // reported apart from no route at all.
            if (!face.HasValue && map.FindPath(from, goal, wide: false) != null)
            {
                var who = KeyBindings.PadInUse ? PadWords.Say("LT and Y guide") : "P guides";
                Speech.SayAsync($"{said}: too tight a spot for auto walk; {who} you there.");
                return Started.Tight;
            }
            return Started.NoRoute;
        }
        // An empty route means Joker already stands there: only the turn is done, and no walk
        // starts.
        if (walk.Count == 0)
        {
            Speech.SayAsync($"{said}, here.");
            if (zone is { } hereZone)
            {
                TurnFor(hereZone, pc, from);
            }
            else if (face is { } facing)
            {
                // Atan2(x, z) gives a yaw with 0 along +Z; a facing of (1, 0) turns to 90 degrees.
                TurnTo(pc, MathF.Atan2(facing.X, facing.Z) * 180f / MathF.PI);
            }
            return Started.Here;
        }

        // A last corner within 25 cm of a faced goal is snapped onto it, so the facing applies at
        // the exact spot.
        if (face.HasValue && Vector2.Distance(new Vector2(walk[^1].X, walk[^1].Z), new Vector2(goal.X, goal.Z)) < 25f)
        {
            walk[^1] = goal;
        }

        // Length runs from the start through every corner; corners 3 m and then 4 m further give 7
        // m.
        var length = 0f;
        var head = from;
        foreach (var p in walk)
        {
            length += Vector3.Distance(head, p);
            head = p;
        }
        // LimitCm is 20 m; the check can be switched off by the setting.
        if (LimitOn && length > LimitCm)
        {
            var who = KeyBindings.PadInUse ? PadWords.Say("LT and Y guide") : "P guides";
            Speech.SayAsync($"{said}: {length / 100f:F0} meters to walk. Auto walk goes up to {(LimitCm / 100f):F0} meters; {who} you there.");
            return Started.TooFar;
        }

        StickFeed.SetKeys(Key((int)Action.MoveUp), Key((int)Action.MoveDown), Key((int)Action.MoveLeft), Key((int)Action.MoveRight));
        InputBlock.SetMoveKeys(KeyBindings.MoveDiks());

        var now = Environment.TickCount64;
        // Everything Tick reads is set under the lock, and _active last, so a tick never sees half
        // a walk.
        lock (_lock)
        {
            _map = map;
            _goal = goal;
            _name = name;
            _said = said;
            _field = field;
            _pc = pc;
            _face = face;
            _zone = zone;
            _corners = walk.Select(p => new Vector2(p.X, p.Z)).ToList();
            _stopAt = walk[^1];
            _start = new Vector2(from.X, from.Z);
            _aim = 0;
            // A prompt already up at the start does not count as arrival; Decide uses this and
            // returns the updated flag.
            _promptAtStart = PromptMeans(CheckPrompt.CurrentName, name);
            _stuckReplans = 0;
            _intoSince = 0;
            _steppedAt = now;
            _prevHere = _start;
            _ledgeByBeam = face.HasValue && StickWalkerRules.NearBeam(new Vector2(walk[^1].X, walk[^1].Z), Beams.Live(field.Fid, field.Cs).Select(l => l.Item2), ShortCm);
            _lastSeen = _start;
            _lastMovedAt = now;
            _lastReplan = now;
            _noPositionSince = 0;
            _heldSince = 0;
            _startedAt = now;
            _rideOuts = 0;
            _loggedAt = now;
            _loggedAtPos = _start;
            _push = (0, 0);
            _then = then;
            _stepWaitSince = 0;
            _active = true;
        }

        Utils.Log($"[StickWalk] to '{said}': {walk.Count} corners, {length / 100f:F1} m, " +
            $"stops at ({walk[^1].X:F0}, {walk[^1].Z:F0}), room {map.BodyRoom(walk[^1])}, " +
            $"{Vector2.Distance(new Vector2(walk[^1].X, walk[^1].Z), new Vector2(goal.X, goal.Z)) / 100f:F1} m from it; " +
            $"the stick by {(InputBlock.PadPolled ? "the pad" : "the keys")}");
        // Under 10 m one decimal is spoken, else whole metres: 850 cm reads "8.5", 1234 cm reads
        // "12".
        Speech.SayAsync($"Walking to {said}, {(length < 1000 ? $"{length / 100f:F1}" : $"{length / 100f:F0}")} meters.");
        return Started.Yes;
    }

    private static int Key(int action)
    {
        var codes = KeyBindings.Usages(action);
        // 0 when the action has no binding.
        return codes is { Length: > 0 } ? StickFeed.DikOfHid(codes[0]) : 0;
    }

    /// <summary>
    /// Whether the prompt on screen belongs to the walk's destination: its own name,
    /// or the open prompt of a door or a chest.
    /// </summary>
    internal static bool PromptMeans(string prompt, string name)
    {
        // && binds tighter than ||, so each line is its own case; "Door to Hall" matches the
        // prompt "Hall".
        return prompt == name
            || name == "Door" && prompt == "Open Door"
            || name.EndsWith("Chest") && prompt == "Open Chest"
            || name.StartsWith("Door to ") && prompt == name["Door to ".Length..];
    }

    /// <summary>
    /// Turns Joker toward the trigger when he isn't facing it already.
    /// </summary>
    internal static void TurnFor(PromptZone zone, int pc, Vector3 at)
    {
        if (Field.TryGetPlayerFacing(out var fx, out var fz) && zone.FacingOk(at.X, at.Z, fx, fz))
        {
            return;
        }
        if (zone.FaceFrom(at.X, at.Z) is not { } faced)
        {
            return;
        }
        // FaceFrom returns (x, z) in X and Y; the yaw uses the same Atan2(x, z) convention as
        // elsewhere.
        var yaw = MathF.Atan2(faced.X, faced.Y) * 180f / MathF.PI;
        Flow.TryPostQuiet(f =>
        {
            // Checked again when the posted call runs, since an action may start between posting
            // and running.
            if (Field.InAction())
            {
                return;
            }
            f.FLD_MODEL_SET_ROTATE(pc, 0f, yaw, 0f, 0);
            Flow.Settle();
        });
    }

    public void Stop(string? say = null, bool byMovement = false)
    {
        lock (_lock)
        {
            if (!_active)
            {
                return;
            }
            // Under the lock so Stop from another thread cannot interleave with a running Tick.
            _active = false;
            _then = null; // no continuation on an end spoken some other way
        }
        StickFeed.Clear();
        if (say != null)
        {
            if (byMovement)
            {
                // An end caused by what happened in the game is spoken as an event.
                Speech.SayEventAsync(say);
            }
            else
            {
                Speech.SayAsync(say);
            }
        }
    }

    private void Run()
    {
        while (true)
        {
            System.Threading.Thread.Sleep(TickMs);
            try
            {
                lock (_lock)
                {
                    Tick();
                }
            }
            catch (Exception e)
            {
                lock (_lock) _active = false; // a push kept on is worse than a walk ended
                StickFeed.Clear();
                Utils.LogError("[StickWalk] " + e.GetType().Name + ": " + e.Message);
                // Released before the one second pause; the finally's Keep then finds nothing to
                // change.
                Keep();
                System.Threading.Thread.Sleep(1000);
                continue;
            }
            finally
            {
                Keep();
            }
        }
    }

    /// <summary>Blocks the player's input while the walk is active and releases it after.</summary>
    private void Keep()
    {
        // Read once so the branch taken and the stored _holding agree.
        var active = _active;
        if (active == _holding)
        {
            return;
        }
        if (active)
        {
            InputBlock.Block(InputBlock.AutoWalk);
        }
        else
        {
            StickFeed.Clear();
            // Waits at most 100 ms (10 tries of 10 ms) for StickFeed.Kicked before the block is
            // released.
            if (StickFeed.UsePad && !KeyBindings.PadInUse)
            {
                StickFeed.Kick(2);
                for (var tries = 0; tries < 10 && !StickFeed.Kicked; tries++)
                {
                    System.Threading.Thread.Sleep(10);
                }
            }

            InputBlock.Release(InputBlock.AutoWalk);
        }
        _holding = active;
    }

    private void End(string why, string? say = null, bool byMovement = false)
    {
        Utils.Log($"[StickWalk] to '{_said}' ended: {why}");
        Stop(say, byMovement);
    }

    private void Tick()
    {
        if (!_active)
        {
            return;
        }

        if (!Utils.GameHasFocus())
        {
            End("the game lost focus");
            return;
        }
        if (!Field.TryGetCurrent(out var fid, out var cs, out var entry)
            || (fid, cs, entry) != _field)
        {
            End("the field changed");
            return;
        }

        if (InputBlock.HeldByOthers(InputBlock.AutoWalk))
        {
            End("a screen of the mod took the input");
            return;
        }

        var now = Environment.TickCount64;

        if (Beams.JokerHit())
        {
            End("into a laser");
            return;
        }

        // Someone else holds Joker's controls (a scene, a talk, battle, a menu).
        if (!Field.JokerCanMove())
        {
            StickFeed.Clear();
            // The hold time counts from the first held tick only.
            _heldSince = _heldSince == 0 ? now : _heldSince;
            if (StickWalkerRules.HoldEnds(now - _heldSince, !Field.IsMetaverse(fid), BattleState.InBattle, _rideOuts, DialogueReader.TalkOnScreen))
            {
                End("the game took Joker (scene / talk / battle / menu)");
            }
            return;
        }

        // A hold of at least 200 ms that ends counts as a ride-out; shorter ones are just reset.
        if (_heldSince != 0 && now - _heldSince >= 200)
        {
            _rideOuts++;
            var ride = Field.TryGetDungeonPosition(out var rx, out _, out var rz);
            if (ride)
            {
                _rideOutAt = new Vector2(rx, rz);
            }
            if (ride && StickWalkerRules.MovedByGame(Vector2.Distance(_prevHere, _rideOutAt)))
            {
                // The continuation runs only when the player has not moved since the walk began.
                var onward = _startedAt < InputBlock.PlayerMovedAt ? null : _then;
                var rideOut = Vector2.Distance(_prevHere, _rideOutAt);
                _heldSince = 0;
                End($"the game moved Joker {rideOut / 100f:F1} m (a gate?)" +
                    (onward != null ? ": on to the walk's target" : _then != null ? ": the player moved, no walk on" : ""));
                onward?.Invoke();
                return;
            }
            // The hold is not counted as lack of progress, and _lastReplan at 0 lets an off-route
            // replan happen at once.
            _lastMovedAt = now;
            _lastReplan = 0;
            Utils.Log($"[StickWalk] the game held Joker {now - _heldSince} ms (the umbrella under a roof?): " +
                $"on, {_rideOuts} in a row of 3");
        }
        _heldSince = 0;

        if (Field.InAction())
        {
            End("an action plays");
            return;
        }

        // Joker's model can be swapped mid-walk: follow the new handle.
        if (!Field.TryGetPlayerPosition(_pc, out var x, out var y, out var z))
        {
            var handle = FieldNavigator.PlayerHandle;
            if (handle != _pc && Field.TryGetPlayerPosition(handle, out x, out y, out z))
            {
                Utils.Log($"[StickWalk] Joker's model was swapped (handle {_pc} -> {handle}: the umbrella?): on with it");
                _pc = handle;
            }
            else
            {
                StickFeed.Clear();
                // The first tick without a position only starts the timer.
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
        }

        _noPositionSince = 0;
        var here = new Vector2(x, z);

        _rideOuts = StickWalkerRules.RideOutsInARow(_rideOuts, Vector2.Distance(here, _rideOutAt));

        // Only a move of more than StuckCm from the last progress point resets the stuck timer, so
        // jitter in place does not.
        if (Vector2.Distance(here, _lastSeen) > StuckCm)
        {
            _lastSeen = here;
            _lastMovedAt = now;
        }

        if (Vector2.Distance(here, _prevHere) >= PressCm)
        {
            _steppedAt = now;
        }
        _prevHere = here;

        var metPrompt = PromptMeans(CheckPrompt.CurrentName, _name);
        var inTrigger = _zone is { HasArea: true } z2 && z2.Contains(x, z);
        var arrived = metPrompt & inTrigger;
        // Once carrying on past the route's end, the walk stays in that mode until it ends or
        // replans.
        var intoHead = _intoSince != 0 || DriveSteer.Arrived(here, _corners, _start, SteerProfile.Walk);
        var lastInside = _zone is { HasArea: true } z1 && z1.Contains(_corners[^1].X, _corners[^1].Y);
        var sinceIn = _intoSince == 0 ? 0 : now - _intoSince;
        var into = StickWalkerRules.IntoTrigger(intoHead, lastInside, inTrigger, sinceIn);

        // A unit vector along the facing; zero when there is no facing or it is near zero.
        var along = _face is { } fd && fd.X * fd.X + fd.Z * fd.Z > 1e-6f
            ? Vector2.Normalize(new Vector2(fd.X, fd.Z))
            : Vector2.Zero;
        // Signed distance past the last corner along the facing: 20 cm short of it reads -20.
        var pastLedge = Vector2.Dot(here - _corners[^1], along);
        var onto = !into && !_ledgeByBeam && StickWalkerRules.OntoLedge(intoHead, along != Vector2.Zero, pastLedge, _intoSince == 0 ? 0 : now - Math.Max(_steppedAt, _intoSince), sinceIn);

        var (why, prompted) = StickWalkerRules.Decide(metPrompt, _promptAtStart, arrived, intoHead && !into && !onto, now - _lastMovedAt, _startedAt < InputBlock.PlayerMovedAt);
        _promptAtStart = prompted;
        switch (why)
        {
            case StickWalkerRules.End.PlayerMoved:
                End("the player moved");
                return;
            case StickWalkerRules.End.Prompt:
                End($"its prompt is up, corner {_aim + 1} of {_corners.Count}, at ({x:F0}, {z:F0})");
                UiSounds.Arrival?.Play();
                return;
            case StickWalkerRules.End.RouteEnd:
                // A step's end waits for the game to move Joker on.
                if (_then != null)
                {
                    if (_stepWaitSince == 0)
                    {
                        _stepWaitSince = now;
                        StickFeed.Clear();
                        Utils.Log("[StickWalk] at the step's end: waiting for the game to move him");
                    }
                    // The stick stays cleared for up to 1.5 s while the game gets the chance to
                    // move Joker; then the walk arrives.
                    if (now - _stepWaitSince < 1500)
                    {
                        return;
                    }
                }
                if (_intoSince != 0)
                {
                    Utils.Log(along == Vector2.Zero
                        ? $"[StickWalk] carried on {now - _intoSince} ms, {(inTrigger ? "in" : "still OUTSIDE")} its trigger"
                        : $"[StickWalk] carried on {now - _intoSince} ms to the ledge, {pastLedge:F0} cm past the stop");
                }
                Arrive(new Vector3(x, y, z));
                return;
            case StickWalkerRules.End.Stuck:
                // Replan around the people near and, where the map shows no wall, around
                // whatever blocks the way ahead.
                var near = PeopleNear(here);
                var keepClear = near.Select(p => p.At).ToList();
                // Ties to the exact text WallWords returns when the map shows nothing ahead.
                var blockedAhead = WallWords(new Vector3(x, y, z)) == "no wall on the map" && _aimWay.LengthSquared() > 1e-4f;
                if (blockedAhead)
                {
                    keepClear.Add(here + Vector2.Normalize(_aimWay) * BlockedAheadCm);
                }
                // Three replans are allowed when an unmapped blocker is assumed ahead, else only
                // one.
                if (_stuckReplans < (blockedAhead ? MaxStuckReplans : 1) && Replan(new Vector3(x, y, z), "no progress" + (near.Count > 0 ? $", {near.Count} people near" : "") + (blockedAhead ? ", blocked ahead where the map has no wall" : ""), keepClear))
                {
                    _stuckReplans++;
                    _lastMovedAt = now;
                    return;
                }
                // The nearest named person is spoken, skipping "Listen"; unnamed people only give
                // "someone".
                var who = near
                    .Where(p => p.Name.Length > 0 && p.Name != "Listen")
                    .OrderBy(p => Vector2.Distance(p.At, here))
                    .Select(p => p.Name).FirstOrDefault() ?? (near.Count > 0 ? "someone" : null);
                End($"stuck at ({x:F0}, {y:F0}, {z:F0}), corner {_aim + 1} of {_corners.Count}, {WallWords(new Vector3(x, y, z))}" +
                    (near.Count > 0 ? $", {near.Count} people within {PeopleNearCm / 100f:F1} m ({string.Join(", ", near.Select(p => p.Name.Length > 0 ? p.Name : "unnamed"))})" : ""),
                    who != null ? $"Auto walk stopped, {who} is in the way." : "Auto walk stopped, something is in the way.", true);
                return;
        }

        // Past the route's end: on into the trigger, or along the ledge's way.
        if (into || onto)
        {
            if (_intoSince == 0)
            {
                _intoSince = now;
                Utils.Log(onto
                    ? $"[StickWalk] at the route's end ({x:F0}, {z:F0}), {-pastLedge:F0} cm short of the ledge's stop: on along its way"
                    : $"[StickWalk] at the route's end ({x:F0}, {z:F0}) outside its trigger: on into it");
            }
            Camera.Request();
            var yaw = Field.TryGetCameraView(out _, out var camYaw, out _, out _) ? camYaw : Camera.Yaw;
            // Aims 30 cm (StuckCm) beyond the last corner along the facing, so Joker is pushed
            // onto the ledge, not just up to it.
            var toLedge = _corners[^1] + along * StuckCm - here;
            if (onto && toLedge.LengthSquared() > 1f)
            {
                _aimWay = Vector2.Normalize(toLedge);
            }
            else if (_zone is { } zone)
            {
                var toZone = zone.AimFrom(x, z) - here;
                if (toZone.LengthSquared() > 1f)
                {
                    _aimWay = Vector2.Normalize(toZone);
                }
            }
            // Direction scaled to 100 before DriveSteer.Push; the tilt is the walk's least.
            _push = DriveSteer.Push(_aimWay.X * 100f, _aimWay.Y * 100f, yaw, SteerProfile.Walk.MinTilt);
            StickFeed.UsePad = InputBlock.PadPolled;
            StickFeed.Set(_push.X, _push.Z);
            StickFeed.Dash = false;
            return;
        }

        _aim = DriveSteer.Aim(here, _corners, _start, _aim, SteerProfile.Walk);
        var corner = _corners[_aim];
        var prev = _aim == 0 ? _start : _corners[_aim - 1];

        // Pushed off the route: plan again, at most once per ReplanMs.
        if (DistanceToSegment(here, prev, corner) > OffRouteCm && now - _lastReplan > ReplanMs && Replan(new Vector3(x, y, z), "off the route"))
        {
            return;
        }

        // The live camera yaw, the built-in one as a fallback.
        Camera.Request();
        var builtinYaw = Camera.Yaw;
        var cameraYaw = Field.TryGetCameraView(out _, out var liveYaw, out _, out _) ? liveYaw : builtinYaw;

        var last = _aim == _corners.Count - 1;
        var turn = last ? 0f : DriveSteer.TurnDeg(prev, corner, _corners[_aim + 1]);
        var dist = Vector2.Distance(here, corner);

        var dash = Hotkeys.ShiftHeld || PadKeys.RightTriggerHeld;

        var carrot = DriveSteer.Carrot(here, _corners, _start, _aim, SteerProfile.Walk);
        if ((carrot - here).LengthSquared() > 1f)
        {
            _aimWay = Vector2.Normalize(carrot - here);
        }

        // Pushed away from walls close by.
        var map = _map;
        // The walls are probed 10 cm past the repel reach.
        var repel = map != null
            ? DriveSteer.Repel(d => map.ClearDistance(new Vector3(x, y, z), d.X, d.Y, SteerProfile.Walk.RepelCm + 10f), SteerProfile.Walk.RepelCm)
            : Vector2.Zero;
        // Less of it over the last metre to the stop.
        if (last)
        {
            // The repel scales with the distance to the stop: 50 cm away gives half, 1 m or more
            // gives all of it, and none at the stop.
            repel *= Math.Clamp(dist / 100f, 0f, 1f);
        }
        var combined = _aimWay + repel;
        _push = DriveSteer.Push(combined.X * 100f, combined.Y * 100f, cameraYaw, DriveSteer.Tilt(dist, last, turn, SteerProfile.Walk));
        StickFeed.UsePad = InputBlock.PadPolled;
        StickFeed.Set(_push.X, _push.Z);
        StickFeed.Dash = DriveSteer.Dash(dist, last, turn, SteerProfile.Walk, dash);

        if (now - _loggedAt >= LogEveryMs)
        {
            var moved = here - _loggedAtPos;
            // At least LogEveryMs have passed, so secs is never zero here.
            var secs = (now - _loggedAt) / 1000f;
            Utils.LogDebug($"[StickWalk] at ({x:F0}, {z:F0}), corner {_aim + 1}/{_corners.Count} {dist / 100f:F1} m, camera {cameraYaw:F0} (builtin {builtinYaw:F0}), " +
                $"push ({_push.X:F2}, {_push.Z:F2}){(StickFeed.Dash ? " dash" : "")} by {(StickFeed.UsePad ? "pad" : "keys")}; moving {moved.Length() / secs / 100f:F1} m/s");
            (_loggedAt, _loggedAtPos) = (now, here);
        }
    }

    /// <summary>
    /// The people near Joker: known people (but for the walk's own target standing at
    /// the goal), live NPCs and the crowd.
    /// </summary>
    private List<(Vector2 At, string Name)> PeopleNear(Vector2 here)
    {
        var goal = new Vector2(_goal.X, _goal.Z);

        bool Near(Vector2 at) => Vector2.Distance(at, here) <= PeopleNearCm;

        // A person is the target only when named, named as the walk, and within TargetPersonCm of
        // the goal.
        bool IsTarget((Vector2 At, string Name) p) =>
            p.Name.Length > 0 && p.Name == _name && Vector2.Distance(p.At, goal) < TargetPersonCm;

        List<(Vector2 At, string Name)> near = FieldNavigator.People
            .Where(p => Near(p.Item1) && !IsTarget(p))
            .ToList();
        List<(Vector2 At, string Name)> targets = FieldNavigator.People
            .Where(p => IsTarget(p))
            .ToList();
        // On assembled maps only NPCs marked as shown count.
        var assembled = Field.TryGetCurrent(out var fid, out _, out _) && WalkMap.IsAssembled(fid);
        if (Field.TryGetLiveNpcs(_live))
        {
            foreach (var n in _live.Values)
            {
                if (n.HasPosition && !n.Hidden && (!assembled || n.Shown))
                {
                    var at = new Vector2(n.X, n.Z);
                    // Checked against the targets too, so the target is not added back as an
                    // unnamed NPC.
                    if (Near(at)
                        && !near.Any(t => Vector2.Distance(t.At, at) < SamePersonCm)
                        && !targets.Any(t => Vector2.Distance(t.At, at) < SamePersonCm))
                    {
                        near.Add((at, ""));
                    }
                }
            }
        }

        // Crowd members are checked only against people already listed.
        _crowd.Clear();
        if (Crowd.TryGet(_crowd))
        {
            foreach (var c in _crowd)
            {
                var at = new Vector2(c.X, c.Z);
                if (Near(at) && !near.Any(t => Vector2.Distance(t.At, at) < SamePersonCm))
                {
                    near.Add((at, ""));
                }
            }
        }
        return near;
    }

    /// <summary>
    /// A fresh route from here to the stop, staying clear of <c>keepClear</c>, when the
    /// map knows one (false: the walk keeps the old route).
    /// </summary>
    private bool Replan(Vector3 here, string why, IReadOnlyList<Vector2>? keepClear = null)
    {
        var map = _map;
        if (map == null)
        {
            return false;
        }
        // Set even when no route is found, so failed attempts are limited by the same interval.
        _lastReplan = Environment.TickCount64;
        // Cells near the blockers are avoided from now on, but not Joker's own ground.
        if (keepClear is { Count: > 0 })
        {
            // A copy, so the predicate keeps the blockers of this replan.
            var people = keepClear.ToArray();
            var own = new Vector2(here.X, here.Z);
            // Chains onto the earlier predicate, so blockers from every replan stay avoided.
            var before = _avoid;
            _avoid = (ax, az) => (before?.Invoke(ax, az) == true)
                || Vector2.Distance(new(ax, az), own) > OwnGroundCm && people.Any(p => Vector2.Distance(new(ax, az), p) < PersonClearCm);
        }
        var walk = !_face.HasValue && _zone is { HasArea: true } z
            ? map.FindStandingPathIn(here, z, _goal.Y, keepOff: _keepOff, avoid: _avoid)
            : null;
        // Replans aim at the first route's stop, not at the goal.
        walk ??= _face.HasValue ? map.FindPath(here, _stopAt, avoid: _avoid) : map.FindStandingPath(here, _stopAt, keepOff: _keepOff, avoid: _avoid);
        if (walk is not { Count: > 0 })
        {
            return false;
        }
        Utils.Log($"[StickWalk] {why} at ({here.X:F0}, {here.Z:F0}): planned again, {walk.Count} corners");
        // The first leg now starts where Joker stands, and any carrying on past the old end is
        // dropped.
        _corners = walk.Select(p => new Vector2(p.X, p.Z)).ToList();
        _start = new Vector2(here.X, here.Z);
        _aim = 0;
        _intoSince = 0;
        return true;
    }

    /// <summary>
    /// Whether the map shows a wall just ahead of Joker in the push's direction.
    /// </summary>
    private string WallWords(Vector3 here)
    {
        if (_map is not { } map)
        {
            return "no map";
        }
        if (_aimWay.LengthSquared() < 1e-4f)
        {
            return "no push";
        }
        // Probes 80 cm ahead; less than 70 cm clear reads as a wall.
        return map.ClearDistance(here, _aimWay.X, _aimWay.Y, BlockedAheadCm + 20f) < WallReachCm ? "a wall" : "no wall on the map";
    }

    /// <summary>
    /// Ends the walk at the route's end, then turns Joker toward the destination once
    /// he stands still, and says where the destination is when it is still further on.
    /// </summary>
    private void Arrive(Vector3 here)
    {
        // Copied first: the arrival thread reads these after the walk has ended, when a new Start
        // may overwrite the fields.
        var goal = _goal;
        var stopAt = _stopAt;
        var said = _said;
        var name = _name;
        var face = _face;
        var zone = _zone;
        var pc = _pc;
        var prev = _corners.Count < 2 ? _start : _corners[^2];
        End($"arrived at the route's end ({here.X:F0}, {here.Z:F0}), " +
            $"{Vector2.Distance(new Vector2(here.X, here.Z), new Vector2(goal.X, goal.Z)) / 100f:F1} m from it");

        var dx = goal.X - here.X;
        var dz = goal.Z - here.Z;
        if (face is { } toward)
        {
            dx = toward.X * 100f;
            dz = toward.Z * 100f;
        }
        else if (zone is { } reading)
        {
            if (reading.FaceFrom(stopAt.X, stopAt.Z) is { } faceTo)
            {
                dx = faceTo.X * 100f;
                dz = faceTo.Y * 100f;
            }
            else
            {
                // Zero means no turn (see the 20 cm check below).
                dx = dz = 0;
            }
        }
        // Too close to the goal to tell a direction: use the route's last leg.
        else if (dx * dx + dz * dz <= 400f)
        {
            dx = goal.X - prev.X;
            dz = goal.Z - prev.Y;
        }
        var turn = dx * dx + dz * dz > 400f;
        var yaw = MathF.Atan2(dx, dz) * 180f / MathF.PI;

        UiSounds.Arrival?.Play();
        new Thread(() =>
        {
            try
            {
                // Turns only once Joker is still within 700 ms and has not moved more than 10 cm
                // since.
                var settled = WaitStill(pc, 700);
                var turned = false;
                if (turn && settled is { } still)
                {
                    if (Field.JokerCanMove() && Field.TryGetPlayerPosition(pc, out var tx, out _, out var tz)
                        && Vector2.Distance(new Vector2(tx, tz), still) < 10f)
                    {
                        TurnTo(pc, yaw);
                        turned = true;
                    }
                }
                // The prompt is read after a pause, for the log and the check below.
                Thread.Sleep(400);
                Utils.Log($"[StickWalk] arrived at '{name}', {(turned ? $"turned to yaw {yaw:F0}" : turn ? "NOT turned (still moving)" : "no turn")}; prompt now: '{CheckPrompt.CurrentName}'" +
                    (zone is { } shown ? $"; trigger shape {shown.Shape} mode {shown.Mode}, the stop {(shown.Contains(here.X, here.Z) ? "in" : "OUTSIDE")} it" : ""));
                var dx2 = goal.X - stopAt.X;
                var dz2 = goal.Z - stopAt.Z;
                var d = MathF.Sqrt(dx2 * dx2 + dz2 * dz2);
                // Spoken only with no facing and no trigger area, no matching prompt, and a goal
                // at least ShortCm past the stop.
                if (face == null && d >= ShortCm && !PromptMeans(CheckPrompt.CurrentName, name)
                    && zone is not { HasArea: true })
                {
                    Speech.SayEventAsync($"{said}, {Compass.Toward(dx2, dz2)}, {(d < 1000 ? $"{d / 100f:F1}" : $"{d / 100f:F0}")} meters.");
                }
            }
            catch (Exception e)
            {
                Utils.LogError("[StickWalk] arrival: " + e.GetType().Name + ": " + e.Message);
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Joker's position once he has stopped moving, or null when he hasn't within
    /// <c>maxMs</c> or has no position.
    /// </summary>
    private static Vector2? WaitStill(int pc, int maxMs)
    {
        Vector2? before = null;
        // Samples every 50 ms; with maxMs 700 that is at most 15 samples.
        for (var waited = 0; waited <= maxMs; waited += 50)
        {
            if (!Field.TryGetPlayerPosition(pc, out var x, out _, out var z))
            {
                return null;
            }
            var at = new Vector2(x, z);
            if (before is { } was && Vector2.Distance(was, at) < PressCm)
            {
                return at;
            }
            before = at;
            Thread.Sleep(50);
        }
        return null;
    }

    /// <summary>
    /// Turns Joker to the yaw through a posted flow call.
    /// </summary>
    private static void TurnTo(int pc, float yaw)
    {
        Flow.TryPostQuiet(f =>
        {
            if (Field.InAction() || Beams.JokerHit())
            {
                return;
            }
            f.FLD_MODEL_SET_ROTATE(pc, 0f, yaw, 0f, 0);
            Flow.Settle();
        });
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var lengthSq = ab.LengthSquared();
        // A leg shorter than 1 cm is treated as the point a; otherwise the projection is clamped
        // to the leg's ends.
        var t = lengthSq < 1f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / lengthSq, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    internal enum Started { Yes, NoRoute, TooFar, Here, Hidden, Tight }
}
