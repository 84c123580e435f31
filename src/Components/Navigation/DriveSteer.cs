using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>How strongly the drive walk should turn — one profile for plains, one for cramped places.</summary>
internal readonly record struct SteerProfile(float CornerCm, float ArriveCm, float SlowCm, float SharpDeg, float MinTilt, float MaxTilt, float LookaheadCm, float PastCm, float RepelCm)
{
    /// <summary>Open floors. Stick to the route.</summary>
    internal static readonly SteerProfile Drive = new(250, 200, 600, 60, 0.45f, 1f, float.PositiveInfinity, 400, 0);


    /// <summary>Tight floors: slower, with a lookahead and a pull off the walls.</summary>
    internal static readonly SteerProfile Walk = new(50, 25, 250, 60, 0.55f, 0.55f, 150, 25, 60);
}

/// <summary>
/// The pure half of the drive walk's steering: where to aim, when to call a corner, how far
/// to tilt, and what to repel. No game state.
/// </summary>
internal static class DriveSteer
{
    /// <summary>The corner to steer for — advance past corners already reached or passed.</summary>
    internal static int Aim(Vector2 here, IReadOnlyList<Vector2> corners, Vector2 start, int current, SteerProfile p)
    {
        // current never moves past the last corner. With no corners the loop doesn't run and
        // current comes back unchanged.
        while (current < corners.Count - 1)
        {
            Vector2 prev = current == 0 ? start : corners[current - 1];
            Vector2 inbound = corners[current] - prev;
            bool reached = Vector2.Distance(here, corners[current]) < p.CornerCm;
            // Passed means beyond the line through the corner that is square to the inbound leg. A
            // leg under 1 cm has no direction, so only distance can advance it.
            bool passed = inbound.LengthSquared() > 1 && Vector2.Dot(here - corners[current], inbound) > 0;

            if (!reached && !passed)
            {
                break;
            }

            current++;
        }

        return current;
    }

    /// <summary>Arrived — at the end corner, or just past it.</summary>
    internal static bool Arrived(Vector2 here, IReadOnlyList<Vector2> corners, Vector2 start, SteerProfile p)
    {
        if (corners.Count == 0)
        {
            return true;
        }

        Vector2 end = corners[^1];
        float dist = Vector2.Distance(here, end);

        if (dist < p.ArriveCm)
        {
            return true;
        }

        Vector2 inbound = end - (corners.Count > 1 ? corners[^2] : start);
        // Example, Drive: 350 cm beyond the end along its inbound leg counts as arrived. At 450 cm
        // it does not.
        return dist < p.PastCm && inbound.LengthSquared() > 1 && Vector2.Dot(here - end, inbound) > 0;
    }

    /// <summary>
    /// What to head for: the next corner, or a point <paramref name="p"/>.<see cref="SteerProfile.LookaheadCm"/>
    /// ahead of him along the segment into it, capped at the corner.
    /// </summary>
    internal static Vector2 Carrot(Vector2 here, IReadOnlyList<Vector2> corners, Vector2 start, int aim, SteerProfile p)
    {
        Vector2 corner = corners[aim];

        if (float.IsInfinity(p.LookaheadCm))
        {
            return corner;
        }

        Vector2 prev = aim == 0 ? start : corners[aim - 1];
        Vector2 span = corner - prev;
        float segLen = span.Length();

        if (segLen < 1)
        {
            return corner;
        }

        Vector2 dir = span / segLen;
        // The projection is clamped, so standing behind prev still aims LookaheadCm up the
        // segment. Example, Walk: with a 400 cm segment and him 100 cm along it, the target is 250
        // cm along. With him 300 cm along, it is capped at the corner.
        float previ = Math.Clamp(Vector2.Dot(here - prev, dir), 0, segLen);
        return prev + dir * MathF.Min(previ + p.LookaheadCm, segLen);
    }

    /// <summary>
    /// The walls pushing back: the summed pull away from each of eight rays around him that is
    /// closer than <paramref name="repelCm"/>, scaled by how cramped that ray is (<c>0</c> at
    /// <paramref name="repelCm"/> clear, full at 0). The clearance function belongs to the
    /// caller — it knows the mesh.
    /// </summary>
    internal static Vector2 Repel(Func<Vector2, float> clearAlong, float repelCm)
    {
        if (repelCm <= 0)
        {
            return Vector2.Zero;
        }

        Vector2 pull = Vector2.Zero;

        for (int i = 0; i < 8; i++)
        {
            float angle = i * MathF.PI / 4;
            // Rays are every 45°, with angle 0 along world +Z.
            Vector2 world = new(MathF.Sin(angle), MathF.Cos(angle));
            float clear = clearAlong(world);

            if (clear < repelCm)
            {
                // Example: repelCm 60 and clear 15 push with weight 0.75 opposite that ray. Equal
                // walls on opposite sides cancel.
                pull -= world * ((repelCm - clear) / repelCm);
            }
        }

        return pull.LengthSquared() < 1e-8f ? Vector2.Zero : pull;
    }

    /// <summary>
    /// The stick push that walks world heading (dx, dz) at <paramref name="tilt"/>, given the
    /// camera yaw this frame: the stick's +Y is world +Z at yaw 0 and turns with the camera,
    /// and both pushes scale with <paramref name="tilt"/>.
    /// </summary>
    internal static (float X, float Y) Push(float dx, float dz, float cameraYawDeg, float tilt)
    {
        float len = MathF.Sqrt(dx * dx + dz * dz);

        if (len < 1)
        {
            return (0, 0);
        }

        float yaw = cameraYawDeg * MathF.PI / 180;
        float sin = MathF.Sin(yaw), cos = MathF.Cos(yaw);

        float wx = dx * sin + dz * cos;
        float wz = dx * -cos + dz * sin;

        // Example: at yaw 0, heading world +Z gives stick (0, tilt) and heading world +X gives
        // stick (-tilt, 0).
        return (wz / len * tilt, wx / len * tilt);
    }

    /// <summary>The turn between two walk segments, in degrees (0 = straight on).</summary>
    internal static float TurnDeg(Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 inSeg = b - a, outSeg = c - b;

        // Legs under 1 cm count as straight on.
        if (inSeg.LengthSquared() < 1 || outSeg.LengthSquared() < 1)
        {
            return 0;
        }

        float cos = Vector2.Dot(Vector2.Normalize(inSeg), Vector2.Normalize(outSeg));
        // The clamp keeps Acos from returning NaN when rounding lands just outside ±1.
        return MathF.Acos(Math.Clamp(cos, -1f, 1f)) * 180 / MathF.PI;
    }

    /// <summary>The stick depth for this frame's distance to the corner, under <paramref name="p"/>.</summary>
    internal static float Tilt(float toCorner, bool last, float turnDeg, SteerProfile p)
    {
        if (!last && turnDeg < p.SharpDeg)
        {
            return p.MaxTilt; // gentle bend: don't ease off, just bank into it
        }
        else
        {
            // Example, Drive: 300 cm to go gives 0.5. 150 cm gives 0.25, raised to 0.45. Walk's
            // min and max are equal, so it is always 0.55.
            return Math.Clamp(toCorner / p.SlowCm * p.MaxTilt, p.MinTilt, p.MaxTilt);
        }
    }

    /// <summary>The dash-burst policy: straights and gentle bends dash, switchbacks walk.</summary>
    internal static bool Dash(float toCorner, bool last, float turnDeg, SteerProfile p, bool run)
    {
        // Example, Drive on the last corner: dashes at 700 cm to go, walks at 500.
        return run && ((!last && turnDeg < p.SharpDeg) || toCorner > p.SlowCm);
    }
}
