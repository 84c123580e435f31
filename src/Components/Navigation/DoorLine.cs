using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Finds the first door a path of straight steps crosses.
/// </summary>
internal static class DoorLine
{
    /// <summary>
    /// How far from a door's centre a crossing of its plane counts, and how far apart in height a step and a door may be.
    /// </summary>
    private const float HalfWidthCm = 120f, HeightCm = 150f;
    /// <summary>
    /// "Close by": the step must pass within this of the door.
    /// </summary>
    private const float CloseByCm = 80f;
    /// <summary>
    /// ... and run on at least this past it.
    /// </summary>
    private const float GoesOnCm = 50f;

    /// <summary>A door: its position and, if it has one, the horizontal normal of its plane.</summary>
    internal readonly record struct Shut(Vector3 At, float NX, float NZ);

    /// <summary>
    /// The index of the first door a path crosses, or -1. A door is skipped for a step when both of the step's ends are
    /// further than HeightCm above or below it.
    /// </summary>
    internal static int FirstCrossed(Vector3 from, IReadOnlyList<Vector3> corners, IReadOnlyList<Shut> doors)
    {
        var a = from;
        foreach (var corner in corners)
        {
            int at = -1; var best = float.MaxValue;
            for (var i = 0; i < doors.Count; i++)
            {
                // The door is skipped only when both ends are far in height, so a step climbing
                // past it is still tested.
                if (Math.Abs(a.Y - doors[i].At.Y) > HeightCm && Math.Abs(corner.Y - doors[i].At.Y) > HeightCm) continue;
                var u = Crossing(new(a.X, a.Z), new(corner.X, corner.Z), doors[i]);
                // Within one step, the door crossed earliest along it wins.
                if (u >= 0 && u < best) { best = u; at = i; }
            }
            // The first step with any crossing decides. Later steps are never looked at.
            if (at >= 0) return at;
            a = corner;
        }
        return -1;
    }

    /// <summary>
    /// Parameter along the step at the crossing, or -1.
    /// </summary>
    private static float Crossing(Vector2 a, Vector2 b, Shut d)
    {
        var jamb = new Vector2(d.At.X, d.At.Z);
        var step = b - a;
        var stepLen = step.Length();
        // Steps under 1 cm are ignored. This also keeps the division below from dividing by zero.
        if (stepLen < 1) return -1;
        if (d.NX != 0 || d.NZ != 0)
        {
            // The door's own plane, with the opening as the segment across it.
            var nrm = new Vector2(d.NX, d.NZ);
            var da = Vector2.Dot(a - jamb, nrm);
            var db = Vector2.Dot(b - jamb, nrm);
            // An end lying exactly on the plane, or both ends on one side, is no crossing.
            if (da == 0 || db == 0 || Math.Sign(da) == Math.Sign(db)) return -1;
            // Example: da = 30 and db = -10 give u0 = 30 / 40 = 0.75. The ratio does not depend on
            // the normal's length.
            var u0 = da / (da - db);
            return Vector2.Distance(a + step * u0, jamb) <= HalfWidthCm ? u0 : -1;
        }
        // No plane: the step must pass close by the door and go on past it.
        var t = Vector2.Dot(jamb - a, step) / (stepLen * stepLen);
        // A door behind the step's start is not crossed by it.
        if (t < 0) return -1;
        var u = Math.Min(t, 1f);
        var p = a + step * u;
        // A door at or beyond the step's end clamps u to 1, so p equals b and the step does not
        // count.
        return Vector2.Distance(p, jamb) <= CloseByCm && Vector2.Distance(p, b) >= GoesOnCm ? u : -1;
    }
}
