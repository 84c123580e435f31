using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Which pose box holds a spot's nodes, and whether a spot lies on the
/// laid-out pose's box.
/// </summary>
internal static class MovingPose
{
    private const float MarginCm = 1f;
    internal const int LaidOut = -1;                  // key of the laid-out pose's box
    /// <summary>
    /// Far looser than the 1 cm used when choosing a pose.
    /// </summary>
    private const float LaidOutCm = 50f;              // margin for the laid-out test

    /// <summary>
    /// The pose whose box holds the most of the nodes, and more of them than the
    /// laid-out box holds; -1 if none.
    /// </summary>
    internal static int FromNodes(System.Collections.Generic.IReadOnlyDictionary<int, Vector3[]> poses, ReadOnlySpan<Vector3> nodes)
    {
        int best = -1;
        // The laid-out box's count is the bar a pose must beat. With no laid-out box, a pose needs
        // at least one node.
        int bestHits = poses.TryGetValue(LaidOut, out var lay) ? Inside(lay, nodes) : 0;
        foreach (var (res, box) in poses)
        {
            if (res == LaidOut) continue;
            int n = Inside(box, nodes);
            if (n > bestHits) { best = res; bestHits = n; }        // strictly more: a tie keeps the earlier box
        }
        // No winner returns -1, the same value as LaidOut.
        return best;
    }

    /// <summary>Whether any node lies within <see cref="LaidOutCm"/> of the laid-out pose's box.</summary>
    internal static bool StandsLaidOut(System.Collections.Generic.IReadOnlyDictionary<int, Vector3[]> poses, ReadOnlySpan<Vector3> nodes)
        => poses.TryGetValue(LaidOut, out var lay) && Inside(lay, nodes, LaidOutCm) > 0;

    /// <summary>Nodes inside the bounds of <paramref name="tris"/>, widened by <paramref name="margin"/>.</summary>
    private static int Inside(Vector3[] tris, ReadOnlySpan<Vector3> nodes, float margin = MarginCm)
    {
        // Guards tris[0]; an empty pose holds no nodes.
        if (tris.Length == 0) return 0;
        Vector3 min = tris[0], max = tris[0];
        foreach (var t in tris) { min = Vector3.Min(min, t); max = Vector3.Max(max, t); }
        int hits = 0;
        foreach (var n in nodes)
            if (n.X >= min.X - margin && n.X <= max.X + margin && n.Y >= min.Y - margin && n.Y <= max.Y + margin && n.Z >= min.Z - margin && n.Z <= max.Z + margin) hits++;
        return hits;
    }
}
