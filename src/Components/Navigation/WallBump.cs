using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using p5r.accessibility.Audio;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// A bump sound when a press to move goes nowhere: `bump2` in the real world and
/// `bump3` in the metaverse, each standing in for the other when its file is missing.
/// Only for your own steering: the keyboard keys and the pad stick.
/// </summary>
internal sealed class WallBump
{
    internal const float Gain = 0.6f;
    private const int PollMs = 40;

    /// <summary>How near a wall on the map must stand in the pushed direction to count
    /// as the wall being pushed at.</summary>
    private const float WallReachCm = 70f;
    private readonly BeaconVoice _real;
    private readonly BeaconVoice _meta;
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    // whether the push goes nowhere
    private readonly BumpRules.Stuck _stuck = new();

    private int[] _forward = Array.Empty<int>();
    private int[] _back = Array.Empty<int>();
    private int[] _left = Array.Empty<int>();
    private int[] _right = Array.Empty<int>();

    // when the bound keys are next read, the voice playing and when it ends
    private long _keysAt;
    private BeaconVoice _playing;
    private long _endsAt;

    // the cover whose leave hint has been said, so it is said once, not once a poll
    private uint _hiddenSaid;

    internal WallBump() {
        _real = Voice("bump2.wav");
        _meta = Voice("bump3.wav");
        // With neither file loaded the poll thread never starts, so the cover leave hint is never
        // said either.
        if (_real is null && _meta is null) {
            Utils.Log("[Bump] bump2.wav / bump3.wav missing — no bump sound");
            return;
        }
        new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.WallBump" }.Start();
    }


    private static BeaconVoice Voice(string file) {
        if (!BeaconVoice.TryLoadMono(file, out float[] mono)) {
            return null;
        }

        BeaconVoice v = new(NavAudio.Format, mono, 0) { GapFrames = int.MaxValue / 2 };
        NavAudio.AddInput(v);
        return v;
    }

    private void Poll() {
        while (true) {
            Thread.Sleep(PollMs);
            try {
                Tick();
            } catch (Exception e) {
                Utils.LogError($"[Bump] {e.GetType().Name}: {e.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    private void Tick() {
        long now = Environment.TickCount64;
        // Stops the bump once its length plus margin has passed, and releases the mixer want taken
        // when it started.
        if (_playing is { } p && now >= _endsAt) {
            p.Playing = false;
            _playing = null;
            NavAudio.SetWant(this, false);
        }


        if (ModMenu.IsOpen
               || Hotkeys.MapMode
               || !Field.JokerCanMove()
               || !Field.TryGetCurrent(out int room, out int floor, out _)
               || !Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out float x, out float y, out float z)) {
            // The stuck rule is still fed, as not pushing, whenever the player cannot be steered.
            _stuck.Update(now, false, Vector2.Zero, 0f, false);
            return;
        }

        (float pushX, float pushZ) = Push(now);
        // Squared length over 0.25 means a push longer than 0.5. Keys give 1 or 1.41. A stick just
        // past its 0.24 dead zone does not count yet.
        bool pushing = pushX * pushX + pushZ * pushZ > 0.25f;
        float azimuth = BumpRules.AzimuthOf(pushX, pushZ);

        // whether a wall on the map stands close ahead in the pushed direction,
        // the push taken along the camera's axes
        bool wall = false;
        if (pushing) {
            // your intent: a push always takes the camera's axes, whether it
            // turns you or only strafes
            Camera.Request();
        }
        if (pushing) {

            WalkMap map = WalkMap.For(room, floor);
            if (map != null) {
                ((float srx, float srz), (float frx, float frz)) = Camera.Axes();
                float dirX = srx * pushX + frx * pushZ;
                float dirZ = srz * pushX + frz * pushZ;
                float mag = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
                // A wall counts only when the clear distance is under WallReachCm. A zero-length
                // direction never counts.
                wall = mag > 0f
                    && map.ClearDistance(new Vector3(x, y, z), dirX / mag, dirZ / mag,
                        80f) < WallReachCm;
            }
        }

        // the sound when a press goes nowhere: an unchanging press into a wall is the
        // same bump as standing against it, and the stick has no key to release first
        if (!_stuck.Update(now, pushing, new Vector2(x, z), azimuth, wall)) {
            return;
        }


        if (Cover.TryGet(out Cover.State cover) && cover.Hidden) {
            // Said once per cover: the id is kept while hidden and cleared only on a bump outside
            // cover.
            if (cover.CoverId != _hiddenSaid) {
                Speech.SayEventAsync(CoverWords.Leave(KeyBindings.Keys(1)));
            }

            _hiddenSaid = cover.CoverId;
            return;
        }

        bool metaverse = Field.IsMetaverse(room);
        _hiddenSaid = 0;
        // Each world falls back to the other world's sound when its own file did not load.
        BeaconVoice v = metaverse ? _meta ?? _real : _real ?? _meta;

        // off when the bump sound's volume is zero
        if (v is null || SoundSettings.Gain(ModSound.Bump) <= 0f) {
            return; // no sound = disabled (or the matching file missing): never pretend
        }
        // the bumps' own gain times the menu's, so the volume and its mute are theirs
        v.Place(Gain * SoundSettings.Gain(ModSound.Bump), azimuth, 0f, 1f);

        // The new voice starts before a different previous one is stopped. The same voice is only
        // restarted.
        v.Restart(0);
        v.Playing = true;
        if (_playing is not null && !ReferenceEquals(_playing, v)) {
            _playing.Playing = false;
        }

        _playing = v;
        // The cast to long comes before the multiply so large frame counts cannot overflow. For
        // example, 22050 frames at 44100 Hz give 500 ms, plus 100 ms margin.
        _endsAt = now + (long)v.Frames * 1000 / NavAudio.Format.SampleRate + 100;
        NavAudio.SetWant(this, true);

        Utils.LogDebug($"[Bump] pushing {azimuth:F0} degrees against the camera at ({x:F0}, {z:F0})"
            + (wall ? ", a wall" : ", no wall on the map"));

    }

    /// <summary>The direction being held, x forward, z to the player's right: the keyboard's
    /// keys, else the stick past the dead zone.</summary>
    private (float X, float Z) Push(long now) {
        int[] Vks(int action) {
            // HID usages with no virtual key map to 0 and are dropped.
            return KeyBindings.Usages(action).Select(BumpRules.VkOfHid).Where(v => v != 0).ToArray();
        }
        // the bound keys are read again every two seconds
        if (now >= _keysAt) {
            // A rebinding can take up to two seconds to apply.
            _keysAt = now + 2000;

            _forward = Vks(5);
            _back = Vks(6);
            _left = Vks(7);
            _right = Vks(8);
        }


        bool Down(int[] vks) {
            foreach (int m in vks) {
                // The high bit of GetAsyncKeyState is set while the key is down.
                if ((GetAsyncKeyState(m) & 0x8000) != 0) {
                    return true;
                }
            }

            return false;
        }

        float kx = (Down(_forward) ? 1f : 0f) - (Down(_back) ? 1f : 0f);
        float kz = (Down(_right) ? 1f : 0f) - (Down(_left) ? 1f : 0f);
        // Opposite keys cancel to zero and fall through to the stick.
        if (kx != 0f || kz != 0f) {
            return (kx, kz);
        }

        // 0.0576 is 0.24 squared, a round dead zone of radius 0.24. Stick y becomes forward and x
        // right.
        return PadState.TryGet(out float lx, out float ly, out _, out _)
            && lx * lx + ly * ly >= 0.0576f
                ? (ly, lx)
                : (0f, 0f);
    }
}
