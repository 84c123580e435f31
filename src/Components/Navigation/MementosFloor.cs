using p5rpc.lib.interfaces;
using Reloaded.Hooks.ReloadedII.Interfaces;
using System.IO;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Buffers.Binary;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>The Mementos dungeon's floors: their pieces, their scripted spots, and what each
/// piece holds.</summary>
internal static class MementosFloor
{
    /// <summary>The tile numbers of a floor's way-down piece and its target piece.</summary>
    internal const int DownTile = 201, TargetTile = 209;
    /// <summary>The names given to a weak wall and a closed gate.</summary>
    internal const string WeakWallName = "Weak wall", DoorName = "Chained door";
    /// <summary>Spot ids in a floor's FBN: an escalator, a way out, and a stamp stop.</summary>
    private const uint EscalatorSpot = 0x0102_0002, GetOutSpot = 0x0202_0083, StampStop = 0x0202_0003;
    /// <summary>Command list rows for the floor's two ways out.</summary>
    internal const int GetOutName = 12, GetInName = 13;
    /// <summary>How far inside a piece's edge its sides are tested, and how near a side's middle
    /// a gate or weak wall must stand to shut that side.</summary>
    private const float EdgeInset = 150f, ShutWithinCm = 300f;
    /// <summary>The floor currently up, or null.</summary>
    internal static volatile State Now;
    /// <summary>Whether a tile minor is one of a floor's start pieces.</summary>
    internal static bool IsStart(int tileMinor) => tileMinor is 200 or 202;

    private static readonly Dictionary<(int, int), bool> _generated = [];
    private static readonly object _lock = new();

    /// <summary>Whether a floor is generated rather than loaded: a floor of an assembled
    /// dungeon whose FBN is not among the extracted data.</summary>
    internal static bool IsGenerated(int major, int minor)
    {
        // Floors of other dungeons are never generated and are never put in the cache.
        if (!WalkMap.IsAssembled(major)) return false;
        lock (_lock)
        {
            // The file check runs once per floor. Later calls reuse the answer even if the file
            // appears afterwards.
            if (!_generated.TryGetValue((major, minor), out var no))
                _generated[(major, minor)] = no = !File.Exists(Path.Combine(
                    Utils.Config.ExtractedDataRoot, "BASE", "FIELD", "DATA", $"F{major:D3}_{minor:D3}_00.FBN"));
            return no;
        }
    }

    /// <summary>The current state, if it is of this floor; otherwise null.</summary>
    internal static State For(int major, int minor) =>
    Now is { Major: var mj, Minor: var n } s && mj == major && n == minor ? s : null;

    /// <summary>Half a piece's width: half the smallest spacing between piece centres along
    /// either axis, or 1600 when there is nothing to measure.</summary>
    internal static float HalfOf(IReadOnlyList<WalkMap.FloorPart> pieces)
    {
        var half = float.MaxValue;
        for (var i = 0; i < pieces.Count; i++)
            for (var k = i + 1; k < pieces.Count; k++)
            {
                var dx = MathF.Abs(pieces[i].X - pieces[k].X);
                var dz = MathF.Abs(pieces[i].Z - pieces[k].Z);
                // Gaps under 1 cm are ignored, so pieces in the same column or row don't count as
                // zero spacing.
                if (dx > 1f && dx < half) half = dx;
                if (dz > 1f && dz < half) half = dz;
            }

        // Centres 3200 apart give a half of 1600. With fewer than two pieces, or all centres
        // within 1 cm of each other, it falls back to 1600.
        return half != float.MaxValue ? half / 2f : 16f * 100f;
    }

    /// <summary>Which of a floor's pieces the point is in, or -1.</summary>
    internal static int PieceAt(IReadOnlyList<WalkMap.FloorPart> pieces, float half, float x, float z)
    {
        for (var i = 0; i < pieces.Count; i++)
            if (MathF.Abs(x - pieces[i].X) <= half && MathF.Abs(z - pieces[i].Z) <= half) return i;
        return -1;
    }

    /// <summary>A piece's edge-midpoints: north, east, south, west.</summary>
    private static readonly (float X, float Z)[] Sides = [(0f, -1f), (1f, 0f), (0f, 1f), (-1f, 0f)];
    internal static readonly string[] SideNames = ["north", "east", "south", "west"];

    /// <summary>A point this far from <paramref name="from"/> toward a piece's centre.</summary>
    internal static Vector3 Toward(Vector3 from, WalkMap.FloorPart piece, float cm)
    {
        var dx = piece.X - from.X;
        var dz = piece.Z - from.Z;
        var len = MathF.Sqrt(dx * dx + dz * dz);
        // Within 1 cm of the centre there is no direction, so the point is returned unchanged. A
        // cm longer than the distance overshoots the centre.
        return len < 1f ? from : new Vector3(from.X + dx / len * cm, from.Y, from.Z + dz / len * cm);
    }

    /// <summary>Each floor's scripted spots from its D-FBN, read once.</summary>
    private static readonly Dictionary<(int, int), List<(uint Spot, Vector3 At)>> _spots = [];

    internal static IReadOnlyList<(uint Spot, Vector3 At)> SpotsOf(int major, int minor)
    {
        lock (_lock)
        {
            if (_spots.TryGetValue((major, minor), out var known)) return known;
            var spots = new List<(uint, Vector3)>();
            try
            {
                var path = Path.Combine(Utils.Config.ExtractedDataRoot, "BASE", "FIELD", "DATA",
                    $"D{major:D3}_{minor:D3}.FBN");
                if (File.Exists(path)) spots = ParseSpots(File.ReadAllBytes(path));
            }
            catch (Exception e) { Utils.LogError($"[Mementos] D{major:D3}_{minor:D3}.FBN: {e.GetType().Name}: {e.Message}"); }
            // Empty results are cached too, so a missing or broken file is read and logged only
            // once.
            return _spots[(major, minor)] = spots;
        }
    }

    /// <summary>An FBN's chunks: a 16-byte header (the type first, the size at +8); a type-12
    /// chunk holds a big-endian count at +16 and 100-byte records from +32, each with the spot
    /// at +4 and its X/Y/Z floats after it.</summary>
    internal static List<(uint Spot, Vector3 At)> ParseSpots(byte[] d)
    {
        var spots = new List<(uint, Vector3)>();
        var at = 0;
        while (at + 16 <= d.Length)
        {
            var tag = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at));
            var len = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at + 8));
            // A chunk shorter than its own header or running past the end stops the walk. A length
            // of zero would otherwise never advance, and the long sum keeps a huge length from
            // wrapping.
            if (len < 16 || at + (long)len > d.Length) break;
            if (tag == 0x0C && len >= 32)
                for (int n = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at + 16)), k = 0;
                     k < n && at + 32 + (k + 1) * 100 <= at + (long)len; k++)
                {
                    var r = d.AsSpan(at + 32 + k * 100);
                    spots.Add((BinaryPrimitives.ReadUInt32BigEndian(r[4..]),
                               new Vector3(BinaryPrimitives.ReadSingleBigEndian(r[8..]),
                                           BinaryPrimitives.ReadSingleBigEndian(r[12..]),
                                           BinaryPrimitives.ReadSingleBigEndian(r[16..]))));
                }
            // The check above keeps len within the array, so this cast cannot overflow.
            at += (int)len;
        }
        return spots;
    }

    /// <summary>Where the explored pieces' stamp stops and ways out stand, placed on their
    /// pieces.</summary>
    internal static List<Vector3> GetOutSpots(State s)
    {
        var list = new List<Vector3>();
        foreach (var i in s.Explored)
            foreach (var (spot, at) in SpotsOf(s.Pieces[i].ModelMajor, s.Pieces[i].ModelMinor))
                if (spot is StampStop or GetOutSpot) list.Add(WalkMap.Place(at, s.Pieces[i]));
        return list;
    }

    /// <summary>The escalators of the explored down and start pieces, each flagged by whether
    /// it leads down.</summary>
    internal static List<(bool Down, Vector3 At)> Escalators(State s)
    {
        var list = new List<(bool, Vector3)>();
        foreach (var i in s.Explored)
        {
            var f = s.Pieces[i];
            var down = f.ModelMinor == DownTile;
            // Only down pieces and start pieces are searched for escalators.
            if (!down && !IsStart(f.ModelMinor)) continue;
            if (Escalator(f) is { } at) list.Add((down, at));
        }
        return list;
    }

    /// <summary>A piece's escalator spot from its FBN, placed on the piece, or null.</summary>
    internal static Vector3? Escalator(WalkMap.FloorPart p)
    {
        foreach (var (spot, at) in SpotsOf(p.ModelMajor, p.ModelMinor))
            if (spot == EscalatorSpot) return WalkMap.Place(at, p);
        return null;
    }

    /// <summary>Which way a floor's piece opens — north, east, south, west: a piece beyond that
    /// side and open floor just inside the side's middle.</summary>
    internal static bool[] Ways(WalkMap map, State s, int i)
    {
        var p = s.Pieces[i];
        var ways = new bool[4];
        for (var k = 0; k < 4; k++)
        {
            var (dx, dz) = Sides[k];
            // The neighbour's centre is one full piece width away. Open floor is probed EdgeInset
            // short of the side, for example 1450 from the centre when Half is 1600, in a band
            // from 800 below to 1200 above the piece.
            ways[k] = PieceAt(s.Pieces, s.Half, p.X + dx * s.Half * 2, p.Z + dz * s.Half * 2) >= 0 &&
                      map.OpenPointsAt(p.X + dx * (s.Half - EdgeInset), p.Z + dz * (s.Half - EdgeInset),
                          p.Y - 800, p.Y + 1200).Any();
        }

        return ways;
    }

    /// <summary>A side's step — north, east, south, west.</summary>
    internal static (float X, float Z) Side(int k) => Sides[k];

    /// <summary>The shape name for a piece's open sides.</summary>
    internal static string Shape(bool[] ways)
    {
        var set = Enumerable.Range(0, 4).Where(k => ways[k]).ToList();
        var names = string.Join(", ", set.Select(k => SideNames[k]));
        // The set is in ascending order, so two sides differing by 2 (north and south, or east and
        // west) are opposite.
        return set.Count switch
        {
            0 => "No way out.",
            1 => "Dead end: " + names + ".",
            2 => set[1] - set[0] == 2 ? "Straight: " + names + "." : "Bend: " + names + ".",
            3 => "Junction: " + names + ".",
            _ => "Crossing: " + names + ".",
        };
    }

    /// <summary>What a floor piece is: its shape, its escalator, the pickups, Jose, the car and
    /// the shadows in it, the closed gates and weak walls on its sides, and whether you are
    /// there.</summary>
    internal static string PieceLine(WalkMap map, State s, int i, bool you)
    {
        var p = s.Pieces[i];
        bool InPiece(float x, float z) => MathF.Abs(x - p.X) <= s.Half && MathF.Abs(z - p.Z) <= s.Half;
        // Position is read only when you is true. The piece counts as yours only if the point
        // falls in this piece.
        var here = you && Field.TryGetDungeonPosition(out var qx, out var _, out var qz) &&
                   PieceAt(s.Pieces, s.Half, qx, qz) == i;
        // An unexplored piece gives nothing but this, even if things are inside it.
        if (!s.Explored.Contains(i)) return here ? "Unexplored. You." : "Unexplored.";
        var note = new List<string> { Shape(Ways(map, s, i)) };
        if (p.ModelMinor == DownTile) note.Add("Escalator down.");
        else if (IsStart(p.ModelMinor) && Escalator(p) is { }) note.Add("Escalator up.");
        var took = new List<string>();
        foreach (var t in s.Pickups.Where(t => !t.Taken && InPiece(t.X, t.Z)))
            took.Add(PickupName(t.Kind));
        if (s.Jose is { } jo && InPiece(jo.X, jo.Z) && JoseName() is { } joName) took.Add(joName);
        // The car is not listed while you ride in it.
        if (!s.InCar && s.Car is { } ca && InPiece(ca.X, ca.Z)) took.Add("Car");
        var shadows = new List<Shadows.Symbol>();
        if (Shadows.TryGet(shadows))
            took.AddRange(shadows.Where(sh => InPiece(sh.X, sh.Z))
                .Select(sh => sh.TreasureDemon ? "Treasure Demon" : "Shadow"));
        // A second thing of a kind counts the kind rather than naming it twice.
        var pickups = took.GroupBy(t => t)
                         .Select(g => g.Count() == 1 ? g.Key : $"{g.Count()} {g.Key}s")
                         .ToList();
        // Gates and weak walls are added after the grouping, so they are listed once per side and
        // never counted.
        static (Vector3 At, string What)[] doors(State s) =>
        [
            .. s.ClosedGates.Select(g => (g, DoorName)),
            .. s.WeakWalls.Select(w => (w, WeakWallName)),
        ];
        // A closed gate or a weak wall standing at the middle of one of this piece's sides.
        foreach (var (gate, thing) in doors(s))
            for (var k = 0; k < 4; k++)
            {
                var (dx, dz) = Sides[k];
                // Both axes must be within 300 cm of the side's middle. A side shared by two
                // pieces has one middle, so the same gate shows on both, for example north on one
                // and south on the other.
                if (MathF.Abs(gate.X - (p.X + dx * s.Half)) < ShutWithinCm &&
                    MathF.Abs(gate.Z - (p.Z + dz * s.Half)) < ShutWithinCm)
                    pickups.Add($"{thing} {SideNames[k]}");
            }

        if (pickups.Count > 0) note.Add(string.Join(", ", pickups) + ".");
        if (here) note.Add("You.");
        return string.Join(" ", note);
    }

    internal readonly record struct Pickup(float X, float Y, float Z, PickupKind Kind, bool Taken)
    {
        /// <summary>Loose items and flowers lie on the open road.</summary>
        internal bool OnRoad => Kind is PickupKind.Item or PickupKind.Flower;
    }

    /// <summary>Orb and GreenSnack are sounded off the road (SpotSounds), but no model id in src
    /// yields them yet (MementosTracker.KindOf knows the chest and road pickups only).</summary>
    internal enum PickupKind { Item, Flower, Chest, Stamp, Orb, GreenSnack }

    internal static string PickupName(PickupKind kind) => kind switch
    {
        PickupKind.Flower => "Flower",
        PickupKind.Stamp => "Stamp podium",
        PickupKind.Chest => "Chest",
        _ => "Item",
    };

    /// <summary>Jose's name from the game's name table, or null while it is empty.</summary>
    internal static string? JoseName()
    {
        var name = CheckPrompt.NameOf(5, 291);
        return name is { Length: > 0 } ? name : null;
    }

    /// <summary>The open point nearest a piece's centre, searched on a one-metre grid up to
    /// twelve metres out.</summary>
    internal static Vector3? RoadNear(WalkMap map, WalkMap.FloorPart p)
    {
        Vector3? best = null;
        var bestSquare = float.MaxValue;
        // A 25 by 25 grid, 100 cm apart. On a tie the earlier cell is kept.
        for (float dz = -1200; dz <= 1200; dz += 100)
        for (float dx = -1200; dx <= 1200; dx += 100)
        {
            var square = dx * dx + dz * dz;
            // A cell no nearer than the best so far cannot win, so its open points are not looked
            // up.
            if (square >= bestSquare) continue;
            foreach (var q in map.OpenPointsAt(p.X + dx, p.Z + dz, p.Y - 800, p.Y + 1200))
            {
                // Only the first open point of a cell is taken.
                best = q;
                bestSquare = square;
                break;
            }
        }

        return best;
    }

    /// <summary>The spots to step to toward the floor's unexplored pieces: for each side of an
    /// explored piece whose neighbour there is unexplored, the open floor just inside the
    /// side's middle — or, when no closed gate or weak wall stands there, the open floor just
    /// past it.</summary>
    internal static List<Vector3> Openings(WalkMap map, State s)
    {
        var list = new List<Vector3>();
        foreach (var i in s.Explored)
        {
            var p = s.Pieces[i];
            foreach (var (dx, dz) in Sides)
            {
                var j = PieceAt(s.Pieces, s.Half, p.X + dx * s.Half * 2, p.Z + dz * s.Half * 2);
                if (j < 0 || s.Explored.Contains(j)) continue;
                var x = p.X + dx * (s.Half - EdgeInset);
                var z = p.Z + dz * (s.Half - EdgeInset);
                // A side with no open floor just inside it gives no spot at all.
                if (map.OpenPointsAt(x, z, p.Y - 800, p.Y + 1200).Cast<Vector3?>().FirstOrDefault() is not { } q) continue;
                var sideX = p.X + dx * s.Half;
                var sideZ = p.Z + dz * s.Half;
                // The probe past the side uses the neighbour's height, since the two pieces may
                // not stand level.
                var sideY = s.Pieces[j].Y;
                // The step past the side is taken only when nothing shuts it and there is open
                // floor beyond. Otherwise the inside spot stays.
                if (!s.ClosedGates.Concat(s.WeakWalls).Any(g =>
                        MathF.Abs(g.X - sideX) < ShutWithinCm && MathF.Abs(g.Z - sideZ) < ShutWithinCm) &&
                    map.OpenPointsAt(sideX + dx * EdgeInset, sideZ + dz * EdgeInset, sideY - 800, sideY + 1200)
                        .Cast<Vector3?>().FirstOrDefault() is { } clear)
                    q = clear;
                list.Add(q);
            }
        }

        return list;
    }

    /// <summary>The open point nearest a spot, within reach, from which the distance field
    /// finds a walk.</summary>
    internal static Vector3? StandNear(WalkMap map, WalkMap.DistanceField field, Vector3 at, float reach)
    {
        Vector3? best = null;
        var bestSquare = float.MaxValue;
        for (float dz = -reach; dz <= reach; dz += 40)
        for (float dx = -reach; dx <= reach; dx += 40)
        {
            var square = dx * dx + dz * dz;
            // The 40 cm grid is trimmed to a circle of the given reach, with a height band of 600
            // above and below.
            if (square > reach * reach || square >= bestSquare) continue;
            foreach (var q in map.OpenPointsAt(at.X + dx, at.Z + dz, at.Y - 600, at.Y + 600))
            {
                // Open points that the field cannot reach are passed over for the next one in the
                // same cell.
                if (map.WalkDistance(field, q, 40) is not null)
                {
                    best = q;
                    bestSquare = square;
                    break;
                }
            }
        }

        return best;
    }

    /// <summary>A Mementos floor as last read.</summary>
    internal sealed record State(
        int Major,
        int Minor,
        string FloorKey,
        IReadOnlyList<WalkMap.FloorPart> Pieces,
        IReadOnlySet<int> Explored,
        IReadOnlyList<Pickup> Pickups,
        IReadOnlyList<Vector3> ClosedGates,
        Vector3? Car,
        bool InCar,
        float Half,
        Vector3? Jose,
        IReadOnlyList<Vector3> WeakWalls);
}
