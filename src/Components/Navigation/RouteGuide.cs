using System.Numerics;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Walks the player along a walk-map route by beacon, updating every 50 ms on its own thread.
/// Holding the third eye switches to a beep aimed at the route's next turn, and each new leg
/// is spoken as it comes up. The route ends when the player leaves the field it was made for,
/// reaches the goal, or the caller's completion check passes.
/// </summary>
internal sealed class RouteGuide
{
    // ================================================================
    // State
    // ================================================================

    private readonly object _lock = new();
    // One beacon for the real world and one for the metaverse.
    private readonly Audio.BeaconVoice _beacon = new(Audio.NavAudio.Format,
        Audio.BeaconVoice.TryLoadMono("beacon2.wav", out float[] mono1) ? mono1 : [], 0)
    { Muffle = Audio.BackMuffle.Strong };
    /// <summary>
    /// A file that fails to load leaves an empty sample buffer rather than failing construction.
    /// </summary>
    private readonly Audio.BeaconVoice _beaconMetaverse = new(Audio.NavAudio.Format,
        Audio.BeaconVoice.TryLoadMono("beacon3.wav", out float[] mono2) ? mono2 : [], 0)
    { Muffle = Audio.BackMuffle.Strong };

    private volatile WalkMap? _map;
    private IReadOnlyList<RoutePlanner.Edge> _edges = Array.Empty<RoutePlanner.Edge>();
    // Set while the leg being walked leads to one action.
    private string? _legAction;
    private Vector3? _legAnchor;
    private int _legHit = -1;
    private List<string> _planActions = new();
    private bool _actionSaid;
    private int _legIsland = -1;            // The island the current leg starts from
    private Vector3[] _line = Array.Empty<Vector3>();   // The route: start, each corner, and the goal.
    private float[] _along = Array.Empty<float>();      // How far along the route each corner is.
    private float _progress;                // The furthest along the route the player has been.
    private Vector3 _goal;
    private PromptZone? _zone;              // The area the route ends in, so it can be reached without standing on it.
    private Func<bool>? _done;              // What says the route is over, checked every tick.

    // A Shadow being followed: the route is made again as it moves.
    private int _shadowSlot = -1;
    private const float ShadowMoved = 300f;
    private const long ShadowReplanMs = 1500L;
    private readonly List<Native.Shadows.Symbol> _symbols = new();
    private Func<float, float, bool>? _avoid;   // Floor no leg of the route may cross.
    private string _name = "";              // What the route is being walked to, so it can be said again.
    private int _pc;
    private (int a, int b, int c) _field;   // The field the route was made for; leaving it ends the route.
    private long _lastReplan;               // When the route was last made again.
    private bool _eyeOnly;                  // Only the third eye's beep: the route stops once it is let go.
    private bool _direct;                   // No walking route exists: the beacon carries it and makes it again.
    private long _retryAt;                  // When to make the line again, while walking straight at the goal.
    private const long RetryMs = 1000L;
    private long _landingUntil;             // After an action: until when to keep trying to make the line again.
    private long _landingFrom;              // When landing began.
    private bool _inAction;                 // Mid-action (an in-world cutscene such as a hook drop or a fall): hold all route speech and sound until the game hands control back.
    private const long LandingMs = 3000L;
    private const long LandingFirstMs = 400L;  // No new line is tried this soon after landing began.

    // How near to the goal counts as arrived.
    private const float Arrived = 70f;
    // For an action at the goal, how near counts as there.
    private const float AtActionCm = 150f;
    // How far from the route the player is allowed to be before it is worked out again rather than straightened.
    // Not the walking tolerance: the line between two points is not the corridor's middle.
    private const float OffRoute = 300f;
    private const long ReplanFloorMs = 2500L;
    // A change smaller than this, or with less walking after it than this, is bending the floor.
    private const float RealTurnDegrees = 35f;
    private const float RealLeg = 120f;
    // How near the line's end counts as inside the goal area.
    private const float NearStop = 45f;

    // ================================================================
    // Public API
    // ================================================================

    internal RouteGuide()
    {
        Audio.NavAudio.AddInput(_beacon);
        Audio.NavAudio.AddInput(_beaconMetaverse);
        Audio.NavAudio.AddInput(_eye);
        // Its own thread, ticking every 50 ms.
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.RouteGuide" }.Start();
    }

    /// <summary>
    /// Read without the lock. _map is volatile, so each read sees the latest write.
    /// </summary>
    internal bool Active => _map != null;

    /// <summary>
    /// Starts a route to a goal. With <paramref name="eyeOnly"/> and no walking line, it fails;
    /// otherwise, with no walking line, the beacon points straight at the goal.
    /// </summary>
    /// <param name="name">What is being walked to, said again if the route has to be made again.</param>
    /// <param name="quiet">The caller says the route itself, so its announcement is withheld.</param>
    internal bool Start(WalkMap map, string name, Vector3 from, Vector3 goal, int pc,
                        (int, int, int) field,
                        bool eyeOnly = false, IReadOnlyList<RoutePlanner.Edge>? edges = null,
                        int shadowSlot = -1, bool quiet = false,
                        PromptZone? zone = null, Func<bool>? done = null, Func<float, float, bool>? avoid = null)
    {
        lock (_lock)
        {
            _edges = edges ?? Array.Empty<RoutePlanner.Edge>();
            _avoid = avoid;
            // SetLine writes the line and leg fields only when it finds a way.
            _direct = !SetLine(map, from, goal);
            if (_direct && eyeOnly) return false;
            Quiet();
            // Landing, mid-action and pending-turn state from an earlier route are cleared so they
            // cannot act on this one.
            _map = map; _name = name; _goal = goal; _pc = pc; _field = field; _eyeOnly = eyeOnly; _zone = zone; _done = done; _landingUntil = 0; _inAction = false; _turning = null;
            _shadowSlot = shadowSlot;

            if (_direct)
            {
                // No walking line: point straight at the goal and keep trying for one.
                Straight(from);
                _retryAt = Environment.TickCount64 + RetryMs;
                Speech.SayAsync($"No walking route to {name}. " +
                                $"{Where(from, goal)}.");
                Utils.Log($"[Route] no walking route to {name}: pointing straight at it ({goal.X:F0}, {goal.Y:F0}, {goal.Z:F0})");
            }
            else if (!eyeOnly && !quiet)
            {
                Speech.SayAsync(_legAction != null
                    ? $"Route to {name}: {string.Join(", then ", _planActions)}. {Metres(_along[^1])} to the {_legAction}."
                    : $"Route to {name}, {Metres(_along[^1])}.");
            }
        }

        Audio.NavAudio.SetWant(this, true);
        return true;
    }

    internal void Stop(string? say = null, bool byMovement = false)
    {
        lock (_lock)
        {
            // Clearing the map under the lock makes a second Stop do nothing, so its message is
            // never spoken twice.
            if (_map == null) return;
            _map = null;
        }
        Quiet();
        Audio.NavAudio.SetWant(this, false);
        if (say != null)
        {
            // Stops caused by his movement use event speech.
            if (byMovement) Speech.SayEventAsync(say);
            else Speech.SayAsync(say);
        }
    }

    /// <summary>
    /// Points the line straight from where the player is at the goal.
    /// </summary>
    private void Straight(Vector3 from)
    {
        _line = new[] { from, _goal };
        _along = new[] { 0f, Flat(from, _goal) };
        _progress = 0f;
        _turns = new[] { 1 };
        _planActions = new();
        _legAction = null;
        _actionSaid = false;
        _legIsland = -1;
    }

    internal static string Where(Vector3 from, Vector3 to)
    {
        float dy = to.Y - from.Y;
        // AtActionCm also sets the height gap worth saying: a goal 320 cm lower reads "below, 3
        // meters down, ". MathF.Round sends halves to even, so 250 cm reads as 2 meters.
        string vertical = MathF.Abs(dy) < AtActionCm ? ""
            : $"{(dy < 0 ? "below" : "above")}, {MathF.Round(MathF.Abs(dy) / 100f)} meters {(dy < 0 ? "down" : "up")}, ";
        return $"It is {vertical}{Compass.Toward(to.X - from.X, to.Z - from.Z)}, " +
               $"{MathF.Round(Flat(from, to) / 100f)} meters";
    }

    /// <summary>
    /// On the goal's floor and inside the goal area, or standing at the line's end.
    /// </summary>
    private bool InZone(PromptZone zone, Vector3 here)
    {
        // A height gap of 200 cm or more never counts as inside, however near on the flat, so a
        // spot on the floor above or below does not end the route.
        if (MathF.Abs(here.Y - _goal.Y) >= 200f) return false;
        return zone.Reaches(here.X, here.Z) || Flat(here, _line[^1]) < NearStop;
    }

    /// <summary>
    /// Ends the route at the goal with the arrival sound, then turns the player toward the
    /// goal's area once he stops.
    /// </summary>
    private void EndAt(int pc)
    {
        var wasZone = _zone;
        // Stop leaves _turning as it is, so the turn set up below survives it.
        Stop();
        Audio.UiSounds.Arrival?.Play();
        if (wasZone is { } zone) TurnWhenStopped(zone, pc);
    }

    private bool AtGoal(Vector3 here)
    {
        // Same 200 cm height rule as InZone.
        if (MathF.Abs(here.Y - _goal.Y) >= 200f) return false;
        if (Flat(here, _goal) < Arrived) return true;
        return _zone is { HasArea: true } z && z.Reaches(here.X, here.Z);
    }

    /// <summary>
    /// No walking route from where the player is: with the third eye alone the route stops;
    /// otherwise the beacon points straight at the goal and the line is tried again.
    /// </summary>
    private void NoLine(Vector3 here)
    {
        if (_eyeOnly) { Stop("Lost the route.", byMovement: true); return; }
        _direct = true;
        Straight(here);
        _retryAt = Environment.TickCount64 + RetryMs;
        Speech.SayEventAsync($"No walking route to {_name} from here. {Where(here, _goal)}.");
        Utils.Log($"[Route] no line from ({here.X:F0}, {here.Y:F0}, {here.Z:F0}) to {_name}: pointing straight at it");
    }

    /// <summary>
    /// The line from where the player is to the goal, over the walking edges when the plan
    /// uses them: then the line only runs to the first action.
    /// </summary>
    private bool SetLine(WalkMap map, Vector3 from, Vector3 goal)
    {
        var plan = _edges.Count > 0 ? RoutePlanner.Plan(map, from, goal, _edges) : null;
        // With a plan, this leg ends at its first step's goal and action.
        string? action = null;
        Vector3? anchor = null;
        int legHit = -1;
        // A one-step plan has no action on the way, so it is walked as a plain line to the goal.
        if (plan != null && plan.Count > 1)
        {
            goal = plan[0].Goal;
            action = plan[0].Action;
            anchor = plan[0].Anchor;
            legHit = plan[0].Hit;
        }
        var way = map.FindPath(from, goal, avoid: _avoid);
        if (way == null || way.Count == 0)
        {
            // Already standing at the action's spot: the line is that one point, so the
            // action is still reached there.
            if (action != null && Flat(from, goal) <= AtActionCm)
                way = new List<Vector3> { goal };
        }
        if (way == null || way.Count == 0) return false;
        // line holds the start plus each path point, and along the running flat distance. From
        // (0,_,0) through (300,_,400) to (300,_,1000), along is 0, 500, 1100.
        var line = new Vector3[way.Count + 1];
        var along = new float[way.Count + 1];
        line[0] = from;
        for (int i = 0; i < way.Count; i++)
        {
            line[i + 1] = way[i];
            along[i + 1] = along[i] + Flat(line[i], line[i + 1]);
        }
        // Built outside the lock and swapped in together, so a line is never paired with another
        // line's distances.
        lock (_lock)
        {
            _line = line; _along = along; _progress = 0;
            _turns = RealTurns(line);
            _legAction = action;
            _actionSaid = false;
            _legAnchor = anchor; _legHit = legHit;
            // Recorded only for a leg with an action. Tick compares against it to notice that the
            // action has moved him.
            _legIsland = action != null ? map.IslandOf(from) : -1;
            // Every action of the whole plan, not only this leg's, so Start can read them all out.
            _planActions = plan != null && plan.Count > 1
                ? plan.Where(st => st.Action != null).Select(st => st.Action!).ToList()
                : new List<string>();
        }
        Utils.Log($"[Route] {line.Length - 1} legs, {along[^1] / 100f:F1} m: " +
                  string.Join(" -> ", line.Select(c => $"({c.X:F0}, {c.Z:F0})")));
        return true;
    }

    private static float Flat(Vector3 a, Vector3 b)
        => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    // Under ten metres, in tenths.
    private static string Metres(float cm) => cm < HalfAtCm ? $"{cm / 100f:F1} meters" : $"{cm / 100f:F0} meters";

    /// <summary>
    /// The walking route as text for a key press: the walk to the door, then the
    /// action there, each leg as a direction and the distance to its corner.
    /// </summary>
    /// <param name="edges">The doors, stairs and elevators the walk can use, so the route can go down and up.</param>
    /// <param name="avoid">Off-limits floor no leg of the route can cross.</param>
    internal static string? Directions(WalkMap map, Vector3 from, Vector3 goal,
                                       IReadOnlyList<RoutePlanner.Edge>? edges = null,
                                       Func<float, float, bool>? avoid = null)
    {
        if (edges != null && edges.Count > 0)
        {
            // Planned as it would be walked, over doors and stairs.
            var plan = RoutePlanner.Plan(map, from, goal, edges);
            if (plan != null && plan.Count > 1)
            {
                var texts = new List<string>();
                float total = 0;
                var at = from;
                foreach (var step in plan)
                {
                    // The leg's own end, for reading it. Standing at the action's spot
                    // already reads as no walking; no line anywhere else ends the reading.
                    var leg = Legs(map, at, step.Goal, avoid)
                        ?? (step.Action != null && Flat(at, step.Goal) <= AtActionCm
                            ? ("", 0f)
                            : ((string, float)?)null);
                    // Standing within 150 cm of an action's spot with no path gives a zero-length
                    // leg, read below as the action alone. Any other step without a line makes the
                    // whole reading null.
                    if (leg is not (var text, var dist)) return null;
                    if (dist < TurnNearCm)
                    {
                        // Too near for a bearing: only the action is said.
                        if (step.Action != null) texts.Add($"then {step.Action}");
                    }
                    else texts.Add(step.Action == null ? text : $"{text}, then {step.Action}");
                    total += dist;
                    // The next leg starts where the action lands him, not where it was taken.
                    at = step.Land;
                }
                return $"{string.Join(". ", texts)}. {Metres(total)} of walking.";
            }
        }
        var legs = Legs(map, from, goal, avoid);
        return legs is (var t, var d) ? (d < TurnNearCm ? "Right here." : $"{t}. {Metres(d)} away.") : null;
    }

    /// <summary>
    /// The route to a point as compass legs, with its walking distance;
    /// null when there is no route at all.
    /// </summary>
    private static (string Text, float Distance)? Legs(WalkMap map, Vector3 from, Vector3 goal,
        Func<float, float, bool>? avoid = null)
    {
        var way = map.FindPath(from, goal, avoid: avoid);
        if (way == null || way.Count == 0) return null;
        var points = new List<Vector3> { from };
        points.AddRange(way);
        // Bends too slight, or legs too short, are folded into the leg before.
        var legs = new List<(Vector3 A, Vector3 B)>();
        for (int i = 1; i < points.Count; i++)
        {
            if (legs.Count > 0)
            {
                var (a, b) = legs[^1];
                var before = b - a;
                var after = points[i] - b;
                // The flat angle between the last kept leg and the next segment, from atan2 of
                // their cross and dot products. Under 35 degrees, or a segment under 120 cm,
                // stretches the last leg instead of starting a new one.
                if (MathF.Abs(MathF.Atan2(before.X * after.Z - before.Z * after.X,
                                          before.X * after.X + before.Z * after.Z)) * 180f / MathF.PI
                        < RealTurnDegrees ||
                    Flat(b, points[i]) < RealLeg)
                    legs[^1] = (a, points[i]);
                else
                    legs.Add((points[i - 1], points[i]));
            }
            else legs.Add((points[i - 1], points[i]));
        }
        var texts = legs.Select(l =>
            $"{MathF.Round(Flat(l.A, l.B) / 100f)} meters {Compass.Toward(l.B.X - l.A.X, l.B.Z - l.A.Z)}");
        // The total follows the unfolded path, so it can exceed the sum of the folded legs'
        // straight lengths.
        float total = 0;
        var at = from;
        foreach (var node in way) { total += Flat(at, node); at = node; }
        return (string.Join(", ", texts), total);
    }

    // ================================================================
    // Tick loop
    // ================================================================

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(50);
            try
            {
                // The whole tick holds the lock, so Start and Stop on other threads never see a
                // line half swapped. SetLine and Stop take the same lock again, which Monitor
                // allows on the same thread.
                lock (_lock) Tick();
            }
            catch (Exception e)
            {
                Utils.LogError($"[Route] tick failed: {e.GetType().Name}: {e.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    // When the player stops at a prompt reached on foot and is not facing it, the
    // route says which way to turn.

    private (PromptZone Zone, int Pc, Vector3 At, Vector3 Last, long Moved, long Until)? _turning;  // A prompt just reached on foot, and who stopped
    private const long TurnWithinMs = 8000;
    private const long StillMs = 250;
    /// <summary>
    /// Also the distance under which Directions reads "Right here." or drops a leg's bearing.
    /// </summary>
    private const float TurnNearCm = 100;

    internal void TurnWhenStopped(PromptZone zone, int pc)
    {
        if (Native.Field.TryGetPlayerPosition(pc, out float x, out float y, out float z))
            lock (_lock) _turning = (zone, pc, new Vector3(x, y, z), new Vector3(x, y, z),
                                     Environment.TickCount64,
                                     Environment.TickCount64 + TurnWithinMs);
    }

    private void TickTurn()
    {
        if (_turning is not { } w) return;
        long now = Environment.TickCount64;
        if (now > w.Until || !Native.Field.TryGetPlayerPosition(w.Pc,
            out float x, out float y, out float z))
        {
            _turning = null;
            return;
        }
        var here = new Vector3(x, y, z);
        // A move over 5 cm restarts the stillness timer but keeps At, the spot he first stopped
        // at, which the 100 cm check below measures from.
        if (Vector3.Distance(here, w.Last) > 5f)
        {
            _turning = w with { Last = here, Moved = now };
            return;
        }
        // Only once he has stood still for a moment and can move.
        if (now - w.Moved < StillMs || !Native.Field.JokerCanMove()) return;
        if (Native.Cover.TryGet(out var cv) && cv.Hidden) return;
        // A prompt already showing, or a walk away from where he stopped, ends it.
        if (CheckPrompt.CurrentName != "" || Flat(here, w.At) > 100) { _turning = null; return; }
        // Not facing the zone: say which way faces it. Hooks keep the game's own facing.
        if (!w.Zone.IsHook && (!Native.Field.TryGetPlayerFacing(out float fx, out float fy) ||
            !w.Zone.FacingOk(x, z, fx, fy)) &&
            w.Zone.FaceFrom(x, z) is Vector2 face)
            Speech.SayEventAsync($"Turn {Compass.Toward(face.X, face.Y)}.");
        // One try only: whether a turn was said or he already faces it, the request is spent.
        _turning = null;
    }

    private void Tick()
    {
        // Runs before the route check, so a turn set up by EndAt still happens after Stop has
        // cleared the map.
        TickTurn();
        if (_map == null)
        {
            // No route, but the third eye has just been held: ask for a route to what is selected.
            bool eyeHeld = Native.Field.JokerCanMove() && Native.Field.ThirdEyeHeld();
            // Acts on the press, not the hold, so one route is asked for per press.
            if (eyeHeld && !_eyeWasHeld) FieldNavigator.RequestGuideToSelection();
            _eyeWasHeld = eyeHeld;
            return;
        }
        var map = _map;
        int pc = _pc;
        var routeField = _field;

        // While he cannot move, the route is kept and only silenced.
        if (!Native.Field.JokerCanMove()) { Quiet(); return; }
        // Off the field the route was made for, or no position: the route is over.
        if (!Native.Field.TryGetCurrent(out int fa, out int fb, out int fc) ||
            fa != routeField.a || fb != routeField.b || fc != routeField.c ||
            !Native.Field.TryGetPlayerPosition(pc, out float x, out float y, out float z))
            { Stop("Route ended.", byMovement: true); return; }

        var here = new Vector3(x, y, z);

        // An in-world action (a hook drop, a fall) is playing: keep quiet until the game
        // hands control back, so no re-plan runs while he is off the walkable floor.
        if (Native.Field.InAction())
        {
            Quiet();
            if (!_inAction) { _inAction = true; Utils.LogDebug("[Route] an action plays: quiet until it ends"); }
            return;
        }
        if (_inAction)
        {
            // Control is back: make the route again from where he landed.
            _inAction = false;
            Utils.LogDebug("[Route] the action ended: the route from where he landed");
            // A straight-line route needs no landing wait and goes on within this same tick.
            if (!_direct) { _landingFrom = Environment.TickCount64; _landingUntil = _landingFrom + LandingMs; return; }
        }

        // The thing the route was made for has been done from where he stands.
        if (_done?.Invoke() is true) { EndAt(pc); return; }

        // A Shadow being followed has moved on and is not where the route was made: make the
        // route again, to the place it is now at.
        if (_shadowSlot >= 0 && !FollowShadow(map, here)) return;

        // No walking line: the beacon points straight at the goal.
        if (_direct)
        {
            // While pointing straight, only the 70 cm radius and the 200 cm height gap end the
            // route. The goal's area is not used.
            if (Flat(here, _goal) < Arrived && MathF.Abs(here.Y - _goal.Y) < 200f)
                { EndAt(pc); return; }
            // Try the walking line again now and then.
            if (Environment.TickCount64 >= _retryAt)
            {
                _retryAt = Environment.TickCount64 + RetryMs;
                if (SetLine(map, here, _goal))
                {
                    _direct = false;
                    Speech.SayEventAsync($"Walking route to {_name}, {Metres(_along[^1])}.");
                    return;
                }
            }
            // Pointing straight at the goal from where he stands now.
            Straight(here);
            Native.Camera.Request();
            bool heldD = Native.Field.ThirdEyeHeld();
            // Clearing the spoken leg makes the next hold say its first leg at once.
            if (heldD != _eyeWasHeld) { _eyeWasHeld = heldD; _eyeTurn = null; }
            if (heldD) { _beacon.Playing = _beaconMetaverse.Playing = false; EyeSound(here); }
            else { _eye.Playing = false; Sound(here, _goal, Flat(here, _goal)); }
            return;
        }

        // Landing after an action: stay quiet until he has landed, then make the line again from there.
        if (_landingUntil != 0)
        {
            Quiet();
            long tn = Environment.TickCount64;
            // Checked before the 400 ms wait, so an action that lands on the goal ends the route
            // at once.
            if (AtGoal(here)) { _landingUntil = 0; EndAt(pc); return; }
            // After the first 400 ms, SetLine is tried every tick until LandingMs runs out: about
            // 2600 ms of tries before NoLine.
            if (tn - _landingFrom < LandingFirstMs) return;
            if (SetLine(map, here, _goal))
            {
                _landingUntil = 0;
                return;
            }
            if (tn >= _landingUntil) { _landingUntil = 0; NoLine(here); }
            return;
        }
        // The leg's action has taken him to another island of the floor: land there and
        // make the line again.
        if (_legAction != null && _legIsland >= 0 && map.IslandOf(here) is >= 0 and var istNow
            && istNow != _legIsland)
        {
            // Only a real island counts here. A negative island value for where he stands never
            // starts landing.
            Utils.LogDebug($"[Route] {_legAction} done, island {_legIsland} -> {istNow}");
            _landingFrom = Environment.TickCount64; _landingUntil = _landingFrom + LandingMs;
            return;
        }

        // Near enough to the place the route is for: the goal, or the leg's action.
        if (_legAction == null && _zone is { HasArea: true } rz ? InZone(rz, here)
                                                                : Flat(here, _line[^1]) < Arrived)
        {
            // The condition above groups as (no action and a goal area) ? InZone : within Arrived
            // of the line's end, since ?: binds looser than &&. A leg with an action, or a goal
            // with no area, is always reached within 70 cm of the line's end.
            if (_legAction == null) { EndAt(pc); return; }
            if (!_actionSaid)
            {
                _actionSaid = true;
                Audio.UiSounds.Arrival?.Play();
                Speech.SayEventAsync($"{_legAction}.");
                // Once he stops, turn him to face the action's prompt.
                if (_legAnchor is { } a)
                    TurnWhenStopped(PromptZone.Anchor(a.X, a.Y, a.Z), pc);
                else if (_legHit >= 0 && HitRecords.TryLive(_legHit, out var hz, out _) && hz.HasArea)
                    TurnWhenStopped(hz, pc);
            }
            Quiet();
            return;
        }
        // He has walked away since and is not near again: speak the action the next time he gets back.
        if (_actionSaid && Flat(here, _line[^1]) > OffRoute) _actionSaid = false;

        // The nearest point on the route.
        float best = float.MaxValue, atRoute = _progress;
        // atRoute starts at progress, so a tick that searches no leg leaves progress where it was.
        for (int i = 0; i < _line.Length - 1; i++)
        {
            // Legs are searched from 150 cm behind progress to 600 cm ahead of it. At 1000 cm, a
            // leg ending before 850 or starting after 1600 is left out.
            float aL = _along[i], bL = _along[i + 1];
            // Legs well behind him are skipped.
            if (bL < _progress - 150) continue;
            // Legs far ahead are skipped too, so a stretch further along that passes nearby
            // does not count as walked.
            if (aL > _progress + 600) continue;
            float fr = Project(here, _line[i], _line[i + 1]);
            float d = Flat(here, Vector3.Lerp(_line[i], _line[i + 1], fr));
            if (d < best) { best = d; atRoute = aL + fr * (bL - aL); }
        }
        // Far off the route: make it again.
        if (best > OffRoute && Environment.TickCount64 - _lastReplan > ReplanFloorMs)
        {
            // The line is made again at most once every 2.5 s. FollowShadow writes the same
            // timestamp, so a Shadow re-plan also holds this one back.
            _lastReplan = Environment.TickCount64;
            if (SetLine(map, here, _goal)) return;
            // Off the walkable floor: wait to land before saying there is no route.
            if (map.OpenAt(here.X, here.Y, here.Z) == 0)
                { _landingFrom = Environment.TickCount64; _landingUntil = _landingFrom + LandingMs; return; }
            NoLine(here);
            return;
        }
        // Progress only grows. Walking back along the route never lowers it, so turns already
        // passed stay passed.
        _progress = MathF.Max(_progress, atRoute);

        // The third eye held aims a beep at the route's next turn, instead of the beacon.
        Native.Camera.Request();
        bool held = Native.Field.ThirdEyeHeld();
        if (held != _eyeWasHeld) { Utils.LogDebug($"[Route] third eye {(held ? "held" : "released")}"); _eyeWasHeld = held; _eyeTurn = null; }
        if (held) { _beacon.Playing = _beaconMetaverse.Playing = false; EyeSound(here); return; }
        if (_eyeOnly) { Stop(); return; }
        _eye.Playing = false;
        // Aims at the next real turn, with loudness from what is left: a 2500 cm route with 900 cm
        // walked plays as 1600 cm to go.
        Sound(here, _line[NextTurn()], _along[^1] - _progress);
    }

    /// <summary>Checks on a Shadow being followed; says <c>false</c> when it is no longer there.</summary>
    private bool FollowShadow(WalkMap map, Vector3 here)
    {
        // A failed read keeps the route as it is. Only a read that lacks this slot counts as gone.
        if (!Native.Shadows.TryGet(_symbols)) return true;
        int i = _symbols.FindIndex(s => s.Slot == _shadowSlot);
        if (i < 0) { Stop("Shadow gone.", byMovement: true); return false; }
        var sp = new Vector3(_symbols[i].X, _symbols[i].Y, _symbols[i].Z);
        // Only when the Shadow is 300 cm from the old goal and 1.5 s have passed since either kind
        // of re-plan.
        if (Flat(sp, _goal) > ShadowMoved && Environment.TickCount64 - _lastReplan > ShadowReplanMs)
        {
            _lastReplan = Environment.TickCount64;
            var old = _goal;
            _goal = sp;
            // If no line is found while pointing straight, the goal stays at the Shadow's new
            // spot, so the straight beacon follows it.
            if (SetLine(map, here, _goal))
            {
                // A walking line again after pointing straight: say it.
                if (_direct) { _direct = false;
                    Speech.SayEventAsync($"Walking route to {_name}, {Metres(_along[^1])}.");
                }
            }
            // No line to the new spot while a line is being walked: keep the old one.
            else if (!_direct) { _goal = old; Utils.LogDebug($"[Route] no route to the Shadow's new spot ({sp.X:F0}, {sp.Z:F0}): keeping the old line"); }
        }
        return true;
    }

    /// <summary>
    /// How far along segment <c>ab</c> the point <c>p</c> lies, as a fraction from 0 to 1.
    /// </summary>
    private static float Project(Vector3 p, Vector3 a, Vector3 b)
    {
        float dx = b.X - a.X, dz = b.Z - a.Z;
        float l2 = dx * dx + dz * dz;
        return l2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Z - a.Z) * dz) / l2, 0, 1);
    }

    /// <summary>
    /// The next real turn more than 30 cm ahead along the route, or the route's end.
    /// </summary>
    private int NextTurn()
    {
        // RealTurns always keeps the line's last index as its last entry, so falling through aims
        // at the route's end.
        int last = _turns.Length > 0 ? _turns[^1] : _line.Length - 1;
        foreach (int at in _turns)
            if (_along[at] > _progress + 30) return at;
        return last;
    }

    /// <summary>
    /// The corners that are real turns, folding slight or short bends into the leg before.
    /// </summary>
    private static int[] RealTurns(Vector3[] line)
    {
        var keep = new List<int>();
        for (int i = 1; i < line.Length; i++)
        {
            if (keep.Count > 0)
            {
                // Measured back to the last point kept, not the last point seen: a run of
                // collinear cells must not add bends together until they read as a turn.
                var before = line[keep.Count > 1 ? keep[^2] : 0];
                var a = line[keep[^1]] - before;
                var c = line[i] - line[keep[^1]];
                if (MathF.Abs(MathF.Atan2(a.X * c.Z - a.Z * c.X, a.X * c.X + a.Z * c.Z))
                        * 180f / MathF.PI < RealTurnDegrees
                    || Flat(line[keep[^1]], line[i]) < RealLeg)
                    keep[^1] = i;
                else
                    keep.Add(i);
            }
            else keep.Add(i);
        }
        return keep.ToArray();
    }

    // ================================================================
    // Sound
    // ================================================================

    private const float BeaconGapSeconds = 0.45f;
    private const float BeaconGain = 0.85f;
    /// <summary>
    /// Also the point where Metres stops giving tenths, so changing it changes both the beacon's
    /// loudness curve and how distances are read.
    /// </summary>
    private const float HalfAtCm = 1000f;
    private const float FarthestGain = 0.2f;

    private static readonly string[] Around =
    {
        "ahead", "ahead right", "right", "behind right",
        "behind", "behind left", "left", "ahead left",
    };

    // The direction of a point relative to the camera, in eighths.
    private static string Relative(float ahead, float right)
    {
        // Degrees toward the right of ahead, wrapped into 0 to 360. Ahead 1 and right 1 gives 45,
        // "ahead right". 350 rounds to 8, which the modulo turns back into "ahead".
        float deg = ((MathF.Atan2(right, ahead) * 180f / MathF.PI) % 360f + 360f) % 360f;
        return Around[(int)MathF.Round(deg / 45f) % 8];
    }

    // The held third eye's beep.
    internal const string EyeFile = "thirdEyeBeacon.wav";
    internal const float EyeGain = 2f;
    /// <summary>
    /// Field initialisers run before the constructor body, so this voice exists when the
    /// constructor adds it, though it is declared further down.
    /// </summary>
    private readonly Audio.BeaconVoice _eye = new(Audio.NavAudio.Format,
        Audio.BeaconVoice.TryLoadMono(EyeFile, out var mono) ? mono : [], 0)
    { Muffle = Audio.BackMuffle.Strong };
    private Vector3? _eyeTurn;          // The leg already spoken
    private int[] _turns = Array.Empty<int>();
    private bool _eyeWasHeld;

    private static string MetresWord(float cm)
    {
        // Never under 1: 40 cm reads "1 meter".
        int m = Math.Max(1, (int)MathF.Round(cm / 100f));
        return m == 1 ? "1 meter" : $"{m} meters";
    }

    /// <summary>
    /// The held third eye's beep, aimed at the next turn, louder as it nears and when it is
    /// ahead, and higher at the route's end. Each new leg is spoken as it comes up.
    /// </summary>
    private void EyeSound(Vector3 here)
    {
        int t = NextTurn();
        var to = _line[t];
        var (ahead, right) = Native.Camera.Relative(to.X - here.X, to.Z - here.Z);
        // A new leg is spoken only when the aimed point shifts by more than 100 cm.
        float dist = Flat(here, to);
        // A leg is spoken once, when the point aimed at moves on.
        if (_eyeTurn is not { } lastLeg || Flat(lastLeg, to) > 100)
        {
            // No leg spoken yet means the eye was just pressed, so this one cuts in at once.
            bool atRoute = _eyeTurn == null;
            _eyeTurn = to;
            // The first leg is said at once; later ones follow a turn cue.
            string said = MetresWord(dist) + " " + Relative(ahead, right);
            if (atRoute) Speech.SayAsync(said, interrupt: true);
            else { Audio.UiSounds.TurnCue?.Play(); Speech.SayEventAsync(said); }
            Utils.LogDebug($"[Route] third eye leg: {said}");
        }
        // No gap, so the eye's beep repeats without the beacon's 0.45 s pause.
        _eye.GapFrames = 0;
        float front = Audio.BeaconVoice.Front(ahead);
        var (bearing, elevation) = Native.Camera.Direction(to.X - here.X, to.Y - here.Y, to.Z - here.Z);
        // Distance takes gain from 0.6 at the turn down to 0.35 at 1500 cm or more: 750 cm gives
        // 0.475.
        _eye.Place((0.35f + 0.25f * (1f - Math.Clamp(dist / (50 * 30), 0, 1))) * (0.6f + 0.4f * front) * EyeGain * SoundSettings.Gain(ModSound.ThirdEye),
                   bearing, elevation,
                   t == _line.Length - 1 ? 1.15f : 1f);
        _eye.Playing = true;
    }

    private void Sound(Vector3 here, Vector3 carrot, float remaining)
    {
        // Approach gain worked through: 1000 cm left gives 0.5 and 3000 cm gives 0.25. Beyond 4000
        // cm the formula falls under 0.2 and the floor holds.
        var (ahead, _) = Native.Camera.Relative(carrot.X - here.X, carrot.Z - here.Z);

        // Louder as less of the route remains: half at HalfAtCm to go, never under FarthestGain.
        float approach = MathF.Max(FarthestGain, 1f / (1f + remaining / HalfAtCm));

        var voice = Voice;
        // The gap is counted in sample frames: at 48000 frames a second, 0.45 s is 21600.
        voice.GapFrames = (int)(Audio.NavAudio.Format.SampleRate * BeaconGapSeconds);
        // Louder when the point aimed at is ahead.
        float front = Audio.BeaconVoice.Front(ahead);
        var (bearing, elevation) = Native.Camera.Direction(carrot.X - here.X, carrot.Y - here.Y, carrot.Z - here.Z);
        voice.Place(BeaconGain * approach * (0.6f + 0.4f * front) * SoundSettings.Gain(VoiceSound),
                    bearing, elevation, 1f);
        voice.Playing = true;
    }

    // ================================================================
    // Backing
    // ================================================================

    private Audio.BeaconVoice Voice => Native.Field.IsMetaverse(_field.a) ? _beaconMetaverse : _beacon;
    /// <summary>
    /// Picked each tick from the route's own field, not the current one.
    /// </summary>
    private ModSound VoiceSound => Native.Field.IsMetaverse(_field.a) ? ModSound.BeaconMetaverse : ModSound.BeaconRealWorld;

    private void Quiet()
    {
        (_beacon.Playing, _beaconMetaverse.Playing, _eye.Playing) = (false, false, false);
    }
}
