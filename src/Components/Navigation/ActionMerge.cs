using System;

namespace p5r.accessibility.Components.Navigation;

// Two headings point the same way when they lie within SameWayDeg of each other; two missing or two zero-length
// headings count as the same way too.
internal static class ActionMerge
{
    internal const float SameWayDeg = 30f;

    internal static bool SameWay((float, float)? a, (float, float)? b)
    {
        if (a is not { } u || b is not { } v)
        {
            return a is null && b is null;
        }
        var (ux, uz) = u;
        var (vx, vz) = v;
        float lu = MathF.Sqrt(ux * ux + uz * uz);
        float lv = MathF.Sqrt(vx * vx + vz * vz);
        // A near-zero length would make the division blow up, so such a heading only matches
        // another near-zero one.
        if (lu < 0.0001f || lv < 0.0001f)
        {
            return lu < 0.0001f && lv < 0.0001f;
        }
        // The dot product over both lengths is the cosine of the angle between them, so this
        // accepts any angle up to 30 degrees.
        return (ux * vx + uz * vz) / (lu * lv) >= MathF.Cos(SameWayDeg * MathF.PI / 180f);
    }
}
