using System.Collections.Generic;
using System.Linq;

namespace p5r.accessibility.Components.Navigation;

/// Pure mark→target ownership. The mark belongs to the nearest eligible candidate
/// within reach of the mark's own position.
internal static class MarkRules
{
    /// Index of the candidate that OWNS <paramref name="mark"/> —
    /// <paramref name="candidates"/> are (x, y, eligible), in servicing ORDER; on equal
    /// distance the later candidate wins — or –1 when nothing eligible is within
    /// <paramref name="reach"/>.
    internal static int Owner(
        (float X, float Y) mark,
        IReadOnlyList<(float X, float Y, bool Eligible)> candidates,
        float reach)
    {
        int best = -1;
        // Squared distances avoid a square root, and starting at reach squared admits only
        // candidates within reach, so a negative reach acts like its magnitude.
        float bestD = reach * reach;
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            if (!c.Eligible)
                continue;
            float d = ((c.X - mark.X) * (c.X - mark.X)) + ((c.Y - mark.Y) * (c.Y - mark.Y));
            // Using <= lets a later candidate win ties and admits one lying exactly at reach.
            if (d <= bestD)
            {
                bestD = d;
                best = i;
            }
        }
        return best;
    }

    /// Servicing SEAL per candidate. When the mark has an owner, every eligible
    /// candidate carrying the owner's signature and standing within
    /// <paramref name="reach"/> of the mark is sealed; all others are not. Without an
    /// owner nothing is sealed.
    internal static bool[] Sealed(
        (float X, float Y) mark,
        IReadOnlyList<(float X, float Y, bool Eligible, string Sig)> candidates,
        float reach)
    {
        var sealed_ = new bool[candidates.Count];
        // The projection keeps order and count, so the returned index addresses candidates
        // directly.
        int owner = Owner(mark, candidates.Select(c => (c.X, c.Y, c.Eligible)).ToList(), reach);
        if (owner < 0)
            return sealed_;
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            // The owner always seals itself, and signatures compare by ordinal string equality.
            sealed_[i] = c.Eligible && c.Sig == candidates[owner].Sig &&
                ((c.X - mark.X) * (c.X - mark.X) + (c.Y - mark.Y) * (c.Y - mark.Y)) <= reach * reach;
        }
        return sealed_;
    }
}
