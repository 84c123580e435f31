namespace p5r.accessibility.Components.Navigation;

using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Input;
using p5r.accessibility.Native;
using static p5r.accessibility.Native.Shadows;

/// <summary>Sonar ping from Joker toward the nearest Shadow in line, repeating between a quarter second and just under a second, faster as the target nears.</summary>
internal sealed class ShadowLine
{
    internal const string File = "shadowLine.wav";
    // Bus trim for the WAV file.
    internal const float Gain = 0.8f;

    /// <summary>
    /// Polls 25 times a second. The ping rate itself is set by the tick interval below.
    /// </summary>
    private const int PollMs = 40;
    private const int TickNearMs = 250;
    private const int TickFarMs = 900;
    private const float MementosRange = 4000f;
    private const float PalaceRange = 1500f;
    /// <summary>Shadows closer than this are not pinged.</summary>
    private const float Nearest = 300f;
    /// <summary>Side offset cap for a Shadow entering the line, and the wider one for a Shadow already in line.</summary>
    private const float LateralIn = 300f;
    private const float LateralOut = 500f;
    /// <summary>Off-axis slack as a fraction of distance, for entering and for staying in line.</summary>
    private const float SlopeIn = 0.21f;
    private const float SlopeOut = 0.36f;
    /// <summary>Largest height difference between Joker and a Shadow that still counts as in line.</summary>
    private const float MementosLevelCm = 700f;
    private const float PalaceLevelCm = 250f;
    /// <summary>Slack between the clear walking distance and the Shadow's distance.</summary>
    private const float ClearSlackCm = 200f;

    private readonly BeaconVoice _voice;
    private readonly List<Symbol> _symbols = [];
    /// <summary>
    /// Slots currently in line. Membership decides which corridor, entering or staying, a Shadow is
    /// judged by.
    /// </summary>
    private readonly HashSet<int> _inLine = [];
    /// <summary>
    /// Zero means no ping is playing.
    /// </summary>
    private long _endsAt;
    /// <summary>
    /// Zero means the next target found pings at once.
    /// </summary>
    private long _nextTick;

    internal ShadowLine()
    {
        // No file, no sonar.
        if (!BeaconVoice.TryLoadMono(File, out var line))
        {
            Utils.Log("[ShadowLine] shadowLine.wav missing — no in-line sound");
            return;
        }
        // Never loops: the ping is a discrete one-shot emitted once per tick.
        _voice = new BeaconVoice(NavAudio.Format, line, 0) { GapFrames = int.MaxValue / 2, Muffle = BackMuffle.Strong };
        NavAudio.AddInput(_voice);
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ShadowLine" }.Start();
    }

    private void Poll()
    {
        while (true)
        {
            Thread.Sleep(PollMs);
            try { Tick(); }
            catch (Exception e)
            {
                Utils.LogError($"[ShadowLine] {e.GetType().Name}: {e.Message}");
                // Waits a second after a failure, so a persisting fault does not log 25 times a
                // second.
                Thread.Sleep(1000);
            }
        }
    }

    private void Tick()
    {
        var now = Environment.TickCount64;
        // The ping is a one-shot: clear to silence when its buffer has played out.
        if (_endsAt != 0 && now >= _endsAt)
        {
            _voice.Playing = false;
            _endsAt = 0;
            NavAudio.SetWant(this, false);
        }
        // Any failed gate forgets who was in line. When play resumes, Shadows must enter through
        // the narrow corridor and ping immediately.
        if (SoundSettings.Gain(ModSound.ShadowLine) <= 0f || ModMenu.IsOpen || Hotkeys.MapMode
            || !Field.JokerCanMove() || !Field.TryGetCurrent(out var block, out var floor, out var div)
            || !Field.IsMetaverse(block) || !Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var jx, out var jy, out var jz)
            || !Shadows.TryGet(_symbols)) { _inLine.Clear(); _nextTick = 0; return; }

        var mementos = MementosFloor.IsGenerated(block, floor);
        var range = mementos ? MementosRange : PalaceRange;
        var level = mementos ? MementosLevelCm : PalaceLevelCm;
        // Without a walk map nothing counts as in line.
        var map = WalkMap.For(block, floor);
        // No max: iteration order plus strict "<" in the compare keeps the first of two symbols at the same distance, so ties are stable.
        (Symbol Symbol, float Distance)? best = null;
        // Drops slots no longer reported, so a reused slot starts with the entering slack.
        foreach (var slot in _inLine.Where(k => !_symbols.Any(s => s.Slot == k)).ToList()) _inLine.Remove(slot);
        foreach (var s in _symbols)
        {
            var dx = s.X - jx; var dz = s.Z - jz;
            var distance = MathF.Sqrt(dx * dx + dz * dz);
            // The smaller axis offset, so a Shadow near either world axis through Joker counts.
            // For dx 1000 and dz 150 it is 150.
            var lateral = MathF.Min(MathF.Abs(dx), MathF.Abs(dz));
            // Hysteresis: a Shadow already in line gets wider slack than one entering it.
            var locked = _inLine.Contains(s.Slot);
            // At 1000 cm an entering Shadow gets min(300, 210) = 210, and one already in line gets
            // min(500, 360) = 360.
            var corridor = locked ? MathF.Min(LateralOut, distance * SlopeOut) : MathF.Min(LateralIn, distance * SlopeIn);
            // The distance floor is checked first, so the direction division below never divides
            // by zero.
            var sighted = distance >= Nearest && distance <= range && MathF.Abs(s.Y - jy) <= level && lateral <= corridor
                && map != null && map.ClearDistance(new Vector3(jx, jy, jz), dx / distance, dz / distance, distance) >= distance - ClearSlackCm;
            if (!sighted) { _inLine.Remove(s.Slot); continue; }
            // Counts Shadows, not the pings they trigger, so a Shadow that stays in line does not log again.
            if (!locked) Utils.LogDebug($"[ShadowLine] Shadow slot {s.Slot} in line, {Compass.Toward(dx, dz)}, {distance / 100f:F0} m");
            _inLine.Add(s.Slot);
            if (best is not { } b || distance < b.Distance) best = (s, distance);
        }
        if (best is not { } target || _voice == null) { _nextTick = 0; return; }
        if (now < _nextTick) return;

        // Zero at 3 m, one at the range limit. In a Palace, 900 cm gives (900 − 300) / 1200 = 0.5,
        // so the next ping comes 250 + 650 × 0.5 = 575 ms later.
        var near = Math.Clamp((target.Distance - Nearest) / (range - Nearest), 0f, 1f);
        _nextTick = now + (long)(TickNearMs + (TickFarMs - TickNearMs) * near);
        Camera.Request();
        var (side, front) = Camera.Relative(target.Symbol.X - jx, target.Symbol.Z - jz);
        var (azimuth, elevation) = Camera.Direction(target.Symbol.X - jx, target.Symbol.Y - jy, target.Symbol.Z - jz);
        // Loudest point-blank, quietest at the very edge of range.
        var gain = Gain * (1f - 0.4f * near) * (0.75f + 0.25f * BeaconVoice.Front(side)) * SoundSettings.Gain(ModSound.ShadowLine);
        _voice.Place(gain, azimuth, elevation, 1f);
        _voice.Restart(0);
        _voice.Playing = true;
        // Buffer length in milliseconds plus 100 ms of margin. For example, 48000 frames at 48000
        // Hz end 1100 ms from now.
        _endsAt = now + _voice.Frames * 1000L / NavAudio.Format.SampleRate + 100;
        NavAudio.SetWant(this, true);
    }
}
