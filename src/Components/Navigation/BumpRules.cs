/*
 * Decides when a steady push in one direction has stopped moving Joker, so that a bump can be
 * reported. The decision is rate-limited, and a nearby wall gives a shorter wait. Also maps
 * keyboard usage codes to key codes and turns forward/right parts into a compass-style azimuth.
 */
namespace p5r.accessibility.Components.Navigation;

internal static class BumpRules
{
    internal const long PushMs = 160;

    internal const long RepeatMs = 700;

    internal const float StuckCm = 6;

    internal const long FreePushMs = 450;

    private const float SameDirectionDeg = 45;

    internal sealed class Stuck
    {
        /// <summary>
        /// _pushSince is -1 while no push is being timed; _nextBump is the earliest time another
        /// bump may be reported.
        /// </summary>
        private long _pushSince = -1, _nextBump;
        private float _pushDeg;
        private readonly Queue<(long At, System.Numerics.Vector2 Where)> _trail = new();

        /// <summary>
        /// Call on each frame with the current time. It returns true only on the frame where a bump
        /// is reported.
        /// </summary>
        internal bool Update(long nowMs, bool pushing, System.Numerics.Vector2 position, float pushDeg, bool wallNear)
        {
            // The trail keeps only the last FreePushMs of positions, which covers either window.
            _trail.Enqueue((nowMs, position));
            while (_trail.Count > 0 && nowMs - _trail.Peek().At > FreePushMs) _trail.Dequeue();
            if (!pushing) { _pushSince = -1; return false; }
            // Wraps the change in angle into 0..180. For example, going from 10 to 350 gives (340
            // + 540) % 360 − 180 = −20, so the turn is 20.
            float turn = MathF.Abs((((pushDeg - _pushDeg) % 360) + 540) % 360 - 180);
            // The angle is compared with the direction the push started in, so a slow drift past
            // 45 degrees restarts the timer.
            if (_pushSince < 0 || turn > SameDirectionDeg) { _pushSince = nowMs; _pushDeg = pushDeg; return false; }
            long window = wallNear ? PushMs : FreePushMs;
            if (nowMs - _pushSince < window) return false;
            // Where Joker stood a window ago.
            System.Numerics.Vector2 before = position;
            foreach (var (At, Where) in _trail)
            {
                // Takes the oldest sample that still falls inside the window.
                if (At < nowMs - window) continue;
                before = Where;
                break;
            }
            if (System.Numerics.Vector2.Distance(before, position) >= StuckCm) return false;
            // After a bump, another one waits at least RepeatMs even if Joker stays stuck.
            if (nowMs < _nextBump) return false;
            _nextBump = nowMs + RepeatMs;
            return true;
        }
    }

    /// <summary>
    /// Contiguous ranges map by offset, and any usage not listed gives 0.
    /// </summary>
    internal static int VkOfHid(ushort usage) => usage switch
    {
        >= 0x04 and <= 0x1D => 0x41 + (usage - 0x04),
        >= 0x1E and <= 0x26 => 0x31 + (usage - 0x1E),
        0x27 => 0x30,
        0x28 => 0x0D,
        0x29 => 0x1B,
        0x2B => 0x09,
        0x2C => 0x20,
        0x4F => 0x27,
        0x50 => 0x25,
        0x51 => 0x28,
        0x52 => 0x26,
        >= 0x59 and <= 0x61 => 0x61 + (usage - 0x59),
        0x62 => 0x60,
        0xE0 => 0xA2,
        0xE1 => 0xA0,
        0xE2 => 0xA4,
        0xE4 => 0xA3,
        0xE5 => 0xA1,
        0xE6 => 0xA5,
        _ => 0
    };

    /// <summary>An azimuth from Joker's forward/right components: zero ahead, turning right.</summary>
    internal static float AzimuthOf(float forward, float right)
    {
        var degrees = MathF.Atan2(right, forward) * 180f / MathF.PI;
        // Shifts negative angles into 0..360, so a part of −1 to the right with none forward gives
        // 270.
        return degrees < 0 ? degrees + 360 : degrees;
    }
}
