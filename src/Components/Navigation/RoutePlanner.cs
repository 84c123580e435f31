using System.Numerics;

namespace p5r.accessibility.Components.Navigation
{
    // An edge is a doorway or ledge between two walkable islands: from the
    // `From` side you can get to the `To` side.
    internal static class RoutePlanner
    {
        /// <summary>
        /// Added once per door or drop taken, so a route with fewer actions wins unless the extra
        /// one saves more than 800 units of walking.
        /// </summary>
        private const float ActionCost = 800f;
        private const float Approach = 80f;
        private const int MaxActions = 12;

        // The actions from where you stand to the goal, in order; the last
        // step is the goal itself. Null when there is no way there.
        internal static List<Step> Plan(WalkMap map, Vector3 from, Vector3 goal, IReadOnlyList<Edge> edges)
        {
            // The start snaps with a 200 radius, while edge ends and the goal snap with SnapExtra
            // (300).
            var start = map.IslandOf(from, 200f);
            if (start < 0) return null;
            var goals = map.GoalIslands(goal, extraRadius: SnapExtra);
            if (goals.Contains(start)) return [new Step(goal, null, Vector2.Zero, goal)];

            var links = new List<(int way, int into, Edge e)>();
            foreach (var e in edges)
            {
                var f = map.IslandOf(e.From, SnapExtra);
                var t = map.IslandOf(e.To, SnapExtra);
                // Edges are one-way, From to To. An edge with an end on no island, or with both
                // ends on one island, is dropped.
                if (f >= 0 && t >= 0 && f != t) links.Add((f, t, e));
            }

            var dist = new Dictionary<int, float> { [start] = 0 };
            var via = new Dictionary<int, (int, Edge)>();
            var at = new Dictionary<int, Vector3> { [start] = from };
            var acts = new Dictionary<int, int> { [start] = 0 };
            var queue = new PriorityQueue<int, float>();
            queue.Enqueue(start, 0f);
            var found = -1;
            while (queue.TryDequeue(out var way, out var got))
            {
                // PriorityQueue cannot lower a priority, so older, costlier entries for an island
                // are left in and skipped here.
                if (got > dist[way]) continue;
                if (goals.Contains(way)) { found = way; break; }
                // Islands reached after 12 actions are not expanded, so longer routes return null.
                if (acts[way] >= MaxActions) continue;
                foreach (var (fromIsland, into, e) in links)
                {
                    if (fromIsland != way) continue;
                    // The flat walk from where you landed on this island to the edge, plus the
                    // action: 300 units of walking gives 300 + 800 = 1100.
                    var c = got + Flat(at[way], e.From) + ActionCost;
                    if (dist.TryGetValue(into, out var old) && old <= c) continue;
                    dist[into] = c;
                    via[into] = (way, e);
                    // Later walk costs from this island start at this edge's landing point.
                    at[into] = e.To;
                    acts[into] = acts[way] + 1;
                    queue.Enqueue(into, c);
                }
            }
            if (found < 0) return null;

            var steps = new List<Step> { new(goal, null, Vector2.Zero, goal) };
            // Follows `via` back from the goal, inserting at the front, so the steps run start to
            // goal.
            for (var way = found; way != start;)
            {
                var (prev, e) = via[way];
                if (e.Hit >= 0)
                    steps.Insert(0, new Step(e.From, e.Name, Vector2.Zero, e.To, Hit: e.Hit));
                else
                {
                    var d = new Vector2(e.To.X - e.From.X, e.To.Z - e.From.Z);
                    // If the two ends are within 1 unit of each other across the ground, Face
                    // stays zero.
                    d = d.LengthSquared() > 1f ? Vector2.Normalize(d) : Vector2.Zero;
                    steps.Insert(0, new Step(map.ToLedge(e.From, d.X, d.Y, Approach), e.Name, d, e.To, e.Anchor));
                }
                way = prev;
            }
            return steps;
        }

        // The islands you can reach from where you stand.
        internal static HashSet<int> Reachable(WalkMap map, Vector3 from, IReadOnlyList<Edge> edges)
        {
            var seen = new HashSet<int>();
            var start = map.IslandOf(from, 200f);
            if (start < 0) return seen;
            var links = new List<(int way, int into)>();
            foreach (var e in edges)
            {
                var f = map.IslandOf(e.From, SnapExtra);
                var t = map.IslandOf(e.To, SnapExtra);
                if (f >= 0 && t >= 0 && f != t) links.Add((f, t));
            }
            var stack = new Stack<int>();
            seen.Add(start);
            stack.Push(start);
            // Unlike Plan, this has no action cap, so it can hold islands that Plan finds no route
            // to.
            while (stack.TryPop(out var way))
                foreach (var (fromIsland, into) in links)
                    if (fromIsland == way && seen.Add(into)) stack.Push(into);
            return seen;
        }

        /// <summary>
        /// Height is ignored; only X and Z count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        private const float SnapExtra = 300f;
        // One way you can get from one island to another: through a doorway
        // (`Name`) or down a drop. `From` and `To` are on the two islands.
        // `Anchor` is where you stood facing the door; `Hit` is the door's
        // anchor-table slot, `-1` for a drop.
        internal sealed record Edge(string Name, Vector3 From, Vector3 To,
            Vector3? Anchor = null, int Hit = -1);
        // One thing to do. `Goal` is the spot; `Action` is what to do there,
        // or null to walk there; `Face` is which way to walk off a ledge.
        // `Land` is where that usually lands you. The last step is the goal
        // itself.
        internal sealed record Step(Vector3 Goal, string Action, Vector2 Face, Vector3 Land,
            Vector3? Anchor = null, int Hit = -1);
    }
}
