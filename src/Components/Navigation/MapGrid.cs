using System.Drawing;

namespace p5r.accessibility.Components.Navigation;

/// <summary>The fixed map grid and what it says about a map. Plain maths, no game or hook access.</summary>
internal static class MapGrid {
    private static readonly string[] SideNames = ["north", "east", "south", "west"];
    /// <summary>
    /// The map's longest side splits into this many squares. 6000 cm gives 60 m / 20 = 3 m a
    /// square.
    /// </summary>
    internal const int Across = 20;
    internal const int MaxMeters = 10;
    // Share of the square an all-floor block must span before an area reads as wide.
    private const float WideBlock = 0.6f;
    // A wide part smaller than this share of the square is described by its sides.
    private const float WallShare = 0.15f;

    /// <summary>One square is this many in-game metres, sized by the map's longest side.</summary>
    internal static int SquareMeters(float longestSideCm) =>
        Math.Clamp((int)MathF.Round(longestSideCm / 100f / Across), 1, MaxMeters);

    /// <summary>Square 0 is centred half a square in from the map's minimum corner.</summary>
    internal static (float X, float Y) Origin(int minX, int minY, float sq) =>
        (minX + sq / 2f, minY + sq / 2f);

    /// <summary>
    /// MathF.Round takes halves to even, while SquareOf always takes them up.
    /// </summary>
    internal static (float X, float Y) SnapTo(float px, float py, float gx, float gy, float sq) =>
        (gx + MathF.Round((px - gx) / sq) * sq, gy + MathF.Round((py - gy) / sq) * sq);

    /// <summary>
    /// For c = 10 and sq = 3: At = floor(8.5) = 8, Size = 3.
    /// </summary>
    internal static (int At, int Size) Span(float c, float sq) =>
        ((int)MathF.Floor(c - sq / 2f), Math.Max(1, (int)MathF.Ceiling(sq)));

    /// <summary>
    /// For g = 0, sq = 4, p = 6: floor(1.5 + 0.5) = 2.
    /// </summary>
    internal static int SquareOf(float p, float g, float sq) =>
        (int)MathF.Floor((p - g) / sq + 0.5f);

    /// <summary>The size a square reads as, in in-game metres.</summary>
    internal static string SizeWords(float eastWestM, float northSouthM) {
        // Rounded but never below 1, so a short side never reads as 0 m.
        int ew = Math.Max(1, (int)MathF.Round(eastWestM));
        int ns = Math.Max(1, (int)MathF.Round(northSouthM));
        float shorter = MathF.Min(eastWestM, northSouthM);
        float longer = MathF.Max(eastWestM, northSouthM);
        // A corridor is at most 3 m across and at least three times as long: 2 by 7 is a corridor,
        // 3 by 8 is a room.
        if (shorter <= 3 && longer >= 3 * shorter)
            return eastWestM >= northSouthM
                ? $"Corridor, about {Meters(ew)} east to west."
                : $"Corridor, about {Meters(ns)} north to south.";
        return $"Room, about {Meters(ew)} east to west and {ns} north to south.";
    }

    private static string Meters(int m) => m == 1 ? "1 meter" : $"{m} meters";

    internal readonly record struct Part(int Count, float Cx, float Cy, bool North, bool East, bool South, bool West, bool Wide);
    /// <summary>
    /// What the grid says about one area. Parts come biggest first.
    /// Drawn counts every square marked in the area, Hidden the marked ones still hidden.
    /// Door is set when any marked square passes the door test.
    /// </summary>
    internal sealed record Square(int N, IReadOnlyList<Part> Parts, int Drawn, int Hidden, bool Door);

    /// <summary>
    /// Reads an n by n block of the grid. The floor squares are split into connected parts; each
    /// part notes which sides the floor runs on past the block, where its centre lies and whether
    /// it is wide. Small parts that touch no side are dropped.
    /// </summary>
    internal static Square Read(int x0, int y0, int n, Func<int, int, bool> floor, Func<int, int, bool> drawn, Func<int, int, bool> hidden, Func<int, int, bool> door) {
        bool[] open = new bool[n * n];
        int marked = 0, unrevealed = 0;
        bool beyond = false;
        for (int dy = 0; dy < n; dy++)
            for (int dx = 0; dx < n; dx++) {
                int x = x0 + dx, y = y0 + dy;
                open[dy * n + dx] = floor(x, y);
                if (!drawn(x, y)) continue;
                marked++;
                if (hidden(x, y)) unrevealed++;
                // Once a door is found, door is not asked again.
                if (!beyond && door(x, y)) beyond = true;
            }

        var parts = new List<Part>();
        var seen = new bool[n * n];
        var queue = new Queue<int>();
        var members = new List<int>();
        // For n = 20 a part needs 4 squares to count on its own. Below n = 20 the floor of 2
        // applies.
        int minimum = Math.Max(2, n * n / 100);
        for (int start = 0; start < open.Length; start++) {
            if (!open[start] || seen[start]) continue;
            seen[start] = true;
            queue.Enqueue(start);
            members.Clear();
            long sx = 0, sy = 0;
            bool edgeN = false, edgeS = false, edgeW = false, edgeE = false;
            while (queue.Count > 0) {
                int at = queue.Dequeue();
                int x = at % n, y = at / n;
                members.Add(at);
                sx += x; sy += y;
                // These look one square outside the block, so floor must answer for coordinates
                // past the block. Row 0 is the north side, with y growing southward.
                if (y == 0 && floor(x0 + x, y0 - 1)) edgeN = true;
                if (y == n - 1 && floor(x0 + x, y0 + n)) edgeS = true;
                if (x == 0 && floor(x0 - 1, y0 + y)) edgeW = true;
                if (x == n - 1 && floor(x0 + n, y0 + y)) edgeE = true;
                if (x > 0) Visit(at - 1);
                if (x < n - 1) Visit(at + 1);
                if (y > 0) Visit(at - n);
                if (y < n - 1) Visit(at + n);
            }
            int size = members.Count;
            // A small fragment that leads nowhere says nothing to the player, so drop it.
            if (size < minimum && !(edgeN || edgeE || edgeS || edgeW)) continue;
            bool wide = Wide(x0, y0, n, members, floor);
            // Adding 0.5 puts the centre in the middle of its squares, in block units from 0 to n.
            parts.Add(new Part(size, (float)sx / size + 0.5f, (float)sy / size + 0.5f,
                edgeN, edgeE, edgeS, edgeW, wide));
        }
        // Biggest first. List.Sort is unstable, so equal-sized parts have no set order.
        parts.Sort((a, b) => b.Count.CompareTo(a.Count));
        // Squares are marked seen when queued, so none is queued twice.
        void Visit(int at) { if (open[at] && !seen[at]) { seen[at] = true; queue.Enqueue(at); } }
        return new Square(n, parts, marked, unrevealed, beyond);
    }

    /// <summary>
    /// Whether the area is wide rather than narrow. The area is grown over floor up to one block
    /// out each way, and it is wide when an all-floor block at least WideBlock of the block across
    /// fits in it and overlaps the block.
    /// </summary>
    private static bool Wide(int x0, int y0, int n, List<int> members, Func<int, int, bool> floor) {
        // The block sits in the middle of a grid three blocks across, so growth can reach one
        // block out each way; for n = 10 that is a 30 by 30 grid and a 6 square test block.
        int pad = n, w = n + 2 * pad, size = Math.Max(1, (int)MathF.Ceiling(WideBlock * n));
        // Floor (1) or not (-1) around the area, looked up only when reached.
        var at = new sbyte[w * w]; var mine = new bool[w * w]; var queue = new Queue<int>();
        void Join(int i) {
            if (mine[i]) return;
            // A zero entry means not looked up yet, so floor is asked at most once for each cell,
            // and only for cells the growth reaches.
            if (at[i] == 0) at[i] = floor(x0 - pad + i % w, y0 - pad + i / w) ? (sbyte)1 : (sbyte)-1;
            if (at[i] != 1) return;
            mine[i] = true; queue.Enqueue(i);
        }
        foreach (int m in members) { int s = (m / n + pad) * w + m % n + pad; mine[s] = true; at[s] = 1; queue.Enqueue(s); }
        while (queue.Count > 0) {
            int i = queue.Dequeue(), x = i % w, y = i / w;
            if (x > 0) Join(i - 1);
            if (x < w - 1) Join(i + 1);
            if (y > 0) Join(i - w);
            if (y < w - 1) Join(i + w);
        }
        // The largest all-floor square ending at each cell; enough if one overlaps the block.
        var span = new int[w * w];
        for (int yy = 0; yy < w; yy++)
            for (int xx = 0; xx < w; xx++) {
                int i = yy * w + xx;
                if (!mine[i]) continue;
                // Standard largest-square pass: a cell's value is the side of the biggest
                // all-floor square with its bottom-right corner there. Cells outside the grown
                // area stay 0 and stop it.
                span[i] = xx == 0 || yy == 0 ? 1 : 1 + Math.Min(span[i - 1], Math.Min(span[i - w], span[i - w - 1]));
                // The square ending here covers columns xx - size + 1 to xx, so these tests keep
                // only squares that share at least one cell with the block.
                if (span[i] >= size && xx >= pad && xx - size + 1 < pad + n
                    && yy >= pad && yy - size + 1 < pad + n) return true;
            }
        return false;
    }

    /// <summary>Whether the area is still fogged: most of what the table draws there is hidden.</summary>
    internal static bool Unexplored(Square s) => s.Drawn > 0 && s.Hidden * 2 > s.Drawn;

    /// <summary>Nothing in the area is marked.</summary>
    internal static bool Empty(Square s) => s.Drawn == 0;

    /// <summary>A single part, and that one wide.</summary>
    internal static bool RoomLike(Square s) => s.Parts.Count == 1 && !Narrow(s.Parts[0]);

    private static bool Narrow(Part p) => !p.Wide;

    /// <summary>What an area reads as in plain speech.</summary>
    internal static string Words(Square s) {
        if (s.Parts.Count == 0) return Empty(s) ? "Edge of the map." : "Wall.";
        // A narrow part, or a wide one under WallShare of the block, is read by its sides.
        if (s.Parts.Count == 1 && (!s.Parts[0].Wide || s.Parts[0].Count < WallShare * s.N * s.N)) {
            // Which of a part's sides the floor runs on past, in the order named above.
            var p = s.Parts[0];
            bool[] sides = [p.North, p.East, p.South, p.West];
            if (!Narrow(p)) {
                // A wide part: the sides it stops at are walls.
                var gaps = Enumerable.Range(0, 4).Where(k => !sides[k]).Select(k => SideNames[k]).ToList();
                return gaps.Count switch {
                    0 => "Floor.",
                    1 => $"Floor, wall {gaps[0]}.",
                    4 => "Floor, walled in.",
                    _ => "Floor, walls " + And(gaps) + ".",
                };
            }
            // A narrow part: the sides it runs on past are its ends.
            var blocked = Enumerable.Range(0, 4).Where(k => sides[k]).Select(k => SideNames[k]).ToList();
            return blocked.Count switch {
                0 => "Floor, walled in.",
                1 => $"Corridor from the {blocked[0]}, dead end.",
                2 => $"Corridor, {blocked[0]} to {blocked[1]}.",
                _ => "Corridor, " + And(blocked) + ".",
            };
        }
        // One large wide part: say where it lies.
        if (s.Parts.Count == 1) {
            string place = Way(s, s.Parts[0]);
            // A one-word direction reads as an edge and a two-word one as a corner.
            return place == "in the middle" ? "Floor in the middle, walls round it."
                : !place.Contains(' ') ? $"Floor along the {place} edge."
                : $"Floor in the {place} corner.";
        }
        // Each kind of part reads once per place it takes up.
        var segments = new List<(string Kind, string Way)>();
        foreach (var r in s.Parts) {
            var segment = (Narrow(r) ? "corridor" : "floor", Way(s, r));
            // Tuples compare by value, so a repeated kind and place is said once.
            if (!segments.Contains(segment)) segments.Add(segment);
        }
        // GroupBy keeps kinds in the order first seen.
        string list = string.Join(", ", segments.GroupBy(e => e.Item1)
                        .Select(g => g.Key + " " + And(g.Select(e => e.Item2).ToList())));
        // Only reached with two or more parts, so a single segment means several parts collapsed
        // to one kind and place.
        string divide = segments.Count == 1 ? "split by a wall"
                      : s.Parts.Count == 2 ? "a wall between" : "walls between";
        return char.ToUpperInvariant(list[0]) + list[1..] + $", {divide}.";
    }

    private static string Way(Square s, Part p) {
        float mid = s.N / 2f, x = p.Cx - mid, y = p.Cy - mid;
        // The centre counts as the middle when it is within n / 8 of the block's centre; for n =
        // 16 that is 2 squares.
        return x * x + y * y < s.N * s.N / 64f ? "in the middle" : Compass.Toward(x, y);
    }

    /// <summary>
    /// Two or more words read "a, b and c"; one word stands alone.
    /// </summary>
    private static string And(List<string> words) => words.Count >= 2
        ? string.Join(", ", words.Take(words.Count - 1)) + " and " + words[^1] : string.Concat(words);
}
