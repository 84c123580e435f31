/*
 * Supplies the sort keys, predicates and small helper classes that FieldNavigator's queries hand
 * to LINQ and search calls. Static Selectors work over list rows, targets and entries. Each nested
 * class holds fields that the caller sets before use, such as a target, a point, a map or the
 * player's position, and its methods read those fields. Distances are compared squared in the X–Z
 * plane, and Y serves only as a height band.
 */
using System.Numerics;
using p5rpc.lib.interfaces;
using p5r.accessibility.Native;
using static p5r.accessibility.Native.HitRecords;

namespace p5r.accessibility.Components.Navigation;

partial class FieldNavigator
{
    internal sealed partial record EdgeSet;

    private static class Selectors
    {
        /// <summary>
        /// Sort key that puts levers first (0), then doors and exits (1), then everything else (2).
        /// Lever is tested first, so a lever filed as a door still gets 0.
        /// </summary>
        public static int RowGroup(KeyValuePair<string, (float, Cat, Entry)> r) =>
            r.Value.Item3.Lever ? 0 : (r.Value.Item2 == Cat.Doors || r.Value.Item2 == Cat.Exits) ? 1 : 2;
        public static float RowDistance(KeyValuePair<string, (float, Cat, Entry)> r) => r.Value.Item1;
        public static Cat RowCategory(KeyValuePair<string, (float, Cat, Entry)> r) => r.Value.Item2;
        /// <summary>
        /// Accepts an action target only if it is not a door, has a TextId above 1 and a known pair
        /// point, passes IsRealName, and fails NoBodyStands.
        /// </summary>
        public static bool IsStandableAction(FieldTarget t) =>
            t.IsAction && !t.IsDoor && t.TextId > 1 && !float.IsNaN(t.PairX) && IsRealName(t.Name) && !NoBodyStands(t);
        public static RoutePlanner.Edge ActionEdge(FieldTarget t)
        {
            // A look point is set only for grapple actions whose LookX is known. Its height falls
            // back to the target's Y when AnchorY is NaN: with Y 120, that gives (LookX, 120,
            // LookZ).
            Vector3? look = t.TextId != GrappleAction || float.IsNaN(t.LookX)
                ? null
                : new Vector3(t.LookX, float.IsNaN(t.AnchorY) ? t.Y : t.AnchorY, t.LookZ);
            // The edge runs from the target's position to its pair point.
            return new RoutePlanner.Edge(t.Name, new Vector3(t.X, t.Y, t.Z), new Vector3(t.PairX, t.PairY, t.PairZ), look, -1);
        }
        public static bool CanPass(BeamLine.Beam b) => b.CanPass;
        public static DoorLine.Shut ShutOf((Entry, (float, float, float), DoorLine.Shut) d) => d.Item3;
        public static MovingLine.Box BoxOf((MovingLine.Box, FieldTarget) k) => k.Item1;
        public static IEnumerable<uint> FlagsOf(FieldTarget t) => t.Flags;
        /// <summary>
        /// An entry counts as an objective if its name is ObjectiveMark or the literal "Target", or
        /// if its Story flag is set.
        /// </summary>
        public static bool IsObjective(Entry e) => e.Name == ObjectiveMark || e.Name == "Target" || e.Story;
        public static bool Always(Entry e) => true;
        public static bool IsLever(Entry e) => e.Lever;
        public static bool NotRevealed(Entry e) => !e.Reveal.HasValue;
        /// <summary>
        /// Requires a non-null Goal that is absent from _whereAreas, as well as the " unexplored"
        /// name fragment.
        /// </summary>
        public static bool IsUnlistedUnexplored(Entry e) =>
            e.Name.Contains(" unexplored") && e.Goal is { } goal && !_whereAreas.Contains(goal);
        public static bool IsWayDown(Entry e) =>
            e.Name == "Escalator down" || e.Name == "Head Down" || e.Name == "Enter Mementos";
    }

    /// <summary>
    /// Decides whether an existing entry stands for target t under the given name, walk-in hit and
    /// lever proc. The caller fills all four fields first.
    /// </summary>
    private sealed class SameEntryMatch
    {
        public FieldTarget t; public string name; public int walkIn; public int leverProc;
        public bool PairMatches(FieldNavigator.Entry e)
        {
            if (t.IsAction)
            {
                var pr = e.Pair;
                bool samePair;
                // Pair points match within 200 units horizontally, since 40000 is 200 squared. An
                // entry with no pair matches only a target whose PairX is NaN.
                if (pr.HasValue) { var p = pr.GetValueOrDefault(); samePair = !float.IsNaN(t.PairX) && ((p.X - t.PairX) * (p.X - t.PairX) + (p.Z - t.PairZ) * (p.Z - t.PairZ)) < 40000f; }
                else samePair = float.IsNaN(t.PairX);
                // A NaN FaceX is passed as no facing.
                return samePair && ActionMerge.SameWay(e.Face, float.IsNaN(t.FaceX) ? null : (t.FaceX, t.FaceZ));
            }
            // Targets that are not actions skip the pair and facing tests.
            return true;
        }
        public bool Matches(FieldNavigator.Entry e)
        {
            // NPC entries never match. Unless the target is one object, at least one spot of the
            // entry must lie within 200 units of the target in X–Z.
            return e.Name == this.name && e.IsExit == t.IsExit && e.IsAction == t.IsAction
                && !e.IsNpc && PairMatches(e) && e.WalkInHit == walkIn && e.PuzzleRow == t.DigitRow
                && e.LeverProc == leverProc
                && (t.OneObject || e.Spots.Any(p => (p.Item1 - t.X) * (p.Item1 - t.X) + (p.Item3 - t.Z) * (p.Item3 - t.Z) < 40000f));
        }
    }

    /// <summary>
    /// Picks out story entries that stand apart from every objective in the list.
    /// </summary>
    private sealed class StoryFilter
    {
        public List<Entry> objectives;
        /// <summary>
        /// Near means some spot of some objective lies within 800 units of some spot of the entry
        /// (640000 is 800 squared). With an empty objective list nothing is near, so every story
        /// entry counts as lone.
        /// </summary>
        public bool NearObjective(FieldNavigator.Entry s) => objectives.Any(o => o.Spots.Any(a => s.Spots.Any(b => (a.Item1 - b.Item1) * (a.Item1 - b.Item1) + (a.Item3 - b.Item3) * (a.Item3 - b.Item3) < 640000f)));
        public bool IsLoneStory(FieldNavigator.Entry e) => e.Story && !NearObjective(e);
    }
    private sealed class MementosView
    {
        public MementosFloor.State s;
        public FieldNavigator.Here h;
        public WalkMap map;
        public Vector3 here;
        /// <summary>
        /// A point is seen if its Mementos piece is explored or it lies within 2000 units of the
        /// player (4e6 is 2000 squared). A negative piece index means no piece was found.
        /// </summary>
        public bool Seen(float x, float z) { int p = MementosFloor.PieceAt(s.Pieces, s.Half, x, z); return (p >= 0 && s.Explored.Contains(p)) || (x - h.X) * (x - h.X) + (z - h.Z) * (z - h.Z) <= 4e6f; }
        /// <summary>
        /// Probes the point and four neighbours 150 units away along each axis, so a point just
        /// past an explored edge still counts.
        /// </summary>
        public bool Near(float x, float z) { return Seen(x, z) || Seen(x + 150f, z) || Seen(x - 150f, z) || Seen(x, z + 150f) || Seen(x, z - 150f); }
        /// <summary>
        /// Takes the last open point in the band from PairNearCm below y to UnknownHereCm above it.
        /// If none is open, it falls back to the input point.
        /// </summary>
        public Vector3 Down(float x, float y, float z) => map.OpenPointsAt(x, z, y - PairNearCm, y + UnknownHereCm).Select(p => (Vector3?)p).LastOrDefault() ?? new Vector3(x, y, z);
        /// <summary>
        /// Returns null when DistancesFrom gives null for the player's position; otherwise
        /// StandNear chooses the spot within reach.
        /// </summary>
        public Vector3? Near(Vector3 at, float reach) { var f = map.DistancesFrom(here); return f == null ? null : MementosFloor.StandNear(map, f, at, reach); }
        public bool WeakWallLive(Vector3 w) { return Near(w.X, w.Z); }
        public bool BreakLive(Vector3 g) { return Near(g.X, g.Z); }
    }

    private sealed class MarkMatch
    {
        public FieldNavigator.Entry mark; public (float, float, float) p; public List<FieldNavigator.Entry> owned;
        /// <summary>
        /// Compares squared X–Z distance with r squared, so r acts as a plain radius.
        /// </summary>
        public bool Near(FieldNavigator.Entry e, float r) => e.Spots.Any(s => (s.Item1 - p.Item1) * (s.Item1 - p.Item1) + (s.Item3 - p.Item3) * (s.Item3 - p.Item3) < r * r);
        public bool SameNameNear(FieldNavigator.Entry e) => e.Name == mark.Name && Near(e, 800f);
        public bool DoorNear(FieldNavigator.Entry e) => e.IsDoor && Near(e, PairNearCm);
        public bool Owned(FieldNavigator.Entry e) => owned.Any(o => FieldNavigator.SameThing(e, o));
    }
    private sealed class PalaceView
    {
        public FieldNavigator.Here h; public HashSet<int> reachable; public WalkMap walk; public Vector3 joker; public int mine;
        /// <summary>
        /// The floor band includes Low and excludes High.
        /// </summary>
        public bool OnFloor(PalaceMap.Floor f) => h.Y >= f.Low && h.Y < f.High;
        /// <summary>
        /// Reachable islands are computed on the first call and cached in reachable, so a value
        /// assigned beforehand skips the search.
        /// </summary>
        public HashSet<int> Reachable() => reachable ??= RoutePlanner.Reachable(walk, joker, FieldNavigator.EdgesFor(h, walk));
        public Vector3? NearestOpen(float reach, Func<Vector3, bool> ok, float x, float z, PalaceMap.Floor floor)
        {
            Vector3? r = null; float best = float.MaxValue;
            // Scans a square grid reaching out reach units from (x, z) in steps of UnknownHereCm.
            // It keeps the open point nearest (x, z) that ok accepts, where a null ok accepts any
            // point, and returns null if none qualifies.
            for (float dx = -reach; dx <= reach; dx += UnknownHereCm)
                for (float dz = -reach; dz <= reach; dz += UnknownHereCm)
                    foreach (var p in walk.OpenPointsAt(x + dx, z + dz, floor.Low, floor.High))
                    {
                        float d = (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z);
                        if (d < best && (ok == null || ok(p))) { best = d; r = p; }
                    }
            return r;
        }
        /// <summary>
        /// Islands are looked up with a 20-unit tolerance. CanReach goes through Reachable, so its
        /// first call triggers the search.
        /// </summary>
        public bool OnMyIsland(Vector3 p) => walk.IslandOf(p, 20f) == mine;
        public bool CanReach(Vector3 p) => Reachable().Contains(walk.IslandOf(p, 20f));
    }
    private sealed class IconMatch
    {
        public PalaceMap.Icon i;
        /// <summary>
        /// Matches when a spot lies within 1000 units of the icon in X–Z.
        /// </summary>
        public bool NearIcon(FieldNavigator.Entry e) => e.Spots.Any(s => (s.Item1 - i.X) * (s.Item1 - i.X) + (s.Item3 - i.Z) * (s.Item3 - i.Z) < 1000f * 1000f);
        public bool IsWayNearIcon(FieldNavigator.Entry e) => (e.IsExit || e.IsDoor) && NearIcon(e);
    }
    private sealed class StairFinder
    {
        public RoomGuide.Spaces sp; public WalkMap.Room mine; public CorridorGuide.StairSet set;
        /// <summary>
        /// A stair is in the room if the space lookup returns mine, or if it lies in or within 200
        /// units beside that room.
        /// </summary>
        public bool InMyRoom(Vector3 s) => sp.Walk.SpaceAt(sp.Rooms, s) == mine || WalkMap.InOrBeside(mine, s, 200f);
        public bool StairInRoom((Vector3, int) p) => InMyRoom(p.Item1);
        /// <summary>
        /// Builds an entry with a single spot at the stair, named up or down by set.Up at the
        /// stair's index. Up must be non-null.
        /// </summary>
        public Entry StairEntry((Vector3, int) p) => new(set.Up![p.Item2] ? FieldNavigator.StairsUpName : FieldNavigator.StairsDownName, false,
            new List<(float, float, float)> { (p.Item1.X, p.Item1.Y, p.Item1.Z) }, false, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null,
            false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false);
    }

    private sealed class DoorSpotFinder
    {
        public (float, float, float) s;
        /// <summary>
        /// Tests X and Z separately against ZoneSameCm, which makes the match area a square rather
        /// than a circle.
        /// </summary>
        public bool SameSpot(FieldTarget t) => MathF.Abs(t.X - s.Item1) < ZoneSameCm && MathF.Abs(t.Z - s.Item3) < ZoneSameCm;
        /// <summary>
        /// Returns the first open point within 150 units above or below the spot's height, or null
        /// if there is none.
        /// </summary>
        public Vector3? OpenAt(float x, float z, WalkMap map) { foreach (var p in map.OpenPointsAt(x, z, s.Item2 - 150f, s.Item2 + 150f)) return p; return null; }
        /// <summary>
        /// Tries offsets of 150, DoorSideCm and then DoorZoneCm along (dx, dz), and stops at the
        /// first open point.
        /// </summary>
        public Vector3? OpenToward(float dx, float dz, WalkMap map) { foreach (float n in new[] { 150f, DoorSideCm, DoorZoneCm }) { var g = OpenAt(s.Item1 + dx * n, s.Item3 + dz * n, map); if (g != null) return g; } return null; }
        /// <summary>
        /// Steps back against the push direction, scaled by 1/len, at distances of 0,
        /// UnknownHereCm, 100 and 150.
        /// </summary>
        public Vector3? OpenBehind(WalkMap map, float pushX, float pushZ, float len) { foreach (float r in new[] { 0f, UnknownHereCm, 100f, 150f }) { var g = OpenAt(s.Item1 - pushX / len * r, s.Item3 - pushZ / len * r, map); if (g != null) return g; } return null; }
    }
    private sealed class ListContext
    {
        public FieldNavigator.Here h; public PalaceMap.Map map; public FieldNavigator.Cat cat;
        /// <summary>
        /// Measures from h to the entry's spot nearest h, in X–Z only.
        /// </summary>
        public float DistanceSquared(FieldNavigator.Entry e) { var p = e.Nearest(h); return (p.Item1 - h.X) * (p.Item1 - h.X) + (p.Item3 - h.Z) * (p.Item3 - h.Z); }
    }
    private sealed class SpotFilter
    {
        public WalkMap.Room mine; public ListContext list;
        /// <summary>
        /// When no room is set, no spot counts as in it.
        /// </summary>
        public bool InMyRoom((float x, float y, float z) p) => mine != null && WalkMap.InOrBeside(mine, new Vector3(p.x, p.y, p.z), 100f);
        /// <summary>
        /// Keeps the spots the map shows or that lie within 100 units of the player's room. For
        /// Exits it also drops spots for which SafeRoomUnmarked is true. The with expression
        /// returns a new record and leaves e unchanged.
        /// </summary>
        public Entry Trimmed(Entry e) => e with { Spots = e.Spots.Where(p => (list.map.Shows(p.Item1, p.Item2, p.Item3) || InMyRoom(p)) && (list.cat != FieldNavigator.Cat.Exits || !FieldNavigator.SafeRoomUnmarked(list.h, list.map, p))).ToList() };
    }

    private sealed partial class HitMatch
    {
        public (float, float, float) p; public Entry e; public LootSpots.Spot loot;
        /// <summary>
        /// Horizontal distance from the zone's centre to the spot.
        /// </summary>
        public float ZoneDistance(Hit t) => Vector2.Distance(t.Zone.Centre, new Vector2(p.Item1, p.Item3));
        public bool SameLevel(Hit t) => MathF.Abs(t.Y - p.Item2) < 200f;
        /// <summary>
        /// A circle zone needs an area, prompt 2, and a height within 200 units of the spot.
        /// </summary>
        public bool IsCircleZone(Hit t) => t.Zone.HasArea && t.Prompt == 2 && SameLevel(t);
        public bool ZoneAtSpot(Hit t) => ZoneDistance(t) < ZoneSameCm;
    }
}
