/*
 * Polls the game on a background thread every 60 ms. While the player hides in cover in a
 * Metaverse field outside battle, with the cover at step 5, it speaks where the jump goes and
 * plays a directional ping toward the target. Each target and cover pair is spoken once. Leaving
 * that state resets the memory, so hiding again repeats the announcement. A target of 0 is spoken
 * only after the same cover has reported it for 1200 ms with no dialogue on screen.
 */
using p5r.accessibility.Audio;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>A hiding spot and what its button does.</summary>
/// <remarks>Polled rather than hooked.</remarks>
internal sealed class CoverGuide
{
    internal const string EnabledKey = "cover_jumps";
    private const float PingGain = 0.5f;
    private const int NoRepeat = 48 * 55125;   // until it stops

    internal static bool Enabled => ModSettings.GetBool(EnabledKey, true);

    private readonly BeaconVoice _ping;
    /// <summary>
    /// uint.MaxValue means nothing has been announced, so any real target or cover differs from it.
    /// </summary>
    private uint _said = uint.MaxValue;
    private uint _coverSaid = uint.MaxValue;
    private uint _noneCover = uint.MaxValue;
    /// <summary>
    /// This is when the current zero-target cover was first seen. It restarts whenever the cover
    /// changes or dialogue shows.
    /// </summary>
    private long _noneSince;
    private const long NoneSettleMs = 1200;
    /// <summary>
    /// This is a TickCount64 deadline for stopping the ping, where 0 means no ping is running.
    /// </summary>
    private long _pingEnds;

    internal CoverGuide()
    {
        _ping = new BeaconVoice(NavAudio.Format,
            BeaconVoice.TryLoadMono("beacon3.wav", out var b) ? b : [], 0)
        { Muffle = BackMuffle.Strong };
        NavAudio.AddInput(_ping);
        // The thread starts only after the voice has joined the mixer, so Ping can use it at once.
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.CoverGuide" }.Start();
    }

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(60);
            // An error is logged, and then the loop waits a further second before retrying.
            try { Tick(); }
            catch (Exception e) { Utils.LogError($"[Cover] {e.GetType().Name}: {e.Message}"); Thread.Sleep(1000); }
        }
    }

    private void Tick()
    {
        if (_pingEnds != 0 && Environment.TickCount64 >= _pingEnds)
        {
            _ping.Playing = false;
            _pingEnds = 0;
            NavAudio.SetWant(this, false);
        }
        if (Enabled && Field.TryGetCurrent(out int major, out _, out _) && Field.IsMetaverse(major)
            && !BattleState.InBattle
            && Cover.TryGet(out var c) && c.Hidden && c.Step == 5)
        {
            if (c.Target != _said || c.CoverId != _coverSaid)
            {
                if (c.Target == 0)
                {
                    long now = Environment.TickCount64;
                    if (_noneCover != c.CoverId || DialogueReader.DialogueOnScreen)
                    { _noneCover = c.CoverId; _noneSince = now; return; }
                    // For example, a zero target first seen at 1000 ms is spoken at 2200 ms or
                    // later, provided the cover stays the same.
                    if (now - _noneSince < NoneSettleMs) return;
                }
                else _noneCover = uint.MaxValue;
                // Returning here leaves _said unchanged, so the next tick tries again.
                if (!Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out float px, out float py, out float pz))
                    return;
                _said = c.Target;
                _coverSaid = c.CoverId;
                // Without a target position, the spoken kind falls back to None or Other with no
                // distance.
                var kind = c.Kind == CoverWords.Target.None ? CoverWords.Target.None : CoverWords.Target.Other;
                string words = c.TargetAt is { } t ? CoverWords.Jump(c.Kind, t.X - px, t.Z - pz)
                                                   : CoverWords.Jump(kind, 0, 0);
                Speech.SayEventAsync(words);
                string at = c.TargetAt is { } h ? $"({h.X:F0}, {h.Y:F0}, {h.Z:F0})" : "-";
                Utils.LogDebug($"[Cover] hidden at {c.CoverId:X8}, target {c.Target:X8} at {at}: {words}");
                if (c.TargetAt is { } q)
                    Ping(q.X - px, q.Y - py, q.Z - pz);
            }
            return;
        }
        _coverSaid = _said = uint.MaxValue;
        _noneCover = uint.MaxValue;
    }

    private void Ping(float dx, float dy, float dz)
    {
        Camera.Request();
        var (cx, sx) = Camera.Direction(dx, dy, dz);
        _ping.Place(PingGain * SoundSettings.Gain(ModSound.BeaconMetaverse), cx, sx, 1);
        _ping.GapFrames = NoRepeat;
        _ping.Playing = true;
        _ping.Restart(0);
        // The deadline is the clip length in milliseconds plus 100 ms of margin. For example,
        // 24000 frames at 48000 Hz gives 600 ms.
        _pingEnds = Environment.TickCount64 + _ping.Frames * 1000L / NavAudio.Format.SampleRate + 100;
        NavAudio.SetWant(this, true);
    }
}
