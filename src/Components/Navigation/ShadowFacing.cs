namespace p5r.accessibility.Components.Navigation
{
    // Which way a shadow is facing, seen from where you stand.
    internal static class ShadowFacing
    {
        // Cones in degrees off "straight at you": under the first the shadow
        // is said to be facing you, over the second it is facing away, and
        // between them it is facing sideways.
        private const float TowardDeg = 50f;
        private const float AwayDeg = 130f;

        internal const float SeenRate = 1.35f;

        // null when too close or when the facing is unknown.
        internal static string Words(float shadowX, float shadowZ,
                                     float facingX, float facingZ,
                                     float jokerX, float jokerZ)
        {
            var dx = jokerX - shadowX;
            var dz = jokerZ - shadowZ;
            var dist = MathF.Sqrt(dx * dx + dz * dz);
            var fl = MathF.Sqrt(facingX * facingX + facingZ * facingZ);
            if (dist < TowardDeg || fl < 0.1f) return null;
            // The angle between the shadow's facing and the line to you. Clamping keeps rounding
            // from pushing Acos outside [-1, 1]. Facing (1, 0) with you straight along +Z gives
            // 90°, so "facing sideways".
            var deg = MathF.Acos(Math.Clamp((facingX * dx + facingZ * dz) / (fl * dist), -1f, 1f)) * 180f / MathF.PI;
            // Exactly 50° or 130° counts as sideways.
            return deg < TowardDeg ? "facing you" : deg > AwayDeg ? "facing away" : "facing sideways";
        }

        internal static bool IsFacingYou(float shadowX, float shadowZ,
                                         float facingX, float facingZ,
                                         float jokerX, float jokerZ)
            => Words(shadowX, shadowZ, facingX, facingZ, jokerX, jokerZ) == "facing you";

        // Raises the pitch by linear-interpolation resampling.
        internal static float[] PitchUp(float[] mono, float rate)
        {
            if (mono.Length == 0) return [];
            // The output is shorter by the rate, so pitch and speed rise together: 1000 samples at
            // 1.35 become 740. The rate must be above zero.
            var walk = new float[(int)(mono.Length / rate)];
            for (var i = 0; i < walk.Length; i++)
            {
                var at = i * rate;
                // The indices are clamped, so the last sample is repeated instead of reading past
                // the end.
                var a = Math.Min((int)at, mono.Length - 1);
                var b = Math.Min(a + 1, mono.Length - 1);
                walk[i] = mono[a] + (mono[b] - mono[a]) * (at - (int)at);
            }
            return walk;
        }

        // Whether a shadow is still coming at you: it faces you and its
        // distance to you has been shrinking fast enough over the last second.
        internal sealed class Chase
        {
            // Closing at least this fast, in cm a second.
            private const float ClosingCmPerSec = 120;
            private const long WindowMs = 1000;
            // How long a chase is held after the last reading that showed it.
            private const long HoldMs = 1500;

            private readonly Dictionary<int, Queue<(long at, float dist)>> _trail = [];
            private readonly Dictionary<int, long> _until = [];

            internal bool Update(int slot, long nowMs, float distanceCm, bool facingYou)
            {
                if (!_trail.TryGetValue(slot, out var q)) _trail[slot] = q = [];
                q.Enqueue((nowMs, distanceCm));
                while (q.Count > 0 && nowMs - q.Peek().at > WindowMs) q.Dequeue();
                var (at, dist) = q.Peek();
                var ms = nowMs - at;
                // At least 800 ms of history is needed. Going from 400 cm to 260 cm over 1000 ms
                // is 140 cm a second, which counts as a chase.
                if (facingYou && ms >= 800 && (dist - distanceCm) / ms * 1000f >= ClosingCmPerSec)
                    _until[slot] = nowMs + HoldMs;
                // Stays true for 1500 ms after the last qualifying reading, even if the shadow has
                // turned away.
                return _until.TryGetValue(slot, out var u) && nowMs < u;
            }

            // Drop every shadow slot not in the list, so old readings are not
            // compared with new ones.
            internal void Keep(IReadOnlyCollection<int> slots)
            {
                // The keys are copied first, so removing entries does not disturb the enumeration.
                foreach (var s in _trail.Keys.Where(s => !slots.Contains(s)).ToList())
                {
                    _trail.Remove(s);
                    _until.Remove(s);
                }
            }
        }
    }
}
