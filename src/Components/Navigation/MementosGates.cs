using System.Globalization;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Mementos's floor toll gates, listed in navmesh/mementos_gates.txt. A gate is
/// shut, and stands as a barrier, until its script flag reads set.
/// </summary>
internal static class MementosGates
{
    /// <summary>One programmable gate: section, script flag, the model it stands as,
    /// and its XZ corners plus height.</summary>
    internal readonly record struct Gate(int Major, int Minor, int Flag, int ModelMajor,
        int ModelMinor, float X0, float Z0, float X1, float Z1, float Y0);

    /// <summary>A map object: model, yaw (quarter turns about +Y), position.</summary>
    internal readonly record struct Piece(int ModelMajor, int ModelMinor, int Turns,
        float X, float Y, float Z);

    private static Dictionary<(int, int), List<Gate>>? _gates;

    /// <summary>Lays a floor-local point on a turned piece's placement; Y does not turn.</summary>
    internal static Vector3 Place(Vector3 v, Piece p)
    {
        (int a, int b) = (p.Turns & 3) switch {
            0 => (1, 0), 1 => (0, 1), 2 => (-1, 0), _ => (0, -1)
        };
        // A quarter turn maps (x, z) to (z, -x). With Turns 1, the point (1, y, 0) lands at (0, y,
        // -1) plus the piece's position. The mask sends negative turn counts to 0–3.
        return new Vector3(v.X * a + v.Z * b + p.X, v.Y + p.Y,
            -v.X * b + v.Z * a + p.Z);
    }

    /// <summary>The beams of a floor section's shut gates, placed on every piece that
    /// stands as the gate's model; a gate whose flag reads set is open and contributes
    /// nothing. <paramref name="isSet"/> takes the flag's full id; null reads as not set.</summary>
    internal static List<BeamLine.Beam> Shut(int major, int minor,
        IEnumerable<Piece> parts, Func<uint, bool?> isSet)
    {
        List<BeamLine.Beam> o = [];
        if (!Gates().TryGetValue((major, minor), out var gates)) return o;
        foreach (var g in gates)
        {
            // Only an explicit true opens the gate, so a null flag read keeps it shut.
            if (isSet(FullId(g.Flag)) == true) continue; // the gate is open
            foreach (var p in parts)
            {
                // Every piece with the gate's model gets its own beam.
                if (p.ModelMajor != g.ModelMajor || p.ModelMinor != g.ModelMinor) continue;
                Vector2 At(float x, float z)
                {
                    var w = Place(new Vector3(x, g.Y0, z), p);
                    return new Vector2(w.X, w.Z);
                }
                o.Add(new BeamLine.Beam(At(g.X0, g.Z0), At(g.X1, g.Z0), At(g.X0, g.Z1),
                    At(g.X1, g.Z1), p.Y + g.Y0, 3));
            }
        }
        return o;
    }

    /// <summary>A script flag's full id: the index counted through the sections'
    /// spans, the section number in the top bits; past the last span it is
    /// uint.MaxValue.</summary>
    internal static uint FullId(int script)
    {
        // Worked example: the spans add to 12800, so script 7000 passes 3072 and 3072, leaves 856
        // in span 2, and gives (2 << 28) | 856. Script 12800 or more gives uint.MaxValue.
        int[] sizes = [3072, 3072, 5120, 512, 512, 512];
        for (int i = 0, left = script; i < sizes.Length; left -= sizes[i++])
            if (left < sizes[i])
                return (uint)((i << 28) | left);
        return uint.MaxValue;
    }

    private static Dictionary<(int, int), List<Gate>> Gates()
    {
        // The result is loaded once and kept, even when the file is missing or the read failed.
        if (_gates != null) return _gates;
        Dictionary<(int, int), List<Gate>> d = [];
        try
        {
            string path = Path.Combine(Utils.ModDir, "navmesh", "mementos_gates.txt");
            if (File.Exists(path)) foreach (var line in File.ReadLines(path))
            {
                // A number that fails to parse throws and ends the read. Gates read before it stay
                // loaded.
                if (line.StartsWith('#') || Parse(line) is not { } g) continue;
                if (!d.TryGetValue((g.Major, g.Minor), out var l)) d[(g.Major, g.Minor)] = l = [];
                l.Add(g);
            }
        }
        catch (Exception e) { Utils.LogError($"[MementosGates] {e.Message}"); }
        return _gates = d;
    }

    /// <summary>One line, space separated: the section as an eight-character
    /// "F" name holding major and minor, the flag, the model named the same way,
    /// then X0 Z0 X1 Z1 Y0.</summary>
    internal static Gate? Parse(string line)
    {
        var p = line.Split(' ');
        float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
        // The length check runs first, so indexes 0–7 exist before parsing. Name characters 1–3
        // and 5–7 hold major and minor, and character 4 is skipped.
        return p.Length < 8 || p[0].Length != 8 || p[0][0] != 'F'
            || p[2].Length != 8 || p[2][0] != 'F'
            ? null
            : new Gate(int.Parse(p[0].AsSpan(1, 3)), int.Parse(p[0].AsSpan(5, 3)),
                int.Parse(p[1]), int.Parse(p[2].AsSpan(1, 3)), int.Parse(p[2].AsSpan(5, 3)),
                F(3), F(4), F(5), F(6), F(7));
    }
}
