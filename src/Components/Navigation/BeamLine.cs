/*
 * Works out where a walked path of corners first crosses a passable beam, and where to stop before
 * it. Each beam is a four-cornered strip in the XZ plane: A to B runs along it, and A to C runs
 * across it. First clips each leg against every beam with Entry and keeps the earliest hit. It
 * then calls Stop to place a waiting point StopBackCm short of the side that is met. The other
 * helpers give fixed crossing pairs, the strip's centre line and points spaced along that line.
 */
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal static class BeamLine
{
    internal const int Slide = 1, Jump = 2, Wall = 3;
    internal const int SlideName = 5, JumpName = 4;
    internal const float StopBackCm = 100f;
    internal const float EndMarginCm = 40f;
    internal const float MiddleCm = 60f;
    private const float HeightCm = 150f;
    internal const float LandCm = 200f;

    /// <summary>
    /// Middle averages opposite corners A and D. NameId gives JumpName for Jump and SlideName for
    /// every other state.
    /// </summary>
    internal readonly record struct Beam(Vector2 A, Vector2 B, Vector2 C, Vector2 D, float Y, int State)
    {
        internal Vector2 Middle => (A + D) * 0.5f;
        internal bool CanPass => State is Slide or Jump;
        internal int NameId => State == Jump ? JumpName : SlideName;
    }

    /// <summary>
    /// Walks the legs in order, from `from` to corners[0] and then corner to corner, and returns
    /// null when no leg meets a passable beam. A beam only counts if at least one end of the leg
    /// lies within HeightCm of its Y.
    /// </summary>
    internal static Crossing? First(Vector3 from, IReadOnlyList<Vector3> corners, IReadOnlyList<Beam> beams)
    {
        var at = from;
        for (var leg = 0; leg < corners.Count; leg++)
        {
            var corner = corners[leg];
            var a = new Vector2(at.X, at.Z);
            var b = new Vector2(corner.X, corner.Z);
            float length = Vector2.Distance(a, b);
            var found = -1;
            var nearest = float.MaxValue;
            for (var i = 0; i < beams.Count; i++)
            {
                if (!beams[i].CanPass) continue;
                if (MathF.Abs(at.Y - beams[i].Y) > HeightCm && MathF.Abs(corner.Y - beams[i].Y) > HeightCm) continue;
                var entered = Entry(a, b, beams[i]);
                if (entered is not { } reach) continue;
                // Entry returns a share of the leg, so the smallest share is the beam reached
                // first on this leg.
                if (reach < nearest) { nearest = reach; found = i; }
            }
            if (found >= 0)
            {
                var beam = beams[found];
                var along = beam.C - beam.A;
                // met is true when the leg heads the same way as A to C, so it enters on the A
                // side; otherwise it enters from the C side and Way is flipped.
                bool met = Vector2.Dot(along, b - a) >= 0;
                Vector2 near = met ? beam.A : beam.C;
                var way = along.LengthSquared() > 0 ? Vector2.Normalize(met ? along : -along) : Vector2.Zero;
                var point = Vector3.Lerp(at, corner, nearest);
                var stop = Stop(from, new Vector2(point.X, point.Z), point.Y, beam, near, way);
                // WholeLegs is the leg's index, which is the number of legs walked in full before
                // this crossing.
                return new Crossing(found, leg, stop, way);
            }
            at = corner;
        }
        return null;
    }

    /// <summary>
    /// Gives an empty array for an impassable or degenerate beam. Otherwise it gives two (start,
    /// end) pairs, one in each direction across. Each starts StopBackCm before one edge's midpoint
    /// and ends LandCm past the opposite edge, so each route covers 300 cm plus the beam's width.
    /// </summary>
    internal static (Vector3, Vector3)[] Crossings(Beam b)
    {
        Vector3 At(Vector2 p) => new(p.X, b.Y, p.Y);
        var along = b.C - b.A;
        float length = along.Length();
        if (!b.CanPass || length <= 0 || Vector2.Distance(b.A, b.B) <= 0) return [];
        var dir = along / length;
        var middle = (b.A + b.B) * 0.5f;
        var far = (b.C + b.D) * 0.5f;
        return [(At(middle - dir * StopBackCm), At(far + dir * LandCm)), (At(far + dir * StopBackCm), At(middle - dir * LandCm))];
    }

    /// <summary>
    /// The centre line runs in the A to B direction, halfway between edge A-B and edge C-D.
    /// </summary>
    internal static (Vector2, Vector2) Centre(Beam b) => ((b.A + b.C) * 0.5f, (b.B + b.D) * 0.5f);

    /// <summary>The nearest point of the beam's whole to a point off to one side of it.</summary>
    internal static Vector2 NearestOnCentre(Beam b, Vector2 p)
    {
        // Projects p onto the centre line and clamps the share to 0..1, so points beyond either
        // end snap to that end.
        var (from, to) = Centre(b);
        var run = to - from;
        var span = run.LengthSquared();
        if (span <= 0) return from;
        var along = System.Math.Clamp(Vector2.Dot(p - from, run) / span, 0f, 1f);
        return from + run * along;
    }

    internal static List<Vector2> CentreSpots(Beam b, float stepCm)
    {
        var (from, to) = Centre(b);
        float length = Vector2.Distance(from, to);
        // A step of zero or less, or a line no longer than one step, yields only the midpoint.
        if (stepCm <= 0 || length <= stepCm) return [(from + to) * 0.5f];
        // Rounding up keeps each gap at or under stepCm. For example, 250 cm with 100 cm steps
        // gives 3 gaps and 4 points, about 83 cm apart, both ends included.
        int steps = (int)MathF.Ceiling(length / stepCm);
        var at = new List<Vector2>(steps + 1);
        for (var i = 0; i <= steps; i++) at.Add(Vector2.Lerp(from, to, i / (float)steps));
        return at;
    }

    /// <summary>Where the segment a to b goes into the beam, as a share of it, or null when it misses it.</summary>
    private static float? Entry(Vector2 a, Vector2 b, Beam beam)
    {
        var along = beam.B - beam.A;
        var across = beam.C - beam.A;
        float alongA = along.LengthSquared(), acrossA = across.LengthSquared();
        if (alongA <= 0 || acrossA <= 0) return null;
        float enter = 0, leave = 1;
        // Works in the beam's own units, where A is 0 and B and C are 1 along their axes. Each
        // axis trims the 0..1 range of the segment to the part that lies inside that slab.
        foreach (var (startX, directionX) in new[] { (Vector2.Dot(a - beam.A, along) / alongA, Vector2.Dot(b - a, along) / alongA), (Vector2.Dot(a - beam.A, across) / acrossA, Vector2.Dot(b - a, across) / acrossA) })
        {
            var (start, direction) = (startX, directionX);
            // A segment parallel to an axis is either wholly inside that slab or misses the beam.
            if (MathF.Abs(direction) < 1e-6f) { if (start < 0 || start > 1) return null; continue; }
            var meet = -start / direction;
            var part = (1 - start) / direction;
            if (meet > part) (meet, part) = (part, meet);
            enter = MathF.Max(enter, meet);
            leave = MathF.Min(leave, part);
            if (enter > leave) return null;
        }
        // Returns 0 when a already lies inside the beam.
        return enter;
    }

    private static Vector3 Stop(Vector3 from, Vector2 entry, float y, Beam beam, Vector2 near, Vector2 across)
    {
        var along = beam.B - beam.A;
        float size = along.Length();
        if (size <= 0) return new Vector3(entry.X, y, entry.Y);
        along /= size;
        // The stop is kept within reach of the beam's middle, and reach is smaller on short beams.
        // For a size of 300, half is 150, reach is 60 and the window is 90..210. For a size of
        // 120, reach is 20. Below 80, reach is 0 and the stop sits at the exact middle.
        float half = size * 0.5f, reach = MathF.Max(0, MathF.Min(MiddleCm, half - EndMarginCm));
        float Clamped(Vector2 p) => Math.Clamp(Vector2.Dot(p - near, along), half - reach, half + reach);
        var fromXZ = new Vector2(from.X, from.Z);
        float WayPart(Vector2 p) => Vector2.Dot(near - p, across);
        float AlongPart(Vector2 p) => Vector2.Dot(p - near, along);
        float distance = WayPart(fromXZ), level = AlongPart(fromXZ);
        // If the walker already stands within StopBackCm in front of the entered side and inside
        // the window, its own position is kept, so it is not sent somewhere new.
        if (distance >= 0 && distance <= StopBackCm && MathF.Abs(level - half) <= reach) return from;
        // Slides the entry point into the window along the edge, then backs it off by StopBackCm
        // against the crossing direction.
        var spot = near + along * Clamped(entry) - across * StopBackCm;
        return new Vector3(spot.X, y, spot.Y);
    }

    internal readonly record struct Crossing(int Index, int WholeLegs, Vector3 Stop, Vector2 Way);
}
