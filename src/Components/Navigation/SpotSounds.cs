using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The positional spot sounds: the voice of the spot being targeted and
/// the rings of voices around her (Shadows, pickups, people, actions,
/// stairs, lasers), each its own voice. Runs on its own thread every
/// 25 ms.
/// The Shadow Sound setting says when the Shadow loops play in the
/// field: with the Third Eye out or always ("shadow_sound_mode"); in
/// Mementos they play always.
/// </summary>
internal sealed partial class SpotSounds
{
    internal const string ShadowFile = "shadowsound-001.wav";
    internal const string TreasureFile = "goldhand-001.wav";
    internal const string LootFile = "itemBeacon.wav";
    internal const string NpcFile = "npcBeacon.wav";
    internal const string ActionFile = "actionSound.wav";
    internal const string StairsUpFile = "stairsUp.wav";
    internal const string StairsDownFile = "stairsDown.wav";
    internal const string WayFile = "wayOut.wav";
    internal const string LaserFile = "laserHum.wav";
    internal const string LaserWallFile = "laserWall.wav";
    internal const float LaserGain = 0.36f;
    internal const float LaserWallGain = 0.22f;
    internal const float HazardRange = 1500f;
    /// <summary>How far above or below her a laser or camera can be and
    /// still be heard.</summary>
    internal const float HazardFloorCm = 300f;
    private const long HazardReadMs = 300;
    internal const float StairsGain = 0.8f;
    internal const float WayGain = 0.8f;
    /// <summary>The new-way cue plays faster than the one for a way
    /// out, so the two read apart at once.</summary>
    private const float WayNewRate = 1.5f;
    /// <summary>A sealed way out plays a step down, as WallTones pitches a locked door.</summary>
    private const float SealedRate = 0.79f;
    /// <summary>How near a stairs spot must be to be heard.</summary>
    private const float StairsHearCm = 1200;
    /// <summary>Only the landings this close vertically get sounds.</summary>
    private const float StairsFloorCm = 200;
    private const int StairsKeys = 200_000;   // above any land or column key
    internal const float TargetGain = 0.4f;
    internal const float TreasureGain = 0.6f;
    internal const float LootGain = 1.8f;
    internal const float NpcGain = 2f;
    internal const float ActionGain = 0.6f;
    internal const float ListRange = 3500f;
    internal const float SoundRange = 2000f;
    internal const float MementosShadowRange = 4000f;
    private const float EdgeDecibels = 30f;
    private const int TurnMinMs = 300;
    private const int TurnMaxMs = 400;
    private const int TakingTurns = 8;
    private const int RepeatMs = 1500;
    private const int FastTurnMinMs = 150;
    private const int FastTurnMaxMs = 200;
    private const int FastRepeatMs = 600;
    private const float StampRate = 0.75f;
    private const float SeenFloorCm = 250f;
    private const long SeenHoldMs = 400;
    /// <summary>A stairs cue reads her walking: a slope test over the
    /// trail of her last positions.</summary>
    private const long TrailMs = 450;
    /// <summary>How long the walk must stay level before the settled
    /// direction goes back to level.</summary>
    private const long LevelAfterMs = 700;
    /// <summary>Fewer than this covered between the two ends of the
    /// trail and no slope is read.</summary>
    private const float TrailMinCm = 30;
    /// <summary>Rise over ground has to be at least this steep.</summary>
    private const float SlopeShare = 0.35f;
    /// <summary>A move this large is a cut, not a walk: the trail starts
    /// over.</summary>
    private const float TrailJumpCm = 500;
    internal const int OnlyThirdEye = 0;
    internal const int Always = 1;
    internal static readonly string[] ShadowModeNames = { "Only with the Third Eye", "Always" };
    internal const string ShadowModeKey = "shadow_sound_mode";
    internal const string SeenKey = "shadow_seen";
    /// <summary>How long a spot's shown-or-hidden answer holds before it
    /// is asked again.</summary>
    private const long FogMs = 500;
    /// <summary>
    /// Used as the gap between plays, so a voice given it sounds once per Restart.
    /// </summary>
    private const int NoRepeat = 2646000;
    private const int Seen = 10;
    private const long PeopleEveryMs = 150;
    /// <summary>
    /// Get-out keys run upwards from GetOutKey, one per spot, apart from CarKey.
    /// </summary>
    private const int CarKey = 100000;
    private const int GetOutKey = 100001;
    /// <summary>
    /// One shared empty list; it is never added to.
    /// </summary>
    private static readonly List<(bool Wall, int Row, float X, float Y, float Z, float Dist)> NoLasers = new();
    private static readonly SpotKind[] TurnKinds =
        { SpotKind.Loot, SpotKind.Npc, SpotKind.Action, SpotKind.Stamp, SpotKind.StairsUp, SpotKind.StairsDown };
    private static SpotSounds _inst;
    private readonly Voices[] _kinds;
    private readonly object _lock = new();
    private SpotKind _targetKind;
    /// <summary>
    /// -1 means no target.
    /// </summary>
    private int _targetKey = -1;
    private float _targetX, _targetY, _targetZ;
    private long _targetUntil;
    private long _nextRefresh;
    /// <summary>When the live Shadow table is next read.</summary>
    private long _nextShadowRead;
    private const int ShadowReadMs = 45;
    private readonly List<Shadows.Symbol> _symbols = new();
    private readonly Random _random = new();
    private long _lasersAt;
    private (int Major, int Minor) _lasersField = (-1, -1);
    private List<(int Row, BeamLine.Beam Beam)> _lasers = new();
    private List<Cameras.Camera> _cameras = new();
    private int _hazardsSounding;                // tell when the set changes
    private readonly BeaconVoice _cueUp, _cueDown;
    /// <summary>The last settled direction of the walk (0 level).</summary>
    private int _going;
    private long _slopedAt;
    private long _cueEnds;
    private readonly Queue<(long At, float X, float Y, float Z)> _trail = new();
    private readonly ShadowFacing.Chase _chase = new();
    private readonly Dictionary<int, long> _seenUntil = new();
    /// <summary>Shown-or-hidden answer per spot, kept until its time runs
    /// out; cleared when the field changes.</summary>
    private (int Major, int Minor, int Div) _shownField = (-1, -1, -1);
    private readonly Dictionary<(SpotKind Kind, int Key), (bool Shown, long Until)> _shown = new();
    private readonly Dictionary<int, Field.LiveNpc> _live = new();
    private (int, int, int, int, int) _peopleField = (-1, -1, -1, -1, -1);
    private readonly Dictionary<int, (float X, float Y, float Z)> _placements = new();
    private readonly List<(int Key, float X, float Y, float Z)> _people = new();
    private readonly Dictionary<(int, bool, bool), bool> _nameListed = new();
    private long _peopleAt;
    private FieldNavigator.PlaceSet _actionsFor;
    private WalkMap _actionsMap;
    private WalkMap.DistanceField _actionsField;
    private long _nextPlacesAsk;
    private readonly List<(int Thing, float X, float Y, float Z)> _actions = new();
    private long _nextTurn;
    /// <summary>
    /// Key -1 means nothing has had a turn yet.
    /// </summary>
    private (SpotKind Kind, int Key) _lastTurn = (SpotKind.Loot, -1);
    private readonly Dictionary<(SpotKind, int), long> _lastPlayed = new();
    private (int Shadows, int Treasures, int Npcs, int Actions) _eyeSounding;

    internal SpotSounds()
    {
        // An unreadable file gives an empty sound rather than an exception.
        float[] loot = BeaconVoice.TryLoadMono(LootFile, out float[] lootMono) ? lootMono : Array.Empty<float>();
        // Indexed by (int)SpotKind, so the entries must stay in the enum's order. Seen (10), 11
        // and 12 are also used as plain indices, and Tick treats every kind before Loot as a
        // Shadow kind.
        _kinds = new[]
        {
            new Voices(ShadowFile, 6, TargetGain, ModSound.Shadow),
            new Voices(TreasureFile, 2, TreasureGain, ModSound.TreasureDemon),
            new Voices(LootFile, 3, LootGain, ModSound.Loot),
            new Voices(NpcFile, 3, NpcGain, ModSound.Npc),
            new Voices(ActionFile, 3, ActionGain, ModSound.Action),
            // The same file a step down in pitch, so a stamp reads apart
            // from an ordinary pickup at once.
            new Voices(ShadowFacing.PitchUp(loot, StampRate), 3, LootGain, ModSound.Loot),
            new Voices(StairsUpFile, 2, StairsGain, ModSound.Stairs),
            new Voices(StairsDownFile, 2, StairsGain, ModSound.Stairs),
            new Voices(WayFile, 1, WayGain, ModSound.WayOut),
            new Voices(ShadowFacing.PitchUp(BeaconVoice.TryLoadMono(WayFile, out float[] newWay) ? newWay : Array.Empty<float>(), WayNewRate), 1, WayGain, ModSound.WayOut),
            // The Shadow loop a step up in pitch, for the Shadows that
            // see her.
            new Voices(ShadowFacing.PitchUp(BeaconVoice.TryLoadMono(ShadowFile, out float[] shadowMono) ? shadowMono : Array.Empty<float>(), 1.35f), 6, TargetGain, ModSound.Shadow),
            new Voices(LaserFile, 4, LaserGain, ModSound.Hazard) { Reach = HazardRange },
            new Voices(LaserWallFile, 4, LaserWallGain, ModSound.Hazard) { Reach = HazardRange },
            new Voices(WayFile, 1, WayGain, ModSound.WayOut),
            new Voices(ShadowFacing.PitchUp(BeaconVoice.TryLoadMono(WayFile, out float[] sealedWay) ? sealedWay : Array.Empty<float>(), SealedRate), 1, WayGain, ModSound.WayOut),
        };
        _cueUp = Voice(BeaconVoice.TryLoadMono(StairsUpFile, out float[] up) ? up : Array.Empty<float>());
        _cueDown = Voice(BeaconVoice.TryLoadMono(StairsDownFile, out float[] down) ? down : Array.Empty<float>());
        // Set before the thread starts. Until then, Target returns doing nothing.
        _inst = this;
        var thread = new Thread(Run) { IsBackground = true, Name = "P5RAccess.SpotSounds" };
        thread.Start();
    }

    /// <summary>One voice, added to the navigation mix.</summary>
    private static BeaconVoice Voice(float[] mono)
    {
        var v = new BeaconVoice(NavAudio.Format, mono, 0)
        {
            Muffle = BackMuffle.Strong,
        };
        NavAudio.AddInput(v);
        return v;
    }

    /// <summary>How loud a thing that far off plays: 30 dB down at
    /// SoundRange, and no lower beyond it.</summary>
    internal static float Loudness(float distance) =>
        MathF.Pow(10, -1.5f * Math.Clamp(distance / SoundRange, 0, 1));

    /// <summary>The Shadow Sound setting: whether the Shadow loops in the
    /// field play only with the Third Eye or always.</summary>
    internal static int ShadowMode => Math.Clamp(ModSettings.GetInt(ShadowModeKey, OnlyThirdEye), OnlyThirdEye, Always);

    /// <summary>Whether the Shadows that see her play their own, higher
    /// loop.</summary>
    internal static bool SeenOn => ModSettings.GetBool(SeenKey, true);

    /// <summary>Plays one spot's sound from where it is, for as long as
    /// this keeps being called.</summary>
    internal static void Target(SpotKind kind, int key, float x, float y, float z, float px, float py, float pz)
    {
        var inst = _inst;
        // Before any instance exists, the call does nothing.
        if (inst is null) return;
        var voices = inst._kinds[(int)kind];
        Native.Camera.Request();
        lock (inst._lock)
        {
            // Only one target voice plays at a time.
            foreach (var v in inst._kinds)
                if (v != voices) v.Target.Playing = false;
            inst._targetKind = kind; inst._targetKey = key;
            inst._targetX = x; inst._targetY = y; inst._targetZ = z;
            // Target must be called again within one play of the sound plus 100 ms, or Tick drops
            // the target. With an 800 ms sound the window is 900 ms.
            inst._targetUntil = Environment.TickCount64 + voices.Length + 100;
            inst.Place(voices.Target, x - px, y - py, z - pz, voices);
            // Played once per call, with no repeat of its own.
            voices.Target.GapFrames = NoRepeat;
            voices.Target.Playing = true;
            // Each call plays the sound from its start.
            voices.Target.Restart(0);
            NavAudio.SetWant(inst, true);
        }
    }

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(25);
            try { lock (_lock) Tick(); }
            catch (Exception e)
            {
                Utils.LogError($"[SpotSounds] {e.GetType().Name}: {e.Message}");
                lock (_lock) Silence();   // quiet beats stuck on a hum
                // A second's pause keeps a repeating error from logging every 25 ms.
                Thread.Sleep(1000);
            }
        }
    }

    private void Tick()
    {
        bool targeting = _targetKey >= 0 && Environment.TickCount64 < _targetUntil;
        bool eye = Field.ThirdEyeHeld();
        bool wantNpcs = !eye && SoundSettings.Gain(ModSound.Npc) > 0;
        bool wantActions = SoundSettings.Gain(ModSound.Action) > 0;
        bool wantStairs = SoundSettings.Gain(ModSound.Stairs) > 0;
        bool walking = Field.TryGetCurrent(out var major, out var minor, out var div);
        bool mementos = walking && WalkMap.IsAssembled(major);
        int mode = mementos ? Always : ShadowMode;
        bool seenOn = SeenOn;
        bool wantLoot = mementos && SoundSettings.Gain(ModSound.Loot) > 0;
        // Nothing could sound, so everything stops before any game state is read.
        if (!targeting && !eye && !wantNpcs && !wantActions && !wantStairs && !wantLoot && mode == OnlyThirdEye && !seenOn)
        {
            Silence();
            return;
        }
        if (!Field.JokerCanMove() || !walking)
        {
            Silence();
            return;
        }
        bool targetingShadow = targeting && _targetKind < SpotKind.Loot;
        // The seen loop alone is enough to keep the table being read, even without the Third Eye.
        bool wantShadows = (eye || targetingShadow || mode == Always || seenOn) && Field.IsMetaverse(major);
        if (!wantShadows)
            _symbols.Clear();
        else if (Environment.TickCount64 >= _nextShadowRead)
        {
            // Read at most every 45 ms, about every second tick.
            _nextShadowRead = Environment.TickCount64 + ShadowReadMs;
            // A failed read empties the list rather than leaving stale positions.
            if (!Shadows.TryGet(_symbols)) _symbols.Clear();
        }
        if (!Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var px, out var py, out var pz))
        {
            // Without her position, a refresh is asked for at most once a second.
            if (Environment.TickCount64 >= _nextRefresh)
            {
                _nextRefresh = Environment.TickCount64 + 1000;
                FieldNavigator.RequestRefresh();   // wakes the map's own worker
            }
            Silence();
            return;
        }

        Native.Camera.Request();
        if (targeting)
        {
            var voices = _kinds[(int)_targetKind];
            // A fixed target is played in place (it does not move while
            // the hotkey is held); a Shadow is followed each tick.
            (float X, float Y, float Z)? at = _targetKind is SpotKind.Loot or SpotKind.Npc or SpotKind.Action or SpotKind.Stamp or SpotKind.StairsUp or SpotKind.StairsDown or SpotKind.WayOut or SpotKind.WayNew or SpotKind.Laser or SpotKind.LaserWall or SpotKind.Door or SpotKind.Sealed
                ? (_targetX, _targetY, _targetZ)
                : _symbols.FindIndex(s => s.Slot == _targetKey) is var si and >= 0
                    ? (_symbols[si].X, _symbols[si].Y, _symbols[si].Z)
                    : null;
            if (at is { } to)
                Place(voices.Target, to.X - px, to.Y - py, to.Z - pz, voices);
            else
            {
                // A targeted Shadow that has left the table ends the targeting until Target is
                // called again.
                voices.Target.Playing = false;
                _targetKey = -1;
                targeting = false;
            }
        }
        else foreach (var v in _kinds) v.Target.Playing = false;

        long now = Environment.TickCount64;
        // The Shadows are heard from farther off in Mementos.
        float shadowReach = mementos ? MementosShadowRange : SoundRange;
        _kinds[0].Reach = _kinds[1].Reach = _kinds[Seen].Reach = shadowReach;
        // Distance is over the ground only; height is left out.
        var near = _symbols
            .Select(s => (s.Slot, s.X, s.Y, s.Z,
                Dist: MathF.Sqrt((s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz)),
                s.TreasureDemon, Seen: seenOn && Sees(s, px, py, pz, now)))
            .Where(n => n.Dist <= shadowReach && (eye || mode == Always || n.Seen))
            .OrderBy(n => n.Dist).ToList();
        // Chase state is kept only for the slots still in the table.
        _chase.Keep(_symbols.Select(s => s.Slot).ToList());
        // Forget the seen state of slots that are no longer in the table.
        foreach (var k in _seenUntil.Keys.Where(k => !_symbols.Any(s => s.Slot == k)).ToList())
            _seenUntil.Remove(k);
        // Each Shadow goes to exactly one set. Treasure demons always use their own voices, even
        // when they see her.
        Follow(_kinds[0], near.Where(n => !n.TreasureDemon && !n.Seen)
            .Select(n => (n.Slot, n.X, n.Y, n.Z)).ToList(), px, py, pz);
        // The Shadows that see her play the higher loop, from its start.
        Follow(_kinds[Seen], near.Where(n => !n.TreasureDemon && n.Seen)
            .Select(n => (n.Slot, n.X, n.Y, n.Z)).ToList(), px, py, pz, true);
        Follow(_kinds[1], near.Where(n => n.TreasureDemon)
            .Select(n => (n.Slot, n.X, n.Y, n.Z)).ToList(), px, py, pz);
        // Lasers and cameras sound only with the Third Eye out, in the Metaverse and outside
        // Mementos.
        var hazards = eye && !mementos && Field.IsMetaverse(major) && SoundSettings.Gain(ModSound.Hazard) > 0
            ? LasersNear(major, minor, div, px, py, pz, now)
            : NoLasers;
        Follow(_kinds[11], hazards.Where(l => !l.Wall)
            .Select(l => (l.Row, l.X, l.Y, l.Z)).ToList(), px, py, pz);
        Follow(_kinds[12], hazards.Where(l => l.Wall)
            .Select(l => (l.Row, l.X, l.Y, l.Z)).ToList(), px, py, pz);
        var floor = mementos ? MementosFloor.For(major, minor) : null;
        // In Mementos the key is the pickup's index in floor.Pickups. A pickup counts when it is
        // on the road, or is an orb or green snack, and has not been taken.
        var spots = (wantLoot && floor is not null ? floor.Pickups.Select((p, i) => (p, i))
                .Where(t => (t.p.OnRoad || t.p.Kind is MementosFloor.PickupKind.Orb or MementosFloor.PickupKind.GreenSnack) && !t.p.Taken)
                .Select(t => (t.p.Kind == MementosFloor.PickupKind.Stamp ? SpotKind.Stamp : SpotKind.Loot, t.i, t.p.X, t.p.Y, t.p.Z))
            : !eye ? (wantNpcs ? People(major, minor, div).Select(n => (SpotKind.Npc, n.Key, n.X, n.Y, n.Z))
                    : Enumerable.Empty<(SpotKind, int, float, float, float)>())
            : LootSpots.For(major, minor, div)
                .Where(l => Distance(l.X, l.Z) <= SoundRange && LootSpots.Available(l))
                .Select(l => (SpotKind.Loot, l.ObjectId, l.X, l.Y, l.Z)))
            .Concat(wantActions && floor is not null ? CarActions(floor)
                : wantActions && Field.IsMetaverse(major) ? Actions(major, minor, div, px, py, pz)
                    .GroupBy(a => a.Thing).Select(g => g.MinBy(a => Distance(a.X, a.Z)))
                    .Select(a => (SpotKind.Action, a.Thing, a.X, a.Y, a.Z))
                : Enumerable.Empty<(SpotKind, int, float, float, float)>())
            // Stairs only for the landings on her own floor.
            .Concat(wantStairs && !mementos && Field.IsMetaverse(major) ? StairsNear(major, minor, py)
                : Enumerable.Empty<(SpotKind, int, float, float, float)>())
            // At most eight: beyond that they overlap into a cloud a
            // person cannot tell apart.
            .Select(n => (n.Item1, n.Item2, n.Item3, n.Item4, n.Item5, Dist: Distance(n.Item3, n.Item5)))
            .Where(n => n.Dist <= SoundRange
                && (n.Item1 is not (SpotKind.StairsUp or SpotKind.StairsDown) || n.Dist <= StairsHearCm)
                && (mementos || n.Item1 is not (SpotKind.Loot or SpotKind.Action or SpotKind.StairsUp or SpotKind.StairsDown) || Shown(n.Item1, n.Item2, n.Item3, n.Item4, n.Item5, major, minor, div)))
            .OrderBy(n => n.Dist).Take(8).ToList();
        // The spots in reach take turns, one at a time, nearest to
        // farthest and around again.
        bool more = Sequence(spots, px, py, pz, mementos);
        // Counted from the voices actually sounding, after Follow has capped each set to its own
        // voice count.
        int shadows = _kinds[0].Keys.Count(k => k >= 0) + _kinds[1].Keys.Count(k => k >= 0) + _kinds[Seen].Keys.Count(k => k >= 0);
        int treasures = spots.Count(n => n.Item1 == SpotKind.Loot || n.Item1 == SpotKind.Stamp);
        int actions = spots.Count(n => n.Item1 == SpotKind.Action);
        int stairs = spots.Count(n => n.Item1 is SpotKind.StairsUp or SpotKind.StairsDown);
        // Everything that is not a pickup, an action or a stairs spot is counted as a person.
        int npcs = spots.Count - treasures - actions - stairs;
        // Called every tick while stairs are wanted, so the trail keeps getting samples even when
        // no spot is in reach.
        bool cueing = wantStairs && !mementos && StairsCue(px, py, pz, now);
        // Logged only when these four counts change; a change in stairs alone does not log.
        if (shadows != _eyeSounding.Shadows || treasures != _eyeSounding.Treasures ||
            npcs != _eyeSounding.Npcs || actions != _eyeSounding.Actions)
        {
            _eyeSounding = (shadows, treasures, npcs, actions);
            Utils.LogDebug($"[SpotSounds] {(eye ? "Third Eye" : "walking")}: {shadows} Shadow loops ({_kinds[Seen].Keys.Count(k => k >= 0)} seeing Joker); taking turns: {treasures} treasures, {npcs} people, {actions} actions, {stairs} stairs ({string.Join(", ", spots.Select(n => $"{n.Item1} {n.Dist / 100:F0} m"))})");
        }
        int hazardCount = _kinds[11].Keys.Count(k => k >= 0) + _kinds[12].Keys.Count(k => k >= 0);
        if (hazardCount != _hazardsSounding)
        {
            _hazardsSounding = hazardCount;
            Utils.LogDebug($"[SpotSounds] lasers sounding: {hazardCount} ({string.Join(", ", hazards.Select(l => $"{(l.Wall ? "wall" : "way through")} {l.Dist / 100:F0} m"))})");
        }
        NavAudio.SetWant(this, targeting || shadows > 0 || more || cueing || hazardCount > 0);

        float Distance(float x, float z) => MathF.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
    }

    /// <summary>The lasers and cameras near her, nearest first: only
    /// those on about her height, within HazardRange and shown. The live
    /// set is read again when the field changes or HazardReadMs has
    /// passed, not every tick.</summary>
    private List<(bool Wall, int Row, float X, float Y, float Z, float Dist)> LasersNear(
        int major, int minor, int div, float px, float py, float pz, long now)
    {
        // Read again at most every 300 ms, or at once when major or minor change. Div is not part
        // of this check.
        if (_lasersField != (major, minor) || now - _lasersAt >= HazardReadMs)
        {
            _lasers = Beams.Shown ? Beams.Live(major, minor) : new List<(int, BeamLine.Beam)>();
            _cameras = Cameras.Shown ? Cameras.Read().Where(c => c.On).ToList() : new List<Cameras.Camera>();
            _lasersField = (major, minor); _lasersAt = now;
        }
        var near = new List<(bool Wall, int Row, float X, float Y, float Z, float Dist)>();
        foreach (var cam in _cameras)
        {
            if (MathF.Abs(cam.Y - py) > HazardFloorCm) continue;
            // The point of the camera's sight nearest her: where the sound
            // plays from and the distance it reports.
            var at = Cameras.Nearest(cam, new Vector2(px, pz));
            // The Vector2 holds X and Z: at.Y here is the Z coordinate.
            var d = MathF.Sqrt((at.X - px) * (at.X - px) + (at.Y - pz) * (at.Y - pz));
            // Trap cameras play with the wall voice, and the other cameras play with the
            // way-through voice.
            bool trap = cam.Kind == Cameras.Kind.Trap;
            if (d > HazardRange) continue;
            // Camera keys are the row plus 2000. They share the Follow voices and the shown cache
            // with the beam rows, so the two key ranges must not overlap.
            if (!Shown(trap ? SpotKind.LaserWall : SpotKind.Laser, 2000 + cam.Row, at.X, cam.Y, at.Y, major, minor, div)) continue;
            near.Add((trap, 2000 + cam.Row, at.X, cam.Y, at.Y, d));
        }
        foreach (var (row, b) in _lasers)
        {
            if (MathF.Abs(b.Y - py) > HazardFloorCm) continue;
            // The point on the beam nearest her.
            var at = BeamLine.NearestOnCentre(b, new Vector2(px, pz));
            var d = MathF.Sqrt((at.X - px) * (at.X - px) + (at.Y - pz) * (at.Y - pz));
            var kind = b.CanPass ? SpotKind.Laser : SpotKind.LaserWall;
            if (d > HazardRange || !Shown(kind, row, at.X, b.Y, at.Y, major, minor, div)) continue;
            near.Add((!b.CanPass, row, at.X, b.Y, at.Y, d));
        }
        return near.OrderBy(n => n.Dist).ToList();
    }

    /// <summary>The stairs spots of this field on her own floor.</summary>
    private static IEnumerable<(SpotKind, int, float, float, float)> StairsNear(
        int major, int minor, float py)
    {
        var s = CorridorGuide.Stairs;
        // Nothing plays unless the stairs data is for this field.
        if (s.Major != major || s.Minor != minor) yield break;
        for (int i = 0; i < s.Spots.Length; i++)
            if (MathF.Abs(s.Spots[i].Y - py) < StairsFloorCm)
                yield return (s.Up[i] ? SpotKind.StairsUp : SpotKind.StairsDown,
                    StairsKeys + i, s.Spots[i].X, s.Spots[i].Y, s.Spots[i].Z);
    }

    /// <summary>Plays the up or down cue when her walk turns into a
    /// slope: the change of height over the ground covered along the
    /// trail of her last positions. Returns whether a cue is still
    /// playing.</summary>
    private bool StairsCue(float px, float py, float pz, long now)
    {
        // Enqueued before the trim, so the trim always leaves at least this sample and Peek never
        // meets an empty queue.
        _trail.Enqueue((now, px, py, pz));
        while (now - _trail.Peek().At > TrailMs) _trail.Dequeue();
        var (tAt, tx, ty, tz) = _trail.Peek();
        float dx = px - tx, dy = py - ty, dz = pz - tz;
        float horizontal = MathF.Sqrt(dx * dx + dz * dz);
        // A move that isn't a walk: start the trail over.
        if (horizontal > TrailJumpCm) { _trail.Clear(); _trail.Enqueue((now, px, py, pz)); return _cueEnds != 0; }
        // Needs at least 225 ms of trail, 30 cm of ground covered, and a rise of at least 0.35 of
        // the ground. For example, 100 cm across with 40 cm up gives 0.4 and reads as up; with
        // only 20 cm up it reads as level.
        int slope = now - tAt >= 225 && horizontal >= TrailMinCm && MathF.Abs(dy) >= horizontal * SlopeShare
            ? MathF.Sign(dy) : 0;
        if (slope != 0) _slopedAt = now;
        else if (_going != 0 && now - _slopedAt >= LevelAfterMs) _going = 0;
        // The cue plays only when the direction changes, so one long flight gives one cue.
        if (slope != 0 && slope != _going)
        {
            _going = slope;
            var cue = slope > 0 ? _cueUp : _cueDown;
            (slope > 0 ? _cueDown : _cueUp).Playing = false;
            // From the way she is walking.
            float inv = 100 / MathF.Max(horizontal, 1);
            var (azimuth, elevation) = Native.Camera.Direction(dx * inv, dy * inv, dz * inv);
            cue.Place(StairsGain * SoundSettings.Gain(ModSound.Stairs), azimuth, elevation, 1f);
            cue.GapFrames = NoRepeat;
            cue.Playing = true;
            cue.Restart(0);
            // The end time is one play plus 50 ms. For example, 22050 frames at 44100 Hz gives 500
            // + 50 = 550 ms.
            _cueEnds = now + cue.Frames * 1000L / NavAudio.Format.SampleRate + 50;
            Utils.LogDebug($"[SpotSounds] stairs cue: going {(slope > 0 ? "up" : "down")} at ({px:F0}, {py:F0}, {pz:F0})");
        }
        if (_cueEnds != 0 && now >= _cueEnds)
        {
            _cueUp.Playing = _cueDown.Playing = false;
            _cueEnds = 0;
        }
        return _cueEnds != 0;
    }

    /// <summary>Whether the field's map shows a spot at that place; a
    /// field without a map shows everything. The answer is kept for
    /// FogMs.</summary>
    private bool Shown(SpotKind kind, int key, float x, float y, float z, int major, int minor, int div)
    {
        // A field change drops every cached answer.
        if (_shownField != (major, minor, div))
        {
            _shown.Clear();
            _shownField = (major, minor, div);
        }
        long now = Environment.TickCount64;
        if (_shown.TryGetValue((kind, key), out var known) && now < known.Until)
            return known.Shown;
        var map = PalaceMap.For(major, minor, div, false);
        // A field with no map shows everything.
        bool shown = map is null || map.Shows(x, y, z);
        _shown[(kind, key)] = (shown, now + FogMs);
        return shown;
    }

    /// <summary>The people of this field she can be guided to: the live
    /// NPCs with a known placement and a name, read again every
    /// PeopleEveryMs.</summary>
    private List<(int Key, float X, float Y, float Z)> People(int major, int minor, int div)
    {
        Field.TryGetFieldEvent(out int eventMajor, out int eventMinor);
        if (_peopleField != (major, minor, div, eventMajor, eventMinor))
        {
            _placements.Clear();
            // Event placements are loaded only when there is a field event major.
            if (eventMajor > 0)
                foreach (var (key, x, y, z) in FieldTargets.LoadFieldEvent(eventMajor, eventMinor, div, Array.Empty<FieldTarget>()).FieldEvent)
                    _placements.TryAdd(key, (x, y, z));
            foreach (var (key, x, y, z) in FieldTargets.LoadNpcs(major, minor, div))
                _placements.TryAdd(key, (x, y, z));   // the event's own words win
            _peopleField = (major, minor, div, eventMajor, eventMinor);
            _nameListed.Clear();
            // Zero forces the live NPCs to be read at once on the new field.
            _peopleAt = 0;
        }
        long now = Environment.TickCount64;
        // Between reads the same list is returned, and it is refilled in place on the next read.
        if (now - _peopleAt < PeopleEveryMs) return _people;
        _peopleAt = now;
        _people.Clear();
        if (!Field.TryGetLiveNpcs(_live)) return _people;
        foreach (var (key, n) in _live)
        {
            if (!_placements.TryGetValue(key, out var vec)) continue;
            bool named = FieldNavigator.GivenName(n) is not null;
            // The listed-name answer is cached by (NameId, Listen, Prompts). An empty name counts
            // as unnamed.
            if (!named && !_nameListed.TryGetValue((n.NameId, n.Listen, n.Prompts), out named))
                named = _nameListed[(n.NameId, n.Listen, n.Prompts)] = FieldNavigator.ListedNpcName(n) != "";
            // && binds tighter than ||: unnamed people are always left out, and in an assembled
            // map so are the hidden ones.
            if (!named || WalkMap.IsAssembled(major) && !n.Shown) continue;
            var (x, y, z) = FieldNavigator.PlaceOf(n, vec);   // the body's place, not the foot
            _people.Add((key, x, y, z));
        }
        return _people;
    }

    /// <summary>The action spots of this field she can walk to from where
    /// she is. Worked out again only when the places, the walk map or
    /// her spot on it change; while the places are for another field, a
    /// refresh is asked for once a second.</summary>
    private List<(int Thing, float X, float Y, float Z)> Actions(int major, int minor, int div, float px, float py, float pz)
    {
        var places = FieldNavigator.Places;
        if (places.Major != major || places.Minor != minor || places.Div != div)
        {
            if (Environment.TickCount64 >= _nextPlacesAsk)
            {
                _nextPlacesAsk = Environment.TickCount64 + 1000;
                FieldNavigator.RequestRefresh();
            }
            _actions.Clear();
            _actionsFor = null;
            return _actions;
        }
        var map = WalkMap.For(major, minor);
        var at = new Vector3(px, py, pz);
        // The last result is reused while the places object and walk map are the same ones and her
        // snapped node is still in the distance field.
        if (map is not null && ReferenceEquals(places, _actionsFor) && ReferenceEquals(map, _actionsMap)
            && _actionsField is { } field && map.TrySnap(at, out var node, 8) && field.Dist.ContainsKey(node))
            return _actions;
        _actionsFor = places;
        _actionsMap = map;
        _actions.Clear();
        _actionsField = map?.DistancesFrom(at);
        if (map is null || _actionsField is null) return _actions;
        foreach (var place in places.Spots)
        {
            // Exits, doors and places whose pair lands nowhere on the map are left out.
            if (!place.IsAction || place.IsExit || place.IsDoor || FieldNavigator.LandsNowhere(map, place.Pair)) continue;
            // Only places the walk map can reach from her are kept.
            if (FieldNavigator.WalkTo(map, _actionsField, new Vector3(place.X, place.Y, place.Z), true).HasValue)
                _actions.Add((place.Thing, place.X, place.Y, place.Z));
        }
        return _actions;
    }

    /// <summary>Keeps one looping voice on each of the nearest things,
    /// placed where it is; a voice whose thing has gone stops.</summary>
    private void Follow(Voices voices,
        List<(int Key, float X, float Y, float Z)> near, float px, float py, float pz, bool fromStart = false)
    {
        // There are only so many voices: the nearest ones win (the list
        // is distance-sorted by the callers).
        if (near.Count > voices.Eye.Length) near = near.Take(voices.Eye.Length).ToList();
        // Voices whose key has gone are freed first, so the new keys below can take their slots.
        for (int v = 0; v < voices.Eye.Length; v++)
            if (voices.Keys[v] >= 0 && !near.Any(n => n.Key == voices.Keys[v]))
            {
                voices.Eye[v].Playing = false;
                voices.Keys[v] = -1;
            }
        foreach (var (key, x, y, z) in near)
        {
            int slot = Array.IndexOf(voices.Keys, key);
            if (slot < 0)
            {
                slot = Array.IndexOf(voices.Keys, -1);
                if (slot < 0) continue;
                voices.Keys[slot] = key;
                voices.Eye[slot].Playing = true;
                // A new voice starts at a random point of its loop, so
                // several do not play in step, or from the start when
                // asked.
                voices.Eye[slot].Restart(fromStart ? 0 : _random.Next(Math.Max(1, voices.Eye[slot].Frames)));
            }
            // Set every tick, so a voice used as a turn before plays as a steady loop here.
            voices.Eye[slot].GapFrames = 0;   // the steady loop, no gaps
            Place(voices.Eye[slot], x - px, y - py, z - pz, voices);
        }
    }

    /// <summary>Whether a Shadow sees her: on about her height and facing
    /// her, or chasing her, and held for SeenHoldMs after.</summary>
    private bool Sees(Shadows.Symbol s, float px, float py, float pz, long now)
    {
        bool facing = MathF.Abs(s.Y - py) < SeenFloorCm && ShadowFacing.IsFacingYou(s.X, s.Z, s.FacingX, s.FacingZ, px, pz);
        float distance = MathF.Sqrt((s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz));
        // The single | is deliberate: _chase.Update must run on every tick, even while she is
        // faced, so the chase state keeps its own timing; with || it would be skipped whenever
        // facing is true.
        if (_chase.Update(s.Slot, now, distance, facing) | facing)
            _seenUntil[s.Slot] = now + SeenHoldMs;
        return _seenUntil.TryGetValue(s.Slot, out long until) && now < until;
    }

    /// <summary>The Mementos actions: the car while she is out of it, the
    /// places to get out while she is in it.</summary>
    private static IEnumerable<(SpotKind, int, float, float, float)> CarActions(MementosFloor.State floor)
    {
        if (!floor.InCar)
        {
            if (floor.Car is not { } car)
                return Array.Empty<(SpotKind, int, float, float, float)>();
            // The car is the single action while she is out of it.
            return new (SpotKind, int, float, float, float)[] { (SpotKind.Action, CarKey, car.X, car.Y, car.Z) };
        }
        return MementosFloor.GetOutSpots(floor).Select((o, i) => (SpotKind.Action, GetOutKey + i, o.X, o.Y, o.Z));
    }

    /// <summary>The spots in reach take turns: one plays at a time,
    /// nearest to farthest and around again, none again before the repeat
    /// time has passed. Returns whether anything is playing or due.</summary>
    private bool Sequence(
        List<(SpotKind Kind, int Key, float X, float Y, float Z, float Dist)> spots,
        float px, float py, float pz, bool fast)
    {
        int repeatMs = fast ? FastRepeatMs : RepeatMs;
        long now = Environment.TickCount64;
        bool more = false;
        // First frees the voices whose play has ended and moves the rest with her. A spot that has
        // left the list keeps sounding from its last place until its play ends.
        foreach (var kind in TurnKinds)
        {
            var voices = _kinds[(int)kind];
            for (int v = 0; v < voices.Eye.Length; v++)
            {
                if (voices.Keys[v] < 0) continue;
                if (now >= voices.EndsAt[v]) { voices.Eye[v].Playing = false; voices.Keys[v] = -1; continue; }
                more = true;
                int at = spots.FindIndex(n => n.Kind == kind && n.Key == voices.Keys[v]);
                if (at >= 0) Place(voices.Eye[v], spots[at].X - px, spots[at].Y - py, spots[at].Z - pz, voices);
            }
        }
        // With no spots, the return only says whether a play is still running.
        if (spots.Count == 0) return more;
        // Between turns it still reports true, so the mix stays wanted.
        if (now < _nextTurn) return true;
        // Nearest to farthest, then around again: the turn goes on from
        // the one last played.
        int last = spots.FindIndex(n => n.Kind == _lastTurn.Kind && n.Key == _lastTurn.Key);
        int pick = -1;
        for (int step = 1; step <= spots.Count && pick < 0; step++)
        {
            int at = (last + step) % spots.Count;
            // One played too recently is skipped.
            if (!_lastPlayed.TryGetValue((spots[at].Kind, spots[at].Key), out var played) || now - played >= repeatMs) pick = at;
        }
        // Everything in reach was just played: say nothing rather than
        // repeat one.
        if (pick < 0) return true;
        var (pickedKind, key, x, y, z, _) = spots[pick];
        var pickedVoices = _kinds[(int)pickedKind];
        // An empty slot first, then the one that ends soonest.
        int slot = Array.IndexOf(pickedVoices.Keys, -1);
        // With no free slot, the voice ending soonest is taken over.
        if (slot < 0) slot = Array.IndexOf(pickedVoices.EndsAt, pickedVoices.EndsAt.Min());
        // The slot is held for one play plus 50 ms.
        pickedVoices.Keys[slot] = key; pickedVoices.EndsAt[slot] = now + pickedVoices.Length + 50;
        var voice = pickedVoices.Eye[slot];
        // A turn plays the sound once, with no repeat of its own.
        voice.GapFrames = NoRepeat;
        Place(voice, x - px, y - py, z - pz, pickedVoices);
        voice.Playing = true; voice.Restart(0);
        _lastTurn = (pickedKind, key);
        _lastPlayed[_lastTurn] = now;
        // Trimmed only when it passes 64 entries, and then only the entries older than the repeat
        // time.
        if (_lastPlayed.Count > 64)
            foreach (var k in _lastPlayed.Where(p => now - p.Value > repeatMs).Select(p => p.Key).ToList()) _lastPlayed.Remove(k);
        // The upper bound of Next is exclusive, hence the +1: 300–400 ms, or 150–200 ms in
        // Mementos.
        _nextTurn = now + (fast ? _random.Next(FastTurnMinMs, FastTurnMaxMs + 1) : _random.Next(TurnMinMs, TurnMaxMs + 1));
        return true;
    }

    /// <summary>Places a voice by the offset from her: its bearing and
    /// height from the camera, louder in front, fading with distance over
    /// the kind's reach.</summary>
    private void Place(BeaconVoice voice, float dx, float dy, float dz, Voices kind)
    {
        float front = BeaconVoice.Front(Native.Camera.Relative(dx, dz).Item1);
        var (azimuth, elevation) = Native.Camera.Direction(dx, dy, dz);
        // Distance is scaled by SoundRange / Reach, so a kind reaches its 30 dB floor at its own
        // reach. For a Mementos Shadow (reach 4000) at 2000 cm, the scaled distance is 1000, so
        // the level is 10^-0.75, about 0.18 (-15 dB). The front term keeps 0.6 of the level at
        // front 0 and the full level at front 1.
        voice.Place(kind.Gain * Loudness(MathF.Sqrt(dx * dx + dz * dz) * SoundRange / kind.Reach)
            * (0.6f + 0.4f * front) * SoundSettings.Gain(kind.Sound), azimuth, elevation, 1f);
    }

    private void StopEye()
    {
        if (_eyeSounding != (0, 0, 0, 0))
        {
            _eyeSounding = (0, 0, 0, 0);
            Utils.LogDebug("[SpotSounds] sounds off");
        }
        foreach (var voices in _kinds)
            for (int v = 0; v < voices.Eye.Length; v++)
            {
                voices.Eye[v].Playing = false;
                voices.Keys[v] = -1;
            }
        // Zero and no last turn make the next turn start at once, from the nearest.
        _nextTurn = 0;
        _lastTurn = (SpotKind.Loot, -1);
    }

    private void Silence()
    {
        foreach (var v in _kinds) v.Target.Playing = false;
        _targetKey = -1;
        StopEye();
        _cueUp.Playing = _cueDown.Playing = false;
        _cueEnds = 0;
        // A slope after silence plays its cue again.
        _going = 0;
        // Cleared so a slope is never read across a pause.
        _trail.Clear();
        // Zero makes the table be read on the first tick after sounds resume.
        _nextShadowRead = 0;
        NavAudio.SetWant(this, false);
    }

    /// <summary>One kind of spot sound: the target voice and the voices
    /// that play around her.</summary>
    private sealed partial class Voices
    {
        public readonly BeaconVoice Target;
        public readonly BeaconVoice[] Eye;
        public readonly int[] Keys;
        public readonly long[] EndsAt;
        public readonly float Gain;
        public readonly ModSound Sound;
        /// <summary>
        /// Shadows and hazards set their own reach; every other kind uses SoundRange.
        /// </summary>
        public float Reach = SoundRange;

        /// <summary>The sound loaded from the pack; a file it cannot give is an empty sound.</summary>
        public Voices(string file, int eyeVoices, float gain, ModSound sound)
            : this(BeaconVoice.TryLoadMono(file, out float[] mono) ? mono : Array.Empty<float>(), eyeVoices, gain, sound)
        {
        }

        public Voices(float[] mono, int eyeVoices, float gain, ModSound sound)
        {
            Target = Voice(mono);
            Gain = gain;
            Sound = sound;
            Eye = new BeaconVoice[eyeVoices];
            Keys = new int[eyeVoices];
            EndsAt = new long[eyeVoices];
            for (int i = 0; i < eyeVoices; i++)
            {
                Eye[i] = Voice(mono);
                Keys[i] = -1;
            }
        }

        /// <summary>How long one play of the sound lasts, in ms.</summary>
        public long Length => Target.Frames * 1000L / NavAudio.Format.SampleRate;
    }
}
