using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The ring of floor from which a talk prompt offers itself: the
/// shape the field draws a prompt's hit test as. A field has no
/// object to walk to, only this ring to walk into, and the prompt is
/// silent anywhere else.
/// </summary>
internal readonly record struct PromptZone(
    int Shape, int Mode, Vector2 Centre, float Radius,
    Vector2 C0, Vector2 C1, Vector2 C2, Vector2 C3,
    bool IsHook = false, float AnchorY = float.NaN)
{
    /// <summary>The shapes a zone takes.</summary>
    internal const int Circle = 1, Quad = 2, Ring = 3;

    /// <summary>The scan's own point: to where an opener has it go.</summary>
    internal const int ToPoint = -1;

    private const float EdgeCos = 0.5f;     // 60 deg off the leading edge
    private const float TalkCos = 0.342f;   // 70 deg off, either way
    private const float RingInner = 85f;
    private const float RingOuter = 115f;
    private const float ChestNear = 120f;

    /// <summary>
    /// How far above its point the world measures an anchor before it
    /// takes the anchor for a person standing higher than they are.
    /// </summary>
    private const float HighAnchorSlope = 0.6f;

    /// <summary>Whether the zone covers floor at all.</summary>
    internal bool HasArea => Shape is Circle or Quad or Ring;

    /// <summary>A talk ring around a person at (x, z).</summary>
    internal static PromptZone Around(float x, float z, float talkRadius = 0f) =>
        new(Ring, 1, new Vector2(x, z), talkRadius >= 105f ? talkRadius - 5f : RingOuter,
            default, default, default, default);

    /// <summary>A point to face, remembering the height it hangs at.</summary>
    internal static PromptZone Anchor(float x, float y, float z) =>
        Toward(x, z) with { IsHook = true, AnchorY = y };

    /// <summary>Whether an anchor sits too high above the player for its distance.</summary>
    internal bool AnchorHigh(float x, float y, float z) =>
        IsHook && !float.IsNaN(AnchorY) &&
        AnchorY - y > Vector2.Distance(new Vector2(x, z), Centre) * HighAnchorSlope;

    /// <summary>The circle a chest opens from.</summary>
    internal static PromptZone AChest(float x, float z) =>
        new(Circle, 1, new Vector2(x, z), ChestNear, default, default, default, default);

    /// <summary>Whether the player is close enough; a ring counts its hole too.</summary>
    internal bool Reaches(float x, float z)
    {
        if (Shape != Ring) return Contains(x, z);
        // Only the outer radius counts here, so the hole inside RingInner reaches too, unlike
        // Contains.
        return Vector2.Distance(new Vector2(x, z), Centre) < Radius;
    }

    /// <summary>Where to walk: the centre, or a ring's band on the player's side.</summary>
    internal Vector2 AimFrom(float x, float z)
    {
        if (Shape != Ring) return Centre;
        var away = Unit(new Vector2(x, z) - Centre);
        // 100 lies between RingInner and RingOuter. A player at the exact centre gets a zero
        // direction and is sent to the centre.
        return Centre + away * 100f;
    }

    /// <summary>A bare point to face, with no floor of its own.</summary>
    internal static PromptZone Toward(float x, float z) =>
        new(ToPoint, 1, new Vector2(x, z), 0f, default, default, default, default);

    internal bool Contains(float x, float z)
    {
        var p = new Vector2(x, z);
        return Shape switch
        {
            Circle => Vector2.Distance(p, Centre) < Radius,
            Quad => InTriangle(p, C0, C1, C2) || InTriangle(p, C1, C3, C2),
            Ring => Vector2.Distance(p, Centre) >= RingInner && Vector2.Distance(p, Centre) < Radius,
            ToPoint => true,
            _ => false,
        };
    }

    /// <summary>Contains, with all four corners of a margin-sized box inside.</summary>
    internal bool ContainsWell(float x, float z, float margin) =>
        Contains(x + margin, z + margin) && Contains(x - margin, z + margin) &&
        Contains(x + margin, z - margin) && Contains(x - margin, z - margin);

    /// <summary>
    /// The shape lives in the low bits and the mode above: Ring's
    /// five, or a quad's eight edge bits after the four corner bits.
    /// </summary>
    private uint Mask
    {
        get
        {
            var two = Mode & 0x7F;
            // A plain mode picks one bit: mode 1 gives 2, the face-the-centre bit, and mode 2
            // gives 4, the C0-C1 edge.
            if (Mode < 0x80) return 1u << (Mode & 31);
            // A mode of 0x80 or more keeps all four edge bits but drops the one its low bits name,
            // e.g. 0x83 gives 4|16|32.
            return (uint)((two == 2 ? 0 : 4) | (two == 3 ? 0 : 8) |
                          (two == 4 ? 0 : 16) | (two == 5 ? 0 : 32));
        }
    }

    private static Vector2 Unit(Vector2 v) =>
        v.LengthSquared() > 1e-6f ? Vector2.Normalize(v) : Vector2.Zero;

    private Vector2 EdgeWay(uint bit) => bit switch
    {
        4 => Unit((C0 + C1) * 0.5f - Centre),
        8 => Unit((C1 + C3) * 0.5f - Centre),
        16 => Unit((C3 + C2) * 0.5f - Centre),
        _ => Unit((C2 + C0) * 0.5f - Centre),
    };

    /// <summary>
    /// The exact facing gate: "is the object to my leading side" for
    /// the ring and its mode.
    /// </summary>
    internal bool FacingOk(float x, float z, float fx, float fz)
    {
        var leading = new Vector2(fx, fz);
        if (Shape == ToPoint)
            return Vector2.Dot(Centre - new Vector2(x, z), leading) > 0f;
        if (Shape == Ring)
            return Vector2.Dot(Unit(Centre - new Vector2(x, z)), leading) >= TalkCos;
        // A mode with no low bits set places no facing limit on circles and quads.
        if ((Mode & 0x7F) == 0)
            return true;
        if (Shape == Circle)
            return Mode != 1 || Vector2.Dot(Centre - new Vector2(x, z), leading) >= 0f;
        if (Shape != Quad)
            return true;

        var mask = Mask;
        // Quad bits are tried centre first, then each edge, and any one within 60 degrees passes.
        if ((mask & 2) != 0 && Vector2.Dot(Unit(Centre - new Vector2(x, z)), leading) >= EdgeCos)
            return true;
        foreach (var bit in new uint[] { 4, 8, 16, 32 })
            if ((mask & bit) != 0 && Vector2.Dot(EdgeWay(bit), leading) >= EdgeCos)
                return true;
        return false;
    }

    /// <summary>
    /// Where the field clamps the player's facing to make the prompt:
    /// toward the ring's centre when it is asking after the player
    /// itself or a lone person, otherwise onto whichever single face
    /// is its lead. Matching the face the field clamps to is what
    /// leaves the player still at the point: a player with that face
    /// in front has its every step change the result.
    /// </summary>
    internal Vector2? FaceFrom(float x, float z)
    {
        var way = Vector2.Zero;
        if (Shape is ToPoint or Circle or Ring)
        {
            // Any other circle leads with no way at all.
            if (Shape == Circle && Mode != 1) return null;
            // A player on the centre gets a zero way and so null.
            way = Unit(Centre - new Vector2(x, z));
        }
        else if (Shape == Quad)
        {
            if ((Mode & 0x7F) == 0) return null;
            var mask = Mask;
            if ((mask & 2) != 0)
                way = Unit(Centre - new Vector2(x, z));
            else
                foreach (var bit in new uint[] { 4, 8, 16, 32 })
                    if ((mask & bit) != 0) { way = EdgeWay(bit); break; }
        }
        return way == Vector2.Zero ? null : way;
    }

    /// <summary>
    /// The face the world lets the prompt on, from a ring's corners:
    /// the outward side of whichever edge carries the way. Walking
    /// under a prompt is no use to anyone, so an edge that way counts
    /// at an angle the ring can look from at all; 65 degrees either
    /// side, written down for the red point and now the order to
    /// cross.
    /// </summary>
    internal Vector2? SquareTo(Vector2 way, float minDeg)
    {
        if (Shape != Quad || way.LengthSquared() < 1e-6f) return null;
        way = Vector2.Normalize(way);

        // This is the quad's centroid. Each edge normal is flipped to point away from it.
        var outward = (C0 + C1 + C2 + C3) * 0.25f;
        Vector2? best = null;
        var bestDot = -2f;
        foreach (var (a, b) in new[] { (C0, C1), (C1, C3), (C3, C2), (C2, C0) })
        {
            var edge = b - a;
            // Edges shorter than 1 cm give no usable normal and are skipped.
            if (edge.LengthSquared() < 1f) continue;
            var perp = Vector2.Normalize(new Vector2(edge.Y, -edge.X));
            if (Vector2.Dot(perp, (a + b) * 0.5f - outward) < 0f) perp = -perp;
            var d = Vector2.Dot(perp, way);
            // On a tie the earlier edge in perimeter order wins.
            if (d <= bestDot) continue;
            best = perp;
            bestDot = d;
        }
        // The best face must lie within minDeg of the way, e.g. 65 degrees needs a dot above about
        // 0.423.
        return best != null &&
               bestDot > MathF.Cos(minDeg * MathF.PI / 180f) ? best : null;
    }

    /// <summary>
    /// Whether a straight walk of <paramref name="length"/> down
    /// <paramref name="way"/> from <paramref name="from"/> crosses an
    /// edge of a ring's quad: asked of a line rather than a sample so
    /// a player who begins on an edge still counts.
    /// </summary>
    internal bool CrossedBy(Vector2 from, Vector2 way, float length)
    {
        if (Shape != Quad || way.LengthSquared() < 1e-6f) return false;
        var to = from + Vector2.Normalize(way) * length;
        foreach (var (a, b) in new[] { (C0, C1), (C1, C3), (C3, C2), (C2, C0) })
            if (SegmentsCross(from, to, a, b)) return true;
        return false;
    }

    private static bool SegmentsCross(Vector2 p, Vector2 q, Vector2 a, Vector2 b)
    {
        static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;

        var r = q - p;
        var s = b - a;
        var den = Cross(r, s);
        // Parallel or collinear segments never count as crossing, even when they overlap.
        if (MathF.Abs(den) < 1e-6f) return false;
        var t = Cross(a - p, s) / den;
        var u = Cross(a - p, r) / den;
        // Both ends are inclusive, so a walk starting or ending on an edge crosses it.
        return t is >= 0f and <= 1f && u is >= 0f and <= 1f;
    }

    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        static float Side(Vector2 p, Vector2 u, Vector2 v) =>
            (p.X - v.X) * (u.Y - v.Y) - (u.X - v.X) * (p.Y - v.Y);

        var d1 = Side(p, a, b);
        var d2 = Side(p, b, c);
        var d3 = Side(p, c, a);
        var neg = d1 < 0 || d2 < 0 || d3 < 0;
        var pos = d1 > 0 || d2 > 0 || d3 > 0;
        // A point on a side has a zero term and counts as inside, so the diagonal between the two
        // triangles is covered.
        return !(neg && pos);
    }
}
