using System.Buffers.Binary;
using System.Numerics;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>The printed map of the field you're standing in: its floors' heights, its areas as flag-tested
/// rectangles in world centimetres, and the marks the map puts on it, read from the extracted roadmap files.</summary>
internal static class PalaceMap
{
    private const float EdgeCm = 100f;
    private const int MapsKept = 48;

    /// <summary>The flags of the map's areas the player has walked into since the last load.</summary>
    private static readonly HashSet<uint> Walked = [];

    internal static void Walk(uint flag)
    {
        lock (Walked)
        {
            // Fresh must run under the Walked lock so a load clears the set before this flag is
            // added.
            Fresh();
            Walked.Add(flag);
        }
    }

    private static readonly Dictionary<int, string> IconNames = new()
    {
        [5] = "Objective", [6] = "Suspicious Spot", [7] = "Treasure Point", [10] = "Locked Door", [11] = "Locked Door",
        [12] = "Sealed Door", [20] = "Velvet Room", [21] = "Save Point", [29] = "Stairs Up", [30] = "Stairs Down",
    };
    private static readonly Dictionary<int, string> MarkNames = new()
    {
        [3] = "Entrance", [4] = "Safe Room", [5] = "Objective", [6] = "Suspicious Spot", [7] = "Treasure Point", [9] = "Key",
        [10] = "Locked Door", [11] = "Locked Door", [12] = "Sealed Door", [17] = "Chest", [20] = "Velvet Room",
        [21] = "Save Point", [22] = "Opened Chest", [23] = "Treasure", [24] = "Exit", [25] = "Exit", [26] = "Locked Chest",
        [29] = "Stairs Up", [30] = "Stairs Down", [97] = "Will Seed",
    };

    private static readonly object _lock = new();
    private static readonly Dictionary<(int, int, int), Map?> _maps = [];
    private static string[] _titles = [];
    private static int _walkedLoads;
    private static Dictionary<string, byte[]>? _tbl;

    // The walked flags belong to the current play session, so they are forgotten whenever a save is loaded.
    private static void Fresh()
    {
        var loads = SaveLoadMenu.LoadOpenings;
        if (loads != _walkedLoads)
        {
            _walkedLoads = loads;
            Walked.Clear();
        }
    }

    /// <summary>Is the area under this flag still unrevealed and not yet walked into since the last load?</summary>
    internal static bool Fogged(uint flag)
    {
        // A set flag, or one whose state can't be read, counts as revealed, so only a flag known
        // to be clear can hide an area.
        if (GameFlags.IsSet(flag) != false) return false;
        lock (Walked)
        {
            Fresh();
            return !Walked.Contains(flag);
        }
    }

    internal static Map? For(int major, int minor, int div, bool realWorld = false)
    {
        if (!realWorld && !Field.IsMetaverse(major)) return null; // real-world fields only when asked for
        lock (_lock)
        {
            if (_maps.TryGetValue((major, minor, div), out var m)) return m;
            try { m = Load(major, minor, div, realWorld && !Field.IsMetaverse(major)); }
            catch (Exception e) { Utils.LogError($"[PalaceMap] {major}_{minor}: {e.GetType().Name}: {e.Message}"); return null; }
            // The cache is emptied all at once when full. Null results are cached too, so a field
            // with no map isn't searched again, but a load that threw is retried on the next call.
            if (_maps.Count >= MapsKept) _maps.Clear();
            return _maps[(major, minor, div)] = m;
        }
    }

    /// <summary>The map's title when all its floors share one non-empty title; null otherwise.</summary>
    internal static string? Title(int major, int minor)
    {
        var f = For(major, minor, 0)?.Floors;
        if (f is not { Length: > 0 }) return null;
        // Floors without a title add "" here, so a map where only some floors are titled gets
        // null.
        string[] titles = [.. f.Select(f => f.Title).Distinct()];
        return titles is [string t] && t != "" ? t : null;
    }

    /// <summary>The page at a slot of the texture list record that holds the given group: its element, group, title
    /// and the field it is placed in. Null when the slot is out of range or its group is placed nowhere.</summary>
    internal static Page? PageAt(int index, int myGroup)
    {
        lock (_lock)
        {
            // Table must run before _titles is read, because it is what fills the title words.
            var t = Table();
            var titles = t["texlist.bin"];
            var elems = t["texelem.bin"];
            // Element records are 16 bytes; id 0, negative ids and ids past the end all read as
            // -1.
            short Elem(int b, int at) => b > 0 && b * 16 + at + 2 <= elems.Length
                ? BinaryPrimitives.ReadInt16LittleEndian(elems.AsSpan(b * 16 + at)) : (short)-1;
            var roadmap = t["roadmap.bin"];
            // Each list record holds 24 element ids; the first record that names the player's group is the one used.
            for (int rec = 0; rec + 48 <= titles.Length; rec += 48)
            {
                bool mine = false;
                for (int i = 0; i < 24 && !mine; i++)
                    mine = Elem(BinaryPrimitives.ReadInt16LittleEndian(titles.AsSpan(rec + i * 2)), 0) == myGroup;
                if (!mine) continue;
                // The slot is checked only after the player's record is found, so an out-of-range
                // slot still returns null.
                if ((uint)index >= 24) return null;
                int pageElem = BinaryPrimitives.ReadInt16LittleEndian(titles.AsSpan(rec + index * 2));
                int wanted = Elem(pageElem, 0);
                int word = Elem(pageElem, 6);
                if (wanted < 0) return null;
                for (int p = 0; p + 16 <= roadmap.Length; p += 16)
                {
                    // A negative field id ends the roadmap rows.
                    if (BinaryPrimitives.ReadInt16LittleEndian(roadmap.AsSpan(p)) < 0) break;
                    // Only roadmap rows with bit 0 set, the placed fields, can supply the page's
                    // field.
                    if (BinaryPrimitives.ReadInt16LittleEndian(roadmap.AsSpan(p + 8)) == wanted
                        && (BinaryPrimitives.ReadUInt32LittleEndian(roadmap.AsSpan(p + 12)) & 1) != 0)
                        return new Page(pageElem, wanted, word >= 0 && word < _titles.Length ? _titles[word] : "",
                            BinaryPrimitives.ReadInt16LittleEndian(roadmap.AsSpan(p)), roadmap[p + 2], roadmap[p + 3]);
                }
                return null;
            }
            return null;
        }
    }

    /// <summary>The entries of ROADMAP.TBL by name, read once; its title file fills the floor title words.</summary>
    private static Dictionary<string, byte[]> Table()
    {
        if (_tbl != null) return _tbl;
        // A big-endian entry count, then entries of a 32-byte name, a big-endian length and the data.
        var ns = new[] { "EN", "FIELD", "PANEL", "ROADMAP", "ROADMAP.TBL" };
        var tbl = File.ReadAllBytes(Path.Combine([Utils.Config.ExtractedDataRoot, .. ns]));
        var d = new Dictionary<string, byte[]>();
        int n = BinaryPrimitives.ReadInt32BigEndian(tbl), o = 4;
        for (int i = 0; i < n && o + 36 <= tbl.Length; i++)
        {
            string name = System.Text.Encoding.ASCII.GetString(tbl, o, 32).Split('\0')[0];
            int len = BinaryPrimitives.ReadInt32BigEndian(tbl.AsSpan(o + 32));
            d[name] = tbl.AsSpan(o + 36, len).ToArray();
            o += 36 + len;
        }
        if (d.TryGetValue("fld_texpack_title.ftd", out var title))
        {
            // The title file holds a string count at byte 12 and offsets from byte 16; each string
            // has its length 4 bytes in and its text 16 bytes in.
            int count = BinaryPrimitives.ReadInt32BigEndian(title.AsSpan(12));
            _titles = new string[count];
            for (int i = 0; i < count; i++)
            {
                int w = BinaryPrimitives.ReadInt32BigEndian(title.AsSpan(16 + i * 4));
                int len = BinaryPrimitives.ReadInt32BigEndian(title.AsSpan(w + 4));
                _titles[i] = System.Text.Encoding.Latin1.GetString(title, w + 16, len).Split('\0')[0];
            }
        }
        return _tbl = d;
    }

    // Reads one field's map: its roadmap row (origin, texture group, placement flags), the texture pack record of
    // that group whose flag is set (sheet, floor count, scale, floor heights and title elements), then the sheet's
    // PARTS file for the flagged area rectangles and its ICON file for the marks, each split into floors by
    // separator boxes.
    private static Map? Load(int major, int minor, int div, bool street = false)
    {
        int ox = 0;
        int oy = 0;
        var tbl = Table();
        var roadmap = tbl["roadmap.bin"];
        var pack = tbl["texpack.bin"];
        var elems = tbl["texelem.bin"];
        int group = -1;
        bool placed = true;
        for (int p = 0; p + 16 <= roadmap.Length; p += 16)
        {
            short pid = BinaryPrimitives.ReadInt16LittleEndian(roadmap.AsSpan(p));
            if (pid < 0) break;
            if (pid != major || roadmap[p + 2] != minor || roadmap[p + 3] != div) continue;
            var f = BinaryPrimitives.ReadUInt32LittleEndian(roadmap.AsSpan(p + 12));
            // A street is accepted on bit 0 or bit 1, other fields only on bit 0; Placed records
            // bit 0 alone.
            if (((int)f & (street ? 3 : 1)) == 0) return null; // not drawn for this kind of field
            placed = (f & 1) != 0;
            ox = BinaryPrimitives.ReadInt16LittleEndian(roadmap.AsSpan(p + 4));
            oy = BinaryPrimitives.ReadInt16LittleEndian(roadmap.AsSpan(p + 6));
            group = BinaryPrimitives.ReadInt16LittleEndian(roadmap.AsSpan(p + 8));
            break;
        }
        if (group < 0) return null;
        int rec = 0, sheetRec = -1; // the pack's groups are runs of records, each ended by a negative id
        for (int p = 0; p + 72 <= pack.Length; p += 72)
            if (BinaryPrimitives.ReadInt16LittleEndian(pack.AsSpan(p)) < 0)
            {
                // Each negative id closes one group, so the counter equals the group index while
                // its records are read; once past the wanted group nothing more can match.
                if (++rec > group) break;
            }
            else if (rec == group)
            {
                uint flag = BinaryPrimitives.ReadUInt32LittleEndian(pack.AsSpan(p + 12));
                // The last record whose flag is set (or that has none) is the sheet in use; a street takes the first.
                if (flag == uint.MaxValue || GameFlags.IsSet(flag) == true) { sheetRec = p; if (street) break; }
            }
        if (sheetRec < 0) return null;
        int sx = BinaryPrimitives.ReadInt16LittleEndian(pack.AsSpan(sheetRec));
        int sy = BinaryPrimitives.ReadInt16LittleEndian(pack.AsSpan(sheetRec + 2));
        // The clamp to 8 keeps the seven height floats (from byte 16) and eight title ids (from
        // byte 52) inside the 72-byte record.
        int floorCount = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(pack.AsSpan(sheetRec + 4)), 1, 8);
        // The stored scale is reduced to two thirds to give centimetres per map pixel; a stored
        // 1.5 gives 1.0 cm/px.
        float scale = BinaryPrimitives.ReadSingleLittleEndian(pack.AsSpan(sheetRec + 8)) * 2f / 3f;
        Floor[] floors = new Floor[floorCount];
        for (int f = 0; f < floorCount; f++)
        {
            // Floor bounds sit 100 cm below the stored heights, and the outer floors are
            // open-ended. With three floors and heights 0 and 500, the floors span (-inf, -100),
            // [-100, 400) and [400, +inf).
            float lo = f == 0 ? float.NegativeInfinity : BinaryPrimitives.ReadSingleLittleEndian(pack.AsSpan(sheetRec + 16 + (f - 1) * 4)) - EdgeCm;
            float hi = f == floorCount - 1 ? float.PositiveInfinity : BinaryPrimitives.ReadSingleLittleEndian(pack.AsSpan(sheetRec + 16 + f * 4)) - EdgeCm;
            int pageElem = BinaryPrimitives.ReadInt16LittleEndian(pack.AsSpan(sheetRec + 52 + f * 2));
            int w = -1;
            if (pageElem > 0 && pageElem * 16 + 16 <= elems.Length)
                w = BinaryPrimitives.ReadInt16LittleEndian(elems.AsSpan(pageElem * 16 + 6));
            // A "NULL" title word is treated as no title.
            floors[f] = new Floor(lo, hi, w >= 0 && w < _titles.Length && _titles[w] != "NULL" ? _titles[w] : "", pageElem);
        }

        string dir = Path.Combine([Utils.Config.ExtractedDataRoot, "BASE", "FIELD", "PANEL", "ROADMAP"]);
        var byArea = new Dictionary<(int Floor, uint Flag), List<(float, float, float, float)>>();
        var icons = new List<Icon>();
        var marks = new List<Icon>();
        foreach (var (kind, withIcons) in new[] { ("PARTS", false), ("ICON", true) })
        {
            var path = Path.Combine(dir, $"{kind}_{sx:D3}_{sy}.BIN");
            if (!File.Exists(path)) continue;
            var bin = File.ReadAllBytes(path);
            int sheet = 0;
            for (int o = 0; o + 72 <= bin.Length; o += 72)
            {
                var type = BinaryPrimitives.ReadInt16LittleEndian(bin.AsSpan(o));
                int flag = BinaryPrimitives.ReadInt32LittleEndian(bin.AsSpan(o + 28));
                // A -2 flag marks a separator box; the counter it advances is used as the floor
                // index of the records that follow.
                if (flag == -2) { sheet++; continue; }
                float w = BinaryPrimitives.ReadSingleLittleEndian(bin.AsSpan(o + 12));
                float h = BinaryPrimitives.ReadSingleLittleEndian(bin.AsSpan(o + 16));
                float x = BinaryPrimitives.ReadSingleLittleEndian(bin.AsSpan(o + 20));
                float y = BinaryPrimitives.ReadSingleLittleEndian(bin.AsSpan(o + 24));
                bool leader = BinaryPrimitives.ReadInt16LittleEndian(bin.AsSpan(o + 32)) != 0;
                // Only PARTS records of type 18 or 27 that carry a real flag (not -1) become area
                // rectangles; every other record falls through to the mark branch, which keeps
                // only ICON records.
                if ((!withIcons && (type == 18 || type == 27) && flag != -1) != true)
                {
                    if (withIcons != true) continue;
                    var (ix, iz) = PixelToWorld(x, y);
                    if (IconNames.TryGetValue(type, out var nm))
                        icons.Add(new Icon(type, nm, sheet, ix, iz, (uint)flag, leader));
                    if (MarkNames.TryGetValue(type, out var mark))
                        marks.Add(new Icon(type, mark, sheet, ix, iz, (uint)flag, leader));
                    continue;
                }
                var (x0, z0) = PixelToWorld(x, y);
                var (x1, z1) = PixelToWorld(x + w, y + h);
                if (!byArea.TryGetValue((sheet, (uint)flag), out var rs))
                    byArea[(sheet, (uint)flag)] = rs = [];
                rs.Add((x0, z0, x1, z1));
            }
        }
        // Separators can outnumber the floors, so areas and marks on floors past floorCount are
        // dropped.
        var areas = byArea.Select(p => new Area(p.Key.Flag, p.Key.Floor, [.. p.Value]))
            .Where(a => a.Floor < floorCount).ToArray();
        var map = new Map(major, minor, div, floors, areas, icons.Where(i => i.Floor < floorCount).ToArray(), (sx, sy), ox, oy, scale,
            marks.Where(i => i.Floor < floorCount).ToArray(), group, placed);
        Utils.Log($"[PalaceMap] F{major:D3}_{minor:D3}_{div:D2}: sheet {sx}_{sy}, origin ({ox}, {oy}){(placed ? "" : " (a stand-in: not placed)")}, {scale:F3} cm/px, floors " +
            string.Join(" / ", floors.Select(f => f.Title)) + $", {areas.Length} areas, {map.Icons.Length} marks");
        return map;

        (float, float) PixelToWorld(float px, float py) => ((px - ox) * scale, (py - oy) * scale);
    }

    internal sealed record Floor(float Low, float High, string Title, int Page = -1);

    /// <summary>An area of the map: the rectangles, in world centimetres, drawn under one flag on one floor.</summary>
    internal sealed record Area(uint Flag, int Floor, (float X0, float Z0, float X1, float Z1)[] Rects)
    {
        /// <summary>
        /// Rectangles are half-open, so a point on a shared right or lower edge belongs to the
        /// neighbouring rectangle only.
        /// </summary>
        public bool Contains(float x, float z) => Rects.Any(r => x >= r.X0 && x < r.X1 && z >= r.Z0 && z < r.Z1);
        /// <summary>
        /// This converts cm² to m²: 300 by 200 cm gives 6. Overlapping rectangles are counted
        /// twice.
        /// </summary>
        public float SquareMetres => Rects.Sum(r => (r.X1 - r.X0) * (r.Z1 - r.Z0)) / 10000f;
        public (float XMin, float ZMin, float XMax, float ZMax) Bounds => (Rects.Min(r => r.X0), Rects.Min(r => r.Z0), Rects.Max(r => r.X1), Rects.Max(r => r.Z1));
        public bool Revealed => GameFlags.IsSet(Flag) == true;
    }
    internal sealed record Icon(int Type, string Name, int Floor, float X, float Z, uint Flag, bool Want)
    {
        /// <summary>
        /// A mark shows when its flag's state equals Want. A flag that can't be read never matches,
        /// so only an unflagged mark shows then.
        /// </summary>
        public bool Shown => Flag == uint.MaxValue || GameFlags.IsSet(Flag) == Want;
    }

    /// <summary>One field's map: its floors, areas and marks, and the sheet, origin and scale that place it in the world.</summary>
    internal sealed record Map(int Major, int Minor, int Div, Floor[] Floors, Area[] Areas, Icon[] Icons,
        (int X, int Y) Sheet = default, float Ox = 0f, float Oy = 0f, float Scale = 1f, Icon[]? Marks = null, int Group = -1,
        bool Placed = true)
    {
        /// <summary>
        /// Pixel and World are inverses: with Ox 100 and Scale 2, pixel 150 maps to world 100 cm
        /// and back.
        /// </summary>
        public (float X, float Z) Pixel(float x, float z) => (Ox + x / Scale, Oy + z / Scale);
        public (float X, float Z) World(float px, float py) => ((px - Ox) * Scale, (py - Oy) * Scale);
        /// <summary>
        /// The last floor's High is +inf, so a non-empty map always finds a floor; an empty one
        /// returns -1.
        /// </summary>
        public int FloorOf(float y) { for (int i = 0; i < Floors.Length; i++) if (y < Floors[i].High) return i; return Floors.Length - 1; }
        public Area? AreaAt(float x, float y, float z)
        {
            int f = FloorOf(y);
            // Where areas overlap, the first one listed wins.
            return Areas.FirstOrDefault(a => a.Floor == f && a.Contains(x, z));
        }

        /// <summary>Is the point in an area that is still fogged?</summary>
        public bool Hidden(float x, float y, float z)
        {
            var a = AreaAt(x, y, z);
            return a != null && Fogged(a.Flag);
        }
        /// <summary>Is the point unfogged, or within a metre of an unfogged area on the same floor?</summary>
        public bool Shows(float x, float y, float z) =>
            !Hidden(x, y, z) || Reveals(x + EdgeCm, y, z) || Reveals(x - EdgeCm, y, z) || Reveals(x, y, z + EdgeCm) || Reveals(x, y, z - EdgeCm);
        public bool RevealedAt(float x, float y, float z)
        {
            int f = FloorOf(y);
            return Areas.Any(a => a.Floor == f && a.Contains(x, z) && !Fogged(a.Flag));
        }
        public IEnumerable<Area> AreasAt(float x, float y, float z)
        {
            int f = FloorOf(y);
            return Areas.Where(a => a.Floor == f && a.Contains(x, z));
        }
        private bool Reveals(float x, float y, float z) { var a = AreaAt(x, y, z); return a != null && !Fogged(a.Flag); }
    }
    internal sealed record Page(int Elem, int Group, string Title, int Major, int Minor, int Div);

    /// <summary>Up to max walkable points spread over an area's rectangles on its floor, for routing to it and for
    /// reading out what it spans.</summary>
    internal static List<Vector3> Samples(Map m, Area a, WalkMap walk, int max = 80)
    {
        var f = m.Floors[a.Floor];
        var pts = new List<Vector3>();
        foreach (var r in a.Rects)
            for (float x = r.X0 + 75f; x < r.X1; x += 150f)
                for (float z = r.Z0 + 75f; z < r.Z1; z += 150f)
                    pts.AddRange(walk.OpenPointsAt(x, z, f.Low, f.High));
        if (pts.Count <= max) return pts;
        // Thinning keeps every step-th point; 200 points with max 80 give step 3 and 67 points.
        int step = (pts.Count + max - 1) / max;
        return [.. pts.Where((_, i) => i % step == 0)];
    }
}
