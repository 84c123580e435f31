namespace p5r.accessibility.Components.Navigation;

using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Parts read from a table of <c>stem hit res anim bit</c> lines. The stem carries major_minor,
/// so the parts of a field are found by a prefix match.
/// </summary>
internal static class KickParts
{
    internal readonly record struct Part(string Stem, int Hit, int Res, int Anim, int Bit);

    /// <summary>
    /// Reads one part per line of at least five space-separated fields: the stem, then hit, res,
    /// anim and bit as integers. Lines starting with <c>#</c> and lines that do not parse are skipped.
    /// </summary>
    internal static List<Part> Parse(IEnumerable<string> lines)
    {
        var parts = new List<Part>();
        foreach (var line in lines)
        {
            if (line.StartsWith('#')) continue;
            // RemoveEmptyEntries keeps repeated spaces from shifting fields; fields after the
            // fifth are ignored and empty lines are skipped.
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 5
                && int.TryParse(f[1], out var h) && int.TryParse(f[2], out var r)
                && int.TryParse(f[3], out var a) && int.TryParse(f[4], out var b))
                parts.Add(new Part(f[0], h, r, a, b));
        }
        return parts;
    }

    /// <summary>The parts whose stem belongs to the given field.</summary>
    internal static IEnumerable<Part> In(IEnumerable<Part> parts, int major, int minor)
    {
        // Major 5, minor 12 gives "F005_012_". The trailing underscore keeps minor 120 from also
        // matching 1200.
        var head = $"F{major:D3}_{minor:D3}_";
        return parts.Where(p => p.Stem.StartsWith(head, StringComparison.Ordinal));
    }

    /// <summary>
    /// The part's own animation when it is known not to have been kicked; otherwise none.
    /// </summary>
    internal static int? PlannedPose(Part p, bool? kicked) => kicked == false ? p.Anim : null;
}
