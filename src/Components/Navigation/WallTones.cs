/*
 * Plays four looping wall sounds, one each for ahead, behind, left and right of the camera, with
 * each loop's volume set by how close the walk map says the wall is that way. A background thread
 * calls Tick every poll interval. Tick measures the clear distance in each direction, eases a
 * shared audible range toward the narrower span of the room, and picks at most one door, exit or
 * stair per side. A picked door silences that side's wall and plays the door loop at its true
 * bearing, pitched by its passed or locked state. Doors picked on one tick are kept in `_held` and
 * favoured on the next.
 */
using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Wall tones: four soft loops, one per direction around the camera (ahead, behind, left, right), each
/// louder as the wall that way draws near. When a door, exit or stairway lies on a side, a door tone takes
/// that side's place, pitched up once passed and down when locked. Ticks every 80 ms.
/// </summary>
internal sealed class WallTones
{
    /// <summary>
    /// Milliseconds the poll thread sleeps before each Tick.
    /// </summary>
    private const int PollMs = 80;
    private const float MinRange = 300f;
    private const float MaxRange = 1000f;
    /// <summary>
    /// Door range is the settled wall range times this, so doors are heard from farther away than
    /// walls.
    /// </summary>
    private const float DoorPerWall = 2.33f;
    private const float MementosMinRange = 600f;
    private const float MementosMaxRange = 3000f;
    private const float MementosSpan = 1.2f;
    private const float Span = 0.6f;
    private const float MementosDoorRange = 5000f;
    /// <summary>Each wall direction's ceiling.</summary>
    internal const float SideMax = 0.32f;
    internal const float AheadMax = 0.28f;
    internal const float BehindMax = 0.28f;
    internal const float DoorMax = 0.55f;
    /// <summary>
    /// False when any sound file failed to load; then the voices stay null and every method returns
    /// early.
    /// </summary>
    private readonly bool _loaded;

    internal const string AlwaysOnKey = "always_wall_sounds";
    /// <summary>
    /// Static and volatile because the hotkey callback and the poll thread both touch the same
    /// flag.
    /// </summary>
    internal static bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }
    /// <summary>Distance at which the walls reach silence. Settles toward a multiple of the narrower
    /// span around you, so a tight corridor tightens the range and every wall wakes sooner.</summary>
    private float _range = 300f;

    /// <summary>
    /// Indexed 0 ahead, 1 behind, 2 left, 3 right, the same order as `Caps`, `Sides` and the
    /// direction array in Tick.
    /// </summary>
    private readonly BeaconVoice[] _walls = new BeaconVoice[4];
    private readonly BeaconVoice[] _doors = new BeaconVoice[4];
    /// <summary>
    /// Cached door list that DoorSpots returns, rebuilt only when the source objects it was built
    /// from differ.
    /// </summary>
    private FieldNavigator.Place[] _spots = [];
    private MementosFloor.State? _floorFor;
    private CorridorGuide.StairSet? _stairsFor;   // rebuilt when the set object changes
    private FieldNavigator.PlaceSet? _spotsFor;
    // hold a door until it clears the side it is passed from - bearings alone flap it the moment you
    // face across its opening
    private readonly FieldNavigator.Place?[] _held = new FieldNavigator.Place?[4];
    private const float HoldDeg = 60f;
    private const float HoldRange = 1.15f;
    /// <summary>
    /// Doors more than this far above or below the player are skipped; exits are not
    /// height-filtered.
    /// </summary>
    private const float LayerBand = 200f;
    private const string StairsName = "Stairs";
    private const float LockedRate = 0.79f;         // about -4 semitones
    private const float PassedRate = 1.26f;        // about +4 semitones

    // ---------------------------------------------------------------------

    internal WallTones()
    {
        string[] files = ["wallNorth.wav", "wallSouth.wav", "wallWest.wav", "wallEast.wav"];
        var loops = new float[4][];
        var ok = true;
        // `&=` still attempts every file after a failure, so `ok` ends true only if all five
        // loaded.
        for (var i = 0; i < 4; i++) ok &= BeaconVoice.TryLoadMono(files[i], out loops[i]);
        ok &= BeaconVoice.TryLoadMono("wallDoor.wav", out var door);
        if (!ok)
        {
            Utils.Log("[WallTones] wall sound files missing — wall sounds disabled");
            return;
        }

        // Each side gets its own wall voice and its own door voice, so a side can switch from wall
        // to door without sharing a voice.
        for (var i = 0; i < 4; i++)
        {
            _walls[i] = new BeaconVoice(NavAudio.Format, loops[i]) { Smooth = 0.00015f, PanWidth = 0.9f };
            NavAudio.AddInput(_walls[i]);
            _doors[i] = new BeaconVoice(NavAudio.Format, door) { Smooth = 0.00015f, PanWidth = 0.9f };
            NavAudio.AddInput(_doors[i]);
        }
        _loaded = true;

        const string hotkeyName = "wall sounds";
        const int vk = 0xBE;   // VK_OEM_PERIOD
        Hotkeys.Register(hotkeyName, vk, () =>
        {
            _enabled = !_enabled;
            Speech.SayAsync(_enabled ? "Wall sounds on." : "Wall sounds off.", true);
        }, true, false, Hotkeys.KeyMode.Field);

        // The poll thread runs for the life of the process; there is no stop signal.
        var pollThread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.WallTones" };
        pollThread.Start();
    }

    // ---------------------------------------------------------------------

    private void Poll()
    {
        while (true)
        {
            Thread.Sleep(PollMs);
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                // Drop the claim, back off and try again.
                Silence(release: true);
                Utils.LogError($"[WallTones] {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    private void Silence(bool release = true)
    {
        // Guards the null voices left when loading failed.
        if (!_loaded) return;
        for (var i = 0; i < 4; i++)
            _walls[i].Playing = _doors[i].Playing = false;
        // Callers pass false when only the data is stale for a moment, so the audio claim stays
        // held through brief gaps.
        if (release) NavAudio.SetWant(this, false);
    }

    private void Tick()
    {
        if (!_loaded) return;
        if (!_enabled || !Field.JokerCanMove() || !Field.TryGetCurrent(out var major, out var minor, out var div))
        {
            Silence(release: true);
            // LastReading is set to "off" only when disabled; other silences keep the previous
            // reading.
            if (!_enabled) LastReading = "off";
            return;
        }

        var places = FieldNavigator.Places;
        if (places.Major != major || places.Minor != minor || places.Div != div
            || !Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var x, out var y, out var z))
        {
            // The place list belongs to another area or the position is unreadable, so a refresh
            // is requested and this tick stays quiet.
            FieldNavigator.RequestRefresh();
            Silence(release: false);
            return;
        }

        var map = WalkMap.For(major, minor);
        if (map == null)
        {
            Silence(release: false);
            return;
        }

        Camera.Request();
        var yaw = Camera.Yaw;
        var here = new Vector3(x, y, z);
        var doorPlaces = DoorSpots(places, major, minor);
        var (ahead, right) = Camera.Axes();
        // Behind is minus ahead and left is minus right, matching the index order of `_walls`.
        var dirs = new[] { ahead, (-ahead.Item1, -ahead.Item2), (-right.Item1, -right.Item2), right };
        var distances = new float[4];
        var mementos = WalkMap.IsAssembled(major);
        var probe = mementos ? MementosMaxRange : MaxRange;
        for (var i = 0; i < 4; i++)
            distances[i] = map.ClearDistance(here, dirs[i].Item1, dirs[i].Item2, probe);

        // The indoor span is the narrower pair: open in one direction alone is a corridor, not room.
        var sides = MathF.Min(distances[0] + distances[1], distances[2] + distances[3]);
        float wanted;
        if (mementos)
            wanted = Math.Clamp(sides * MementosSpan, MementosMinRange, MementosMaxRange);
        else
            wanted = Math.Clamp(sides * Span, MinRange, MaxRange);
        // Example: with `_range` 300 and wanted 600, one tick moves it to 345.
        _range += (wanted - _range) * 0.15f;   // settle over ~1 s of listening
        var reading = $"camera yaw {yaw:F0} | ahead {distances[0]:F0} behind {distances[1]:F0} "
            + $"left {distances[2]:F0} right {distances[3]:F0} cm | range {_range:F0}";

        NavAudio.SetWant(this, true);
        // In the assembled areas the door range never drops below `MementosDoorRange`; elsewhere
        // it is 2.33 times the range, so 400 gives 932.
        var doorRange = mementos ? MathF.Max(MementosDoorRange, _range * DoorPerWall)
            : _range * DoorPerWall;
        var picks = PickDoors(doorPlaces, here, yaw, doorRange, map);
        for (var i = 0; i < 4; i++)
        {
            var (place, dist, bearing) = picks[i];
            // Storing this tick's picks lets the next PickDoors keep them in its first pass.
            _held[i] = place;
            // Only non-exit places named "Stairs" count as stairs; they never get a door-state
            // pitch.
            var isStairs = place?.Name == StairsName && !place.Value.IsExit;
            var isPortal = !isStairs && place is { IsDoor: true };
            var usage = isPortal
                ? (DoorStates.State)DoorStates.Of(major, minor, place.Value.X, place.Value.Z)
                : DoorStates.State.Unwatched;
            var rate = usage == DoorStates.State.Passed ? PassedRate
                : usage == DoorStates.State.Locked ? LockedRate
                : 1f;
            if (float.IsFinite(dist))
                reading += $" | {(isStairs ? "stairs" : "door")} {Sides[i]}@{bearing:F0} {dist:F0} cm"
                    + (usage == DoorStates.State.Unwatched ? "" : " " + usage);

            // Example: wall 200 cm away with range 400 gives Falloff 0.25, then 0.25^0.75 ≈ 0.354,
            // times the 0.32 side cap ≈ 0.113.
            var wallGain = MathF.Pow(Falloff(distances[i], _range), 0.75f) * Caps[i];
            var hasDoor = float.IsFinite(dist);
            // A side with a door mutes its wall, so the door tone replaces the wall on that side
            // rather than mixing with it.
            _walls[i].Place(hasDoor ? 0f : wallGain * SoundSettings.Gain(ModSound.Walls), WallSectors.Centres[i], 0f, 1f);
            _doors[i].Place(hasDoor ? Falloff(dist, doorRange) * DoorMax * SoundSettings.Gain(ModSound.Door) : 0f,
                hasDoor ? bearing : WallSectors.Centres[i], 0f, rate);
            _walls[i].Playing = _doors[i].Playing = true;
        }

        LastReading = reading;
    }

    private FieldNavigator.Place[] DoorSpots(FieldNavigator.PlaceSet places, int major, int minor)
    {
        // The assembled floors add chained gates and escalators; other areas may add stairs from
        // CorridorGuide.
        var floor = MementosFloor.For(major, minor);
        if (floor is { })
        {
            if (floor != _floorFor || places != _spotsFor)
            {
                _spots = [.. places.Spots, ..floor.ClosedGates.Select(g => new FieldNavigator.Place(
                        "Chained door", false, g.X, g.Y, g.Z, true)),
                    ..MementosFloor.Escalators(floor).Select(e => new FieldNavigator.Place(
                        e.Item1 ? "Escalator down" : "Escalator up", true, e.Item2.X, e.Item2.Y, e.Item2.Z))];
                _floorFor = floor;
                _spotsFor = places;
                // Clearing the stair key forces a rebuild if the area later goes back to the stair
                // branch.
                _stairsFor = null;
            }
            return _spots;
        }

        var stairs = CorridorGuide.Stairs;
        // Stairs are left out when the separate stairs sound has any gain, or when the stair set
        // belongs to another area or is empty.
        if (SoundSettings.Gain(ModSound.Stairs) > 0f || stairs.Major != major || stairs.Minor != minor
            || stairs.Spots.Length == 0)
            return places.Spots;
        if (places != _spotsFor || stairs != _stairsFor)
        {
            _spots = [.. places.Spots, ..stairs.Spots.Select(s => new FieldNavigator.Place(StairsName, false,
                s.X, s.Y, s.Z, true))];
            _spotsFor = places;
            _stairsFor = stairs;
        }
        return _spots;
    }

    private (FieldNavigator.Place? doorway, float distance, float bearing)[] PickDoors(
        FieldNavigator.Place[] places, Vector3 here, float yaw, float range, WalkMap map)
    {
        var pick = new (FieldNavigator.Place?, float, float)[4];
        for (var i = 0; i < 4; i++) pick[i] = (null, float.PositiveInfinity, WallSectors.Centres[i]);

        // Two passes: first each side keeps the door it held last tick while it stays near that side,
        // then empty sides take the nearest visible door in their quarter. A door claimed by one side
        // is not reused by another.
        var held = new List<FieldNavigator.Place>(4);
        for (var pass = 0; pass < 2; pass++)
            for (var k = 0; k < 4; k++)
            {
                // A side filled in pass 0 is not searched again in pass 1.
                if (pick[k].Item1.HasValue) continue;
                // Pass 0 tries only this side's held door, or nothing; pass 1 tries every place.
                var tier = pass == 0 ? _held[k] is { } holder ? [holder] : Array.Empty<FieldNavigator.Place>() : places;
                foreach (var p in tier)
                {
                    if ((!p.IsExit && !p.IsDoor) || (p.IsDoor && MathF.Abs(p.Y - here.Y) > LayerBand) || held.Contains(p))
                        continue;
                    // A held door that has left the current list is dropped instead of being kept.
                    if (pass == 0 && !places.Contains(p)) continue;
                    float dx = p.X - here.X, dz = p.Z - here.Z;
                    float distance = MathF.Sqrt(dx * dx + dz * dz);
                    // Places closer than 30 cm are ignored; a held door may stay up to 15% past
                    // the range; `>=` keeps only the nearest match.
                    if (distance < 30f || distance > (pass == 0 ? range * HoldRange : range) || distance >= pick[k].Item2) continue;
                    float bearing = Bearing.Of(yaw, dx, 0f, dz).Bearing;
                    bool offset = pass == 0
                        ? MathF.Abs(((bearing - WallSectors.Centres[k]) % 360f + 540f) % 360f - 180f) <= HoldDeg
                        : WallSectors.QuarterOf(bearing) == k;
                    // A door counts as hidden when the map's clear run toward it stops more than
                    // 100 cm short of it.
                    if (!offset || map.ClearDistance(here, dx / distance, dz / distance, distance + 100f) + 100f < distance)
                        continue;
                    pick[k] = (p, distance, bearing);
                }
                // Adding the pick to `held` stops a later side or pass from claiming the same
                // place.
                if (pick[k].Item1 is { } found) held.Add(found);
            }
        return pick;
    }

    /// <summary>
    /// Flat inside 50 cm, then a quadratic fade down to silence at the range.
    /// </summary>
    private static float Falloff(float distance, float range)
    {
        // Also returns 0 for an infinite distance, which is how a side with no door stays silent.
        if (distance >= range) return 0f;
        // Example: distance 200 and range 400 give 0.5, squared 0.25; anything nearer than 50 cm
        // is treated as 50.
        var linear = 1f - Math.Max(distance, 50f) / range;
        return linear * linear;
    }

    /// <summary>
    /// Text of the last Tick's distances, range and picked doors, or "off".
    /// </summary>
    internal static string LastReading = "off";

    private static readonly float[] Caps = [AheadMax, BehindMax, SideMax, SideMax];
    private static readonly string[] Sides = ["ahead", "behind", "left", "right"];
    /// <summary>
    /// Starts from the saved setting under `AlwaysOnKey`, defaulting to on; the hotkey toggle is
    /// not written back here.
    /// </summary>
    private static volatile bool _enabled = ModSettings.GetBool(AlwaysOnKey, true);
}
