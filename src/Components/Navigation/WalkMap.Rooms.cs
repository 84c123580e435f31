/*
 * Splits a set of walkable grid nodes into rooms and leftover passages. Each node's clearance is
 * measured from the open edge of the floor. Connected high-clearance cores become rooms, which
 * grow outwards, lose small pieces and may be split apart. Stacked rooms, narrow rooms joined
 * without a door, and compact loops are then merged. The steps share one node array, its index
 * dictionary and an eight-slot neighbour table, and they pass rooms along as one int label per
 * node, which Assemble turns into a RoomMap with dense ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal sealed partial class WalkMap {
    /// <summary>
    /// Runs the steps in a fixed order: neighbours and edges, clearance, cores, growth, size
    /// filter, giant splitting, assembly, merges, passages, loop merging and passage links; later
    /// steps read the arrays built by earlier ones.
    /// </summary>
    private RoomMap BuildRooms(HashSet<Node> space, IReadOnlyList<Vector3> doors) {
        // Directions 0–3 are straight steps costing one cell; directions 4–7 are diagonals costing
        // about √2 cells, so with a 50 cm cell a diagonal costs 70.71.
        float Cost(int dir) => dir >= 4 ? _cell * 1.4142f : _cell;

        // Every later array (nb, clear, label) is indexed by a node's position in this array, and
        // index maps a node back to that position.
        Node[] nodes = space.ToArray();
        int count = nodes.Length;
        var index = new Dictionary<Node, int>(count);
        for (int n = 0; n < count; n++) {
            index[nodes[n]] = n;
        }

        // neighbour table: eight slots per node, -1 where the step leaves the walkable space
        var nb = new int[count * 8];
        // A node is an edge node when at least one of its eight steps leaves the space into floor
        // that Enclosed does not treat as a hole.
        var edge = new bool[count];
        // Keyed by cell and a 60-unit height band, so each off-map cell is probed once per band.
        var enclosedCache = new Dictionary<(int, int), bool>();
        for (int n = 0; n < count; n++) {
            int x = nodes[n].Cell % _w;
            int y = nodes[n].Cell / _w;
            float height = HeightOf(nodes[n]);
            for (int dir = 0; dir < 8; dir++) {
                var (dx, dy) = Dirs8[dir];
                int level = Neighbour(x + dx, y + dy, height);
                // A step counts only when Neighbour gives a level of zero or more and the
                // resulting node is in the space; otherwise the slot holds -1.
                int next = level >= 0 && index.TryGetValue(new Node((y + dy) * _w + x + dx, level), out int found) ? found : -1;
                nb[n * 8 + dir] = next;
                // The !edge[n] test comes first, so once a node is marked no further Enclosed
                // probes are made for it.
                if (next < 0 && !edge[n] && !Enclosed(x + dx, y + dy, height, space, enclosedCache)) {
                    edge[n] = true;
                }
            }
        }

        // clearance: walking distance from the nearest open edge
        var clear = new float[count];
        Array.Fill(clear, float.MaxValue);
        var queue = new PriorityQueue<int, float>();
        for (int n = 0; n < count; n++) {
            if (edge[n]) {
                // Edge nodes start at half a cell, the distance from a cell centre to its border;
                // with a 50 cm cell a straight neighbour gets 75 and a diagonal one about 95.7.
                clear[n] = _cell * 0.5f;
                queue.Enqueue(n, clear[n]);
            }
        }
        // Dijkstra with lazy deletion: a node may be queued several times, and entries whose
        // distance exceeds the stored best are stale and skipped.
        while (queue.TryDequeue(out int cur, out float dist)) {
            if (dist > clear[cur]) continue;
            for (int dir = 0; dir < 8; dir++) {
                int next = nb[cur * 8 + dir];
                if (next >= 0 && dist + Cost(dir) < clear[next]) {
                    clear[next] = dist + Cost(dir);
                    queue.Enqueue(next, clear[next]);
                }
            }
        }

        // room cores: connected cells with enough clearance
        var label = new int[count];
        Array.Fill(label, -1);
        int cores = 0;
        var stack = new Stack<int>();
        for (int n = 0; n < count; n++) {
            // Each unlabelled node with clearance of at least RoomCoreCm seeds a depth-first flood
            // over 8-connected core nodes, which all take the same label.
            if (clear[n] < RoomCoreCm || label[n] >= 0) continue;
            label[n] = cores;
            stack.Push(n);
            while (stack.TryPop(out int cur)) {
                for (int dir = 0; dir < 8; dir++) {
                    int next = nb[cur * 8 + dir];
                    if (next >= 0 && label[next] < 0 && clear[next] >= RoomCoreCm) {
                        label[next] = cores;
                        stack.Push(next);
                    }
                }
            }
            // Core labels run densely from 0 to cores - 1, which sizes the array used by the area
            // filter.
            cores++;
        }

        // grow each core outwards by its own width
        var grown = new float[count];
        Array.Fill(grown, float.MaxValue);
        for (int n = 0; n < count; n++) {
            if (label[n] >= 0) {
                grown[n] = 0f;
                // The queue is empty here because the clearance loop drained it, so it is reused
                // as a multi-source Dijkstra from every core node.
                queue.Enqueue(n, 0f);
            }
        }
        // Growth stops one cell beyond the core width; nodes out of reach of every core keep -1
        // and later fall into passages.
        float reach = RoomCoreCm + _cell;
        while (queue.TryDequeue(out int cur, out float dist)) {
            if (dist > grown[cur]) continue;
            for (int dir = 0; dir < 8; dir++) {
                int next = nb[cur * 8 + dir];
                float nextDist = dist + Cost(dir);
                // The strict comparison means a node equally far from two cores keeps the label
                // that reached it first, so each node takes the nearest core's label.
                if (next >= 0 && nextDist <= reach && nextDist < grown[next]) {
                    grown[next] = nextDist;
                    label[next] = label[cur];
                    queue.Enqueue(next, nextDist);
                }
            }
        }

        // rooms under 12 m² are dropped
        float cellM2 = _cell * _cell / 10000f;
        // Counts nodes per label; with a 50 cm cell each node is 0.25 m², so a room needs 48 nodes
        // to reach 12 m².
        var size = new int[cores];
        for (int n = 0; n < count; n++) {
            if (label[n] >= 0) size[label[n]]++;
        }
        for (int n = 0; n < count; n++) {
            if (label[n] >= 0 && size[label[n]] * cellM2 < 12f) label[n] = -1;
        }
        // Each width re-reads the current labels, so rooms created by one split can be split again
        // at a later width.
        foreach (float core in GiantCoresCm) {
            SplitGiants(label, nb, clear, core, cellM2);
        }

        // Stair merges run before narrow merges, and each Merge returns a freshly assembled map,
        // or the same map when nothing joins.
        RoomMap map = Assemble(label, nodes, index, nb, clear, null, doors);
        map = Merge(map, true, doors, nodes, index, nb, clear);
        map = Merge(map, false, doors, nodes, index, nb, clear);
        // Only Merge reads the passage node lists, so they are dropped before passages are rebuilt
        // on the merged map.
        foreach (Room room in map.Rooms) {
            foreach (Opening opening in room.Openings) {
                opening.PassageNodes = null;
            }
        }
        FindPassages(map, nodes, nb);
        // MergeLoops needs the passages just found, because its loop graph has both rooms and
        // passages as vertices.
        RoomMap result = MergeLoops(map, doors, nodes, index, nb, clear);
        foreach (Room room in result.Rooms) {
            foreach (Opening opening in room.Openings) {
                // The opening's contact node is looked up in the final map's passage index, so the
                // recorded passage id belongs to the returned map.
                if (opening.Contact >= 0 && result.PassageOf.TryGetValue(nodes[opening.Contact], out int passage)) {
                    opening.Passage = passage;
                }
            }
        }
        // Counts rooms together with describable passages; when real-world mode yields only one
        // such area, it is not flagged as a corridor.
        List<Room> described = result.Rooms.Concat(result.Passages.Where(p => p.Describable)).ToList();
        if (_realWorld && described.Count == 1) {
            described[0].Corridor = false;
        }
        return result;
    }

    // Splits rooms over GiantM2 whose cores at the given width fall apart into separate pieces.
    private void SplitGiants(int[] label, int[] nb, float[] clear, float core, float cellM2) {
        // Labels may have gaps after earlier splits, so the size array covers every value up to
        // the highest label.
        int count = label.Length;
        int maxLabel = -1;
        for (int n = 0; n < count; n++) {
            maxLabel = Math.Max(maxLabel, label[n]);
        }
        // With no labelled node at all there is nothing to split.
        if (maxLabel < 0) return;
        var size = new int[maxLabel + 1];
        for (int n = 0; n < count; n++) {
            if (label[n] >= 0) size[label[n]]++;
        }
        // New pieces take labels above every existing one so they never collide with rooms still
        // to be visited in this call.
        int nextLabel = maxLabel + 1;
        for (int room = 0; room <= maxLabel; room++) {
            // Only rooms strictly larger than GiantM2 are tested; smaller rooms keep their label.
            if (size[room] * cellM2 <= GiantM2) continue;
            var part = new Dictionary<int, int>();
            var stack = new Stack<int>();
            int parts = 0;
            for (int n = 0; n < count; n++) {
                // Pieces are 8-connected runs of this room's nodes whose clearance is at least the
                // given core width.
                if (label[n] != room || clear[n] < core || part.ContainsKey(n)) continue;
                part[n] = parts;
                stack.Push(n);
                while (stack.TryPop(out int cur)) {
                    for (int dir = 0; dir < 8; dir++) {
                        int next = nb[cur * 8 + dir];
                        if (next >= 0 && label[next] == room && clear[next] >= core && !part.ContainsKey(next)) {
                            part[next] = parts;
                            stack.Push(next);
                        }
                    }
                }
                parts++;
            }
            // A room whose wide nodes stay connected, or that has none, is left whole.
            if (parts < 2) continue;

            // Multi-source Dijkstra from every piece node, kept inside the room and within one
            // cell beyond the core width.
            var dist = new Dictionary<int, float>();
            var queue = new PriorityQueue<int, float>();
            foreach (int n in part.Keys) {
                dist[n] = 0f;
                queue.Enqueue(n, 0f);
            }
            float reach = core + _cell;
            while (queue.TryDequeue(out int cur, out float d)) {
                if (d > dist[cur]) continue;
                for (int dir = 0; dir < 8; dir++) {
                    int next = nb[cur * 8 + dir];
                    float nextDist = d + (dir < 4 ? _cell : _cell * 1.4142f);
                    if (next >= 0 && label[next] == room && nextDist <= reach
                        && (!dist.TryGetValue(next, out float old) || nextDist < old)) {
                        dist[next] = nextDist;
                        // Each reached node joins the piece that reaches it first at the lowest
                        // distance, as in the core growth of BuildRooms.
                        part[next] = part[cur];
                        queue.Enqueue(next, nextDist);
                    }
                }
            }

            var partSize = new int[parts];
            foreach (int p in part.Values) {
                partSize[p]++;
            }
            // The split goes ahead only when at least two pieces reach 12 m² each; otherwise the
            // room is kept whole rather than losing area.
            if (partSize.Count(c => c * cellM2 >= 12f) < 2) continue;
            for (int n = 0; n < count; n++) {
                if (label[n] == room) {
                    // Nodes of the room in a small piece, or out of reach of every piece, lose
                    // their label and become passage floor.
                    label[n] = part.TryGetValue(n, out int piece) && partSize[piece] * cellM2 >= 12f ? nextLabel + piece : -1;
                }
            }
            // Advances by every piece, kept or not, so piece labels stay unique.
            nextLabel += parts;
        }
    }

    // Rooms and passages joined in a loop that is only corridor texture merge into one room.
    private RoomMap MergeLoops(RoomMap map, IReadOnlyList<Vector3> doors, Node[] nodes, Dictionary<Node, int> index, int[] nb, float[] clear) {
        // Vertices 0 to rooms - 1 are rooms and the rest are passages offset by the room count.
        int rooms = map.Rooms.Count;
        int vertices = rooms + map.Passages.Count;
        var edges = new List<(int, int)>();
        foreach (Room room in map.Rooms) {
            foreach (Opening opening in room.Openings) {
                // An opening within 250 units of a door never counts as a link, so rooms joined
                // through doors are never merged as a loop.
                if (doors.Any(d => Near(d, opening.At, 250f))) continue;
                if (opening.ToRoom >= 0) {
                    // Room-to-room links appear from both sides, so only the side with the lower
                    // id adds the edge.
                    if (room.Id < opening.ToRoom) edges.Add((room.Id, opening.ToRoom));
                } else if (opening.Contact >= 0 && map.PassageOf.TryGetValue(nodes[opening.Contact], out int passage)) {
                    // A room with two openings into the same passage adds two parallel edges,
                    // which form a cycle and so are not bridges.
                    edges.Add((room.Id, rooms + passage));
                }
            }
        }
        // A cycle needs at least two edges.
        if (edges.Count < 2) return map;

        // Adjacency lists keep the edge index so the traversal can skip only the exact edge it
        // arrived by, not every edge to the parent.
        List<(int to, int edge)>[] adj = Enumerable.Range(0, vertices).Select(_ => new List<(int to, int edge)>()).ToArray();
        for (int e = 0; e < edges.Count; e++) {
            adj[edges[e].Item1].Add((edges[e].Item2, e));
            adj[edges[e].Item2].Add((edges[e].Item1, e));
        }
        int[] disc = Enumerable.Repeat(-1, vertices).ToArray();
        var low = new int[vertices];
        var bridge = new bool[edges.Count];
        int time = 0;

        // Tarjan's bridge search: disc is the visit order and low the earliest visit time
        // reachable through the subtree plus one back edge.
        void Visit(int vertex, int viaEdge) {
            disc[vertex] = low[vertex] = time++;
            foreach (var (to, edge) in adj[vertex]) {
                if (edge == viaEdge) continue;
                if (disc[to] < 0) {
                    Visit(to, edge);
                    low[vertex] = Math.Min(low[vertex], low[to]);
                    // When no vertex under to reaches back to vertex or above, removing this edge
                    // would disconnect to, so it is a bridge.
                    if (low[to] > disc[vertex]) bridge[edge] = true;
                } else {
                    // A visited neighbour reached by a different edge is a back edge, or a
                    // parallel edge, and lowers low.
                    low[vertex] = Math.Min(low[vertex], disc[to]);
                }
            }
        }

        for (int v = 0; v < vertices; v++) {
            if (disc[v] < 0) Visit(v, -1);
        }

        // Union-find without path compression or ranks; Find walks parent links to the root.
        int[] root = Enumerable.Range(0, vertices).ToArray();
        int Find(int vertex) {
            while (root[vertex] != vertex) vertex = root[vertex];
            return vertex;
        }
        Room At(int vertex) => vertex < rooms ? map.Rooms[vertex] : map.Passages[vertex - rooms];

        for (int e = 0; e < edges.Count; e++) {
            // Joining over every non-bridge edge groups the vertices into 2-edge-connected
            // components, the parts that lie on cycles.
            if (!bridge[e]) root[Find(edges[e].Item1)] = Find(edges[e].Item2);
        }
        // A component of two or more vertices is a loop, and it is merged only when its combined
        // cells pass CompactLoop.
        List<List<int>> loops = Enumerable.Range(0, vertices)
            .GroupBy(Find)
            .Where(g => g.Count() >= 2)
            .Select(g => g.ToList())
            .Where(members => CompactLoop(members.SelectMany(member => At(member).Cells)))
            .ToList();
        if (loops.Count == 0) return map;

        // Starts from the current room labels; passage nodes start at -1.
        var label = new int[nodes.Length];
        var levels = new Dictionary<int, int>();
        for (int n = 0; n < nodes.Length; n++) {
            label[n] = map.RoomOf.TryGetValue(nodes[n], out int roomId) ? roomId : -1;
        }
        foreach (Room room in map.Rooms) {
            levels[room.Id] = room.Levels;
        }
        for (int l = 0; l < loops.Count; l++) {
            // Loop labels start at 1000000, apart from room ids, which count up from 0, and a
            // merged loop keeps the highest level count of its members.
            levels[1000000 + l] = loops[l].Max(member => At(member).Levels);
            foreach (int vertex in loops[l]) {
                foreach (Node cell in At(vertex).Cells) {
                    // Both room and passage cells in the loop take the loop label, so passage
                    // floor inside the loop becomes part of the merged room.
                    label[index[cell]] = 1000000 + l;
                }
            }
        }
        // Assemble renumbers all labels densely, so loop rooms end up with ordinary ids.
        RoomMap merged = Assemble(label, nodes, index, nb, clear, levels, doors);
        foreach (Room room in merged.Rooms) {
            foreach (Opening opening in room.Openings) {
                opening.PassageNodes = null;
            }
        }
        // The assembled map holds only rooms, so passages are gathered again from the nodes the
        // merged rooms leave out.
        FindPassages(merged, nodes, nb);
        return merged;
    }

    // A loop is compact when it encloses little floor of its own and fills most of its bounding box.
    private bool CompactLoop(IEnumerable<Node> cells) {
        // Levels are collapsed, so stacked cells count as one grid pixel.
        List<(int x, int y)> pixels = cells.Select(c => (c.Cell % _w, c.Cell / _w)).Distinct().ToList();
        // The box gets a one-pixel empty margin on every side, so index 0 is always outside and
        // the flood below reaches all outer floor.
        int left = pixels.Min(p => p.x) - 1;
        int top = pixels.Min(p => p.y) - 1;
        int width = pixels.Max(p => p.x) - left + 2;
        int height = pixels.Max(p => p.y) - top + 2;
        var solid = new bool[width * height];
        foreach (var (x, y) in pixels) {
            solid[(y - top) * width + (x - left)] = true;
        }

        var outside = new bool[width * height];
        var stack = new Stack<int>();
        // A 4-connected flood from the corner marks every empty pixel reachable from outside the
        // shape.
        stack.Push(0);
        outside[0] = true;
        while (stack.TryPop(out int cur)) {
            int cx = cur % width;
            int cy = cur / width;
            foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }) {
                int nx = cx + dx;
                int ny = cy + dy;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                int next = ny * width + nx;
                if (!solid[next] && !outside[next]) {
                    outside[next] = true;
                    stack.Push(next);
                }
            }
        }

        float cellM2 = _cell * _cell / 10000f;
        // Holes are the empty pixels the outside flood cannot reach, the floor the loop encloses
        // without covering it.
        float holes = solid.Length - solid.Count(b => b) - outside.Count(b => b);
        float areaM2 = pixels.Count * cellM2;
        // The margin is removed, giving the tight bounding box area.
        float boxM2 = (width - 2) * (height - 2) * cellM2;
        // With 0.25 m² cells, a ring 8 pixels square around a 6×6 hole has 28 cells (7 m²) and 9
        // m² of holes, above 25% of 7 m², so it is not compact.
        return holes * cellM2 <= MathF.Min(0.25f * areaM2, 150f) && areaM2 <= 1200f && areaM2 + holes * cellM2 >= 0.6f * boxM2;
    }

    // Walkable cells left outside every room are grouped into passages.
    private void FindPassages(RoomMap map, Node[] nodes, int[] nb) {
        // Passage ids are assigned in order of discovery, starting from the passages the map
        // already holds.
        var stack = new Stack<int>();
        for (int n = 0; n < nodes.Length; n++) {
            if (map.RoomOf.ContainsKey(nodes[n]) || map.PassageOf.ContainsKey(nodes[n])) continue;
            int id = map.Passages.Count;
            // Passage Room ids are negative, -1 for passage 0 and -2 for passage 1, so they never
            // equal a room id.
            var passage = new Room { Id = -1 - id, Passage = true, Corridor = true };
            map.Passages.Add(passage);
            map.PassageOf[nodes[n]] = id;
            stack.Push(n);
            while (stack.TryPop(out int cur)) {
                passage.Cells.Add(nodes[cur]);
                for (int dir = 0; dir < 8; dir++) {
                    int next = nb[cur * 8 + dir];
                    // TryAdd both claims the node and tells whether it was new, so each node is
                    // pushed at most once.
                    if (next >= 0 && !map.RoomOf.ContainsKey(nodes[next]) && map.PassageOf.TryAdd(nodes[next], id)) {
                        stack.Push(next);
                    }
                }
            }
            float lowest = passage.Cells.Min(c => HeightOf(c));
            float highest = passage.Cells.Max(c => HeightOf(c));
            // Only passages of at least 10 m² whose floor spans less than 150 units of height are
            // measured and described.
            passage.Describable = passage.Cells.Count * _cell * _cell / 10000f >= 10f && highest - lowest < 150f;
            if (passage.Describable) {
                Measure(passage);
                // A long passage, at least twice as long as wide, or a sparse one filling under
                // 45% of its measure, is a corridor.
                passage.Corridor = passage.LengthM >= 2f * passage.WidthM || passage.Fill < 0.45f;
            } else {
                // Passages that are not described still get centre points and an X/Z bounding box.
                passage.Points = passage.Cells.Select(CentreOf).ToArray();
                passage.Bounds = (passage.Points.Min(p => p.X), passage.Points.Min(p => p.Z),
                                  passage.Points.Max(p => p.X), passage.Points.Max(p => p.Z));
            }
        }
    }

    // stairs: stacked rooms joined by a climb; otherwise narrow rooms joined without a door.
    private RoomMap Merge(RoomMap map, bool stairs, IReadOnlyList<Vector3> doors, Node[] nodes, Dictionary<Node, int> index, int[] nb, float[] clear) {
        // Union-find over room ids of this map, without path compression.
        int[] root = Enumerable.Range(0, map.Rooms.Count).ToArray();
        int Find(int room) {
            while (root[room] != room) room = root[room];
            return room;
        }

        var carried = new List<(int room, List<int> cells)>();
        foreach (Room room in map.Rooms) {
            foreach (Opening opening in room.Openings) {
                // A link through a passage counts only when that passage leads to exactly one
                // other room.
                int other = opening.ToRoom >= 0 ? opening.ToRoom : opening.LeadsTo.Count == 1 ? opening.LeadsTo[0] : -1;
                if (other < 0 || Find(other) == Find(room.Id)) continue;
                Room target = map.Rooms[other];
                // Stair joins need a passage with a rise of at least 100 and at most 150 m²,
                // between rooms that overlap in plan; narrow joins need two narrow rooms, a rise
                // under 100, a direct link or a passage of at most 4 m², and no door within 250.
                bool join = stairs
                    ? opening.ToRoom < 0 && MathF.Abs(opening.RiseCm) >= 100f && opening.PassageM2 <= 150f && Stacked(room, target)
                    : room.Narrow && target.Narrow && MathF.Abs(opening.RiseCm) < 100f
                      && (opening.ToRoom >= 0 || opening.PassageM2 <= 4f)
                      && !doors.Any(d => Near(d, opening.At, 250f));
                if (!join) continue;
                // Joining can link rooms already grouped through other openings, so the check
                // above uses Find on both sides.
                root[Find(other)] = Find(room.Id);
                // The joining passage's node indices are kept so its floor can be handed to the
                // merged room.
                if (opening.PassageNodes != null) {
                    carried.Add((room.Id, opening.PassageNodes));
                }
            }
        }
        // When no room was joined, the input map is returned unchanged.
        if (!Enumerable.Range(0, root.Length).Any(i => Find(i) != i)) return map;

        var label = new int[nodes.Length];
        for (int n = 0; n < nodes.Length; n++) {
            // Each room node takes its group's root id as label.
            label[n] = map.RoomOf.TryGetValue(nodes[n], out int roomId) ? Find(roomId) : -1;
        }
        foreach (var (owner, cells) in carried) {
            foreach (int cell in cells) {
                // Passage nodes take the owner group's label only when still unlabelled, so room
                // nodes are never relabelled.
                if (label[cell] < 0) label[cell] = Find(owner);
            }
        }
        var levels = new Dictionary<int, int>();
        foreach (IGrouping<int, Room> group in map.Rooms.GroupBy(x => Find(x.Id))) {
            // Stair groups count distinct floor bands of 250: floors at 0 and 300 round to bands 0
            // and 1, giving 2 levels; other groups keep their largest level count.
            levels[group.Key] = stairs
                ? group.Select(x => (int)MathF.Round(x.FloorY / 250f)).Distinct().Count()
                : group.Max(x => x.Levels);
        }
        return Assemble(label, nodes, index, nb, clear, levels, doors);
    }

    /// <summary>
    /// Turns per-node labels into a RoomMap: labels become dense ids in order of first node, and
    /// rooms are measured before openings and corridor flags are worked out.
    /// </summary>
    private RoomMap Assemble(int[] label, Node[] nodes, Dictionary<Node, int> index, int[] nb, float[] clear, Dictionary<int, int> levels, IReadOnlyList<Vector3> doors) {
        var map = new RoomMap { Space = new HashSet<Node>(nodes) };
        var idOf = new Dictionary<int, int>();
        var roomAt = new int[label.Length];
        for (int n = 0; n < label.Length; n++) {
            roomAt[n] = -1;
            if (label[n] < 0) continue;
            if (!idOf.TryGetValue(label[n], out int id)) {
                // The dictionary lookup takes the out value level from the levels dictionary when
                // present; missing or non-positive counts become 1.
                idOf[label[n]] = id = map.Rooms.Count;
                map.Rooms.Add(new Room {
                    Id = id,
                    Levels = levels != null && levels.TryGetValue(label[n], out int level) ? Math.Max(1, level) : 1
                });
            }
            roomAt[n] = id;
            map.Rooms[id].Cells.Add(nodes[n]);
            // A room's peak is the largest clearance of any node in it, half the widest open span
            // it contains.
            map.Rooms[id].PeakCm = MathF.Max(map.Rooms[id].PeakCm, clear[n]);
            map.RoomOf[nodes[n]] = id;
        }
        foreach (Room room in map.Rooms) {
            Measure(room);
            // Narrow is set before any openings are found, and later the corridor flag uses it.
            room.Narrow = room.PeakCm < RoomPeakCm;
        }
        foreach (Room room in map.Rooms) {
            // Openings are found only after every node has its room, because roomAt must be
            // complete to tell which room a neighbour belongs to.
            FindOpenings(room, map, nodes, index, nb, roomAt);
        }
        foreach (Room room in map.Rooms) {
            // Twice the peak clearance, in metres, is the room's widest span; with a peak of 150
            // cm it is 3 m, so 18 m² or more makes a narrow room a corridor.
            float wide = 2f * room.PeakCm / 100f;
            bool throughway = room.Openings.Count >= 2 && room.Openings.All(o => !doors.Any(d => Near(d, o.At, 250f)));
            // A narrow room also counts as a corridor when it has two or more openings and none
            // lies within 250 units of a door.
            room.Corridor = room.Narrow && (room.AreaM2 >= 2f * wide * wide || throughway);
        }
        return map;
    }

    /// <summary>
    /// Compares the plan cells of two rooms while ignoring level; on equal size a is treated as the
    /// smaller.
    /// </summary>
    private static bool Stacked(Room a, Room b) {
        Room smaller = a.Cells.Count <= b.Cells.Count ? a : b;
        var other = new HashSet<int>((ReferenceEquals(smaller, a) ? b : a).Cells.Select(c => c.Cell));
        // Rooms are stacked when at least StackedShare of the smaller room's cells lie over or
        // under cells of the other.
        return smaller.Cells.Count(c => other.Contains(c.Cell)) >= StackedShare * smaller.Cells.Count;
    }

    // An off-map step is enclosed when walkable floor lies within reach in all eight directions.
    private bool Enclosed(int i, int j, float y, HashSet<Node> space, Dictionary<(int, int), bool> cache) {
        // A step off the map grid is never enclosed, so the map border always counts as an open
        // edge.
        if (i < 0 || j < 0 || i >= _w || j >= _h) return false;
        // Heights are grouped in bands of 60, so later probes of the same cell in that band reuse
        // the first answer.
        var key = (j * _w + i, (int)MathF.Floor(y / 60f));
        if (cache.TryGetValue(key, out bool known)) return known;
        // The search distance in cells is truncated, so with a 50 cm cell a reach of 175 gives 3
        // steps.
        int reach = (int)(HoleReachCm / _cell);
        bool enclosed = true;
        foreach (var (dx, dy) in Dirs8) {
            bool hit = false;
            for (int step = 1; step <= reach && !hit; step++) {
                int x = i + dx * step;
                int z = j + dy * step;
                // Positions past the map border are skipped while the walk continues, so the step
                // does not stop the search in that direction.
                if (x < 0 || z < 0 || x >= _w || z >= _h) continue;
                float[] heights = _heights[z * _w + x];
                if (heights == null) continue;
                for (int level = 0; level < heights.Length && !hit; level++) {
                    // A hit needs a level within 60 of the probe height that is also part of the
                    // walkable space.
                    hit = MathF.Abs(heights[level] - y) <= 60f && space.Contains(new Node(z * _w + x, level));
                }
            }
            // One direction without floor within reach makes the step an open edge, so the
            // remaining directions are not checked.
            if (!hit) {
                enclosed = false;
                break;
            }
        }
        // The result is cached for this cell and height band before it is returned.
        return cache[key] = enclosed;
    }
}
