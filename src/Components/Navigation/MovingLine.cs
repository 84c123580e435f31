using System.Numerics;
using static p5r.accessibility.Utils;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Along a walked path (a start point and its corners): the first place box the
/// path enters at body height, how far along the path that entry lies, and where
/// to stop, <see cref="BackCm"/> short of it.
/// </summary>
internal static class MovingLine
{
    /// <summary>Room kept around each box.</summary>
    internal const float MarginCm = 30;
    /// <summary>How far it stops short, so it counts as within reach rather than on top.</summary>
    internal const float BackCm = 100;
    /// <summary>
    /// Body height band over the path: a box counts only where it overlaps this
    /// band above the path's height at the entry.
    /// </summary>
    internal const float BodyFromCm = 20;
    internal const float BodyToCm = 180;

    /// <summary>A place's bounds, tagged with its resource id.</summary>
    internal readonly record struct Box(int Res, float MinX, float MaxX, float MinY, float MaxY, float MinZ, float MaxZ);

    /// <summary>
    /// One axis-aligned box per pose. An empty pose is skipped, as it would keep the
    /// MaxValue/MinValue seeds.
    /// </summary>
    internal static IEnumerable<Box> Boxes(int res, IEnumerable<Vector3[]> poses)
    {
        foreach (var box in poses)
        {
            if (box.Length == 0) continue;
            var (lx, hx, ly, hy, lz, hz) = (float.MaxValue, float.MinValue, float.MaxValue, float.MinValue, float.MaxValue, float.MinValue);
            foreach (var p in box) { lx = MathF.Min(lx, p.X); hx = MathF.Max(hx, p.X); ly = MathF.Min(ly, p.Y); hy = MathF.Max(hy, p.Y); lz = MathF.Min(lz, p.Z); hz = MathF.Max(hz, p.Z); }
            yield return new Box(res, lx, hx, ly, hy, lz, hz);
        }
    }

    /// <summary>
    /// The first box a path enters: its id, the distance along the path to the
    /// entry, and the stop point <see cref="BackCm"/> before it.
    /// </summary>
    internal readonly record struct Hit(int Res, float Along, Vector3 Stop);

    /// <summary>
    /// The first segment with any hit wins, and within it the smallest entry. Returns null with no
    /// boxes or no corners.
    /// </summary>
    internal static Hit? First(Vector3 from, IReadOnlyList<Vector3> corners, IReadOnlyList<Box> boxes)
    {
        if (boxes.Count == 0) return null;
        Vector3 at = from;
        float walked = 0;
        foreach (var corner in corners)
        {
            // Ground-plane length, so Along and the stop ignore height.
            float len = Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(corner.X, corner.Z));
            float bestT = float.MaxValue;
            int res = -1;
            foreach (var box in boxes)
            {
                // On equal t the earlier box in the list stays.
                if (Enter(at, corner, box) is not float t || t >= bestT) continue;
                float y = at.Y + (corner.Y - at.Y) * t;
                // A path at y=0 gives the band 20..180: a box spanning 150..300 counts, one
                // topping out at 10 does not.
                if (box.MaxY < y + BodyFromCm || box.MinY > y + BodyToCm) continue;
                bestT = t; res = box.Res;
            }
            if (res >= 0)
            {
                float entry = len * bestT;
                // Clamped to the segment start. With len 400, an entry at 200 stops at 100, but an
                // entry at 60 stops at the segment's start, never on an earlier segment.
                float stopAt = MathF.Max(0, entry - BackCm);
                var stop = len > 0 ? Vector3.Lerp(at, corner, stopAt / len) : at;
                return new Hit(res, walked + entry, stop);
            }
            walked += len;
            at = corner;
        }
        return null;
    }

    /// <summary>Distance along the path to the path point nearest <paramref name="point"/>, on the ground plane.</summary>
    internal static float AlongTo(Vector3 from, IReadOnlyList<Vector3> corners, Vector3 point)
    {
        Vector3 at = from;
        float walked = 0;
        float bestDist = float.MaxValue;
        float bestAlong = 0;
        var target = new Vector2(point.X, point.Z);
        foreach (var corner in corners)
        {
            var start = new Vector2(at.X, at.Z);
            var seg = new Vector2(corner.X, corner.Z) - start;
            float len = seg.Length();
            // Clamped projection: a segment (100,0) from the origin and a target at (30,50) give
            // t=0.3. A zero-length segment gives 0.
            float t = len > 0 ? Math.Clamp(Vector2.Dot(target - start, seg) / (len * len), 0f, 1f) : 0f;
            float d = Vector2.Distance(start + seg * t, target);
            if (d < bestDist) { bestDist = d; bestAlong = walked + len * t; }
            walked += len;
            at = corner;
        }
        return bestAlong;
    }

    /// <summary>Where on the segment a→b (0..1) it enters the box widened by <see cref="MarginCm"/>, on the ground plane.</summary>
    private static float? Enter(Vector3 a, Vector3 b, Box box)
    {
        float t0 = 0, t1 = 1;
        if (!Slab(a.X, b.X - a.X, box.MinX - MarginCm, box.MaxX + MarginCm, ref t0, ref t1)) return null;
        if (!Slab(a.Z, b.Z - a.Z, box.MinZ - MarginCm, box.MaxZ + MarginCm, ref t0, ref t1)) return null;
        return t0;
    }

    private static bool Slab(float start, float delta, float min, float max, ref float t0, ref float t1)
    {
        // Parallel to this axis: the segment is either wholly inside the slab or wholly outside
        // it.
        if (MathF.Abs(delta) < 1e-6f) return start >= min && start <= max;
        float lo = (min - start) / delta;
        float hi = (max - start) / delta;
        if (lo > hi) (lo, hi) = (hi, lo);
        t0 = MathF.Max(t0, lo);
        t1 = MathF.Min(t1, hi);
        return t0 <= t1;
    }
}
