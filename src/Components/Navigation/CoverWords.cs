using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>What the cover buttons say.</summary>
internal static class CoverWords
{
    internal enum Target { None, Cover, Shadow, Other }

    /// <summary>Where there is to jump, or that there is nowhere.</summary>
    internal static string Jump(Target kind, float dx, float dz)
    {
        if (kind == Target.None) return "No jump from here.";
        // Centimetres to whole meters, at least 1. For example, dx 300 and dz 400 give 500 cm,
        // which is "5 meters".
        int m = Math.Max(1, (int)MathF.Round(MathF.Sqrt(dx * dx + dz * dz) / 100f));
        return $"Jump: {(kind == Target.Cover ? "cover" : kind == Target.Shadow ? "ambush the Shadow" : "a target")}, {Compass.Toward(dx, dz)}, {m} meter{(m == 1 ? "" : "s")}.";
    }

    /// <summary>The compass word opposite the facing, or null when the facing
    /// has hardly any horizontal part.</summary>
    internal static string Face(Vector3 facing) =>
        facing.X * facing.X + facing.Z * facing.Z < 0.01f ? null
            : Compass.Toward(-facing.X, -facing.Z);

    /// <summary>
    /// A null or empty key leaves the key out.
    /// </summary>
    internal static string Leave(string cancelKey) =>
        cancelKey is { Length: > 0 } c ? $"Hidden in cover. {c} leaves it." : "Hidden in cover.";

    internal static string LeaveFirst(string cancelKey) =>
        cancelKey is { Length: > 0 } c ? $"Hidden in cover. {c} leaves it, then auto walk."
                                       : "Hidden in cover: leave it first, then auto walk.";
}
