namespace p5r.accessibility.Components.Navigation;

/// <summary>What the map is made of, pixel by pixel, read out of the game's own picture of it.
/// The geometry is taken here - walls, doorways, what is inside each room - and walking and speaking
/// it are done by the same code as everywhere else. The drawing cannot then disagree with what the
/// sentences say about it, because they are both read from the same grid.</summary>
internal sealed class MapDrawing
{
    internal const byte Outside = 0, Floor = 1, Line = 2, Door = 3;

    internal readonly int Width, Height;

    /// <summary>
    /// One byte per pixel, row by row, at y * Width + x.
    /// </summary>
    private readonly byte[] _class;

    /// <summary>
    /// At most this many pixels are filled per row on each side of a doorway.
    /// </summary>
    private const int DoorReach = 10;

    /// <summary>Takes a DXT5 DDS picture of the map apart into what each of its pixels is made of,
    /// then closes its doorways up.</summary>
    /// <returns>The reconstructed map, or null when this is not a DXT5 picture it can read.</returns>
    internal static MapDrawing? FromDds(byte[] dds)
    {
        // 128 bytes is the magic plus the header. Height sits at byte 12, width at 16, and the
        // FourCC at 84.
        if (dds.Length < 128 || dds[0] != (byte)'D' || dds[1] != (byte)'D' || dds[2] != (byte)'S' || dds[3] != (byte)' ')
            return null;
        var height = BitConverter.ToInt32(dds, 12);
        var width = BitConverter.ToInt32(dds, 16);
        if (dds[84] != (byte)'D' || dds[85] != (byte)'X' || dds[86] != (byte)'T' || dds[87] != (byte)'5')
            return null;
        // DXT5 packs 4×4 blocks, so sizes must be multiples of four. The 4096 cap keeps the pixel
        // and byte counts within int.
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096 || (width & 3) != 0 || (height & 3) != 0)
            return null;
        int blocksWide = width / 4, blocksHigh = height / 4;
        // 16 bytes a block: 8 of alpha, 8 of colour. Example: 256×256 needs 64·64·16 + 128 = 65664
        // bytes.
        if (dds.Length < 128 + blocksWide * blocksHigh * 16) return null;

        var cls = new byte[width * height];
        Span<byte> alpha = stackalloc byte[8];
        Span<int> red = stackalloc int[4];
        Span<int> green = stackalloc int[4];
        Span<int> blue = stackalloc int[4];
        for (int by = 0; by < blocksHigh; by++)
        for (int bx = 0; bx < blocksWide; bx++)
        {
            var block = 128 + (by * blocksWide + bx) * 16;
            byte a0 = dds[block], a1 = dds[block + 1];
            alpha[0] = a0;
            alpha[1] = a1;
            // a0 > a1 gives eight interpolated alphas. Otherwise there are six, plus 0 and 255.
            // Example: a0 = 255, a1 = 0 gives 218 as the next value.
            if (a0 > a1)
            {
                for (int i = 1; i < 7; i++) alpha[i + 1] = (byte)(((7 - i) * a0 + i * a1) / 7);
            }
            else
            {
                for (int i = 1; i < 5; i++) alpha[i + 1] = (byte)(((5 - i) * a0 + i * a1) / 5);
                alpha[6] = 0;
                alpha[7] = 255;
            }
            ulong alphaBits = 0;
            for (int i = 0; i < 6; i++) alphaBits |= (ulong)dds[block + 2 + i] << (8 * i);

            var c0 = (ushort)(dds[block + 8] | dds[block + 9] << 8);
            var c1 = (ushort)(dds[block + 10] | dds[block + 11] << 8);
            Rgb(c0, out red[0], out green[0], out blue[0]);
            Rgb(c1, out red[1], out green[1], out blue[1]);
            // DXT5 colour always takes the four-colour form, so c0 and c1 are not compared.
            // Example: red 255 and 0 give 170 and 85.
            red[2] = (2 * red[0] + red[1]) / 3;
            green[2] = (2 * green[0] + green[1]) / 3;
            blue[2] = (2 * blue[0] + blue[1]) / 3;
            red[3] = (red[0] + 2 * red[1]) / 3;
            green[3] = (green[0] + 2 * green[1]) / 3;
            blue[3] = (blue[0] + 2 * blue[1]) / 3;
            var colorBits = dds[block + 12] | (uint)dds[block + 13] << 8 | (uint)dds[block + 14] << 16 | (uint)dds[block + 15] << 24;

            for (int p = 0; p < 16; p++)
            {
                // Pixel p is row p/4, column p%4 of the block. It has three alpha bits and two
                // colour bits.
                int a = alpha[(int)(alphaBits >> (3 * p) & 7)];
                var ci = (int)(colorBits >> (2 * p) & 3);
                cls[(by * 4 + p / 4) * width + bx * 4 + p % 4] = Classify(red[ci], green[ci], blue[ci], a);
            }
        }

        var drawing = new MapDrawing(width, height, cls);
        // Callers always get doorways already closed.
        drawing.CloseDoorways();
        return drawing;
    }

    private MapDrawing(int w, int h, byte[] cls)
    {
        Width = w;
        Height = h;
        _class = cls;
    }

    /// <summary>What the pixel at these coordinates is made of. Outside the picture is outside the place.</summary>
    internal byte At(int x, int y) =>
        (uint)x >= (uint)Width || (uint)y >= (uint)Height ? Outside : _class[y * Width + x];
    /// <summary>The bounding box of what is drawn, in pixels - where the place's outline is, which is not
    /// the same as the corners of the image, which are blank.</summary>
    internal (int MinX, int MinY, int MaxX, int MaxY)? DrawnBounds()
    {
        int minX = Width, minY = Height, maxX = -1, maxY = -1;
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
            if (_class[y * Width + x] != Outside)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        // Null when nothing is drawn.
        return maxX < 0 ? null : (minX, minY, maxX, maxY);
    }

    /// <summary>A 565 colour spread out to eight bits a channel.</summary>
    private static void Rgb(ushort c, out int r, out int g, out int b)
    {
        // Example: 31 becomes 255, 16 becomes 131.
        r = (c >> 11 & 31) * 255 / 31;
        g = (c >> 5 & 63) * 255 / 63;
        b = (c & 31) * 255 / 31;
    }

    /// <summary>What the picture is made of at a spot, from its colour and how opaque it is: too faint
    /// is outside, yellow is a doorway, bright is a line, and anything else drawn is floor.</summary>
    internal static byte Classify(int r, int g, int b, int a)
    {
        if (a < 96) return Outside;
        // Before the brightness test, because yellow is bright too. (200, 200, 50) would otherwise
        // weigh 185 and read as a line.
        if (r > 150 && g > 150 && b < 90) return Door;
        // A weighted brightness of 0.3 red, 0.6 green and 0.1 blue. A grey of 110 is a line, 109
        // is floor.
        if ((r * 3 + g * 6 + b) / 10 >= 110) return Line;
        return Floor;
    }

    /// <summary>Walks in a straight line until something that is not passable stops it.</summary>
    /// <returns>Where it stopped, how much was walked, and whether the walk was over a doorway.</returns>
    internal readonly record struct WalkResult(float X, float Y, float Moved, bool Door);
    internal static WalkResult Walk(float x, float y, float dx, float dy, float len,
        Func<int, int, bool> passable, MapDrawing d)
    {
        float walked = 0;
        var doorway = false;
        // 0.5 pixels: enough to hit a doorway that is a pixel thick, without hopping over one
        const float Step = 0.5f;
        int px = (int)MathF.Floor(x), py = (int)MathF.Floor(y);
        var startedIn = d.At(px, py) == Line;
        var end = (x, y, walked: 0f, doorway: false);
        while (walked < len)
        {
            // The last step is shortened so walked never passes len. Moved equals distance only
            // when (dx, dy) has length one.
            var s = MathF.Min(Step, len - walked);
            float nx = x + dx * s, ny = y + dy * s;
            int ix = (int)MathF.Floor(nx), iy = (int)MathF.Floor(ny);
            if (ix != px || iy != py)
            {
                // A diagonal that would cut a corner is no path at all
                if (ix != px && iy != py && !passable(ix, py) && !passable(px, iy)) break;
                // Passable is checked only on entering a new pixel, never for the starting one.
                if (!passable(ix, iy)) break;
                if (d.At(ix, iy) == Door) doorway = true;
                (px, py) = (ix, iy);
            }
            (x, y, walked) = (nx, ny, walked + s);
            // The last place it stood off a line, so a walk that ends on one is drawn back to it
            if (d.At(px, py) != Line) end = (x, y, walked, doorway);
        }

        // Only a walk that began off a line is pulled back. One that started on a line keeps
        // wherever it stopped.
        if (!startedIn && d.At(px, py) == Line) return new(end.x, end.y, end.walked, end.doorway);
        return new(x, y, walked, doorway);
    }

    /// <summary>The room around a spot: what is inside, grown four ways from it without going
    /// through a doorway, and the doorways on its edge with the way out of each.</summary>
    /// <returns>The room and its doorways - null when the spot is not inside.</returns>
    /// <param name="inside">What may be part of a room.</param>
    /// <param name="max">How many pixels the room may grow to before it is capped.</param>
    /// <param name="pixels">The pixels of the room.</param>

    internal Room? RoomAt(int x, int y, Func<int, int, bool> inside, int max,
        out HashSet<int> pixels)
    {
        pixels = new();
        // Null, with an empty set, when the spot is not inside.
        if (!inside(x, y)) return null;
        var queue = new Queue<int>();
        // Where each piece that looks like a doorway was entered from, and so which way is out of it
        var entered = new Dictionary<int, (int x, int y)>();
        var first = y * Width + x;
        pixels.Add(first);
        queue.Enqueue(first);
        long totalX = 0, totalY = 0;
        int minX = x, maxX = x, minY = y, maxY = y;
        bool capped = false;

        // Growth stops at a doorway rather than going through it, and is capped at max pixels
        while (queue.Count > 0)
        {
            var p = queue.Dequeue();
            int px = p % Width, py = p / Width;
            totalX += px; totalY += py; minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
            minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
            for (int d = 0; d < 4; d++)
            {
                int nx = px + Dx4[d], ny = py + Dy4[d];
                if ((uint)nx >= (uint)Width || (uint)ny >= (uint)Height) continue;
                var n = ny * Width + nx;
                if (pixels.Contains(n)) continue;
                // Checked before inside(), so a door pixel never joins the room even when inside()
                // accepts it.
                if (At(nx, ny) == Door)
                {
                    // TryAdd keeps the first room pixel that reached it.
                    entered.TryAdd(n, (px, py));
                    continue;
                }
                if (!inside(nx, ny)) continue;
                // The queue still drains, but the room never grows past max pixels beyond the
                // starting one.
                if (pixels.Count >= max) { capped = true; continue; }
                pixels.Add(n);
                queue.Enqueue(n);
            }
        }

        // Each doorway is the door pixels joined to one the room touched; its way out is the sum of
        // the steps taken into it
        var doors = new List<DoorWay>();
        var seen = new HashSet<int>();
        foreach (var start in entered.Keys)
        {
            if (!seen.Add(start)) continue;
            // Eight-way fill over all joined door pixels, including ones the room never touched,
            // so each doorway is counted once.
            var stack = new Stack<int>([start]);
            long dx = 0, dy = 0, ex = 0, ey = 0; int n = 0, ents = 0;
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                int px = p % Width, py = p / Width;
                dx += px; dy += py; n++;
                // The sum of the unit steps taken into the doorway. Example: three pixels each
                // entered from the left give (3, 0), which becomes a way out of (1, 0).
                if (entered.TryGetValue(p, out var from)) { ex += px - from.x; ey += py - from.y; ents++; }
                for (int ny = py - 1; ny <= py + 1; ny++)
                for (int nx = px - 1; nx <= px + 1; nx++)
                {
                    if (nx == px && ny == py) continue;
                    if ((uint)nx >= (uint)Width || (uint)ny >= (uint)Height) continue;
                    var i = ny * Width + nx;
                    if (At(nx, ny) == Door && seen.Add(i)) stack.Push(i);
                }
            }
            var len = MathF.Sqrt(ex * ex + ey * ey);
            // Skipped when the steps cancel out, as when a doorway was entered from opposite
            // sides, or when it is a single pixel.
            if (len > 0 && n >= 2)
                doors.Add(new((float)dx / n + 0.5f, (float)dy / n + 0.5f, ex / len, ey / len, n));
        }
        // At least the starting pixel is always in, so this is never zero.
        var count = pixels.Count;
        return new(count, minX, minY, maxX, maxY,
            (float)totalX / count + 0.5f, (float)totalY / count + 0.5f, doors,
            capped);
    }

    /// <summary>What is on the other side of a doorway, walked in half pixels the way it points: the
    /// first spot that is not a doorway, is inside and is not part of the room - or nothing, when there
    /// is none within reach.</summary>
    internal (float X, float Y)? Through(DoorWay door, Func<int, int, bool> inside,
        HashSet<int> room, float reach)
    {
        // Half-pixel steps from the doorway's middle, with reach inclusive.
        for (float s = 0; s <= reach; s += 0.5f)
        {
            float x = door.X + door.OutX * s, y = door.Y + door.OutY * s;
            var (ix, iy) = ((int)MathF.Floor(x), (int)MathF.Floor(y));
            if (At(ix, iy) == Door || !inside(ix, iy) || room.Contains(iy * Width + ix)) continue;
            return (x, y);
        }
        return null;
    }
    /// <summary>Closes the gap between each doorway and what it sits in. A doorway is walked out from
    /// both ends along its longer side, one row at a time; when every row meets the outside, a line or
    /// another doorway within <see cref="DoorReach"/> pixels, what was walked over becomes doorway too.</summary>

    internal void CloseDoorways()
    {
        // Doorway pixels change below, so the cached middles no longer hold.
        _doorMiddles = null;
        var seen = new bool[Width * Height];
        var run = new List<int>();
        for (int start = 0; start < _class.Length; start++)
        {
            if (_class[start] != Door || seen[start]) continue;
            // The extent of this blob
            var x0 = int.MaxValue; var y0 = int.MaxValue; var x1 = -1; var y1 = -1;
            var stack = new Stack<int>([start]);
            seen[start] = true;
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                int px = p % Width, py = p / Width;
                x0 = Math.Min(x0, px); x1 = Math.Max(x1, px);
                y0 = Math.Min(y0, py); y1 = Math.Max(y1, py);
                for (int ny = -1; ny <= 1; ny++)
                for (int nx = -1; nx <= 1; nx++)
                {
                    int ux = px + nx, uy = py + ny;
                    if ((uint)ux >= (uint)Width || (uint)uy >= (uint)Height) continue;
                    var u = uy * Width + ux;
                    if (!seen[u] && _class[u] == Door) { seen[u] = true; stack.Push(u); }
                }
            }

            // `horizontal` goes along it, `towards` is which way out of it
            var horizontal = x1 - x0 >= y1 - y0;
            foreach (var towards in new[] { -1, 1 })
            {
                run.Clear();
                var open = true;
                for (int e = horizontal ? y0 : x0; open && e <= (horizontal ? y1 : x1); e++)
                {
                    var len = 0; int t;
                    for (t = 1; ; t++)
                    {
                        var qx = (horizontal ? (towards < 0 ? x0 : x1) + towards * t : e);
                        var qy = (horizontal ? e : (towards < 0 ? y0 : y1) + towards * t);
                        var q = At(qx, qy);
                        // Stops on the outside, a line or another doorway. Outside the image reads
                        // as Outside, so a walk never leaves the picture. The 11th passable pixel
                        // in a row abandons the whole side.
                        if (q is Outside or Line || q == Door) break;
                        if (++len > DoorReach) { open = false; break; }
                        run.Add(qy * Width + qx);
                    }
                }
                // Only filled when every row of this side closed within reach. Example: a doorway
                // at x 10..14 with floor at x 9, 8, 7 and a line at 6 adds three pixels on that
                // row.
                if (open) foreach (var r in run) { _class[r] = Door; seen[r] = true; }
            }
        }
    }

    private List<(float X, float Y)>? _doorMiddles;

    /// <summary>The middle of each joined-up doorway, kept until the doorways are closed up again.</summary>

    internal IReadOnlyList<(float X, float Y)> DoorMiddles()
    {
        // Recomputed only after CloseDoorways clears it.
        if (_doorMiddles != null) return _doorMiddles;
        var middles = new List<(float X, float Y)>();
        var seen = new bool[Width * Height];
        var stack = new Stack<int>();
        for (int start = 0; start < _class.Length; start++)
        {
            if (_class[start] != Door || seen[start]) continue;
            long sx = 0, sy = 0; int n = 0;
            void Push(int p)
            {
                if (seen[p] || _class[p] != Door) return;
                seen[p] = true;
                stack.Push(p);
            }
            Push(start);
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                int px = p % Width, py = p / Width;
                sx += px; sy += py; n++;
                for (int ny = -1; ny <= 1; ny++)
                for (int nx = -1; nx <= 1; nx++)
                {
                    int ux = px + nx, uy = py + ny;
                    if ((uint)ux < (uint)Width && (uint)uy < (uint)Height) Push(uy * Width + ux);
                }
            }
            // The 0.5 moves from a pixel's corner to its centre.
            middles.Add((sx / (float)n + 0.5f, sy / (float)n + 0.5f));
        }
        return _doorMiddles = middles;
    }
    /// <summary>
    /// The grid is used as given, not copied, and its doorways are not closed.
    /// </summary>
    internal static MapDrawing FromClasses(int w, int h, byte[] cls) => new(w, h, cls);
    /// <summary>
    /// Right, left, down, up.
    /// </summary>
    private static readonly int[] Dx4 = [1, -1, 0, 0], Dy4 = [0, 0, 1, -1];

    internal sealed record Room(int Count, int MinX, int MinY, int MaxX, int MaxY,
        float CenterX, float CenterY, List<DoorWay> Doors, bool Capped);
    internal sealed record DoorWay(float X, float Y, float OutX, float OutY, int Pixels);

}
