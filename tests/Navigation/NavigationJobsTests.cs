using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using ModHost;
using p5r.accessibility.Audio;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Input;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Navigation;

/// <summary>
/// The field navigation jobs through the started mod: a field laid out where Native.Field reads
/// it (the field task's static node and work, the zone, the control bit, the player's slot and
/// model), the flow answering the same, a made walk mesh, and the navmesh warp rows as the
/// things on it. Real-world field 5_1 and Metaverse fields 166_1 and 166_2 are one 30 x 18 m
/// floor, 166_3 a crossing of corridors, 166_4 two rooms joined by a corridor, and 155_13 has
/// no walk mesh. The player stands at (400, 0, 400) facing south, camera south.
/// </summary>
public class NavigationJobsTests : IDisposable
{
    internal static readonly string Mod = MakeMod();
    private static readonly Vector3 Start = new(400, 0, 400), AtGate = new(400, 0, 1380), AtShrine = new(1590, 0, 210);
    private const int Pc = 7;
    private readonly string _modDir = Utils.ModDir;
    internal nint _work, _model;

    public NavigationJobsTests()
    {
        _ = ModStart.Loader;
        ModStart.Spoken();
    }

    public void Dispose()
    {
        BlankFlow.Ready = false;
        BlankFlow.Answers.Clear();
        Game.Reset();
        Utils.ModDir = _modDir;
    }

    private static string MakeMod()
    {
        var mod = Directory.CreateTempSubdirectory("navjobs").FullName;
        Directory.CreateDirectory(Path.Combine(mod, "navmesh"));
        // A walk mesh of flat rectangles: little-endian x, y, z floats, two triangles each.
        void Mesh(string field, params (float X0, float Z0, float X1, float Z1)[] rects) =>
            File.WriteAllBytes(Path.Combine(mod, "navmesh", field + ".tri"), rects
                .SelectMany(r => new[] { (r.X0, r.Z0), (r.X1, r.Z0), (r.X1, r.Z1), (r.X0, r.Z0), (r.X1, r.Z1), (r.X0, r.Z1) })
                .SelectMany(p => new[] { p.Item1, 0f, p.Item2 }).SelectMany(BitConverter.GetBytes).ToArray());
        foreach (var f in new[] { "F005_001", "F166_001", "F166_002" })
            Mesh(f, (0, 0, 3000, 1800));
        // Four corridors 3 m wide crossing where the player stands.
        Mesh("F166_003", (250, 250, 550, 550), (-700, 250, 250, 550), (550, 250, 1500, 550), (250, -700, 550, 250), (250, 550, 550, 1500));
        // Room A and room B, 9 by 8 m, joined by a corridor 1.5 m wide.
        Mesh("F166_004", (0, 0, 900, 800), (900, 325, 1200, 475), (1200, 0, 2100, 800));
        File.WriteAllLines(Path.Combine(mod, "navmesh", "warp_rows.txt"),
        [
            "F005_001_00 3 Gate 400 0 1400 * 400 0 1400",
            "F005_001_00 4 Shrine 1600 0 200 * 1600 0 200",
            "F005_001_00 5 Tower 2800 0 1700 * 2800 0 1700",
            "F166_001_00 3 Gate 400 0 1400 * 400 0 1400",
            "F166_004_00 3 Gate 800 0 600 * 800 0 600",
            "F166_004_00 4 Shrine 1900 0 400 * 1900 0 400",
        ]);
        return mod;
    }

    /// <summary>Lays out the field as Native.Field reads it and has the flow answer the same.</summary>
    internal void Lay(int major, int minor)
    {
        Utils.ModDir = Mod;
        nint node = Game.Alloc(0x100), slot = Game.Alloc(0x400);
        _work = Game.Alloc(0x20000);                  // up to the floor pickups at +0x14AB0
        _model = Game.Alloc(0x100);
        Game.Write(node + 0xb8, 1L);
        Game.Write(node + 72, _work);
        Game.Write(_work + 0x1f0, (ushort)major);
        Game.Write(_work + 0x1f2, (ushort)minor);
        Game.Write(_work + 0x1e0, 1UL);                 // the player has control
        Game.Write(_work + 0x2a40 + 12, 1f);            // facing: the identity quaternion
        Game.Write(_work + 0x2a8, slot);                // the player's party slot, its model kind 3
        Game.Write(slot, 3UL << 58);
        Game.Write(slot + 8, Pc);
        Game.Write(slot + 736, _model);
        MoveTo(Start);
        BlankFlow.Answers["FLD_GET_MAJOR"] = major;
        BlankFlow.Answers["FLD_GET_MINOR"] = minor;
        BlankFlow.Answers["FLD_PC_GET_RESHND"] = Pc;
        BlankFlow.Ready = true;
        Game.Write(Game.Image + 0x2900BF0, 1L);
        Game.Write(Game.Image + 0x2900BF8, node);
        // The navigator takes the player's handle from the flow once the field is up, and the
        // camera watcher its yaw.
        Assert.True(Until(() => FieldNavigator.PlayerHandle == Pc && p5r.accessibility.Native.Camera.Yaw == 0));
    }

    internal void MoveTo(Vector3 at)
    {
        Game.Write(_model + 0xa0, at);
        Game.Write(_work + 0x2a30, at);
        BlankFlow.Answers["FLD_MODEL_GET_X_TRANSLATE"] = at.X;
        BlankFlow.Answers["FLD_MODEL_GET_Y_TRANSLATE"] = at.Y;
        BlankFlow.Answers["FLD_MODEL_GET_Z_TRANSLATE"] = at.Z;
    }

    [DllImport("user32.dll")]
    private static extern void standin_set_key(int vk, int down);

    /// <summary>Holds a chord down, modifiers first, until <paramref name="done"/> or for 300 ms (under
    /// the keys' 400 ms repeat delay), then lets it go and waits on, at most 5 s: a press the key poll
    /// is slow to see on a busy machine is still taken once.</summary>
    private static bool Hold(string chord, Func<bool> done)
    {
        var keys = chord.Split('+').Select(Keyboard.Code).ToArray();
        foreach (var k in keys) { standin_set_key(k, 1); Thread.Sleep(Keyboard.HoldMs); }
        var taken = Until(done, 300);
        foreach (var k in keys.Reverse()) standin_set_key(k, 0);
        Thread.Sleep(Keyboard.HoldMs);
        return taken || Until(done);
    }

    /// <summary>Presses a key and returns the spoken line that starts so.</summary>
    private static string Say(string chord, string start)
    {
        ModStart.Spoken();
        string? line = null;
        Assert.True(Hold(chord, () => (line = Game.Said("[speech] " + start, 0)) != null), $"{chord}: nothing said starting \"{start}\"");
        return line!["[speech] ".Length..];
    }

    internal static bool Until(Func<bool> done, int ms = 5000)
    {
        for (var until = Environment.TickCount64 + ms; !done(); Thread.Sleep(20))
            if (Environment.TickCount64 > until) return false;
        return true;
    }

    internal static object Get(object? of, string name, Type? type = null) =>
        (type ?? of!.GetType()).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)!.GetValue(of)!;

    internal static (float Azimuth, float Gain) Placed(BeaconVoice v) => ((float)Get(v, "_azimuth"), (float)Get(v, "_targetGain"));

    private static BeaconVoice Beacon(string which) => (BeaconVoice)Get(Get(null, "_guide", typeof(FieldNavigator)), which);

    [Fact]
    public void ScannerListsTheThingsAroundAndItsKeysStepEntriesAndCategories()
    {
        Lay(5, 1);
        try
        {
            // Only Interactables hold anything, so the next category lands there from anywhere.
            Assert.Equal("Interactables, 3. Gate, south, 9.9 meters, 1 of 3", Say("=", "Interactables"));
            Assert.Equal("Shrine, east, 12 meters, 2 of 3", Say("]", "Shrine"));
            Assert.Equal("Tower, south east, 27 meters, 3 of 3", Say("PageDown", "Tower"));
            // At the end the list stays put.
            Assert.Equal("Tower, south east, 27 meters, 3 of 3", Say("]", "Tower"));
            Assert.StartsWith("Gate, south", Say("Shift+[", "Gate"));
            Assert.StartsWith("Tower", Say("Shift+]", "Tower"));
            Assert.StartsWith("Shrine, east", Say("[", "Shrine"));
            Assert.Equal("Shrine. 12 meters east. 12 meters away.", Say("\\", "Shrine."));

            // A bookmark fills Bookmarks, the category after the empty Exits.
            CustomBookmarks.Set(new CustomBookmarks.Mark(5, 1, 0, 400, 0, 700, "Bench"));
            Assert.Equal("Bookmarks, 1. Bench, south, 2.9 meters, 1 of 1", Say("End", "Bookmarks"));
            Assert.StartsWith("Interactables, 3.", Say("-", "Interactables"));
        }
        finally { CustomBookmarks.Clear(); }
    }

    [Fact]
    public void UnderTheFogAnEntryKeepsTheSpotsTheMapShowsOrThatAreInTheRoomStoodIn()
    {
        // Field 166_4's map: the player's area (x < 500) and, fogged, the rest of room A with the
        // Gate and room B with the Shrine; both flags read clear.
        var maps = (System.Collections.IDictionary)Get(null, "_maps", typeof(PalaceMap));
        lock (Get(null, "_lock", typeof(PalaceMap)))
            maps[(166, 4, 0)] = new PalaceMap.Map(166, 4, 0, [new(-1000, float.PositiveInfinity, "")],
                [new(0x50000001, 0, [(0, 0, 500, 800)]), new(0x50000002, 0, [(500, 0, 2100, 800)])], []);
        Game.Write(Game.Image + 0x2511310 + 5 * 16, Game.Alloc(0x40));
        try
        {
            Lay(166, 4);
            Assert.True(Until(() => RoomGuide.Space(166, 4, 0, FieldNavigator.Places) != null, 10000));
            // The map's unexplored areas fill a category too, so = steps on until Interactables.
            string? line = null;
            Assert.True(Until(() => { ModStart.Spoken(); Keyboard.Press("="); return (line = Game.Said("[speech] Interactables", 1000)) != null; }, 10000));
            Assert.Equal("[speech] Interactables, 1. Gate, south east, 4.3 meters, 1 of 1", line);
        }
        finally { lock (Get(null, "_lock", typeof(PalaceMap))) maps.Remove((166, 4, 0)); }
    }

    [Fact]
    public void WhereAmISaysTheFieldTheStreetTheFacingAndTheCamera()
    {
        Lay(5, 1);
        BlankFlow.Answers["FLD_MODEL_GET_Y_ROTATE"] = 90f;
        BlankFlow.Answers["FLD_CAMERA_GET_YAW"] = 180f;
        Assert.True(Until(() => ZoneTracker.LabelOf(5, 1, 0) != ""));
        Assert.Equal("Field 5, 1. main corridor, dead end. Facing east, camera north.", Say(",", "Field"));
    }

    [Fact]
    public void RoomKeyDescribesTheRoomWithWhatIsInItOrTheStreet()
    {
        Lay(166, 2);
        LayShadow();
        Room("Room, 30 by 18 meters, east to west. In it: a Shadow, south, facing you.");
        Game.Reset();
        Lay(5, 1);
        Room("Main corridor, dead end, 38 meters, east to west.");
    }

    /// <summary>Presses the room key until it says the line: until the zone tracker has placed
    /// the player it says "No room here."</summary>
    private static void Room(string line) =>
        Assert.True(Until(() => { ModStart.Spoken(); Keyboard.Press("/"); return Game.Said("[speech] " + line, 1000) == "[speech] " + line; }, 10000), line);

    [Fact]
    public void GuideBeaconSoundsTowardTheEntryAndEndsOnArrival()
    {
        Lay(5, 1);
        Say("=", "Interactables");
        Say("]", "Shrine");
        Assert.Equal("Route to Shrine, 12 meters.", Say("P", "Route to"));
        var beacon = Beacon("_beacon");
        // East, with the camera facing south, is to the left and a little behind.
        Assert.True(Until(() => beacon.Playing && Placed(beacon) is { Azimuth: > 250 and < 270, Gain: > 0 }),
            $"beacon {beacon.Playing} at {Placed(beacon)}");
        MoveTo(AtShrine);
        Assert.True(Until(() => !FieldNavigator.Guiding && !beacon.Playing));
    }

    [Fact]
    public void AutoWalkFeedsTheStickTowardTheEntryUpToTwentyMeters()
    {
        Lay(5, 1);
        Say("=", "Interactables");
        Assert.StartsWith("Tower", Say("Shift+]", "Tower"));
        Assert.Equal("Tower: 27 meters to walk. Auto walk goes up to 20 meters; P guides you there.", Say("Backspace", "Tower:"));
        Assert.False(StickFeed.On || FieldNavigator.AutoWalking);

        Say("[", "Shrine");
        Assert.StartsWith("Walking to Shrine, 12", Say("Backspace", "Walking to"));
        // Left of a camera facing south, and a little back.
        Assert.True(Until(() => StickFeed.On && StickFeed.Stick.X < -2 * Math.Abs((int)StickFeed.Stick.Y)), $"stick {StickFeed.Stick}");
        MoveTo(AtShrine);
        Assert.True(Until(() => !FieldNavigator.AutoWalking && !StickFeed.On));
    }

    [Fact]
    public void WhereNextNamesSomethingNewGuidesThereAndThenHasNothingNew()
    {
        Lay(166, 1);
        Assert.Equal("Next: Gate, south, 9.9 meters, 1 of 1", Say("U", "Next"));
        var beacon = Beacon("_beaconMetaverse");
        Assert.True(Until(() => FieldNavigator.Guiding && beacon.Playing));
        MoveTo(AtGate);
        Assert.True(Until(() => !FieldNavigator.Guiding));
        Assert.Equal("Nothing new here.", Say("U", "Nothing"));
    }

    /// <summary>A Shadow in slot 0 of the field's symbol table, 5 m south of the player and facing
    /// him; its record names hit script kind 1, id 12.</summary>
    private void LayShadow()
    {
        nint model = Game.Alloc(0x400), node = Game.Alloc(0x40), record = Game.Alloc(0x40), slot = _work + 0x69C0;
        Game.Write(model, 3UL << 58);
        Game.Write(model + 736, node);
        Game.Write(node + 32, -1f);                     // its axis (-1, 0): facing north
        Game.Write(record + 32, 1);
        Game.Write(record + 48, 12);
        Game.Write(slot + 0x3C0, new Vector3(400, 0, 900));
        Game.Write(slot + 0x298, 1UL << 58);            // active
        Game.Write(slot + 0x698, record);
        Game.Write(slot, model);
    }

    [Fact]
    public void ShadowsAreListedWithTheirFacingAndTheSelectedOneSoundsFromWhereItIs()
    {
        Lay(166, 2);
        LayShadow();
        // Shadows are all the floor holds, so the next category lands there from anywhere.
        Assert.Equal("Shadows, 1. Shadow, south, 5.0 meters, facing you, 1 of 1", Say("=", "Shadows"));
        var kinds = (Array)Get(Get(null, "_inst", typeof(SpotSounds)), "_kinds");
        var voice = (BeaconVoice)Get(kinds.GetValue((int)SpotKind.Shadow), "Target");
        Assert.Equal(0f, Placed(voice).Azimuth, 1f);
        Assert.True(Placed(voice).Gain > 0);
    }

    [Fact]
    public void InCoverTheJumpTargetIsSaid()
    {
        Lay(166, 2);
        LayShadow();
        Game.Write(_work + 0x2cb0, 0x10000001);       // the cover stood in
        Game.Write(_work + 0x31f0, 0x20000000);       // its jump: Shadow slot 0
        Game.Write(_work + 0x2cb8, (short)5);         // the hidden step
        ModStart.Spoken();
        Game.Write(_work + 0x2c50, (short)1);         // in cover
        Assert.NotNull(Game.Said("Jump: ambush the Shadow, south, 5 meters."));
    }

    [Fact]
    public void GrappleAnchorIsSaidWhenTheGameOffersIt()
    {
        Lay(166, 2);
        var wire = Game.AddTask("FLD_PANEL_WIRE_TARGET", 0x100);
        Game.Write(wire + 0x30, new Vector3(400, 300, 900));
        ModStart.Spoken();
        Game.Write(wire + 0x20, 1);
        Assert.NotNull(Game.Said("[speech] Grapple. South, 5 meters, 3 meters up."));
    }

    [Fact]
    public void AChasedManIsSaidWhereHeStops()
    {
        Lay(155, 13);
        // The field's character banks (work +0x2a0, a kind 11 block) hold one man, resource 8687,
        // whose placed model stands 5 m south east.
        nint path = Game.Alloc(0x7800), bank = Game.Alloc(0x100), banks = Game.Alloc(0x300), man = Game.Alloc(0x290),
            node = Game.Alloc(0x80), model = Game.Alloc(0x300), transform = Game.Alloc(0x100);
        Game.Write(path, 11UL << 58);
        Game.Write(path + 0x7740, bank);
        Game.Write(bank + 72, banks);
        Game.Write(banks + 552, man);
        Game.Write(man + 32, Game.Alloc(0x10));
        Game.Write(man + 40, model);
        Game.Write(man + 16, node);
        Game.Write(node + 2, (ushort)8687);
        Game.Write(model, 3UL << 58);
        Game.Write(model + 736, transform);
        Game.Write(transform + 0xa0, new Vector3(700, 0, 800));
        Game.Write(man, 0x10UL);
        Game.Write(banks + 128, 1);
        Game.Write(_work + 0x2a0, path);
        // He runs to a new stop node and reaches it; the first stop seen is only noted.
        var stop = 0;
        Assert.True(Until(() =>
        {
            ModStart.Spoken();
            Game.Write(man + 240, ++stop);
            Game.Write(man + 244, stop);
            return Game.Said("[speech] Bandit, south east, 5.0 meters.", 1000) != null;
        }, 10000));
    }

    [Fact]
    public void AJunctionOfCorridorsIsSaidWithItsWaysOn()
    {
        Lay(166, 3);
        Assert.NotNull(Game.Said("[speech] Junction: north, west, south, east."));
    }

    [Fact]
    public void ShadowsIgnoreHoldsTheShadowsThroughTheFlowWhileItIsOn()
    {
        Lay(166, 2);
        LayShadow();
        BlankFlow.Calls.Clear();
        try
        {
            ModSettings.SetBool(ShadowsIgnore.Key, true);
            Assert.True(Until(() => BlankFlow.Calls.Contains("FLD_PAUSE_ENEMY_MOVE(0, 12)"), 9000));
            Assert.Contains("FLD_SET_ENEMY_IGNORE(0, 12, 30)", BlankFlow.Calls);
        }
        finally { ModSettings.SetBool(ShadowsIgnore.Key, false); }
        Assert.True(Until(() => BlankFlow.Calls.Contains("FLD_RESUME_ENEMY_MOVE(0, 12)"), 9000));
    }

    [Fact]
    public void ThirdEyeInTheMetaverseSaysTheSecurityLevel()
    {
        Lay(166, 2);
        nint owner = Game.Alloc(0x80), widget = Game.Alloc(0x80);
        Game.Write(Game.Image + 0x2511310 + 5 * 16, Game.Alloc(0x40));   // the flag section of 0x50000016: unset
        Game.Write(Game.Image + 0x2855840 + 131 * 4, 40);                // counter 131
        Game.Write(Game.Image + 0x286C1D0, owner);                       // the security gauge, shown
        Game.Write(owner + 72, widget);
        Game.Write(widget + 8, (byte)1);
        ModStart.Spoken();
        Game.Write(_work + 0x2c54, 0x4000);                             // the Third Eye held
        Assert.NotNull(Game.Said("Security level 40 percent."));
    }

    [Fact]
    public void TeleportKeyMovesThePlayerToTheEntryWhenItsHiddenOptionIsOn()
    {
        Lay(5, 1);
        Say("=", "Interactables");
        Say("]", "Shrine");
        BlankFlow.Calls.Clear();
        try
        {
            ModSettings.SetBool(FieldNavigator.TeleportKey, true);
            Assert.Equal("At Shrine.", Say("Shift+Backspace", "At"));
            Assert.Contains(BlankFlow.Calls, c => c.StartsWith("FLD_MODEL_SET_TRANSLATE(7, 1"));
        }
        finally { ModSettings.SetBool(FieldNavigator.TeleportKey, false); }
    }

    [Fact]
    public void CameraKeysTurnAndLockTheCameraAndTheWatcherSaysTheTurnsMade()
    {
        Lay(5, 1);
        nint camera = Game.Alloc(0x100), steer = Game.Alloc(0x400);
        Game.Write(_work + 0x100, camera);
        Game.Write(camera + 0x48, steer);
        BlankFlow.Answers["FLD_CAMERA_GET_YAW"] = 180f;
        BlankFlow.Calls.Clear();
        Assert.Equal("Camera north.", Say("Shift+I", "Camera"));
        Assert.Contains("FLD_ROT_WORLD_CAMERA(180, 0)", BlankFlow.Calls);
        // A second press straight after locks it.
        Thread.Sleep(600);
        Assert.True(Until(() =>
        {
            ModStart.Spoken();
            Keyboard.Press("Shift+I");
            Keyboard.Press("Shift+I");
            return Game.Said("Camera locked north.", 2000) != null;
        }, 10000));
        // Held north, a quarter turn right asks for east; a camera that stays put is fixed.
        Assert.Equal("Camera north, fixed camera.", Say("Shift+L", "Camera north,"));
        Assert.Contains("FLD_ROT_WORLD_CAMERA(90, 0)", BlankFlow.Calls);
        Assert.Equal("Camera free.", Say("Shift+K", "Camera free"));

        // The player's own turn, from north to east, read off the camera view.
        Game.Write(steer + 0x304, 180f);
        Game.Write(steer + 0x30C, 1f);
        Thread.Sleep(300);
        ModStart.Spoken();
        Game.Write(steer + 0x304, 90f);
        Assert.NotNull(Game.Said("[speech] East."));
        Game.Write(steer + 0x30C, 0f);
    }

    [Fact]
    public void MapCursorStepsOverTheWalkMapWithATickAndBumpsWhereItEnds()
    {
        Lay(5, 1);
        Assert.Equal("Map cursor. Cursor on you.", Say("G", "Map cursor"));
        object cursor;
        lock (Get(null, "_bindings", typeof(Hotkeys)))
            cursor = ((System.Collections.IEnumerable)Get(null, "_bindings", typeof(Hotkeys))).Cast<object>()
                .Where(b => (string)Get(b, "Name") == "map cursor").Select(b => ((Action)Get(b, "OnPress")).Target!).Single();
        var (tick, bump) = ((BeaconVoice)Get(cursor, "_tick"), (BeaconVoice)Get(cursor, "_bump"));
        try
        {
            // A step west: the tick comes from the left of north-up, a metre off.
            var gain = 0.5f / (1 + 100 / 700f) * SoundSettings.Gain(ModSound.MapCursor);
            Assert.True(Step(() => ((Vector3)Get(cursor, "_at")).X == 300
                && Placed(tick) is { Azimuth: -90 } t && MathF.Abs(t.Gain - gain) < 1e-4f), $"tick at {Placed(tick)}");
            Assert.Equal(0f, Placed(bump).Gain);
            // Three more reach the floor's west edge; the next one goes nowhere and bumps.
            for (var x = 200; x >= 0; x -= 100)
                Assert.True(Step(() => ((Vector3)Get(cursor, "_at")).X <= x));
            Assert.True(Step(() => Placed(bump).Gain > 0));
            Assert.Equal(-90f, Placed(bump).Azimuth);
            Assert.InRange(((Vector3)Get(cursor, "_at")).X, 0f, 99f);
            Assert.Equal("On you.", Say("Home", "On you"));
        }
        finally { Assert.Equal("Map cursor closed.", Say("G", "Map cursor closed")); }
        // With the minimap option on, G asks the game's map first; with none here the walk-map
        // cursor opens.
        try
        {
            ModSettings.SetBool("mapCursorMinimap", true);
            Assert.Equal("Map cursor. Cursor on you.", Say("G", "Map cursor"));
            Assert.True(MapCursor.IsOpen);
            Assert.Equal("Map cursor closed.", Say("G", "Map cursor closed"));
        }
        finally { ModSettings.SetBool("mapCursorMinimap", false); }
    }

    /// <summary>A step of the map cursor west; a press the key poll missed is pressed again.</summary>
    private static bool Step(Func<bool> done)
    {
        for (var i = 0; i < 3; i++)
        {
            Keyboard.Press("J");
            if (Until(done, 2000)) return true;
        }
        return false;
    }
}
