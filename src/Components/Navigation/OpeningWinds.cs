using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Native;
using Reloaded.Mod.Interfaces;
using static p5r.accessibility.Native.Bearing;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Plays a cue in each quarter around the player where the opening rules find a way
/// through — ahead, behind, left or right — while the player can move and the field's
/// walkmap is known. Ahead and behind use their own sound and play at their own pitch, so
/// they stand apart from the sides.
/// </summary>
/// <remarks>
/// Clearance is measured on the walkmap, and any shown beam at about the player's height
/// shortens it. On foot, where the door list splits the walkmap into rooms or streets, the
/// rules are also told whether two points lie in different spaces.
/// </remarks>
internal sealed class OpeningWinds
{
    private const int PollMs = 80;

    /// <summary>
    /// Beams do not move inside a field, so they are reread at this interval rather than
    /// every tick.
    /// </summary>
    private const int LaserMs = 300;

    internal const string SideFile = "openingSide.wav";
    internal const string AheadFile = "openingAhead.wav";

    internal const float Gain = 0.5f;

    /// <summary>
    /// Pitch of an opening ahead. Behind plays lower, at BehindRate.
    /// </summary>
    private const float AheadRate = 1.5f;

    private const float BehindRate = 0.75f;

    /// <summary>
    /// Setting for where the winds play: only in the Metaverse, or everywhere.
    /// </summary>
    internal const string WhereKey = "opening_where";

    internal const int MetaverseOnly = 0, Everywhere = 1;

    internal static int Where =>
        Math.Clamp(ModSettings.GetInt(WhereKey, Everywhere), 0, 1);

    internal static readonly string[] WhereNames = { "Metaverse only", "Everywhere" };

    private readonly BeaconVoice?[] _voices = new BeaconVoice[4];
    private readonly long[] _endsAt = new long[4];
    private long _lasersAt;
    private bool _wanted;

    /// <summary>
    /// The place set the door list was last built from, compared by reference.
    /// </summary>
    private FieldNavigator.PlaceSet _doorsFor;
    private readonly OpeningRules _rules = new();
    private (int, int, int) _field = (-1, -1, -1);
    private List<BeamLine.Beam> _lasers = new();

    private Vector3[] _doors = Array.Empty<Vector3>();

    internal OpeningWinds()
    {
        // Index k is a quarter, 0 ahead, 1 behind, 2 left and 3 right, matching Sides and the
        // pitch switch in Tick, so ahead and behind share one sound and the sides the other.
        for (int k = 0; k < 4; k++)
            _voices[k] = Voice(k < 2 ? AheadFile : SideFile);

        // If any sound fails to load, no thread starts, so Tick never meets a null voice behind
        // its null-forgiving reads.
        if (_voices.Any(v => v == null))
        {
            Utils.Log("[Opening] sound files missing — opening winds off");
            return;
        }

        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.OpeningWinds" }.Start();
    }

    private static BeaconVoice? Voice(string file)
    {
        if (!BeaconVoice.TryLoadMono(file, out float[] mono)) return null;
        var v = new BeaconVoice(NavAudio.Format, mono) { GapFrames = int.MaxValue / 2 };
        NavAudio.AddInput(v);
        return v;
    }

    private void Poll()
    {
        while (true)
        {
            Thread.Sleep(PollMs);
            try { Tick(); }
            catch (Exception ex)
            {
                // Any failure drops the rules' state and backs off for a second, so a repeating
                // error is logged about once a second instead of every 80 ms.
                _rules.Reset();
                Utils.LogError($"[Opening] {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    private void Tick()
    {
        long now = Environment.TickCount64;

        // Stop each voice once its sound has run out.
        bool playing = false;
        for (int k = 0; k < 4; k++)
        {
            var v = _voices[k]!;
            // A voice is stopped only here, at the end time set when its cue started, so it plays
            // out in full even when the winds are paused below.
            if (v.Playing && now >= _endsAt[k]) v.Playing = false;
            playing |= v.Playing;
        }

        // Release the mixer once nothing plays.
        if (!playing && _wanted)
        {
            NavAudio.SetWant(this, false);
            _wanted = false;
        }

        // Each of these pauses the winds and resets the rules, so no state carries over a menu,
        // map mode, cutscene or field change.
        if (SoundSettings.Gain(ModSound.Opening) <= 0
            || ModMenu.IsOpen || Input.Hotkeys.MapMode
            || !Field.JokerCanMove()
            || Cover.TryGet(out var cover) && cover.Hidden
            || !Field.TryGetCurrent(out int major, out int minor, out int div)
            || Where == MetaverseOnly && !Field.IsMetaverse(major))
        {
            _rules.Reset();
            return;
        }
        if ((major, minor, div) != _field)
        {
            _rules.Reset();
            _field = (major, minor, div);
            _lasers = new();
            // Zero makes the next beam check due at once, so the new field's beams are read on its
            // first tick.
            _lasersAt = 0;
        }

        var set = FieldNavigator.Places;
        int aMajor = set.Major, aMinor = set.Minor, aDiv = set.Div;
        // The place set can still describe the previous field; nothing plays until it matches the
        // current one.
        if (aMajor != major || aMinor != minor || aDiv != div
            || !Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out float px, out float py, out float pz)
            || WalkMap.For(major, minor) is not { } map)
        {
            _rules.Reset();
            return;
        }

        // The car and on foot use different tuning.
        bool car = WalkMap.IsAssembled(major);
        var tune = car ? OpeningRules.Car : OpeningRules.Foot;

        if (now - _lasersAt >= LaserMs)
        {
            _lasers = Beams.Shown
                ? Beams.Live(major, minor).Select(l => l.Item2).ToList()
                : new();
            _lasersAt = now;
        }
        var lasers = _lasers;

        var here = new Vector3(px, py, pz);
        float maxRange = tune.MaxRangeCm;

        // On foot, once the place set is complete, the doors split the walkmap into rooms
        // (Metaverse and indoors) or streets (outdoors), and the rules are told whether two
        // points lie in different spaces.
        Func<Vector3, Vector3, bool>? sameRegion = null;

        if (!car && set.Complete)
        {
            // The door list is rebuilt only when a new place set object arrives.
            if (!ReferenceEquals(set, _doorsFor))
            {
                _doors = set.Spots
                    .Where(s => s.IsDoor || s.IsExit)
                    .Select(s => new Vector3(s.X, s.Y, s.Z))
                    .ToArray();

                _doorsFor = set;
            }

            if (Field.IsMetaverse(major) || !ZoneTracker.IsOutdoors(major, minor, div))
            {
                if (map.Rooms(here, _doors) is { } rooms)
                    sameRegion = (from, to) =>
                    {
                        var inA = map.SpaceAt(rooms, from);
                        var inB = map.SpaceAt(rooms, to);
                        // True only when both points lie in known spaces that differ and the
                        // target is not a pocket; a point outside every space gives false.
                        return inA != null && inB != null && !ReferenceEquals(inA, inB) && !map.IsPocket(rooms, inB);
                    };
            }
            else if (ZoneTracker.StreetsAt(map, major, minor, div, set, here) is { } streets)
                sameRegion = (from, to) =>
                {
                    var inA = map.RegionAt(streets, from);
                    var inB = map.RegionAt(streets, to);
                    return inA != null && inB != null && inA.Id != inB.Id;
                };
        }

        var dirs = _rules.Step(here, (from, dir) =>
        {
            float clear = map.ClearDistance(from, dir.X, dir.Y, maxRange);
            // Only beams within 200 cm of the ray's height count, and clearance is the nearer of
            // the walkmap and beam distances.
            foreach (var l in lasers)
                if (MathF.Abs(l.Y - from.Y) <= 200f)
                    clear = MathF.Min(clear,
                        OpeningRules.RayToQuad(new Vector2(from.X, from.Z), dir, l.A, l.B, l.C, l.D));

            return clear;
        }, tune, sameRegion);

        if (dirs.Count == 0) return;

        Camera.Request();
        float yaw = Camera.Yaw;
        float gain = Gain * SoundSettings.Gain(ModSound.Opening);
        var said = new List<string>(dirs.Count);
        foreach (var d in dirs)
        {
            float az = Of(yaw, d.X, 0f, d.Y).Item1;
            if (!float.IsFinite(az)) continue;

            // Two directions in one quarter share a voice; the later one sets its place, pitch and
            // end time.
            int q = WallSectors.QuarterOf(az);
            var v = _voices[q]!;

            // Ahead plays higher and behind lower than the sides.
            float rate = q switch { 0 => AheadRate, 1 => BehindRate, _ => 1f };
            v.Place(gain, az, 0, rate);
            v.Restart();
            v.Playing = true;
            // Play time is Frames / SampleRate, shortened by the rate, plus 150 ms. 24000 frames
            // at 48000 Hz and rate 1.5 give 333 + 150 = 483 ms.
            _endsAt[q] = now + (long)(v.Frames * 1000f / NavAudio.Format.SampleRate / rate) + 150;
            said.Add($"{Sides[q]} (azimuth {az:F0})");
        }

        // When every azimuth was skipped, the mixer is not claimed and nothing is logged.
        if (said.Count == 0) return;

        if (!_wanted)
        {
            NavAudio.SetWant(this, true);
            _wanted = true;
        }

        Utils.Log($"[Opening] {string.Join(", ", said)} at ({px:F0}, {py:F0}, {pz:F0}) "
            + $"{(car ? "car" : "on foot")}");
    }

    private static readonly string[] Sides = { "ahead", "behind", "left", "right" };
}
