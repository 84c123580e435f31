/*
 * Turns one position per poll into reported wall openings. Each Step casts the caller's clear
 * function along eight fixed directions and keeps a Track per direction that follows the wall at a
 * steady range. A direction is reported when that range jumps past the wall's depth shortly after
 * the player walked beside it. A track must first be armed by walking far enough along its wall,
 * and after an opening it stays in a way state until a wall is hit again. Jumps, sudden rises and
 * slow climbs reset every track, and NotTold records why seen openings went unreported.
 */
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal sealed class OpeningRules
{
    /// <summary>
    /// RisePolls is how many recent heights the climb check spans; StillPolls is how many polls
    /// with a step under 2 cm clear AfterGap on all tracks, and the check uses ==, so it fires once
    /// per rest.
    /// </summary>
    internal const int RisePolls = 6;
    internal const int StillPolls = 4;
    private const float PastSin = 0.5f;
    private const float NearCos = 0.5f;

    /// <summary>
    /// Tracks follow Directions order, so index i in _tracks, _d and Directions is the same
    /// direction, and i and i + 4 point opposite ways.
    /// </summary>
    private readonly Track[] _tracks = Directions.Select(d => new Track { Dir = d }).ToArray();
    /// <summary>
    /// Scratch buffer for this poll's eight ranges, reused on every call.
    /// </summary>
    private readonly float[] _d = new float[8];
    private readonly Queue<float> _heights = new();
    /// <summary>
    /// Null after Reset, which makes the next Step its first poll.
    /// </summary>
    private Vector3? _last;
    private int _still;

    private sealed class Track
    {
        public Vector2 Dir;
        /// <summary>
        /// Line is the range of the wall being followed (NaN when none), Along is sideways walk
        /// while it is hit, Off is -1 while on the line and otherwise the sideways walk since the
        /// range fell away, Quiet and Dedupe count down by distance walked, and In sums sideways
        /// walk while a nearer wall shows.
        /// </summary>
        public float Wall = float.NaN, Line = float.NaN, Along, Far, Off = -1, Quiet, Prev = float.NaN, Dedupe, WayWalk, In;
        public bool Armed, InWay;
        /// <summary>
        /// When set, arming needs AlongCm of walking instead of StartCm and skips the wall-behind
        /// check.
        /// </summary>
        public bool AfterGap;
    }

    // Eighth-turn directions, counter-clockwise from +X, rounded to six places.
    internal static readonly Vector2[] Directions = Enumerable.Range(0, 8)
        .Select(i => new Vector2(MathF.Round(MathF.Cos(i * MathF.PI / 4), 6), MathF.Round(MathF.Sin(i * MathF.PI / 4), 6)))
        .ToArray();

    // One family of thresholds per travel mode. The caller names the mode; nothing picks.
    internal readonly record struct Tuning(
        float BlockMinCm, float BlockMaxCm, float BlockSpan, float AlongCm, float StartCm, float WidthCm, float DepthCm,
        float DepthPastCm, float QuietCm, float JumpCm, float RiseCm, float MaxRangeCm, float LineCm, float RampCm,
        float BehindCm, float DedupeCm, float WayCm, float RealAlongCm, float InwardCm);

    /// <summary>
    /// All distances are in cm; Car scales the same rules up for faster, wider travel.
    /// </summary>
    internal static readonly Tuning Foot = new(
        BlockMinCm: 250, BlockMaxCm: 700, BlockSpan: 1.0f, AlongCm: 300, StartCm: 30, WidthCm: 80,
        DepthCm: 200, DepthPastCm: 120, QuietCm: 600, JumpCm: 250, RiseCm: 50, MaxRangeCm: 1000,
        LineCm: 80, RampCm: 80, BehindCm: 100, DedupeCm: 150, WayCm: 150, RealAlongCm: 60, InwardCm: 150);

    internal static readonly Tuning Car = new(
        BlockMinCm: 600, BlockMaxCm: 2000, BlockSpan: 1.2f, AlongCm: 800, StartCm: 200, WidthCm: 300,
        DepthCm: 600, DepthPastCm: 400, QuietCm: 1500, JumpCm: 800, RiseCm: 150, MaxRangeCm: 3000,
        LineCm: 300, RampCm: 300, BehindCm: 400, DedupeCm: 600, WayCm: 1000, RealAlongCm: 400, InwardCm: 600);

    /// <summary>
    /// Beyonds are distances past the wall where realWay is probed, in order, stopping at the first
    /// hit; Signs gives the two sides Wide searches.
    /// </summary>
    private static readonly float[] Beyonds = [150, 300];
    private static readonly float[] Signs = [1, -1];

    internal (float a, float b, bool armed, float gap, bool way) State(Vector2 dir)
    {
        // Picks the track whose direction has the largest dot product with dir; on a tie the
        // stable sort keeps the earlier direction.
        var t = _tracks.OrderByDescending(x => Vector2.Dot(x.Dir, dir)).First();
        return (t.Line, t.Far, t.Armed, t.Off, t.InWay);
    }

    /// <summary>
    /// Yields each armed direction with the last range at which its wall was hit.
    /// </summary>
    internal IEnumerable<(Vector2 dir, float far)> Armed =>
        _tracks.Where(t => t.Armed).Select(t => (t.Dir, t.Wall));

    /// <summary>
    /// Returns every track to having no wall and forgets the position history, so the next Step
    /// counts as a first poll.
    /// </summary>
    internal void Reset()
    {
        foreach (var t in _tracks)
            t.Wall = t.Line = t.Prev = float.NaN;
        foreach (var t in _tracks)
            t.Along = t.Quiet = t.Far = t.Dedupe = t.WayWalk = t.In = 0;
        foreach (var t in _tracks)
            t.Off = -1;
        foreach (var t in _tracks)
            t.Armed = t.InWay = t.AfterGap = false;
        _last = null;
        _heights.Clear();
        _still = 0;
    }

    // Why the last poll did not say: "narrower than him" means the recess was there and too
    // narrow. Cleared each poll.
    internal readonly List<(Vector2 dir, string why)> NotTold = [];

    /// <summary>
    /// Returns the directions reported this poll; here uses X and Z as the ground plane and Y as
    /// height, and clear gives the range from a point along a direction.
    /// </summary>
    internal List<Vector2> Step(Vector3 here, Func<Vector3, Vector2, float> clear, in Tuning t,
        Func<Vector3, Vector3, bool>? realWay = null)
    {
        var told = new List<Vector2>();
        NotTold.Clear();
        var walk = Vector2.Zero;
        // A jump or a sudden rise since the last poll starts everything over.
        if (_last is { } previous)
        {
            walk = new Vector2(here.X - previous.X, here.Z - previous.Z);
            // With Foot, a step of 300 cm or a height change of 60 cm exceeds JumpCm 250 or RiseCm
            // 50 and resets.
            if (walk.Length() > t.JumpCm || MathF.Abs(here.Y - previous.Y) > t.RiseCm)
            {
                Reset();
                _last = here;
                // Reset emptied the queue, so climbs are measured from this height onward.
                _heights.Enqueue(here.Y);
                return told;
            }
        }
        // A climb spread over the last few polls starts everything over as well.
        _heights.Enqueue(here.Y);
        if (_heights.Count > RisePolls)
            _heights.Dequeue();
        // With Foot, heights 0, 10, 20, 30, 40 and 55 span 55 cm, more than RiseCm 50, so
        // everything resets.
        if (_heights.Max() - _heights.Min() > t.RiseCm)
        {
            Reset();
            _last = here;
            _heights.Enqueue(here.Y);
            return told;
        }
        // On a first poll no range history exists, so no opening may be reported.
        var first = _last is null;
        _last = here;

        var d = _d;
        for (var i = 0; i < 8; i++)
            d[i] = clear(here, _tracks[i].Dir);

        var narrowest = float.PositiveInfinity;
        // Opposite ranges add up to the width across the player on that axis, and block scales the
        // narrowest of the four axes. With Foot, ranges of 200 and 150 give block 350; open ground
        // clamps to 700.
        for (var i = 0; i < 4; i++)
            narrowest = MathF.Min(narrowest, d[i] + d[i + 4]);
        var block = Math.Clamp(narrowest * t.BlockSpan, t.BlockMinCm, t.BlockMaxCm);

        var was = walk.Length();
        // Unit step direction, or zero for steps of 1 cm or less.
        var g = was > 1 ? walk / was : Vector2.Zero;
        _still = was < 2 ? _still + 1 : 0;
        if (_still == StillPolls) foreach (var track in _tracks)
        {
            track.AfterGap = false;
        }
        for (var i = 0; i < 8; i++)
        {
            var track = _tracks[i];
            // These counters may go negative and then count as expired.
            if (track.Quiet > 0) track.Quiet -= was;
            if (track.Dedupe > 0) track.Dedupe -= was;
            // The part of the step at right angles to this direction, i.e. along the wall. For
            // direction +X and step (30, 40), lateral is 40.
            var parallel = walk - Vector2.Dot(walk, track.Dir) * track.Dir;
            var lateral = parallel.Length();
            var hit = d[i] < block;
            // Only where his step runs across this eighth is he walking along the wall it sees.
            var stepping = was > 1 && MathF.Abs(Vector2.Dot(g, track.Dir)) <= 0.5f;

            if (track.InWay)
            {
                // The way ends on a hit that is nearer than rest, on a range that falls back by
                // more than LineCm, or after WayCm of sideways walk.
                var rest = MathF.Max(t.DepthCm, MathF.Max(track.Line, track.Far) + t.DepthPastCm);
                track.WayWalk += lateral;
                // A range that drops back by more than a line: a wall is in view again.
                var steppingBack = float.IsFinite(track.Prev) && d[i] < track.Prev - t.LineCm;
                if (hit && (!(d[i] >= rest) || steppingBack || track.WayWalk >= t.WayCm))
                {
                    track.InWay = false;
                    // The wall found on leaving the way becomes the new line, with no walk along
                    // it yet.
                    track.Along = track.Far = track.In = 0;
                    track.Wall = track.Line = d[i];
                    track.Off = -1;
                }
                // Until a fourth poll at rest, prediction waits rather than re-arming at once.
                track.AfterGap = _still < StillPolls;
                track.Prev = d[i];
                continue;
            }

            if (hit)
            {
                if (float.IsNaN(track.Line) || MathF.Abs(d[i] - track.Line) <= t.LineCm)
                {
                    track.Line = d[i];
                    track.Off = -1;
                    track.In = 0;
                }
            }
            if (float.IsFinite(track.Line) && d[i] > track.Line + t.LineCm)
            {
                // Off starts at 0 on the first poll past the line, then grows by each sideways
                // step.
                track.Off = track.Off < 0 ? 0 : track.Off + lateral;
                track.In = 0;
            }
            else if (hit && float.IsFinite(track.Line) && d[i] < track.Line - t.LineCm)
            {
                // Signed sideways walk, the 2D cross product of the step with the direction; a
                // nearer wall replaces the line only after InwardCm of it.
                track.In += walk.X * -track.Dir.Y + walk.Y * track.Dir.X;
                if (MathF.Abs(track.In) >= t.InwardCm)
                {
                    track.Line = d[i];
                    track.Far = MathF.Min(track.Far, d[i]);
                    track.Off = -1;
                    track.In = 0;
                }
            }

            var past = MathF.Max(t.DepthCm, MathF.Max(track.Line, track.Far) + t.DepthPastCm);
            // An opening needs the range to fall away within RampCm of sideways walk and then
            // reach past.
            if (!first && track.Off >= 0 && track.Off <= t.RampCm && d[i] >= past)
            {
                var dir = track.Dir;
                // The way is a span of the ground over the rim, it has to be at least as wide
                // as the player's shoulders.
                // Past the end of the wall he stood beside: real ground there marks a way.
                var realGround = false;
                if (stepping && realWay != null && track.Along >= t.RealAlongCm)
                    foreach (var beyond in Beyonds)
                    {
                        var ahead = MathF.Min(d[i] - 10, MathF.Max(track.Line, track.Far) + beyond);
                        if (realWay(here, new Vector3(here.X + dir.X * ahead, here.Y, here.Z + dir.Y * ahead)))
                        {
                            realGround = true;
                            break;
                        }
                    }
                if (track.Armed || realGround)
                {
                    // stepping guarantees lateral is above zero, so the division only happens when
                    // it is defined.
                    var wide = stepping && Wide(here, dir, parallel / lateral, past, clear, in t);
                    if (!wide && stepping)
                        NotTold.Add((dir, "narrower than him"));
                    if (wide)
                    {
                        // Dedupe always blocks; Quiet blocks only when realWay found no ground.
                        var deduped = track.Dedupe > 0 || !realGround && track.Quiet > 0;
                        if (deduped)
                            NotTold.Add((dir, track.Dedupe > 0 ? "told just now by its neighbour" : $"quiet for {track.Quiet / 100:F1} m more"));
                        // Directions within 60 degrees of one already told this poll are not told
                        // again.
                        if (!deduped && !told.Any(o => Vector2.Dot(o, dir) > 0.5f))
                            told.Add(dir);
                        // A fork shows as two consecutive eighths' range jumps past together,
                        // and naming each in the same step is one opening heard twice.
                        foreach (var neighbour in _tracks.Where(o => Vector2.Dot(o.Dir, dir) > 0.5f))
                        {
                            // The dot test above 0.5 covers this track and its two 45-degree
                            // neighbours, not the 90-degree ones.
                            neighbour.Armed = false;
                            neighbour.Along = neighbour.Far = 0;
                            neighbour.Quiet = t.QuietCm;
                            neighbour.Dedupe = t.DedupeCm;
                        }
                    }
                }
                else if (stepping)
                    NotTold.Add((dir, track.AfterGap || track.Along < t.StartCm
                        ? $"walked {track.Along / 100:F1} m along its wall, not {(track.AfterGap ? t.AlongCm : t.StartCm) / 100:F1}; {track.Line:F0} to {d[i]:F0} cm"
                        : $"the wall he stood beside did not reach {t.BehindCm / 100:F1} m behind him; {track.Line:F0} to {d[i]:F0} cm"));
                // Told or not, the track now counts as inside the opening until a wall is hit
                // again.
                track.Armed = false;
                track.Along = track.Far = 0;
                track.Off = -1;
                track.InWay = true;
                track.WayWalk = 0;
                track.AfterGap = true;
                track.Prev = d[i];
                continue;
            }

            if (hit)
            {
                // Off its line for longer than a ramp: stop tracking the old wall and start the new one.
                if (track.Off > t.RampCm)
                {
                    track.Line = d[i];
                    track.Off = -1;
                    track.In = 0;
                }
                // Along grows with every sideways step while the wall is hit.
                track.Along += lateral;
                if (stepping)
                    track.Far = MathF.Max(track.Far - lateral, d[i]);
                track.Wall = d[i];
                // A fresh start only where he stood beside the wall it came off, and afterwards
                // only once he has walked far enough along it.
                if (!track.Armed)
                {
                    var near = !track.AfterGap;
                    // With Foot, a near track arms after 30 cm along a wall that WallBehind
                    // confirms, while one after a gap needs 300 cm.
                    if (track.Along >= (near ? t.StartCm : t.AlongCm) && (!near || WallBehind(here, track.Dir, g, d[i], clear, t)))
                        track.Armed = true;
                }
            }
            else if (!(track.Off >= 0 && track.Off <= t.RampCm))
            {
                track.Armed = false;
                track.Along = track.Far = 0;
                track.Line = float.NaN;
                track.Off = -1;
                // Losing a wall while moving makes the next arming need the longer walk.
                track.AfterGap = _still < StillPolls;
            }
            track.Prev = d[i];
        }
        return told;
    }

    // The same eighth, cast from a point behind him along his walk: the wall must be there too.
    private static bool WallBehind(Vector3 here, Vector2 dir, Vector2 walk, float d,
        Func<Vector3, Vector2, float> clear, in Tuning t)
    {
        // walk is the unit step direction; without movement there is no point behind to cast from.
        if (walk == Vector2.Zero)
            return false;
        var behind = new Vector3(here.X - walk.X * t.BehindCm, here.Y, here.Z - walk.Y * t.BehindCm);
        var wall = clear(behind, dir);
        // The wall must be hit from BehindCm back along the walk at a range within LineCm of the
        // current one.
        return wall > 0 && MathF.Abs(wall - d) <= t.LineCm;
    }

    private static bool Wide(Vector3 here, Vector2 dir, Vector2 walk, float need,
        Func<Vector3, Vector2, float> clear, in Tuning t)
    {
        // Even steps to each side, until the casts add up to the whole width or one falls short.
        var step = t.WidthCm / 8;
        // side starts at one step for the player's own cast. With Foot, step is 10 cm, and seven
        // more casts that reach need are required to make 80; one open side can supply them all
        // and skip the other.
        var side = step;
        foreach (var sign in Signs)
        {
            for (var reach = step; reach <= t.WidthCm && side < t.WidthCm; reach += step)
            {
                var p2 = new Vector3(here.X + sign * walk.X * reach, here.Y, here.Z + sign * walk.Y * reach);
                if (clear(p2, dir) < need) break;
                side += step;
            }
        }
        return side >= t.WidthCm;
    }

    internal static float RayToQuad(Vector2 o, Vector2 d, Vector2 a, Vector2 b, Vector2 c, Vector2 dd)
    {
        // c and dd are swapped so the ring runs around the quad's edges in order.
        var ring = new[] { a, b, dd, c };
        // A ray starting inside the quad has distance 0.
        if (Inside(o, ring)) return 0;
        var nearest = float.PositiveInfinity;
        for (var i = 0; i < 4; i++)
        {
            var p1 = ring[i];
            var edge = ring[(i + 1) % 4] - p1;
            var denom = d.X * edge.Y - d.Y * edge.X;
            // Edges parallel to the ray are skipped.
            if (MathF.Abs(denom) < 1e-6f) continue;
            var offset = p1 - o;
            var t = (offset.X * edge.Y - offset.Y * edge.X) / denom;
            var u = (offset.X * d.Y - offset.Y * d.X) / denom;
            // t is the distance along the ray in units of d's length, and u is the position on the
            // edge from 0 to 1; with no hit the result stays infinity.
            if (t >= 0 && u >= 0 && u <= 1 && t < nearest) nearest = t;
        }
        return nearest;
    }

    private static bool Inside(Vector2 p, Vector2[] ring)
    {
        var inside = false;
        // Even-odd test: each edge that straddles p's Y and crosses to the right of p flips the
        // result.
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            if (ring[i].Y > p.Y != ring[j].Y > p.Y &&
                p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        return inside;
    }
}
