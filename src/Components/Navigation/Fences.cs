using System.Globalization;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>Hand-placed navigation fences. navmesh/fences.txt and navmesh/turnbacks.txt hold
/// the panels, one per line, keyed by the field (major, minor) they stand in; the files are
/// read once and kept.
/// Line format:
///   "F" plus a 7-char field id (3-digit major at 1..3, 3-digit minor at 5..7), the flag id,
///   the four corners Ax Ay Bx By Cx Cy Dx Dy as floats, the height Y, then optionally an
///   up-gate flag id and a gone-gate flag id (0 off).</summary>
internal static class Fences
{
    private static Dictionary<(int, int), List<Panel>>? _panels;

    /// <summary>
    /// isSet may answer null for an unknown flag: an unknown flag or gone-gate leaves the panel
    /// drawn, and an unknown up-gate does not hide it.
    /// </summary>
    internal static List<BeamLine.Beam> Standing(int major, int minor, Func<uint, bool?> isSet)
    {
        if (!Panels().TryGetValue((major, minor), out var panels)) return [];
        return Standing(panels, isSet);
    }

    /// <summary>Panels to draw, off a pre-filtered set. `isSet` resolves a full flag id
    /// (see MementosGates.FullId). A panel is drawn while its flag is not set, its up-gate
    /// (if any) is not reported clear, and its gone-gate (if any) is not set.</summary>
    internal static List<BeamLine.Beam> Standing(IEnumerable<Panel> panels, Func<uint, bool?> isSet) =>
        panels
            .Where(p => !(p.Up != 0 && isSet(MementosGates.FullId(p.Up)) == false)
                     && isSet(MementosGates.FullId(p.Flag)) != true
                     && (p.Gone == 0 || isSet(MementosGates.FullId(p.Gone)) != true))
            .Select(p => new BeamLine.Beam(p.A, p.B, p.C, p.D, p.Y, 3)).ToList();

    internal static Panel? Parse(string line)
    {
        if (line.StartsWith('#')) return null;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Optional trailing up-gate and gone-gate flag ids (0 off).
        if (parts.Length is not (11 or 12 or 13) || parts[0].Length != 8 || parts[0][0] != 'F') return null;
        // Char 4 of the id is not checked: "F012_034" gives major 12, minor 34.
        if (!int.TryParse(parts[0].AsSpan(1, 3), out int maj)) return null;
        if (!int.TryParse(parts[0].AsSpan(5, 3), out int min)) return null;
        if (!int.TryParse(parts[1], out int dir)) return null;
        var v = new float[9];
        // Invariant culture keeps '.' as the decimal point under any system locale.
        for (int i = 0; i < 9; i++) if (!float.TryParse(parts[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
        int up = 0, gone = 0;
        // A gone-gate needs the up-gate token before it; write 0 there for none.
        if (parts.Length >= 12 && !int.TryParse(parts[11], out up)) return null;
        if (parts.Length == 13 && !int.TryParse(parts[12], out gone)) return null;
        return new Panel(maj, min, dir, new Vector2(v[0], v[1]), new Vector2(v[2], v[3]),
            new Vector2(v[4], v[5]), new Vector2(v[6], v[7]), v[8], up, gone);
    }

    internal readonly record struct Panel(int Major, int Minor, int Flag, Vector2 A, Vector2 B, Vector2 C, Vector2 D, float Y,
        int Up = 0, int Gone = 0);

    private static Dictionary<(int, int), List<Panel>> Panels()
    {
        if (_panels != null) return _panels;
        var map = new Dictionary<(int, int), List<Panel>>();
        try
        {
            // Both files feed one map, so a field's list holds its fences before its turnbacks.
            foreach (var file in new[] { "fences.txt", "turnbacks.txt" })
            {
                var path = Path.Combine(Utils.ModDir, "navmesh", file);
                if (!File.Exists(path)) continue;
                foreach (var line in File.ReadLines(path))
                {
                    if (Parse(line) is not { } p) continue;
                    if (!map.TryGetValue((p.Major, p.Minor), out var list)) map[(p.Major, p.Minor)] = list = [];
                    list.Add(p);
                }
            }
        }
        catch (Exception e) { Utils.LogError("[Fences] " + e.Message); }
        // Cached even when empty or cut short by an exception, so a failed load is never retried.
        return _panels = map;
    }
}
