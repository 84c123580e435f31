using System.Buffers.Binary;
using System.Numerics;
using p5r.accessibility.Components.Navigation;
using Xunit;

namespace p5r.accessibility.Tests.Navigation;

/// <summary>
/// The walk map of a made collision file: room A (x 0..900) and room B (x 900..1800), 8 m deep,
/// parted by a 3 m wall at x 900 with a door gap at z 320..480; from B a ramp of stairs climbs east
/// to a landing D 240 above; a yard stands apart, 4 m north of A.
/// </summary>
public class WalkMapTests : IDisposable
{
    private const int Major = 151, Minor = 7;
    private static readonly string Mod = MakeMod();
    private static readonly Vector3 InA = new(400, 0, 700), InB = new(1400, 0, 700), OnD = new(2700, 240, 400),
        InYard = new(200, 0, 1400), Door = new(900, 0, 400);

    private readonly WalkMap _map;
    private readonly string _modDir = Utils.ModDir;

    public void Dispose() => Utils.ModDir = _modDir;

    public WalkMapTests()
    {
        Utils.ModDir = Mod;
        _map = WalkMap.For(Major, Minor)!;
        Assert.NotNull(_map);
    }

    private static string MakeMod()
    {
        var mod = Directory.CreateTempSubdirectory("walkmap").FullName;
        Directory.CreateDirectory(Path.Combine(mod, "navmesh"));
        var tris = new List<Vector3>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) => tris.AddRange([a, b, c, a, c, d]);
        Quad(new(0, 0, 0), new(1800, 0, 0), new(1800, 0, 800), new(0, 0, 800));             // A and B
        Quad(new(900, 0, 0), new(900, 0, 320), new(900, 300, 320), new(900, 300, 0));         // the wall,
        Quad(new(900, 0, 480), new(900, 0, 800), new(900, 300, 800), new(900, 300, 480));     // either side of the door
        Quad(new(1800, 0, 300), new(2400, 240, 300), new(2400, 240, 500), new(1800, 0, 500)); // the stairs
        Quad(new(2400, 240, 0), new(3000, 240, 0), new(3000, 240, 800), new(2400, 240, 800)); // D
        Quad(new(0, 0, 1200), new(400, 0, 1200), new(400, 0, 1600), new(0, 0, 1600));         // the yard
        var bytes = new byte[tris.Count * 12];
        for (var i = 0; i < tris.Count; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 12), tris[i].X);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 12 + 4), tris[i].Y);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 12 + 8), tris[i].Z);
        }
        File.WriteAllBytes(Path.Combine(mod, "navmesh", $"F{Major:D3}_{Minor:D3}.tri"), bytes);
        return mod;
    }

    [Fact]
    public void IslandsJoinWhatIsWalkedToSnapWithinTheirRadiusAndRouteDistanceGoesThroughTheDoor()
    {
        int home = _map.IslandOf(InA);
        Assert.True(home >= 0);
        Assert.Equal(home, _map.IslandOf(InB));
        Assert.Equal(home, _map.IslandOf(OnD));
        Assert.NotEqual(home, _map.IslandOf(InYard));
        Assert.True(_map.IslandOf(InYard) >= 0);
        // A point off the floor snaps to it only within the radius.
        var off = new Vector3(400, 0, 950);     // 150 north of A's edge
        Assert.Equal(-1, _map.IslandOf(off, 100f));
        Assert.Equal(home, _map.IslandOf(off, 200f));

        var field = _map.DistancesFrom(InA)!;
        // 1000 straight across, but the walk bends through the door at z 400.
        Assert.InRange(_map.RouteDistance(field, InB, 300f)!.Value, 1150f, 1300f);
        Assert.InRange(_map.RouteDistance(field, OnD, 300f)!.Value, 2300f, 2700f);
        Assert.Null(_map.RouteDistance(field, InYard, 300f));
        Assert.Null(_map.DistanceTo(InA, InYard));
    }

    [Fact]
    public void PathLengthBendsThroughTheDoorUnlessAvoidedAndClearDistanceStopsAtTheWall()
    {
        Assert.InRange(_map.PathLength(InA, InB)!.Value, 1000f, 1250f);
        Assert.Null(_map.PathLength(InA, InYard));
        // A band avoided across the door closes the only way through; one that leaves the door open does not.
        Assert.Null(_map.PathLength(InA, InB, (x, z) => x > 860 && x < 940));
        Assert.NotNull(_map.PathLength(InA, InB, (x, z) => x > 860 && x < 940 && z > 600));

        // The wall's foot takes the tiles from 880 on.
        Assert.InRange(_map.ClearDistance(new Vector3(400, 0, 200), 1, 0, 1000f), 460f, 480f);
        // Through the door the floor runs on.
        Assert.Equal(1000f, _map.ClearDistance(new Vector3(400, 0, 400), 1, 0, 1000f));
        Assert.Equal(0f, _map.ClearDistance(new Vector3(200, 0, 1000), 1, 0, 1000f));
    }

    [Fact]
    public void RoomsAreCutAtTheDoorAndDescribedWithTheirWaysOut()
    {
        var doors = new[] { (Door, "Door to the hall") };
        var rooms = _map.Rooms(InA, [Door])!;
        var a = _map.SpaceAt(rooms, InA)!;
        var b = _map.SpaceAt(rooms, InB)!;
        Assert.NotSame(a, b);
        Assert.False(a.Passage || b.Passage);
        Assert.Same(rooms, _map.Rooms(InB, [Door]));
        Assert.False(_map.IsPocket(rooms, a));

        var (outline, ways) = WalkMap.Describe(a, doors, [], 0f, rooms, null, null);
        Assert.Equal(WalkMap.OutlineOf(a), outline);
        var door = Assert.Single(ways);
        Assert.Equal(("door to the hall", "a square room"), (door.What, door.Beyond));
        Assert.Equal("Square room, 8 meters. One way out: east, door to the hall.", RoomRules.Line(outline, ways));

        // B has the door west and the stairs up east; the map's fog marks the door unexplored.
        var (_, bWays) = WalkMap.Describe(b, doors, [(new Vector3(1800, 0, 400), true)], 0f, rooms,
            p => p.X < 900, null);
        Assert.EndsWith(" 2 ways out: east, stairs up; west, door to the hall, unexplored.", RoomRules.Line(WalkMap.OutlineOf(b), bWays));
        Assert.True(WalkMap.InOrBeside(b, new Vector3(1850, 0, 400), 100f));
        Assert.False(WalkMap.InOrBeside(b, new Vector3(1850, 240, 400), 100f));
    }

    [Fact]
    public void TheCursorStepsAFullStepOrStopsAtTheWall()
    {
        var free = _map.CursorStep(new Vector3(400, 0, 200), 1, 0, null);
        Assert.True(free.Moved);
        Assert.Equal(100f, free.Walked);
        Assert.Equal(500f, free.To.X, 0.5f);

        var short_ = _map.CursorStep(new Vector3(820, 0, 200), 1, 0, null);
        Assert.True(short_.Moved);
        Assert.InRange(short_.To.X, 860f, 880f);

        // Against the wall itself no step turned even 55 degrees goes a full step.
        Assert.False(_map.CursorStep(new Vector3(30, 0, 400), -1, 0, null).Moved);
    }

    [Fact]
    public void LeewayKeepsAWidePathOffTheWall()
    {
        Vector3 from = new(30, 0, 100), to = new(30, 0, 700);
        Assert.All(_map.FindPath(from, to)!, p => Assert.True(p.X < 40f));
        Assert.Contains(_map.FindPath(from, to, wide: true)!, p => p.X > 60f);
    }

    [Fact]
    public void AMementosGateLineOfItsEightFieldsIsRead() =>
        Assert.Equal(new MementosGates.Gate(20, 1, 3000, 20, 2, 0, 0, 400, 100, -50),
            MementosGates.Parse("F020_001 3000 F020_002 0 0 400 100 -50"));
}
