using System.Numerics;
using ModHost;
using p5r.accessibility.Audio;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Tests.Support;
using Xunit;
using static p5r.accessibility.Tests.Navigation.NavigationJobsTests;

namespace p5r.accessibility.Tests.Navigation;

/// <summary>
/// More field navigation jobs, on the field of <see cref="NavigationJobsTests"/>: named objects
/// walked past (field 5_2, one sofa), and a Mementos floor (191_1) of 32 m pieces in a row from
/// (0, 0, 0) eastward, laid where the floor-part manager (field work +0x2A0) keeps them, all of
/// one tile. The player stands at (400, 0, 400) in piece 0, camera south.
/// </summary>
public class NavigationMoreTests : IDisposable
{
    private readonly NavigationJobsTests _nav = new();

    static NavigationMoreTests()
    {
        var dir = Path.Combine(NavigationJobsTests.Mod, "navmesh");
        // A flat square: two triangles of little-endian x, y, z floats.
        byte[] Square(float x0, float z0, float x1, float z1) =>
            new[] { (x0, z0), (x1, z0), (x1, z1), (x0, z0), (x1, z1), (x0, z1) }
                .SelectMany(p => new[] { p.Item1, 0f, p.Item2 }).SelectMany(BitConverter.GetBytes).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "F005_002.tri"), Square(0, 0, 3000, 1800));
        File.WriteAllBytes(Path.Combine(dir, "F091_001.tri"), Square(-1600, -1600, 1600, 1600));
        File.WriteAllLines(Path.Combine(dir, "palace_objects.txt"), ["F005_002 Old_sofa 350 450 0 100 600 700"]);
    }

    public void Dispose() => _nav.Dispose();

    [Fact]
    public void AnObjectIsNamedOnceWhenWalkedPast()
    {
        _nav.Lay(5, 2);
        // The table is read once per run, maybe before this field's mod folder was set.
        typeof(NearbyObjects).GetField("_all", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Thread.Sleep(500);
        Assert.Null(Game.Said("[speech] Old sofa.", 0));
        _nav.MoveTo(new(400, 0, 550));
        Assert.NotNull(Game.Said("[speech] Old sofa."));
        ModStart.Spoken();
        _nav.MoveTo(new(400, 0, 560));
        Assert.Null(Game.Said("[speech] Old sofa.", 1000));
    }

    [Fact]
    public void TheStreetIsSaidOnComingIntoItAndNotWithStreetNamesOff()
    {
        // From another field, so the street is new to the tracker.
        _nav.Lay(5, 2);
        Assert.True(Until(() => ZoneTracker.LabelOf(5, 2, 0) != ""));
        Game.Reset();
        try
        {
            ModSettings.SetBool(ZoneTracker.StreetNamesKey, false);
            _nav.Lay(5, 1);
            Assert.True(Until(() => ZoneTracker.LabelOf(5, 1, 0) != ""));
            Assert.Null(Game.Said("[speech] main corridor, dead end.", 1000));
        }
        finally { ModSettings.SetBool(ZoneTracker.StreetNamesKey, true); }
        Assert.NotNull(Game.Said("[speech] main corridor, dead end."));
    }

    /// <summary>Lays the Mementos floor: a piece of model 91_1 at each x.</summary>
    private void LayFloor(params float[] xs)
    {
        _nav.Lay(191, 1);
        nint manager = Game.Alloc(0x1000);
        Game.Write(manager, 11UL << 58);
        for (var i = 0; i < xs.Length; i++)
        {
            nint part = Game.Alloc(0x500), node = Game.Alloc(0x100);
            Game.Write(part, (12UL << 58) | (91UL << 20) | 1);
            Game.Write(part + 0x400, node);
            Game.Write(node + 0xA0, new Vector3(xs[i], 0, 0));
            Game.Write(manager + (0x8D + i) * 8, part);
        }
        Game.Write(_nav._work + 0x2A0, manager);
    }

    [Fact]
    public void AMementosPieceIsSaidOnceOnEntry()
    {
        // Three pieces, a floor of its own, so a piece said in another test is not taken as heard.
        LayFloor(0, 3200, 6400);
        Assert.True(Until(() => MementosFloor.Now is { Pieces.Count: 3, Explored.Count: > 0 }, 8000));
        ModStart.Spoken();
        _nav.MoveTo(new(3600, 0, 400));
        Assert.NotNull(Game.Said("[speech] Straight: east, west."));
        ModStart.Spoken();
        _nav.MoveTo(new(3700, 0, 400));
        Assert.Null(Game.Said("[speech] Straight", 1000));
    }

    [Fact]
    public void TheMementosMapScreenOpensOnTheCursorPiece()
    {
        LayFloor(0, 3200);
        Assert.True(Until(() => MementosFloor.Now is { Major: 191, Explored.Count: > 0 }, 8000));
        ModStart.Spoken();
        Game.Write(_nav._work + 0x1e0, 0UL);          // the game's menu holds the player
        Game.AddTask("at_dng_r_menu", 0x100);
        try { Assert.NotNull(Game.Said("[speech] Map. Cursor on you. Dead end: east.")); }
        finally
        {
            Game.Write(_nav._work + 0x1e0, 1UL);
            Assert.True(Until(() => !MapScreen.IsOpen));
        }
    }

    [Fact]
    public void MementosLootSoundsInTurnFromWhereItLies()
    {
        LayFloor(0, 3200);
        // An item on the road 6 m east: a pickup record and its laid model, road model 91_200.
        nint head = Game.Alloc(0x400), node = Game.Alloc(0x100);
        Game.Write(head, (3UL << 58) | (91UL << 20) | 200);
        Game.Write(head + 736, node);
        Game.Write(node + 160, new Vector3(1000, 0, 400));
        Game.Write(Game.Image + 43010240 + 13 * 8, head);
        Game.Write(_nav._work + 0x14AC0, new Vector3(1000, 0, 400));
        Game.Write(_nav._work + 0x14AB0, 1);
        var loot = (BeaconVoice)((Array)Get(Of((Array)Get(Get(null, "_inst", typeof(SpotSounds)), "_kinds"), SpotKind.Loot), "Eye")).GetValue(0)!;
        Assert.True(Until(() => loot.Playing && Placed(loot) is { Azimuth: (> -95 and < -85) or (> 265 and < 275), Gain: > 0 }), $"loot {loot.Playing} at {Placed(loot)}");
    }

    private static object Of(Array of, SpotKind kind) => of.GetValue((int)kind)!;
}
